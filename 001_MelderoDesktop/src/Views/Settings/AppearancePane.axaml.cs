/*
 * Avalonia user control whose visual content comes entirely from its matching XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Meldero.Desktop.Views.Settings;

public partial class AppearancePane : UserControl
{
    public AppearancePane()
    {
        // Builds the markup's controls; they don't exist before this call.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
