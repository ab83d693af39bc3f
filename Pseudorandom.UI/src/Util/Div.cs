/*
 * Base panels for titled UI sections. Div wraps its layout in a group box captioned by divTitle
 * and requires a model change handler. ManagedSubDiv and UnmanagedSubDiv instead place a separator
 * labelled with the title above the layout. UnmanagedSubDiv derives straight from Panel, so it has
 * no change handler.
 */
using System.ComponentModel;
using Eto.Forms;

namespace Pseudorandom.UI.Util;

public abstract class Div : Panel
{
    protected string divTitle = string.Empty;

    internal abstract void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e);
    internal abstract Panel MainLayout();

    protected GroupBox WrapLayout(Panel layout)
    {
        var groupBox = new GroupBox();

        // An empty title leaves the group box without a caption.
        if (divTitle != string.Empty)
        {
            groupBox.Text = divTitle;
        }

        groupBox.Content = layout;

        return groupBox;
    }
}

public abstract class ManagedSubDiv : Div
{
    /// <summary>
    /// This hides Div.WrapLayout rather than overriding it, so which version runs depends on the
    /// static type at the call site.
    /// </summary>
    protected DynamicLayout WrapLayout(Panel layout)
    {
        var dynamicLayout = new DynamicLayout
        {
            Padding = new Eto.Drawing.Padding(0),
            Spacing = new Eto.Drawing.Size(0, 0),
        };

        dynamicLayout.AddRow(new Rhino.UI.Controls.LabelSeparator { Text = divTitle });
        dynamicLayout.AddRow(layout);

        return dynamicLayout;
    }


}

public abstract class UnmanagedSubDiv : Panel
{
    protected string divTitle = string.Empty;

    internal abstract Panel MainLayout();
    protected DynamicLayout WrapLayout(Panel layout)
    {
        var dynamicLayout = new DynamicLayout
        {
            Padding = new Eto.Drawing.Padding(0),
            Spacing = new Eto.Drawing.Size(0, 0),
        };

        dynamicLayout.AddRow(new Rhino.UI.Controls.LabelSeparator { Text = divTitle });
        dynamicLayout.AddRow(layout);

        return dynamicLayout;
    }
}
