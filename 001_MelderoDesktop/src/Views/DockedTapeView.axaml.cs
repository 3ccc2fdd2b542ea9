/*
 * Code-behind for the docked tape panel, which only loads its markup.
 */
using Avalonia.Controls;

namespace Meldero.Desktop.Views;

public partial class DockedTapeView : UserControl
{
    public DockedTapeView()
    {
        InitializeComponent();
    }
}
