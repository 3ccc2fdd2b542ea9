/*
 * Tests for the main window view model started from a settings.json written into a temporary
 * folder. They cover the start view, tab visibility, the fallback on a damaged file, and how the
 * free timer is armed and disarmed as modes change. StartShell writes the JSON, loads it through
 * JsonSettingsStore, and builds the shell with the chosen license tier.
 */
using Meldero.Desktop.Licensing;
using Meldero.Desktop.Settings;
using Meldero.Desktop.ViewModels;
using Xunit;

namespace Meldero.Tests.Desktop;

public sealed class ShellTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "meldero-shell-" + Guid.NewGuid());

    public void Dispose() => Directory.Delete(_folder, true);

    private MainWindowViewModel StartShell(string settingsJson, IFreeTimerService timer, LicenseTier tier)
    {
        Directory.CreateDirectory(_folder);
        // Written before Load, so the store reads exactly this text.
        File.WriteAllText(Path.Combine(_folder, "settings.json"), settingsJson);
        var store = new JsonSettingsStore(_folder);
        store.Load();
        return new MainWindowViewModel(mode => mode.ToString(), timer, new LicenseVerdict(tier), store.Settings);
    }

    [Fact]
    public void Starts_on_the_default_mode_and_a_tab_swaps_the_view_while_a_hidden_tab_stays_hidden()
    {
        using var timer = new FreeTimerService(Path.Combine(_folder, "ft"), 3600, _ => { });
        // Mode names are given in lower case; a mode left out of the list, such as Engineer, gets
        // a hidden tab.
        var shell = StartShell("""{ "EnabledModes": ["simple", "school", "financial"] }""", timer, LicenseTier.Paid);

        Assert.Equal("Simple", shell.ActiveView);
        Assert.False(shell.ModeTabs.Tabs.Single(t => t.Mode == CalculatorMode.Engineer).IsVisible);
        Assert.True(shell.ModeTabs.Tabs.Single(t => t.Mode == CalculatorMode.Financial).IsVisible);

        shell.ModeTabs.SelectModeCommand.Execute(CalculatorMode.Financial);

        Assert.Equal("Financial", shell.ActiveView);
        Assert.True(shell.ModeTabs.Tabs.Single(t => t.Mode == CalculatorMode.Financial).IsActive);
    }

    [Fact]
    public void A_damaged_settings_file_starts_on_the_defaults()
    {
        using var timer = new FreeTimerService(Path.Combine(_folder, "ft"), 3600, _ => { });
        // Malformed JSON, cut off before its closing brace: the shell starts on Simple, not on the
        // financial mode it names.
        var shell = StartShell("""{ "Version": "x", "DefaultMode": "financial" """, timer, LicenseTier.Paid);

        Assert.Equal("Simple", shell.ActiveView);
    }

    [Fact]
    public void Free_tier_mode_changes_arm_and_disarm_the_timer_and_navigate_back_rearms_it()
    {
        using var timer = new FreeTimerService(Path.Combine(_folder, "ft"), 3600, _ => { });
        var shell = StartShell("{}", timer, LicenseTier.Free);
        // A Free-tier shell on Simple arms the timer as soon as it is built.
        Assert.True(timer.IsArmed);

        shell.ModeTabs.SelectMode(CalculatorMode.Engineer);
        Assert.False(timer.IsArmed);

        // Going back to Simple arms the timer again.
        shell.NavigateBackCommand.Execute(null);
        Assert.Equal("Simple", shell.ActiveView);
        Assert.True(timer.IsArmed);
    }

    [Fact]
    public void At_zero_the_armed_timer_exits_with_code_3()
    {
        Directory.CreateDirectory(_folder);
        var sidecar = Path.Combine(_folder, "ft");
        // The sidecar holds the int 60 as raw bytes, matching the 60 given to the constructor; the
        // test then expects arming to exit at once with code 3 and leave the timer disarmed.
        File.WriteAllBytes(sidecar, BitConverter.GetBytes(60));
        var exitCode = 0;
        using var timer = new FreeTimerService(sidecar, 60, code => exitCode = code);

        timer.OnActiveModeChanged(false, new LicenseVerdict(LicenseTier.Free));

        Assert.Equal(3, exitCode);
        Assert.False(timer.IsArmed);
    }
}
