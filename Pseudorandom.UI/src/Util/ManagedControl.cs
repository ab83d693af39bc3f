/*
 * Panel base that requires a layout builder and a model property-change handler, with no wrapping
 * helper.
 */
using System.ComponentModel;
using Eto.Forms;

namespace Pseudorandom.UI.Util;

public abstract class ManagedControl : Panel
{
    internal abstract Panel MainLayout();
    internal abstract void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e);
}
