using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using Panel = Eto.Forms.Panel;

namespace Pseudorandom.UI.PseudorandomPanel
{
    // Shared code for each panel in the app
    public abstract class BasePanel : Panel, IPanel
    {
        public string Title { get; protected set; }

        /// <summary>
        /// A new StackLayout is returned on every call, so panels never share one layout instance.
        /// </summary>
        public static StackLayout TypicalToplevelPanelLayout()
        {
            // variation of the "typical" layout
            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 4, // Eto UI uniform standard - perhaps a WPF/Eto bug?
                Padding = new Padding(8) // Eto UI uniform standard - perhaps a WPF bug?
            };
        }

        public virtual void PanelShown(uint documentSerialNumber, ShowPanelReason reason) { }

        public virtual void PanelHidden(uint documentSerialNumber, ShowPanelReason reason) { }

        public virtual void PanelClosing(uint documentSerialNumber, bool onCloseDocument) { }
    }
}
