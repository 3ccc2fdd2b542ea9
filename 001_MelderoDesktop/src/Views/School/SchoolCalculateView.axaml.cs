/*
 * Code-behind that builds a user control's content from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Meldero.Desktop.Views.School;

public partial class SchoolCalculateView : UserControl
{
    public SchoolCalculateView()
    {
        // Runs first in the constructor, so the XAML-defined children exist before anything uses
        // them.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
