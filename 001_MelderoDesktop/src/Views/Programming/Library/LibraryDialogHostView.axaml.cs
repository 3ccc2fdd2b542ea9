using Avalonia.Controls;

namespace Meldero.Desktop.Views.Programming.Library;

/// <summary>Shows the library's open dialog (save, import report, refused pack, trust) over the surface.</summary>
public partial class LibraryDialogHostView : UserControl
{
    public LibraryDialogHostView()
    {
        InitializeComponent();
    }
}
