using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Licensing;
using Meldero.Desktop.Settings;

namespace Meldero.Desktop.ViewModels;

/// <summary>The main window: the mode tabs, the active mode's view and the way back.</summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly List<CalculatorMode> _history = new();

    /// <summary>Surfaces opened over the mode (the expanded tape, the profile manager), newest last.</summary>
    private readonly List<object> _surfaces = new();
    private object? _modeView;

    public MainWindowViewModel(
        Func<CalculatorMode, object?> viewFactory,
        IFreeTimerService timer,
        LicenseVerdict? verdict,
        SettingsRoot settings,
        bool calculatorOnly = false)
    {
        var visible = calculatorOnly
            ? new HashSet<CalculatorMode> { CalculatorMode.Simple }
            : ModeCatalog.VisibleModes(settings.EnabledModes);
        ModeTabs = new ModeTabsViewModel(
            mode =>
            {
                // Every selection lands on the history stack before its view is made.
                _history.Add(mode);
                return viewFactory(mode);
            },
            view =>
            {
                // A mode change leaves any open surface.
                while (_surfaces.Count > 0)
                    CloseSurface();
                ActiveView = _modeView = view;
            },
            timer,
            verdict,
            ModeCatalog.ResolveInitialMode(settings.DefaultMode, visible),
            visible);
    }

    public ModeTabsViewModel ModeTabs { get; }

    [ObservableProperty]
    private object? _activeView;

    [ObservableProperty]
    private bool _showModeTabs = true;

    /// <summary>The "update available" notice; null until the update check ran.</summary>
    [ObservableProperty]
    private Updater.UpdateNoticeViewModel? _updateNotice;

    /// <summary>Opens the settings window; the program sets it.</summary>
    public Action? OpenSettings { get; set; }

    [RelayCommand]
    private void ShowSettings() => OpenSettings?.Invoke();

    /// <summary>Shows the tabs of the modes <paramref name="enabledIds"/> name and hides the others.</summary>
    public void ShowModes(IReadOnlyCollection<string> enabledIds)
    {
        var visible = ModeCatalog.VisibleModes(enabledIds);
        foreach (var tab in ModeTabs.Tabs)
            tab.IsVisible = visible.Contains(tab.Mode);
    }

    /// <summary>Returns to the previous mode; the tabs tell the free timer of the change.</summary>
    [RelayCommand]
    private void NavigateBack()
    {
        if (_surfaces.Count > 0)
        {
            CloseSurface();
            return;
        }
        if (_history.Count < 2)
            return;
        _history.RemoveAt(_history.Count - 1);
        var previous = _history[^1];
        _history.RemoveAt(_history.Count - 1);
        ModeTabs.SelectMode(previous);
    }

    /// <summary>Shows a surface over the mode; back returns to what was shown before.</summary>
    public void ShowSurface(object surface)
    {
        _surfaces.Add(surface);
        ActiveView = surface;
    }

    /// <summary>Closes the newest surface (disposing it) and shows the one below it, or the mode.</summary>
    public void CloseSurface()
    {
        if (_surfaces.Count == 0)
            return;
        var top = _surfaces[^1];
        _surfaces.RemoveAt(_surfaces.Count - 1);
        ActiveView = _surfaces.Count > 0 ? _surfaces[^1] : _modeView;
        (top as IDisposable)?.Dispose();
    }
}
