// Stand-in for the Rhino host's RhinoCommon API (not served as a package): views, viewports, display
// modes, conduits and captures. A capture paints each visible object's box, projected in parallel
// onto the view plane and fitted to the image, in the colour the display mode gives it (object or
// layer colour, or render-material colour), farthest first, over the mode's background.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc, string name)
        {
            Document = doc;
            MainViewport = new RhinoViewport(this, name);
        }

        public RhinoDoc Document { get; }
        public RhinoViewport MainViewport { get; }
        public RhinoViewport ActiveViewport => MainViewport;
        /// <summary>Client size of the view in pixels (the host may resize it).</summary>
        public Size Size { get; set; } = new Size(1024, 768);

        /// <summary>Where the view sits on screen: the document's views tile the screen two by two.</summary>
        public Rectangle ScreenRectangle
        {
            // Computed from the view's place in the document's view list, unlike Rhino, which
            // reports where the view window actually is; at 1024 by 768 the third view (index 2)
            // sits at (0, 768).
            get
            {
                int i = Math.Max(0, Document?.Views.ToList().IndexOf(this) ?? 0);
                return new Rectangle((i % 2) * Size.Width, (i / 2) * Size.Height, Size.Width, Size.Height);
            }
        }

        /// <summary>Nothing is on screen on this host, so a redraw has nothing to repaint.</summary>
        public void Redraw() { }

        /// <summary>Paints the view at the given size through the given display mode.</summary>
        public Bitmap CaptureToBitmap(Size size, DisplayModeDescription mode)
        {
            if (size.Width <= 0 || size.Height <= 0) return null;
            // Only each object's bounding box is painted, as a flat rectangle, whereas Rhino
            // renders the actual geometry.
            return ViewPainter.Paint(ActiveViewport, size, mode ?? ActiveViewport.DisplayMode);
        }
    }

    public class RhinoViewport
    {
        DisplayModeDescription _displayMode;
        readonly double[] _direction, _up;

        internal RhinoViewport(RhinoView parent, string name)
        {
            ParentView = parent;
            Name = name;
            switch (name)
            {
                case "Top": _direction = new double[] { 0, 0, -1 }; _up = new double[] { 0, 1, 0 }; break;
                case "Front": _direction = new double[] { 0, 1, 0 }; _up = new double[] { 0, 0, 1 }; break;
                case "Right": _direction = new double[] { -1, 0, 0 }; _up = new double[] { 0, 0, 1 }; break;
                default: _direction = Vec.Unit(new double[] { -1, 1, -1 }); _up = new double[] { 0, 0, 1 }; break;
            }
            _displayMode = name == "Perspective" ? DisplayModeDescription.GetDisplayMode(DisplayModeDescription.ShadedId)
                                                 : DisplayModeDescription.GetDisplayMode(DisplayModeDescription.WireframeId);
        }

        public RhinoView ParentView { get; }
        public string Name { get; }

        public DisplayModeDescription DisplayMode
        {
            get => _displayMode;
            set { if (value != null) _displayMode = value; }
        }

        /// <summary>
        /// Fixed at 50 with no setter, unlike Rhino, where the lens length can be set.
        /// </summary>
        public double Camera35mmLensLength { get; } = 50.0;
        /// <summary>The camera looks at the middle of the visible objects ("zoom extents").</summary>
        public Point3d CameraTarget => ViewProjection.For(this, ParentView.Size).Target;
        /// <summary>
        /// Recomputed on each read from the visible objects and the view size, so the camera
        /// follows every change to the document, whereas a Rhino viewport keeps its camera until it
        /// is moved.
        /// </summary>
        public Point3d CameraLocation => ViewProjection.For(this, ParentView.Size).Location;

        internal double[] Direction => _direction;
        internal double[] Up => _up;
    }

    /// <summary>How a display mode paints objects.</summary>
    internal enum PaintStyle { Wireframe, Shaded, Rendered, Technical }

    public class DisplayModeDescription
    {
        internal static readonly Guid WireframeId = new Guid("6a1b1b8e-7f3c-4c1e-9d57-2f0c0f3a0001");
        internal static readonly Guid ShadedId = new Guid("6a1b1b8e-7f3c-4c1e-9d57-2f0c0f3a0002");
        internal static readonly Guid RenderedId = new Guid("6a1b1b8e-7f3c-4c1e-9d57-2f0c0f3a0003");
        internal static readonly Guid TechnicalId = new Guid("6a1b1b8e-7f3c-4c1e-9d57-2f0c0f3a0004");

        static readonly object s_lock = new object();
        static readonly List<DisplayModeDescription> s_modes = new List<DisplayModeDescription>
        {
            new DisplayModeDescription(WireframeId, "Wireframe", PaintStyle.Wireframe, Color.FromArgb(160, 160, 160), true),
            new DisplayModeDescription(ShadedId, "Shaded", PaintStyle.Shaded, Color.FromArgb(160, 160, 160), true),
            new DisplayModeDescription(RenderedId, "Rendered", PaintStyle.Rendered, Color.White, true),
            new DisplayModeDescription(TechnicalId, "Technical", PaintStyle.Technical, Color.White, true),
        };

        DisplayModeDescription(Guid id, string name, PaintStyle style, Color background, bool builtIn)
        {
            Id = id; EnglishName = name; Style = style; Background = background; BuiltIn = builtIn;
        }

        public Guid Id { get; private set; }
        public string EnglishName { get; set; }
        public bool InMenu { get; set; } = true;
        internal PaintStyle Style { get; private set; }
        internal Color Background { get; private set; }
        internal bool BuiltIn { get; private set; }

        DisplayModeDescription Clone() => (DisplayModeDescription)MemberwiseClone();

        public static DisplayModeDescription[] GetDisplayModes()
        {
            lock (s_lock) return s_modes.Select(m => m.Clone()).ToArray();
        }

        public static DisplayModeDescription GetDisplayMode(Guid id)
        {
            lock (s_lock) return s_modes.FirstOrDefault(m => m.Id == id)?.Clone();
        }

        public static DisplayModeDescription FindByName(string englishName)
        {
            lock (s_lock) return s_modes.FirstOrDefault(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase))?.Clone();
        }

        /// <summary>Stores the changed settings of a registered mode.</summary>
        public static bool UpdateDisplayMode(DisplayModeDescription displayMode)
        {
            if (displayMode == null) return false;
            lock (s_lock)
            {
                int i = s_modes.FindIndex(m => m.Id == displayMode.Id);
                if (i < 0) return false;
                s_modes[i] = displayMode.Clone();
                return true;
            }
        }

        /// <summary>Removes a mode made by import or copy; the built-in modes stay.</summary>
        public static bool DeleteDisplayMode(Guid id)
        {
            lock (s_lock) return s_modes.RemoveAll(m => m.Id == id && !m.BuiltIn) > 0;
        }

        /// <summary>Registers a copy of a mode under a new id and name.</summary>
        public static DisplayModeDescription CopyDisplayMode(Guid id, string name)
        {
            lock (s_lock)
            {
                var source = s_modes.FirstOrDefault(m => m.Id == id);
                if (source == null) return null;
                var copy = source.Clone();
                copy.Id = Guid.NewGuid();
                copy.EnglishName = name;
                copy.BuiltIn = false;
                s_modes.Add(copy);
                return copy.Clone();
            }
        }

        /// <summary>
        /// Reads a display mode settings file (ini: a "[DisplayMode\id]" section with Name=, and in
        /// its "View settings" FillMode=2 with SolidColor=r,g,b for a plain background). The mode paints
        /// objects in their render-material colours. Returns the mode's id, or Guid.Empty when the file
        /// cannot be read.
        /// </summary>
        public static Guid ImportFromFile(string path)
        {
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (Exception) { return Guid.Empty; }

            Guid id = Guid.Empty;
            string name = null;
            int fillMode = -1;
            Color? solid = null;
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.StartsWith("[DisplayMode\\", StringComparison.Ordinal))
                {
                    // "[DisplayMode\<id>]" or "[DisplayMode\<id>\Section]" (the id may be in brackets)
                    var rest = line.Substring("[DisplayMode\\".Length).TrimStart('[');
                    int end = rest.IndexOfAny(new[] { ']', '\\' });
                    if (id == Guid.Empty && end > 0) Guid.TryParse(rest.Substring(0, end), out id);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq), value = line.Substring(eq + 1);
                if (key == "Name" && name == null) name = value;
                else if (key == "FillMode" && fillMode < 0) int.TryParse(value, out fillMode);
                else if (key == "SolidColor" && solid == null) solid = ParseColor(value);
            }
            if (id == Guid.Empty) return Guid.Empty;

            // Every setting in the file other than the id, name, fill mode and solid colour is
            // ignored, unlike Rhino, which imports the whole display mode.
            var mode = new DisplayModeDescription(id, name ?? Path.GetFileNameWithoutExtension(path), PaintStyle.Rendered,
                fillMode == 2 && solid.HasValue ? solid.Value : Color.FromArgb(160, 160, 160), false);
            lock (s_lock)
            {
                int i = s_modes.FindIndex(m => m.Id == id);
                if (i >= 0 && s_modes[i].BuiltIn) return Guid.Empty;
                if (i >= 0) s_modes[i] = mode; else s_modes.Add(mode);
            }
            return id;
        }

        static Color? ParseColor(string value)
        {
            var parts = value.Split(',');
            if (parts.Length != 3) return null;
            var c = new int[3];
            for (int i = 0; i < 3; i++)
                if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out c[i])) return null;
            return Color.FromArgb(Math.Clamp(c[0], 0, 255), Math.Clamp(c[1], 0, 255), Math.Clamp(c[2], 0, 255));
        }
    }

    public class DisplayMaterial
    {
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
        public Color Diffuse { get; set; } = Color.White;
        public Color Specular { get; set; } = Color.White;
        public Color Emission { get; set; } = Color.Black;
        public double Shine { get; set; }
    }

    public class DisplayPipelineAttributes
    {
        public Color AmbientLightingColor { get; set; } = Color.FromArgb(25, 25, 25);
    }

    /// <summary>Draws into a capture; what is drawn is painted with the document's objects, by depth.</summary>
    public class DisplayPipeline
    {
        readonly ViewPainter _painter;
        internal DisplayPipeline(ViewPainter painter) { _painter = painter; }

        public DisplayPipelineAttributes DisplayPipelineAttributes { get; } = new DisplayPipelineAttributes();
        internal bool IsLightingEnabled { get; private set; } = true;
        /// <summary>
        /// The flag is stored but painting never reads it, unlike Rhino, where turning lighting off
        /// changes how shaded objects look.
        /// </summary>
        public void EnableLighting(bool enable) => IsLightingEnabled = enable;

        public void DrawBrepShaded(Brep brep, DisplayMaterial material) => Shade(brep, material);
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Shade(mesh, material);
        public void DrawSubDShaded(SubD subd, DisplayMaterial material) => Shade(subd, material);

        /// <summary>
        /// The geometry's bounding box is filled in the material's diffuse colour instead of the
        /// shaded surfaces Rhino draws; specular, emission and shine are not used.
        /// </summary>
        void Shade(GeometryBase geometry, DisplayMaterial material)
        {
            if (geometry != null) _painter.Add(geometry, material?.Diffuse ?? Color.White, fill: true, outline: null);
        }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport, DisplayPipeline display) { Viewport = viewport; Display = display; }
        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
    }

    public class CullObjectEventArgs : DrawEventArgs
    {
        internal CullObjectEventArgs(RhinoViewport viewport, DisplayPipeline display, RhinoObject obj) : base(viewport, display) { RhinoObject = obj; }
        public RhinoObject RhinoObject { get; }
        public bool CullObject { get; set; }
    }

    /// <summary>Enabled conduits take part in every capture: they may hide objects and draw their own.</summary>
    public class DisplayConduit
    {
        static readonly List<DisplayConduit> s_enabled = new List<DisplayConduit>();
        bool _enabled;

        public bool Enabled
        {
            get => _enabled;
            set
            {
                lock (s_enabled)
                {
                    _enabled = value;
                    s_enabled.Remove(this);
                    if (value) s_enabled.Add(this);
                }
            }
        }

        /// <summary>
        /// Only these two conduit stages exist here, and they run only while a capture is painted;
        /// Rhino also has later stages such as PostDrawObjects and DrawForeground and runs conduits
        /// on each redraw.
        /// </summary>
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void ObjectCulling(CullObjectEventArgs e) { }

        internal static DisplayConduit[] EnabledConduits() { lock (s_enabled) return s_enabled.ToArray(); }
        internal void CallPreDrawObjects(DrawEventArgs e) => PreDrawObjects(e);
        internal void CallObjectCulling(CullObjectEventArgs e) => ObjectCulling(e);
    }

    /// <summary>Captures the depth of what a viewport shows: nearer is lighter, empty background black.</summary>
    public class ZBufferCapture : IDisposable
    {
        readonly RhinoViewport _viewport;
        public ZBufferCapture(RhinoViewport viewport) { _viewport = viewport; }

        /// <summary>
        /// The mode is stored but GrayscaleDib does not use it, unlike Rhino, where it sets the
        /// display mode of the capture.
        /// </summary>
        public void SetDisplayMode(Guid modeId) => DisplayMode = DisplayModeDescription.GetDisplayMode(modeId);
        internal DisplayModeDescription DisplayMode { get; private set; }

        public Bitmap GrayscaleDib() => ViewPainter.PaintDepth(_viewport, _viewport.ParentView.Size);

        public void Dispose() { }
    }

    /// <summary>Parallel projection of a viewport fitted around the document's visible objects.</summary>
    internal sealed class ViewProjection
    {
        public double[] Right, Up, Dir;
        public Point3d Target, Location;
        public double Scale, HalfWidth, HalfHeight, Near, Far;
        public int Width, Height;

        /// <summary>
        /// The projection is parallel even for the Perspective view, unlike Rhino. A 2 by 2 by 2
        /// box seen from Top at 1024 by 768 gives w = h = 1 and Scale = min(460.8, 345.6) = 345.6
        /// pixels per unit.
        /// </summary>
        public static ViewProjection For(RhinoViewport viewport, Size size)
        {
            var p = new ViewProjection { Width = Math.Max(1, size.Width), Height = Math.Max(1, size.Height) };
            p.Dir = Vec.Unit(viewport.Direction);
            p.Right = Vec.Unit(Vec.Cross(p.Dir, viewport.Up));
            p.Up = Vec.Cross(p.Right, p.Dir);

            var box = BoundingBox.Empty;
            var doc = viewport.ParentView.Document;
            if (doc != null)
                foreach (var o in doc.Objects)
                    if (o.Visible && o.Geometry != null) box.Union(o.Geometry.GetBoundingBox(true));
            // With no visible objects a box from -1 to 1 on each axis is framed, so the target is
            // the origin.
            if (!box.IsValid) box = new BoundingBox(new Point3d(-1, -1, -1), new Point3d(1, 1, 1));

            p.Target = box.Center;
            double radius = Math.Max(box.Min.DistanceTo(box.Max) / 2, 1e-6);
            double distance = radius * 3;
            p.Location = Vec.Add(p.Target, p.Dir, -distance);
            p.Near = distance - radius;
            p.Far = distance + radius;

            // Fit the projected box into the image with a margin, keeping the aspect ratio.
            double w = 0, h = 0;
            foreach (var c in box.GetCorners())
            {
                var d = Vec.Sub(c, p.Target);
                w = Math.Max(w, Math.Abs(Vec.Dot(d, p.Right)));
                h = Math.Max(h, Math.Abs(Vec.Dot(d, p.Up)));
            }
            w = Math.Max(w, 1e-6); h = Math.Max(h, 1e-6);
            p.Scale = Math.Min(p.Width * 0.45 / w, p.Height * 0.45 / h);
            p.HalfWidth = p.Width / 2.0 / p.Scale;
            p.HalfHeight = p.Height / 2.0 / p.Scale;
            return p;
        }

        public PointF ToPixel(Point3d point)
        {
            var d = Vec.Sub(point, Target);
            return new PointF((float)(Width / 2.0 + Vec.Dot(d, Right) * Scale), (float)(Height / 2.0 - Vec.Dot(d, Up) * Scale));
        }

        public double Depth(Point3d point) => Vec.Dot(Vec.Sub(point, Location), Dir);
    }

    /// <summary>Collects boxes to paint, then paints them farthest first.</summary>
    internal sealed class ViewPainter
    {
        struct Item { public Rectangle Rect; public double Depth; public Color? Fill; public Color? Outline; }

        readonly ViewProjection _projection;
        readonly List<Item> _items = new List<Item>();
        ViewPainter(ViewProjection projection) { _projection = projection; }

        internal void Add(GeometryBase geometry, Color fillOrLine, bool fill, Color? outline)
        {
            var box = geometry.GetBoundingBox(true);
            if (!box.IsValid) return;
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            double depth = double.MaxValue;
            foreach (var c in box.GetCorners())
            {
                var px = _projection.ToPixel(c);
                x0 = Math.Min(x0, px.X); y0 = Math.Min(y0, px.Y); x1 = Math.Max(x1, px.X); y1 = Math.Max(y1, px.Y);
                depth = Math.Min(depth, _projection.Depth(c));
            }
            int ix0 = (int)Math.Round(x0), iy0 = (int)Math.Round(y0);
            var rect = new Rectangle(ix0, iy0, Math.Max(1, (int)Math.Round(x1) - ix0), Math.Max(1, (int)Math.Round(y1) - iy0));
            _items.Add(new Item { Rect = rect, Depth = depth, Fill = fill ? fillOrLine : (Color?)null, Outline = fill ? outline : fillOrLine });
        }

        static IEnumerable<RhinoObject> VisibleObjects(RhinoViewport viewport)
            => viewport.ParentView.Document?.Objects.Where(o => o.Visible && o.Geometry != null) ?? Enumerable.Empty<RhinoObject>();

        internal static Bitmap Paint(RhinoViewport viewport, Size size, DisplayModeDescription mode)
        {
            var painter = new ViewPainter(ViewProjection.For(viewport, size));
            var pipeline = new DisplayPipeline(painter);
            var conduits = DisplayConduit.EnabledConduits();
            foreach (var c in conduits) c.CallPreDrawObjects(new DrawEventArgs(viewport, pipeline));

            foreach (var obj in VisibleObjects(viewport))
            {
                var cull = new CullObjectEventArgs(viewport, pipeline, obj);
                foreach (var c in conduits) c.CallObjectCulling(cull);
                if (cull.CullObject) continue;
                switch (mode.Style)
                {
                    case PaintStyle.Wireframe: painter.Add(obj.Geometry, obj.DisplayColor(), fill: false, outline: null); break;
                    case PaintStyle.Shaded: painter.Add(obj.Geometry, obj.DisplayColor(), fill: true, outline: null); break;
                    case PaintStyle.Rendered: painter.Add(obj.Geometry, obj.MaterialColor() ?? obj.DisplayColor(), fill: true, outline: null); break;
                    case PaintStyle.Technical: painter.Add(obj.Geometry, Color.White, fill: true, outline: Color.Black); break;
                }
            }
            return painter.Draw(size, mode.Background);
        }

        internal static Bitmap PaintDepth(RhinoViewport viewport, Size size)
        {
            var painter = new ViewPainter(ViewProjection.For(viewport, size));
            foreach (var obj in VisibleObjects(viewport)) painter.Add(obj.Geometry, Color.Empty, fill: true, outline: null);
            if (painter._items.Count > 0)
            {
                double near = painter._items.Min(i => i.Depth), far = painter._items.Max(i => i.Depth);
                for (int i = 0; i < painter._items.Count; i++)
                {
                    var item = painter._items[i];
                    // One grey per object from its nearest corner, instead of Rhino's per-pixel
                    // depth: the nearest object gets 255, the farthest 64 (255 minus 191); a
                    // single object, or all at one depth, gives 255.
                    int g = far > near ? (int)Math.Round(255 - (item.Depth - near) / (far - near) * 191) : 255;
                    item.Fill = Color.FromArgb(g, g, g);
                    painter._items[i] = item;
                }
            }
            return painter.Draw(size, Color.Black);
        }

        Bitmap Draw(Size size, Color background)
        {
            var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                g.Clear(background);
                // Boxes are drawn farthest first by their nearest corner, so a nearer box covers a
                // farther one wholesale rather than pixel by pixel as in Rhino.
                foreach (var item in _items.OrderByDescending(i => i.Depth))
                {
                    if (item.Fill.HasValue)
                        using (var brush = new SolidBrush(item.Fill.Value)) g.FillRectangle(brush, item.Rect);
                    if (item.Outline.HasValue)
                        using (var pen = new Pen(item.Outline.Value, 1)) g.DrawRectangle(pen, item.Rect);
                }
            }
            return bitmap;
        }
    }

    internal static class Vec
    {
        public static double[] Unit(double[] v)
        {
            double l = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
            return l == 0 ? v : new[] { v[0] / l, v[1] / l, v[2] / l };
        }
        public static double[] Cross(double[] a, double[] b)
            => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        public static double[] Sub(Point3d a, Point3d b) => new[] { a.X - b.X, a.Y - b.Y, a.Z - b.Z };
        public static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        public static Point3d Add(Point3d p, double[] v, double t) => new Point3d(p.X + v[0] * t, p.Y + v[1] * t, p.Z + v[2] * t);
    }
}
