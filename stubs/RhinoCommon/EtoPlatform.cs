// Stand-in for the host's Eto platform (no Eto platform package is served): every Eto handler interface is
// served by a DispatchProxy that stores properties, ignores void calls and raises change callbacks, headless.
namespace Rhino.UI
{
    /// <summary>Headless <see cref="Eto.Platform"/>: use as <c>new Eto.Forms.Application(new HeadlessEtoPlatform())</c>.</summary>
    public class HeadlessEtoPlatform : global::Eto.Platform
    {
        public override string ID => "Headless";
        public override bool IsDesktop => true;
        public override bool IsValid => true;

        public HeadlessEtoPlatform()
        {
            foreach (global::System.Type type in typeof(global::Eto.Platform).Assembly.GetTypes())
            {
                if (!type.IsInterface || !type.IsNestedPublic || type.ContainsGenericParameters || !type.Name.EndsWith("Handler"))
                    continue;
                Add(type, () => global::Rhino.UI.Headless.Handler.Create(type));
            }
        }
    }
}

// Separate namespace so that its usings take precedence over any Rhino.UI type names of the other stubs.
namespace Rhino.UI.Headless
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using Eto;
    using Eto.Drawing;
    using Eto.Forms;

    /// <summary>The proxy behind every handler interface.</summary>
    public class Handler : DispatchProxy
    {
        /// <summary>Values a native control starts with, where default(T) would be wrong (used only when the type matches).</summary>
        static readonly Dictionary<string, object> NamedDefaults = new Dictionary<string, object> {
            ["Visible"] = true, ["Enabled"] = true, ["IsMain"] = true, ["Resizable"] = true, ["Maximizable"] = true,
            ["Minimizable"] = true, ["Closeable"] = true, ["ShowBorder"] = true, ["ShowHeader"] = true, ["TabStop"] = true,
            ["ShowInTaskbar"] = true, ["CanFocus"] = true, ["IsPrimary"] = true, ["SelectedIndex"] = -1, ["Text"] = "",
            ["MaxValue"] = 100, ["Scale"] = 1f, ["RealScale"] = 1f, ["LogicalPixelSize"] = 1f, ["Opacity"] = 1.0,
            ["BitsPerPixel"] = 32, ["Bounds"] = new RectangleF(0, 0, 1920, 1080), ["WorkingArea"] = new RectangleF(0, 0, 1920, 1040) };
        static Screen screen;

        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>Interface this proxy implements.</summary>
        public Type HandlerType { get; private set; }

        internal static object Create(Type type)
        {
            var proxy = DispatchProxy.Create(type, typeof(Handler));
            ((Handler)proxy).HandlerType = type;
            return proxy;
        }

        public object Get(string name) => values.TryGetValue(name, out var v) ? v : null;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var name = method.Name;
            var ret = method.ReturnType;
            if (method.IsSpecialName && name.StartsWith("set_") && args.Length >= 1)
            {
                SetProperty(name.Substring(4), args[args.Length - 1]);
                return null;
            }
            if (method.IsSpecialName && name.StartsWith("get_") && args.Length == 0)
            {
                name = name.Substring(4);
                if (values.TryGetValue(name, out var value) && (value == null ? !ret.IsValueType : ret.IsInstanceOfType(value)))
                    return value;
                if ((name == "Width" || name == "Height") && values.TryGetValue("Size", out var s) && s is Size size)
                    return name == "Width" ? size.Width : size.Height;
                if (name == "FamilyName")
                    return (Get("Family") as FontFamily)?.Name;
                value = DefaultFor(name, ret);
                if (value != null && !ret.IsValueType)
                    values[name] = value; // keep reference defaults (collections, fonts) stable
                return value;
            }
            switch (name)
            {
                // Invoke and AsyncInvoke run the action at once on the calling thread, whereas
                // Eto's AsyncInvoke queues it to run later on the UI thread.
                case "Invoke" when args.Length == 1 && args[0] is Action action: action(); return null;
                case "AsyncInvoke" when args.Length == 1 && args[0] is Action action: action(); return null;
                case "Append" when args.Length >= 1 && args[0] is string text:
                    SetProperty("Text", (Get("Text") as string ?? "") + text); return null;
                case "Create" when args.Length == 2 && args[0] is IconFrame: // IconFrame's control object is an Eto Bitmap
                    return args[1] as Bitmap ?? new Bitmap(args[1] as Stream ?? ((Func<Stream>)args[1])());
                case "GetBitmap" when args.Length == 1 && args[0] is IconFrame frame: return frame.ControlObject as Bitmap;
                case "GetPixelSize" when args.Length == 1 && args[0] is IconFrame frame: return (frame.ControlObject as Bitmap)?.Size ?? Size.Empty;
                case "Create": OnCreate(method, args); return null;
                // Show, ShowModal and ShowModalAsync only raise Shown and return at once; in Eto,
                // ShowModal blocks until the window is closed, so code after it runs here before
                // any user input.
                case "Show" or "ShowModal" or "ShowModalAsync" when Get("Widget") is Window:
                    Raise("OnShown", EventArgs.Empty);
                    return ret == typeof(Task) ? Task.CompletedTask : null;
                case "Close" when Get("Widget") is Window:
                    var closing = new System.ComponentModel.CancelEventArgs();
                    Raise("OnClosing", closing);
                    if (!closing.Cancel)
                        Raise("OnClosed", EventArgs.Empty);
                    return null;
            }
            // Any other call has no effect and returns the default for its return type, a
            // completed task, or a task wrapping that default, where a native handler would act.
            if (ret == typeof(void))
                return null;
            if (ret == typeof(Task))
                return Task.CompletedTask;
            if (ret.IsGenericType && ret.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var result = DefaultFor(name, ret.GetGenericArguments()[0]);
                return typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(ret.GetGenericArguments()).Invoke(null, new[] { result });
            }
            return DefaultFor(name, ret);
        }

        void SetProperty(string name, object value)
        {
            var had = values.TryGetValue(name, out var old);
            values[name] = value;
            if ((name == "Width" || name == "Height") && value is int length)
            {
                var size = Get("Size") is Size s ? s : Size.Empty;
                values["Size"] = name == "Width" ? new Size(length, size.Height) : new Size(size.Width, length);
            }
            var baseline = had ? old : value is string || (value != null && value.GetType().IsValueType) ? DefaultFor(name, value.GetType()) : null;
            if (!Equals(baseline, value))
                Raise("On" + name + "Changed", EventArgs.Empty); // like a native control (e.g. SelectedIndex -> OnSelectedIndexChanged)
        }

        /// <summary>Calls the widget's callback method (e.g. OnTextChanged), as native handlers do.</summary>
        bool Raise(string method, EventArgs e)
        {
            var widget = Get("Widget") as Widget;
            var callback = (widget as ICallbackSource)?.Callback;
            var m = callback?.GetType().GetInterfaces().Select(i => i.GetMethod(method)).FirstOrDefault(c => c != null && c.GetParameters().Length == 2
                && c.GetParameters()[0].ParameterType.IsInstanceOfType(widget) && c.GetParameters()[1].ParameterType.IsInstanceOfType(e));
            m?.Invoke(callback, new object[] { widget, e });
            return m != null;
        }

        void OnCreate(MethodInfo method, object[] args)
        {
            var ps = method.GetParameters();
            for (int i = 0; i < ps.Length; i++)
            {
                var pname = char.ToUpperInvariant(ps[i].Name[0]) + ps[i].Name.Substring(1);
                values[pname == "Style" || pname == "Decoration" ? "Font" + pname : pname == "FamilyName" ? "Name" : pname] = args[i];
            }
            if (args.Length > 0 && args[0] is SystemFont)
            {
                values["Size"] = args[1] ?? 9f;
                values["Family"] = new FontFamily(FontFamilies.SansFamilyName);
            }
            Size? size = null;
            // Bitmaps and icons keep only a size, taken from the arguments or from the image
            // header; no pixels are loaded, unlike Eto, which decodes the image.
            if (ps.Length >= 2 && args[0] is int w && args[1] is int h)
                size = new Size(w, h);
            else if (ps.Length >= 3 && args[0] is Image && args[1] is int w2 && args[2] is int h2)
                size = new Size(w2, h2);
            else if (args.Length == 1 && args[0] is Stream stream)
                size = ImageSize(stream);
            else if (args.Length == 1 && args[0] is string path && File.Exists(path))
                using (var file = File.OpenRead(path))
                    size = ImageSize(file);
            else if (args.Length == 1 && args[0] is IEnumerable<IconFrame> frames)
            {
                values["Frames"] = frames.ToList();
                size = frames.Where(f => f.Scale == 1).Select(f => (Size?)f.Size).FirstOrDefault() ?? frames.Select(f => (Size?)f.Size).FirstOrDefault();
            }
            if (size != null)
                values["Size"] = size.Value;
            if (size != null && HandlerType == typeof(Icon.IHandler) && !values.ContainsKey("Frames"))
                values["Frames"] = new List<IconFrame> { new IconFrame(1, new Bitmap(size.Value.Width, size.Value.Height, PixelFormat.Format32bppRgba)) };
        }

        /// <summary>Reads width/height from a PNG, ICO/CUR (first entry), BMP or GIF header; null for other formats.</summary>
        static Size? ImageSize(Stream stream)
        {
            var b = new byte[32];
            int n = 0, r;
            while (n < b.Length && (r = stream.Read(b, n, b.Length - n)) > 0)
                n += r;
            if (n >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
                return new Size(b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]);
            if (n >= 22 && b[0] == 0 && b[1] == 0 && (b[2] == 1 || b[2] == 2) && b[3] == 0)
                return new Size(b[6] == 0 ? 256 : b[6], b[7] == 0 ? 256 : b[7]); // first icon directory entry
            if (n >= 26 && b[0] == 'B' && b[1] == 'M')
                return new Size(BitConverter.ToInt32(b, 18), Math.Abs(BitConverter.ToInt32(b, 22)));
            if (n >= 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
                return new Size(BitConverter.ToUInt16(b, 6), BitConverter.ToUInt16(b, 8));
            return null;
        }

        static object DefaultFor(string name, Type type)
        {
            if (NamedDefaults.TryGetValue(name, out var value) && type.IsInstanceOfType(value))
                return value;
            if (type.IsValueType)
                return Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (type == typeof(Font))
                return new Font(SystemFont.Default);
            // Every screen request gets one shared Screen whose bounds come from the fixed
            // defaults above, 1920 by 1080, unlike Eto, which reports the monitors actually
            // attached.
            if (type == typeof(Screen))
                return screen ?? (screen = new Screen());
            if (name == "Screens")
                return new List<Screen> { (Screen)DefaultFor("", typeof(Screen)) };
            if (name == "DataStore")
                return null; // Eto creates its default store when this is null
            if (type.IsGenericType && type.IsInterface && typeof(IEnumerable).IsAssignableFrom(type) && type.GetGenericArguments().Length == 1)
                return Activator.CreateInstance(typeof(List<>).MakeGenericType(type.GetGenericArguments()));
            if (typeof(IEnumerable).IsAssignableFrom(type) && !type.IsAbstract && type != typeof(string) && type.GetConstructor(Type.EmptyTypes) != null)
                return Activator.CreateInstance(type);
            return null;
        }
    }
}
