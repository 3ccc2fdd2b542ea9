using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Meldero.Desktop.Input;
using Meldero.Desktop.ViewModels;

namespace Meldero.Desktop.Views;

/// <summary>Simple mode: the display and keypad beside the docked tape; typed keys drive the machine too.</summary>
public partial class SimpleModeView : UserControl
{
    public SimpleModeView()
    {
        InitializeComponent();
        Focusable = true;
        // Tunnel routing sees the keys before a focused child acts on them.
        AddHandler(KeyDownEvent, OnSurfaceKeyDown, RoutingStrategies.Tunnel);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        Focus();
    }

    private void OnSurfaceKeyDown(object? sender, KeyEventArgs e)
        => KeyboardCommandMap.Route(e, (DataContext as SimpleModeViewModel)?.Machine);
}
