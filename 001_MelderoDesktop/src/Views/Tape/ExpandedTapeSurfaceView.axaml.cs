/*
 * Makes the expanded tape surface focusable and focuses it once it has loaded. In the tunnelling
 * phase it passes every key press to KeyboardCommandMap together with the view model's Machine,
 * which is null when the DataContext is another type.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Meldero.Desktop.Input;
using Meldero.Desktop.ViewModels.Tape;

namespace Meldero.Desktop.Views.Tape;

/// <summary>The expanded tape surface: typed keys drive its calculator, as in Simple mode.</summary>
public partial class ExpandedTapeSurfaceView : UserControl
{
    public ExpandedTapeSurfaceView()
    {
        InitializeComponent();
        Focusable = true;
        AddHandler(KeyDownEvent, OnSurfaceKeyDown, RoutingStrategies.Tunnel);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        Focus();
    }

    private void OnSurfaceKeyDown(object? sender, KeyEventArgs e)
        => KeyboardCommandMap.Route(e, (DataContext as ExpandedTapeSurfaceViewModel)?.Machine);
}
