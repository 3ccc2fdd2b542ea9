/*
 * Tests for the desktop settings window and the features it drives. Each settings test builds the
 * settings and main-window view models over a fresh temporary folder through Open, then drives
 * commands or properties. It checks either the live effects or what a second Open over the same
 * folder reads back, which stands in for a restart. The live effects are recorded appearance
 * calls, format-change callbacks, tab visibility and the desktop entry file. Other tests check the
 * store-review prompt's launch counting against a JSON state file and the update check against an
 * UpdateFixture server. Dispose removes the folder recursively.
 */
using System.Globalization;
using Meldero.Desktop;
using Meldero.Desktop.Input;
using Meldero.Desktop.Integration;
using Meldero.Desktop.Licensing;
using Meldero.Desktop.Resources;
using Meldero.Desktop.Settings;
using Meldero.Desktop.StoreReview;
using Meldero.Desktop.Updater;
using MagicWand.Core.Models;
using Meldero.Tests.MagicWand;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.Settings;
using Xunit;

namespace Meldero.Tests.Desktop;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance, and xUnit makes a new instance for each test, so no test sees
    /// another's settings, timer sidecar or applications folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "meldero-settings-" + Guid.NewGuid());
    /// <summary>
    /// Filled by RecordingSwitch in call order; the appearance test compares the whole list, so
    /// both order and count matter.
    /// </summary>
    private readonly List<string> _switched = new();
    /// <summary>
    /// Raised by the callback handed to CreateSettingsWindowViewModel; the number-format test
    /// expects one raise per applied change.
    /// </summary>
    private int _formatChanges;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Stands in for the live appearance switch: theme, accent and shape calls are logged as text
    /// into the shared list, while SetLanguage reports success and logs nothing.
    /// </summary>
    private sealed class RecordingSwitch(List<string> calls) : ILiveAppearanceSwitch
    {
        public void SwapAccent(int accentIndex) => calls.Add("accent " + accentIndex);
        public void SetTheme(string theme) => calls.Add("theme " + theme);
        public bool SetLanguage(CultureInfo culture) => true;
        public void SetButtonShape(ButtonShape shape) => calls.Add("shape " + shape);
    }

    /// <summary>
    /// Builds the graph the app builds: it loads the JSON store, creates a timer whose sidecar is
    /// "ft" and whose exit callback does nothing, and creates a Paid-tier main window over the
    /// loaded settings. A second call over the same folder acts as a restart, and the caller must
    /// dispose the returned timer.
    /// </summary>
    private (SettingsWindowViewModel Settings, MainWindowViewModel Main, FreeTimerService Timer) Open()
    {
        var store = new JsonSettingsStore(_folder);
        store.Load();
        var timer = new FreeTimerService(Path.Combine(_folder, "ft"), 3600, _ => { });
        var main = new MainWindowViewModel(mode => mode.ToString(), timer, new LicenseVerdict(LicenseTier.Paid), store.Settings);
        // The entry is written under the test's own applications folder, and its Exec path is the
        // one the registration test later finds in the file.
        var registration = new DesktopEntryCalculatorRegistration(Path.Combine(_folder, "applications"), "/opt/meldero/Meldero.Desktop");
        return (App.CreateSettingsWindowViewModel(store, new RecordingSwitch(_switched), registration, main, () => _formatChanges++),
            main, timer);
    }

    [Fact]
    public void Appearance_switches_live_and_the_choices_hold_after_a_restart()
    {
        var (window, _, timer) = Open();
        // The block ends the first run and disposes its timer before the second Open reads the
        // saved choices back.
        using (timer)
        {
            window.Settings.ApplyThemeCommand.Execute("dark");
            window.ApplyAccentCommand.Execute(2);
            window.ApplyButtonShapeCommand.Execute(ButtonShape.Square);
        }

        // Each command reached the switch exactly once, in the order executed.
        Assert.Equal(["theme dark", "accent 2", "shape Square"], _switched);
        var (again, _, timer2) = Open();
        using (timer2)
        {
            Assert.Equal("dark", again.Settings.Theme);
            // Accent index 2 from the first run comes back as the third swatch being selected.
            Assert.True(again.AccentSwatches[2].IsSelected);
            Assert.Equal(ButtonShape.Square, again.ButtonShape);
        }
    }

    [Fact]
    public void Decimal_comma_and_grouping_change_the_number_format_Simple_mode_formats_with()
    {
        var (window, _, timer) = Open();
        using var _ = timer;

        window.Settings.ApplyDecimalSeparatorCommand.Execute(DecimalSeparatorChoice.Comma);
        window.Settings.ApplyDigitGroupingCommand.Execute(DigitGrouping.Space);

        // Two applied changes, decimal separator and grouping, so two raises of the format
        // callback.
        Assert.Equal(2, _formatChanges);
        Assert.Equal("1 234 567,89", window.Settings.NumberPreview);
        // The formatter built from Root.NumberFormat shows that Simple mode uses the same choices:
        // 1234.5 formats as "1 234,5" with a space group and a comma decimal.
        Assert.Equal("1 234,5", new DisplayNumberFormatter(window.Settings.Root.NumberFormat).Format(1234.5m).Text);
    }

    [Fact]
    public void A_mode_turned_off_loses_its_tab_and_defaults_applied_hold_after_a_restart()
    {
        var (window, main, timer) = Open();
        using (timer)
        {
            // Hiding the row hides the main window's tab at once, before any apply command.
            window.ModesShown.Single(r => r.Mode == CalculatorMode.Engineer).IsShown = false;
            Assert.False(main.ModeTabs.Tabs.Single(t => t.Mode == CalculatorMode.Engineer).IsVisible);

            window.Settings.DefaultMode = "Financial";
            window.SimplePrecision = 4;
            window.Settings.DefaultDisplayMode = DisplayNumberMode.Fix;
            window.Settings.DefaultRoundingMode = Meldero.Engine.Leibniz.Display.RoundingMode.Down;
            // Default mode, precision, display mode and rounding are set first and then committed
            // together by this command.
            window.Settings.ApplyGeneralCommand.Execute(null);
        }

        var (_, restarted, timer2) = Open();
        using (timer2)
        {
            Assert.Equal("Financial", restarted.ActiveView);
            Assert.False(restarted.ModeTabs.Tabs.Single(t => t.Mode == CalculatorMode.Engineer).IsVisible);
        }
        // A fresh store reads the file itself rather than any view model's copy.
        var stored = new JsonSettingsStore(_folder);
        stored.Load();
        // Precision 4, Fix display and rounding Down: 2.44449 is cut to 2.4444, where half-up
        // rounding would give 2.4445.
        Assert.Equal("2.4444", new DisplayNumberFormatter(stored.Settings.NumberFormat).Format(2.44449m).Text);
    }

    [Fact]
    public void The_last_shown_mode_cannot_be_turned_off()
    {
        var (window, main, timer) = Open();
        using var _ = timer;

        // Tries to hide every row in turn; the assertions show the last one refuses and keeps its
        // tab visible.
        foreach (var row in window.ModesShown)
            row.IsShown = false;

        Assert.Single(window.ModesShown, r => r.IsShown);
        Assert.Single(main.ModeTabs.Tabs, t => t.IsVisible);
    }

    [Fact]
    public void Registers_as_default_calculator_normal_then_fast_reads_it_back_and_unregisters()
    {
        var (window, _, timer) = Open();
        using var _ = timer;
        var system = window.Settings;
        var entry = Path.Combine(_folder, "applications", DesktopEntryCalculatorRegistration.FileName);

        // Setting the flag writes the entry at once; with fast mode off, the Exec line quotes the
        // path and ends right after --calculator-only.
        system.DefaultCalculatorRegistered = true;
        Assert.Contains("Exec=\"/opt/meldero/Meldero.Desktop\" --calculator-only\n", File.ReadAllText(entry));
        // Turning on fast mode rewrites the entry with --fast appended.
        system.DefaultCalculatorFastMode = true;
        Assert.Contains("--calculator-only --fast", File.ReadAllText(entry));
        // Re-reads the file, so both flags now come from disk rather than from the setters.
        system.ReadDefaultCalculator();
        Assert.True(system.DefaultCalculatorRegistered && system.DefaultCalculatorFastMode);

        // Unregistering deletes the entry and sets the status text.
        system.DefaultCalculatorRegistered = false;
        Assert.False(File.Exists(entry));
        Assert.Equal("Meldero is not the default calculator.", system.DefaultCalculatorStatus);
    }

    [Fact]
    public void An_entry_of_another_program_reads_as_other()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_folder, "applications")).FullName;
        // A foreign entry with another Exec; Read must report RegisteredOther and name the program
        // taken from that Exec line.
        File.WriteAllText(Path.Combine(folder, DesktopEntryCalculatorRegistration.FileName), "[Desktop Entry]\nExec=gnome-calculator\n");

        Assert.Equal(new DefaultCalculatorStatus(DefaultCalculatorState.RegisteredOther, "gnome-calculator"),
            new DesktopEntryCalculatorRegistration(folder, "/opt/meldero/Meldero.Desktop").Read());
    }

    [Fact]
    public async Task After_the_fifth_start_the_store_review_is_requested_and_its_unavailable_answer_recorded()
    {
        var store = new JsonReviewStateStore(Path.Combine(_folder, "review-state.json"));
        var prompt = new StoreReviewPrompt(store, new UnavailableStoreReviewLauncher());

        // Every call counts one launch; the launches before LaunchesBeforeRequest return null, and
        // the next one asks the launcher, which answers Unavailable.
        for (var start = 1; start < StoreReviewPrompt.LaunchesBeforeRequest; start++)
            Assert.Null(await prompt.OnLaunchAsync(CancellationToken.None));
        Assert.Equal(StoreReviewOutcome.Unavailable, await prompt.OnLaunchAsync(CancellationToken.None));

        var state = store.Load();
        // Five launches, one request and the Unavailable outcome were saved to the state file.
        Assert.Equal((5, 1, StoreReviewOutcome.Unavailable), (state.LaunchCount, state.RequestCount, state.LastOutcome));
    }

    [Fact]
    public async Task The_review_is_requested_at_most_three_times_and_never_after_a_submitted_review()
    {
        var store = new JsonReviewStateStore(Path.Combine(_folder, "review-state.json"));
        // Seeded at the request limit with enough launches: no further request is made.
        store.Save(new ReviewState { LaunchCount = 9, RequestCount = StoreReviewPrompt.MaxRequests });
        var prompt = new StoreReviewPrompt(store, new UnavailableStoreReviewLauncher());
        Assert.Null(await prompt.OnLaunchAsync(CancellationToken.None));

        // A submitted review also stops requests, even though requests remain.
        store.Save(new ReviewState { LaunchCount = 9, RequestCount = 1, LastOutcome = StoreReviewOutcome.Submitted });
        Assert.Null(await prompt.OnLaunchAsync(CancellationToken.None));
    }

    private static MainWindowViewModel Shell(SettingsRoot settings, FreeTimerService timer)
        => new(mode => mode.ToString(), timer, new LicenseVerdict(LicenseTier.Paid), settings);

    [Fact]
    public async Task A_newer_version_on_the_update_server_shows_the_notice_whose_install_applies_it()
    {
        using var fx = new UpdateFixture();
        var package = UpdateFixture.Zip(("UPDATE-NOTE.txt", "v2"));
        fx.Files["package.zip"] = package;
        // The manifest lists 2.0.0 with the package URL and its SHA-256; in the triple-dollar raw
        // string, JSON braces stand as they are and only {{{...}}} interpolates.
        fx.ServeManifest("2.0.0", $$$"""{"full":{"url":"{{{fx.Url}}}package.zip","checksum":"{{{UpdateFixture.Sha256(package)}}}"}}""");
        using var timer = new FreeTimerService(Path.Combine(_folder, "ft"), 3600, _ => { });
        var settings = new SettingsRoot { UpdateManifestUrl = fx.Url + "manifest.json" };
        var main = Shell(settings, timer);
        // MagicWand keeps its backup in the user's data folder under the install folder's name: a name of
        // this test's own, removed at the end.
        var install = Directory.CreateDirectory(Path.Combine(fx.Root, "meldero-" + Guid.NewGuid().ToString("N"))).FullName;
        // Must be built from the same folder name as install, so the finally block removes exactly
        // this test's backups.
        var backups = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MagicWand", "backups", Path.GetFileName(install));
        try
        {
            // Running 1.0.0 against the manifest's 2.0.0 with SelfUpdate, the check reports an
            // update and opens the notice on main.
            var status = await App.CheckForUpdateAsync(settings, UpdateCapability.SelfUpdate, new Version(1, 0, 0), install, main);

            Assert.Equal(UpdateCheckStatus.UpdateAvailable, status);
            Assert.True(main.UpdateNotice!.IsOpen);
            Assert.Equal("Meldero 2.0.0 is available.", main.UpdateNotice.Title);
            // Installing applies the package to the install folder; the extracted note holding
            // "v2" proves it.
            await main.UpdateNotice.InstallCommand.ExecuteAsync(null);
            Assert.Equal("v2", File.ReadAllText(Path.Combine(install, "UPDATE-NOTE.txt")));
        }
        finally
        {
            // Runs even when an assertion fails, since the backups sit in the shared user data
            // folder, not under the fixture.
            if (Directory.Exists(backups))
                Directory.Delete(backups, true);
        }
    }

    [Fact]
    public async Task An_older_version_shows_no_notice_and_with_auto_update_off_nothing_is_asked()
    {
        using var fx = new UpdateFixture();
        // The manifest offers 0.9.0, lower than the running 1.0.0.
        fx.ServeManifest("0.9.0", """{"full":{"url":"x","checksum":"sha256:00"}}""");
        using var timer = new FreeTimerService(Path.Combine(_folder, "ft"), 3600, _ => { });
        var settings = new SettingsRoot { UpdateManifestUrl = fx.Url + "manifest.json" };
        var main = Shell(settings, timer);

        Assert.Equal(UpdateCheckStatus.NoUpdateAvailable,
            await App.CheckForUpdateAsync(settings, UpdateCapability.NotifyOnly, new Version(1, 0, 0), fx.InstallDir, main));
        // With no update, the notice stays closed, and under NotifyOnly it offers no install.
        Assert.False(main.UpdateNotice!.IsOpen);
        Assert.False(main.UpdateNotice.CanInstall);

        settings.UpdaterAutoCheck = false;
        // With auto-check off, the check returns null rather than a status, even with SelfUpdate.
        Assert.Null(await App.CheckForUpdateAsync(settings, UpdateCapability.SelfUpdate, new Version(1, 0, 0), fx.InstallDir, main));
        // A Flatpak package gets no update capability for this manifest URL.
        Assert.Equal(UpdateCapability.None, UpdateEnvironment.CapabilityFor(UpdatePackageFormat.LinuxFlatpak, settings.UpdateManifestUrl));
    }
}
