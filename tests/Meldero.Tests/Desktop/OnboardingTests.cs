/*
 * Runs first-run onboarding against a real JSON settings store in a temporary folder, with a live
 * main window view model. Each test calls FirstRun, which needs an empty folder so the store
 * reports a first run. RecordingSwitch writes the theme and accent changes that onboarding applies
 * into _switched, in order. Tests then check those calls, the mode tabs shown by the main window,
 * and the settings saved for the next start.
 */
using System.Globalization;
using Meldero.Desktop;
using Meldero.Desktop.Licensing;
using Meldero.Desktop.Resources;
using Meldero.Desktop.Settings;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.Onboarding;
using Meldero.Desktop.ViewModels.Settings;
using Xunit;

namespace Meldero.Tests.Desktop;

public sealed class OnboardingTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "meldero-onboarding-" + Guid.NewGuid());
    /// <summary>
    /// Ordered log of the theme and accent calls made through RecordingSwitch, for example "theme
    /// dark" or "accent 3".
    /// </summary>
    private readonly List<string> _switched = new();

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Records only the theme and accent calls. Language changes always report success, and button
    /// shape changes are ignored.
    /// </summary>
    private sealed class RecordingSwitch(List<string> calls) : ILiveAppearanceSwitch
    {
        public void SwapAccent(int accentIndex) => calls.Add("accent " + accentIndex);
        public void SetTheme(string theme) => calls.Add("theme " + theme);
        public bool SetLanguage(CultureInfo culture) => true;
        public void SetButtonShape(ButtonShape shape) { }
    }

    private (JsonSettingsStore Store, OnboardingViewModel Onboarding, MainWindowViewModel Main) FirstRun(FreeTimerService timer)
    {
        var store = new JsonSettingsStore(_folder);
        store.Load();
        Assert.True(store.WasFirstRun);
        // The view factory only returns the mode's name, since these tests check tab visibility,
        // not the mode views.
        var main = new MainWindowViewModel(mode => mode.ToString(), timer, new LicenseVerdict(LicenseTier.Paid), store.Settings);
        return (store, App.CreateOnboardingViewModel(store, new RecordingSwitch(_switched), main), main);
    }

    [Fact]
    public void Picks_made_in_onboarding_show_in_the_main_window_and_the_next_start_has_no_onboarding()
    {
        using var timer = new FreeTimerService(Path.Combine(Path.GetTempPath(), "ft-" + Guid.NewGuid()), 3600, _ => { });
        var (_, onboarding, main) = FirstRun(timer);

        onboarding.ApplyThemeCommand.Execute("dark");
        onboarding.ApplyAccentCommand.Execute(3);
        onboarding.NextCommand.Execute(null);
        // Unchooses every chosen mode except Simple and Financial, leaving exactly those two.
        foreach (var mode in onboarding.Modes.Where(m => m.Mode is not (CalculatorMode.Simple or CalculatorMode.Financial)))
            if (mode.IsChosen)
                onboarding.ToggleModeCommand.Execute(mode);
        onboarding.NextCommand.Execute(null);
        // After the second Next, the first two dots are done and the third is current. The Next
        // below finishes onboarding.
        Assert.Equal([OnboardingDotState.Done, OnboardingDotState.Done, OnboardingDotState.On], onboarding.Dots.Select(d => d.State));
        onboarding.NextCommand.Execute(null);

        // Finishing applies nothing new. The log holds just the two live previews.
        Assert.Equal(["theme dark", "accent 3"], _switched);
        Assert.Equal([CalculatorMode.Simple, CalculatorMode.Financial], main.ModeTabs.Tabs.Where(t => t.IsVisible).Select(t => t.Mode));
        // A second store on the same folder finds saved settings, so it is no longer a first run
        // and keeps the dark theme and accent 3.
        var again = new JsonSettingsStore(_folder);
        again.Load();
        Assert.False(again.WasFirstRun);
        Assert.Equal(("dark", 3), (again.Settings.Theme, again.Settings.Accent));
    }

    [Fact]
    public void Skip_switches_back_what_was_tried_and_saves_the_defaults()
    {
        using var timer = new FreeTimerService(Path.Combine(Path.GetTempPath(), "ft-" + Guid.NewGuid()), 3600, _ => { });
        var (store, onboarding, _) = FirstRun(timer);

        onboarding.ApplyThemeCommand.Execute("dark");
        onboarding.SkipCommand.Execute(null);

        // Skipping undoes the previewed dark theme by switching to the defaults, follow-system and
        // accent 0, and still writes settings.json.
        Assert.Equal(["theme dark", "theme follow-system", "accent 0"], _switched);
        Assert.True(File.Exists(Path.Combine(_folder, "settings.json")));
        Assert.Equal("follow-system", store.Settings.Theme);
    }

    [Fact]
    public void The_last_chosen_mode_stays_chosen()
    {
        using var timer = new FreeTimerService(Path.Combine(Path.GetTempPath(), "ft-" + Guid.NewGuid()), 3600, _ => { });
        var (_, onboarding, _) = FirstRun(timer);

        // Tries to unchoose every mode. The view model refuses to drop the last one, so one stays
        // chosen.
        foreach (var mode in onboarding.Modes)
            if (mode.IsChosen)
                onboarding.ToggleModeCommand.Execute(mode);

        Assert.Single(onboarding.Modes, m => m.IsChosen);
    }
}
