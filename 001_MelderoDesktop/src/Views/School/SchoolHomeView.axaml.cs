/*
 * Loads the School home view's layout, the tools grid, from its XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Meldero.Desktop.Views.School;

/// <summary>School's Home: the tools grid.</summary>
public partial class SchoolHomeView : UserControl
{
    public SchoolHomeView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
