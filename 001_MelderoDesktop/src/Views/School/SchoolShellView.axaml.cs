/*
 * Avalonia user control whose constructor builds its contents from XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Meldero.Desktop.Views.School;

public partial class SchoolShellView : UserControl
{
    public SchoolShellView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Populates this control from its matching XAML file.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
