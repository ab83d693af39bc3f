using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Rhino.UI;

namespace Pseudorandom.Tests.UI
{
    /// <summary>
    /// Helpers for the panel tests: opening a panel as the host does and finding what it created.
    /// </summary>
    public static class UiFixture
    {
        /// <summary>Opens a registered panel as the host does and returns the panel object.</summary>
        public static T Open<T>() where T : class
        {
            Panels.OpenPanel(typeof(T));
            return (T)Panels.GetPanel(typeof(T));
        }

        public static Button ButtonWithText(Container root, string text) => root.Children.OfType<Button>().Single(b => b.Text == text);

        /// <summary>Runs the action and returns the widgets it created (e.g. a dialog it shows and its controls).</summary>
        public static List<Eto.Widget> Created(Action action)
        {
            var created = new List<Eto.Widget>();
            EventHandler<Eto.WidgetCreatedEventArgs> handler = (s, e) => { lock (created) created.Add(e.Instance); };
            Eto.Platform.Instance.WidgetCreated += handler;
            try { action(); }
            finally { Eto.Platform.Instance.WidgetCreated -= handler; }
            lock (created) return created.ToList();
        }
    }
}
