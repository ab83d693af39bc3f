// Stand-in for the Rhino host's RhinoCommon API (not served as a package): dockable panels, file
// dialogs, the main Eto window and small UI helpers. Panels are kept in a registry and created when
// first opened; file dialogs take their path from Rhino.Input.RhinoInputQueue (none or empty: cancelled).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Rhino.Input;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum ShowPanelReason { Show = 0, Hide = 1 }

    /// <summary>Optional notifications a panel gets when it is shown, hidden or closed.</summary>
    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class Panels
    {
        sealed class Entry
        {
            public PlugIn PlugIn; public Type Type; public string Caption; public System.Drawing.Icon Icon;
            public object Instance; public bool Visible; public Guid DockBar;
        }

        static readonly object s_lock = new object();
        static readonly Dictionary<Type, Entry> s_panels = new Dictionary<Type, Entry>();
        /// <summary>The tab each dock bar shows.</summary>
        static readonly Dictionary<Guid, Type> s_selectedTab = new Dictionary<Guid, Type>();

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon)
        {
            if (panelType == null) throw new ArgumentNullException(nameof(panelType));
            lock (s_lock)
                if (!s_panels.ContainsKey(panelType))
                    s_panels[panelType] = new Entry { PlugIn = plugin, Type = panelType, Caption = caption, Icon = icon };
        }

        /// <summary>Shows a registered panel as the front tab of its dock bar (a new dock bar the first time).</summary>
        public static void OpenPanel(Type panelType) => Open(Guid.Empty, panelType);

        /// <summary>Shows a registered panel as the front tab of the given dock bar.</summary>
        public static void OpenPanel(Guid dockBarId, Type panelType) => Open(dockBarId, panelType);

        static void Open(Guid dockBarId, Type panelType)
        {
            Entry e;
            uint serial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
            lock (s_lock)
            {
                if (panelType == null || !s_panels.TryGetValue(panelType, out e)) return;
                if (e.Instance == null) e.Instance = CreatePanel(panelType, serial);
                if (dockBarId != Guid.Empty) e.DockBar = dockBarId;
                else if (e.DockBar == Guid.Empty) e.DockBar = Guid.NewGuid();
                e.Visible = true;
                s_selectedTab[e.DockBar] = panelType;
            }
            (e.Instance as IPanel)?.PanelShown(serial, ShowPanelReason.Show);
        }

        static object CreatePanel(Type panelType, uint documentSerialNumber)
        {
            // Rhino hands a per-document panel the document's serial number when it has such a constructor.
            if (panelType.GetConstructor(new[] { typeof(uint) }) != null)
                return Activator.CreateInstance(panelType, documentSerialNumber);
            return Activator.CreateInstance(panelType);
        }

        public static bool IsPanelVisible(Type panelType) => IsPanelVisible(panelType, false);

        /// <summary>Whether the panel is open; with <paramref name="isSelectedTab"/>, also whether it is its dock bar's front tab.</summary>
        public static bool IsPanelVisible(Type panelType, bool isSelectedTab)
        {
            lock (s_lock)
            {
                if (panelType == null || !s_panels.TryGetValue(panelType, out var e) || !e.Visible) return false;
                return !isSelectedTab || (s_selectedTab.TryGetValue(e.DockBar, out var front) && front == panelType);
            }
        }

        /// <summary>Id of the dock bar holding the panel (Guid.Empty if it was never opened).</summary>
        public static Guid PanelDockBar(Type panelType)
        {
            lock (s_lock) return panelType != null && s_panels.TryGetValue(panelType, out var e) ? e.DockBar : Guid.Empty;
        }

        /// <summary>Hides an open panel.</summary>
        public static void ClosePanel(Type panelType)
        {
            Entry e;
            lock (s_lock)
            {
                if (panelType == null || !s_panels.TryGetValue(panelType, out e) || !e.Visible) return;
                e.Visible = false;
                if (s_selectedTab.TryGetValue(e.DockBar, out var front) && front == panelType) s_selectedTab.Remove(e.DockBar);
            }
            (e.Instance as IPanel)?.PanelHidden(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0, ShowPanelReason.Hide);
        }

        /// <summary>Host: the panel object made when the panel was first opened, or null.</summary>
        public static object GetPanel(Type panelType)
        {
            lock (s_lock) return panelType != null && s_panels.TryGetValue(panelType, out var e) ? e.Instance : null;
        }
    }

    public static class RhinoEtoApp
    {
        static Eto.Forms.Window s_mainWindow;

        /// <summary>The host's main window (made on first use; needs the Eto platform to be running).</summary>
        public static Eto.Forms.Window MainWindow => s_mainWindow ??= new Eto.Forms.Form { Title = "Rhino", ClientSize = new Eto.Drawing.Size(1280, 800) };
    }

    public static class EtoExtensions
    {
        /// <summary>Rhino restyles the control for its theme; this host has one look, so the control keeps its own.</summary>
        public static void UseRhinoStyle(this Eto.Forms.Control control) { }
    }

    public static class DrawingUtilities
    {
        /// <summary>Loads an icon embedded as a resource of the calling assembly, at the size wanted (null if absent).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Drawing.Icon LoadIconWithScaleDown(string iconName, int sizeDesired)
        {
            var assembly = Assembly.GetCallingAssembly();
            using var stream = assembly.GetManifestResourceStream(iconName);
            return stream == null ? null : new System.Drawing.Icon(stream, sizeDesired, sizeDesired);
        }
    }

    public class OpenFileDialog
    {
        public string Title { get; set; }
        public string Filter { get; set; }
        public string FileName { get; set; }

        /// <summary>Takes a path; true when it names an existing file.</summary>
        public bool ShowOpenDialog()
        {
            if (!RhinoInputQueue.Next(Title ?? "Open", out var path) || path.Length == 0) return false;
            if (!File.Exists(path)) { RhinoApp.WriteLine("File not found: " + path); return false; }
            FileName = path;
            return true;
        }
    }

    public enum ShowMessageButton { OK = 0, OKCancel = 1, YesNo = 4 }
    public enum ShowMessageIcon { None = 0, Error = 16, Warning = 48, Information = 64 }
    public enum ShowMessageResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public static class Dialogs
    {
        /// <summary>Prints the message; with a choice, takes the answer ("y"/"yes"/"ok") from the queue.</summary>
        public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
        {
            RhinoApp.WriteLine($"{title}: {message}");
            if (buttons == ShowMessageButton.OK) return ShowMessageResult.OK;
            bool agreed = RhinoInputQueue.Next(buttons == ShowMessageButton.YesNo ? "Yes/No" : "OK/Cancel", out var answer)
                && (answer.StartsWith("y", StringComparison.OrdinalIgnoreCase) || answer.Equals("ok", StringComparison.OrdinalIgnoreCase));
            if (buttons == ShowMessageButton.YesNo) return agreed ? ShowMessageResult.Yes : ShowMessageResult.No;
            return agreed ? ShowMessageResult.OK : ShowMessageResult.Cancel;
        }
    }

    public class SaveFileDialog
    {
        public string Title { get; set; }
        public string Filter { get; set; }
        public string FileName { get; set; }

        /// <summary>Takes a path (a bare name goes next to the proposed file name); true unless cancelled.</summary>
        public bool ShowSaveDialog()
        {
            if (!RhinoInputQueue.Next($"{Title ?? "Save"} <{FileName}>", out var path) || path.Length == 0) return false;
            var folder = Path.GetDirectoryName(FileName ?? "");
            FileName = Path.IsPathRooted(path) || string.IsNullOrEmpty(folder) ? path : Path.Combine(folder, path);
            return true;
        }
    }
}

namespace Rhino.UI.Controls
{
    /// <summary>A caption with a rule, separating groups of controls.</summary>
    public class LabelSeparator : Eto.Forms.Panel
    {
        readonly Eto.Forms.Label _label = new Eto.Forms.Label();
        public LabelSeparator() { Content = _label; }
        public string Text { get => _label.Text; set => _label.Text = value; }
    }

    /// <summary>A rule separating controls.</summary>
    public class Divider : Eto.Forms.Panel { }
}

namespace Rhino.NodeInCode
{
    /// <summary>Present so that the project's <c>using Rhino.NodeInCode;</c> resolves; nothing in it is called.</summary>
    public static class Components { }
}
