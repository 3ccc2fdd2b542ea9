/*
 * Code-behind for a settings pane control that builds its layout from XAML markup when
 * constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Meldero.Desktop;
namespace Meldero.Desktop.Views.Settings;

public partial class TapeProfilesPane : UserControl
{
    public TapeProfilesPane()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the paired XAML into this instance; without this call the control shows no content.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
