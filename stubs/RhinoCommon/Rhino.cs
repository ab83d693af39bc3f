// Stand-in for the Rhino host's RhinoCommon API (not served as a package): the application object,
// the document with its tables and events. Only what the plug-in's code calls, plus the few public
// helpers a host program or a test needs to drive it (marked "Host:").
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Input;
using Rhino.Render;

namespace Rhino
{
    public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Inches = 8, Feet = 9 }

    public static class RhinoApp
    {
#pragma warning disable CA2255 // the stand-in plays the host, which sets up the platform before any plug-in code runs
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitModule()
        {
            // The host here is not Windows: System.Drawing (views capture into System.Drawing bitmaps)
            // needs libgdiplus and this switch on Linux.
            AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);
        }
#pragma warning restore CA2255

        /// <summary>Version of the (stand-in) host.</summary>
        public static Version Version { get; } = new Version(8, 0, 0, 0);

        public static void WriteLine() => Console.WriteLine();
        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, object arg0) => Console.WriteLine(format, arg0);
        public static void WriteLine(string format, object arg0, object arg1) => Console.WriteLine(format, arg0, arg1);
        public static void WriteLine(string format, object arg0, object arg1, object arg2) => Console.WriteLine(format, arg0, arg1, arg2);

        /// <summary>Runs the delegate at once: the stand-in host has a single (calling) UI thread.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) => method.DynamicInvoke(args);

        /// <summary>
        /// Host: runs a command by its English name, as typed on the command line ("_Name" or "-Name" also
        /// work). Words after the name are queued as answers for the command's prompts
        /// (<see cref="RhinoInputQueue"/>), a "quoted string" counting as one answer.
        /// Returns false when no command of that name exists (only constructed commands are known; see
        /// <see cref="PlugIns.PlugIn.HostLoad"/>).
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            var words = SplitScript(script);
            if (words.Count == 0) return false;
            string name = words[0].TrimStart('_', '-');
            var command = Command.Find(name);
            if (command == null)
            {
                WriteLine("Unknown command: " + name);
                return false;
            }
            foreach (var w in words.Skip(1)) RhinoInputQueue.Enqueue(w);
            if (echo) WriteLine("Command: " + name);
            LastCommandResult = command.Run(RhinoDoc.ActiveDoc, RunMode.Scripted);
            return true;
        }

        /// <summary>Host: the result of the last command run by <see cref="RunScript"/>.</summary>
        public static Result LastCommandResult { get; private set; } = Result.Nothing;

        static List<string> SplitScript(string script)
        {
            var words = new List<string>();
            if (string.IsNullOrWhiteSpace(script)) return words;
            int i = 0;
            while (i < script.Length)
            {
                while (i < script.Length && char.IsWhiteSpace(script[i])) i++;
                if (i >= script.Length) break;
                if (script[i] == '"')
                {
                    int end = script.IndexOf('"', i + 1);
                    if (end < 0) end = script.Length;
                    words.Add(script.Substring(i + 1, end - i - 1));
                    i = end + 1;
                }
                else
                {
                    int start = i;
                    while (i < script.Length && !char.IsWhiteSpace(script[i])) i++;
                    words.Add(script.Substring(start, i - start));
                }
            }
            return words;
        }
    }

    public class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        public DocumentOpenEventArgs(RhinoDoc doc, string fileName, bool merge) : base(doc)
        {
            FileName = fileName; Merge = merge;
        }
        public string FileName { get; }
        public bool Merge { get; }
    }

    /// <summary>An in-memory model: objects, layers, materials, render materials and views.</summary>
    public sealed class RhinoDoc
    {
        static uint s_lastSerial;

        RhinoDoc(string path)
        {
            RuntimeSerialNumber = ++s_lastSerial;
            Path = path;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Materials = new MaterialTable(this);
            RenderMaterials = new RenderMaterialTable(this);
            Views = new ViewTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
        }

        /// <summary>The active document; the host sets it (<see cref="Create"/> does).</summary>
        public static RhinoDoc ActiveDoc { get; set; }

        /// <summary>
        /// Host: makes a new empty document (one "Default" layer, the views Top, Front, Right and
        /// Perspective, Perspective active), makes it the active document and raises
        /// <see cref="NewDocument"/>. <paramref name="path"/> is the file it stands for, if any.
        /// </summary>
        public static RhinoDoc Create(string path = null)
        {
            var doc = new RhinoDoc(path);
            ActiveDoc = doc;
            RaiseNewDocument(doc);
            return doc;
        }

        public uint RuntimeSerialNumber { get; }
        public string Path { get; }
        public string Name => string.IsNullOrEmpty(Path) ? "" : System.IO.Path.GetFileName(Path);
        public bool Modified { get; set; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public MaterialTable Materials { get; }
        public RenderMaterialTable RenderMaterials { get; }
        public Rhino.DocObjects.Tables.ViewTable Views { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }

        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;

        /// <summary>Host: raises <see cref="NewDocument"/> (already done by <see cref="Create"/>).</summary>
        public static void RaiseNewDocument(RhinoDoc doc) => NewDocument?.Invoke(doc, new DocumentEventArgs(doc));

        /// <summary>Host: raises <see cref="EndOpenDocument"/> after the host has read a file into <paramref name="doc"/>.</summary>
        public static void RaiseEndOpenDocument(RhinoDoc doc, string fileName, bool merge = false)
            => EndOpenDocument?.Invoke(doc, new DocumentOpenEventArgs(doc, fileName, merge));

        internal void OnSelectionChanged(IList<RhinoObject> objects, bool selected)
        {
            if (objects.Count == 0) return;
            var args = new RhinoObjectSelectionEventArgs(this, selected, objects.ToArray());
            (selected ? SelectObjects : DeselectObjects)?.Invoke(this, args);
        }

        internal void OnDeselectAll(int count) => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(this, count));
    }
}
