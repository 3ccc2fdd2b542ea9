/*
 * Shows one settings pane at a time in PaneHost and replaces it whenever the view model's
 * SelectedNavItem changes. Each pane is built fresh and receives either the whole
 * SettingsWindowViewModel or only its Settings object as DataContext. When a settings view model
 * arrives as DataContext, the window gives it an OpenUri delegate backed by its own Launcher and
 * shows the current pane.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Meldero.Desktop.ViewModels.Settings;

namespace Meldero.Desktop.Views.Settings;

/// <summary>The settings window: a navigation list and the pane it selects. Each pane gets the
/// view model its bindings are compiled against.</summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is not SettingsWindowViewModel vm)
            return;
        vm.OpenUri = uri => Launcher.LaunchUriAsync(uri);
        vm.PropertyChanged += OnViewModelChanged;
        ShowPane(vm);
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsWindowViewModel.SelectedNavItem) && sender is SettingsWindowViewModel vm)
            ShowPane(vm);
    }

    private void ShowPane(SettingsWindowViewModel vm)
    {
        // A null SelectedNavItem or an unlisted pane falls to the default arm. For example, with
        // nothing selected, an AppearancePane bound to vm is shown.
        Control pane = vm.SelectedNavItem?.Pane switch
        {
            SettingsPane.Language => new LanguagePane { DataContext = vm.Settings },
            SettingsPane.Calculation => new CalculationPane { DataContext = vm },
            SettingsPane.System => new SystemPane { DataContext = vm.Settings },
            SettingsPane.Connectors => new ConnectorsPane { DataContext = vm },
            SettingsPane.TapeProfiles => new TapeProfilesPane { DataContext = vm.Settings },
            SettingsPane.Sync => new SyncPane(),
            SettingsPane.Privacy => new PrivacyPane { DataContext = vm },
            SettingsPane.About => new AboutPane { DataContext = vm },
            _ => new AppearancePane { DataContext = vm },
        };
        // The System pane reads the default calculator before it appears.
        if (vm.SelectedNavItem?.Pane == SettingsPane.System)
            vm.Settings.ReadDefaultCalculator();
        // The rates status refresh for Connectors is started but not awaited, so the pane is shown
        // at once.
        if (vm.SelectedNavItem?.Pane == SettingsPane.Connectors)
            _ = vm.RefreshRatesStatusAsync();
        // Each selection swaps in the freshly built pane in place of the previous one.
        PaneHost.Content = pane;
    }
}
