/*
 * Constructs the view by loading its XAML-defined content, then running UseTemplates.
 */
using Avalonia.Controls;

namespace Meldero.Desktop.Views.Programming.Library;

public partial class LibraryBrowserView : UserControl
{
    public LibraryBrowserView()
    {
        InitializeComponent();
        UseTemplates();
    }
}
