using Avalonia.Controls;
using Meldero.Desktop.Settings;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.Onboarding;
using Meldero.Desktop.ViewModels.Settings;
using Meldero.Desktop.Views.Onboarding;

namespace Meldero.Desktop;

/// <summary>First-run onboarding over the main window.</summary>
public partial class App
{
    /// <summary>The onboarding's view model, joined to the main window: when it completes, the
    /// main window shows the tabs of the modes picked and lands on a shown mode.</summary>
    public static OnboardingViewModel CreateOnboardingViewModel(ISettingsStore store, ILiveAppearanceSwitch appearance,
        MainWindowViewModel main)
    {
        var onboarding = new OnboardingViewModel(store, appearance);
        onboarding.Completed += (_, _) =>
        {
            main.ShowModes(store.Settings.EnabledModes);
            var visible = ModeCatalog.VisibleModes(store.Settings.EnabledModes);
            if (!visible.Contains(main.ModeTabs.ActiveMode))
                main.ModeTabs.SelectMode(ModeCatalog.ResolveInitialMode(store.Settings.DefaultMode, visible));
        };
        return onboarding;
    }

    /// <summary>Shows the onboarding once the main window is open; it closes when done.</summary>
    private void ShowOnboarding(ISettingsStore store, MainWindowViewModel main, Window owner)
    {
        var window = new OnboardingWindow { DataContext = CreateOnboardingViewModel(store, this, main) };
        ((OnboardingViewModel)window.DataContext).Completed += (_, _) => window.Close();
        owner.Opened += (_, _) => window.ShowDialog(owner);
    }
}
