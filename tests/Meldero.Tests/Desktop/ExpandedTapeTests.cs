/*
 * Composes the desktop program as the app does, in a temp folder owned by each instance: settings
 * store, connectors, tape session, tape surfaces and main window. It then drives Simple mode into
 * the expanded tape and checks rows, totals, search, printing, edits, currency profiles and the
 * profile manager. Most cases begin through Expand, so they start with items 15 and 80 and a grand
 * total of 95. The folder holds settings, profiles, currency cache and printer output, and Dispose
 * deletes it after stopping the timer.
 */
using Meldero.Desktop.Connectors;
using Meldero.Desktop.Input;
using Meldero.Desktop.Licensing;
using Meldero.Desktop.Settings;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.Tape;
using Meldero.Engine.Connectors.Currency;
using Meldero.StandIns;
using Xunit;

namespace Meldero.Tests.Desktop;

/// <summary>The expanded tape, its currency conversion and the tape profiles, composed as App composes them.</summary>
public sealed class ExpandedTapeTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per case, so every case gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("meldero-tape").FullName;
    private readonly FreeTimerService _timer;

    public ExpandedTapeTests()
    {
        // The callback does nothing, so timer events have no effect here.
        _timer = new FreeTimerService(Path.Combine(_folder, "ft"), 3600, _ => { });
    }

    public void Dispose()
    {
        _timer.Dispose();
        Directory.Delete(_folder, true);
    }

    private sealed record Program(MainWindowViewModel Shell, TapeSurfaces Surfaces, DesktopConnectors Connectors, DesktopTapeSession Session, SettingsRoot Settings);

    /// <summary>App.OnFrameworkInitializationCompleted's composition, with the Simple arm's view model as the mode's view.</summary>
    private Program Start(string? rateHost = null)
    {
        var store = new JsonSettingsStore(_folder);
        // Settings are loaded before the rate host override so the override lands on the loaded
        // object.
        store.Load();
        if (rateHost is not null)
            store.Settings.CurrencyRateHost = rateHost;
        var connectors = new DesktopConnectors(store.Settings, _folder);
        var session = new DesktopTapeSession(connectors.Registry, connectors.Context);
        // shell starts as null because TapeSurfaces takes a getter for it before it exists; the
        // lambda reads it only later, after assignment.
        MainWindowViewModel? shell = null;
        var surfaces = new TapeSurfaces(session, store.Settings.NumberFormat,
            new JsonTapeProfilesStore(_folder),
            new CurrencyRateService(connectors.Registry, connectors.Context),
            new ExpandedTapePrinter(connectors.Registry, connectors.Context), () => shell);
        shell = new MainWindowViewModel(
            _ => new SimpleModeViewModel(new TapeViewModel(session), session, store.Settings.NumberFormat, null, surfaces.Chrome),
            _timer, new LicenseVerdict(LicenseTier.Paid), store.Settings);
        return new Program(shell, surfaces, connectors, session, store.Settings);
    }

    private static void Type(ICalculatorInput machine, string keys)
    {
        foreach (var key in keys)
        {
            // Any character without its own case is treated as a digit, key − '0', so only 0–9 and
            // + - * = . are meaningful.
            machine.Execute(key switch
            {
                '+' => new CalcCommand.Operator(OperatorKind.Add),
                '-' => new CalcCommand.Operator(OperatorKind.Subtract),
                '*' => new CalcCommand.Operator(OperatorKind.Multiply),
                '=' => new CalcCommand.Equal(),
                '.' => new CalcCommand.DecimalPoint(),
                _ => new CalcCommand.Digit(key - '0'),
            });
        }
    }

    /// <summary>Computes 12+3 and 20*4 in Simple mode and presses the docked tape's expand button.</summary>
    private static ExpandedTapeSurfaceViewModel Expand(Program program)
    {
        var simple = Assert.IsType<SimpleModeViewModel>(program.Shell.ActiveView);
        // Two items are computed: 12+3 = 15 and 20*4 = 80, for a grand total of 95.
        Type(simple.Machine, "12+3=20*4=");
        simple.DockedTape.ExpandCommand!.Execute(null);
        return Assert.IsType<ExpandedTapeSurfaceViewModel>(program.Shell.ActiveView);
    }

    [Fact]
    public void Expand_shows_the_simple_results_its_keys_add_rows_recall_fills_the_calculator_and_back_returns()
    {
        var program = Start();
        var surface = Expand(program);
        var tape = surface.Tape;

        // A Grand total row always closes the lines, and the multiplication shows as ×.
        Assert.Equal(["12+3", "20×4", "Grand total"], tape.Lines.Select(l => l.Title));
        // Items 2, average 95/2 = 47.5, footer = grand total 95.
        Assert.Equal(("2", "47.5", "95"), (tape.ItemsText, tape.AverageValueText, tape.FooterText));

        // Typing on the surface's own machine adds a third item, 10, raising the total to 105.
        Type(surface.Machine, "5*2=");
        Assert.Equal(3, tape.ItemsCount);
        Assert.Equal(105m, tape.GrandTotalValue);
        // AC clears the entry; the grand total is the tape's and stays.
        surface.Machine.Execute(new CalcCommand.AllClear());
        Assert.Equal(("105", 3), (surface.Machine.State.GrandTotal.Text, surface.Machine.State.ItemCount));

        tape.Recall(tape.Lines[1]);
        // Recalling the second line puts its 80 on the display.
        Assert.Equal("80", surface.Machine.State.DisplayValue.Text);

        program.Shell.NavigateBackCommand.Execute(null);
        Assert.IsType<SimpleModeViewModel>(program.Shell.ActiveView);
    }

    [Fact]
    public async Task Search_filters_copy_text_print_preview_roll_and_print_reaches_the_printer()
    {
        var program = Start();
        var tape = Expand(program).Tape;

        tape.ToggleSearchCommand.Execute(null);
        // Only rows matching "×" stay flagged here, and the count reads "1 of 2". The plain-text
        // copy leaves out the unmatched 12+3.
        tape.SearchText = "×";
        Assert.Equal([false, true, true], tape.Lines.Select(l => l.MatchesSearch));
        Assert.Equal("1 of 2", tape.RecordCountText);
        var text = tape.ToPlainText();
        Assert.Contains("20×4 = 80", text);
        Assert.DoesNotContain("12+3", text);

        // Print preview rolls only the visible rows: the filtered item and the grand total as GT.
        tape.IsPrintPreview = true;
        Assert.True(tape.IsExpandedTape);
        Assert.Equal([("20×4", "80"), ("GT", "95")], tape.VisibleRolls.Select(r => (r.Label, r.ValueText)));

        await tape.PrintTapeCommand.ExecuteAsync(null);
        // The job goes to the printer connector's file. "GT" + 44 spaces + "95" fills the 48
        // columns exactly (2 + 44 + 2).
        var printed = System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(program.Connectors.Printer.Path));
        // One job framed by the connector, laid out to the 48 columns the printer's probe answers.
        Assert.StartsWith("\u001b@\u001ba\u0001", printed);
        Assert.Contains("\n" + new string('-', 48) + "\n", printed);
        Assert.Contains("GT" + new string(' ', 44) + "95", printed);
        Assert.Equal("Sent to printer", tape.PrintStatusText);
    }

    [Fact]
    public void Editing_a_value_shows_old_and_new_and_recomputes_notes_tag_a_row_and_delete_updates_totals()
    {
        var tape = Expand(Start()).Tape;
        var first = tape.Lines[0];
        var second = tape.Lines[1];

        // BeginEdit loads the expression. Committing recomputes 100+5 = 105, keeps the old 15 for
        // display, and the footer becomes 105 + 80 = 185.
        tape.BeginEdit(first);
        Assert.Equal("12+3", first.EditText);
        first.EditText = "100+5";
        tape.CommitEdit(first);
        Assert.Equal(("15", "105", true), (first.OldValueText, first.ValueText, first.ShowsRecomputedValue));
        Assert.Equal("185", tape.FooterText);

        second.Inner.NoteText = "lunch";
        second.Inner.NoteTags = "food, #work";
        tape.SaveNote(second);
        // Tags "food, #work" become "#food #work" and are joined to the note with " · ".
        Assert.Equal("lunch · #food #work", second.DetailText);
        Assert.Equal("20×4 = 80  (lunch · #food #work)", ExpandedTapeViewModel.RowText(second));

        // Deleting a row recomputes the totals: one item, 80.
        tape.DeleteRow(first);
        Assert.Equal(["20×4", "Grand total"], tape.Lines.Select(l => l.Title));
        Assert.Equal(("1", "80"), (tape.ItemsText, tape.FooterText));
    }

    [Fact]
    public async Task Currency_profile_converts_the_grand_total_and_with_the_host_stopped_the_cached_rate_is_stale()
    {
        // Port 0 lets the server pick a free port, and its address becomes the currency rate host.
        var rates = new RatesServer(0, RatesServer.DefaultDataFile);
        var program = Start(rates.Address.ToString());
        var tape = Expand(program).Tape;

        var manager = program.Surfaces.OpenProfileManager(tape);
        // A null profile opens the editor for a new one; saving returns to the manager.
        var editor = program.Surfaces.OpenProfileEditor(manager, null);
        editor.Name = "Trip";
        editor.AddTarget("USD");
        editor.AddTarget("CZK");
        editor.SaveCommand.Execute(null);
        Assert.Same(manager, program.Shell.ActiveView);
        var trip = tape.Currency!.ProfileMenuItems.Single(m => m.Name == "Trip");

        await tape.SelectProfileCommand.ExecuteAsync(trip.Id);
        var usd = tape.Currency.Targets[0];
        // 95 × 1.0845 = 103.0275, shown as $103.03.
        Assert.Equal(("1.0845", "$103.03", false), (usd.RateText, usd.ConvertedText, usd.IsStale));
        Assert.Equal("CONVERTED · ECB 1.0845 / 24.3120", tape.ConversionHeaderText);
        Assert.Equal("Trip · € → $", tape.CurrencyChipText);

        // The host stops; yesterday's cached USD rate answers, stale; CZK has none left: "—".
        rates.Dispose();
        new FileCurrencyCacheStore(_folder).Save(new CurrencyCacheEntry
        {
            BaseCurrency = "EUR", QuoteCurrency = "USD", Rate = 1.1m, FetchedAt = DateTimeOffset.Now.AddDays(-1),
        });
        File.Delete(Path.Combine(_folder, "CurrencyCache", "EUR-CZK.json"));
        await tape.RefreshCurrencyAsync();
        Assert.Equal(("1.1000", "$104.50", true), (usd.RateText, usd.ConvertedText, usd.IsStale));
        Assert.Equal(("—", "—"), (tape.Currency.Targets[1].RateText, tape.Currency.Targets[1].ConvertedText));
    }

    [Fact]
    public async Task Offline_currency_converts_with_the_cached_rate_without_asking_the_host()
    {
        using var rates = new RatesServer(0, RatesServer.DefaultDataFile);
        var program = Start(rates.Address.ToString());
        // Offline is set before the profile is used, so the cached 1.1 is used and marked stale
        // while the host is still running. GBP has no cache entry, so it shows "—".
        program.Settings.OfflineCurrency = true;
        new FileCurrencyCacheStore(_folder).Save(new CurrencyCacheEntry
        {
            BaseCurrency = "EUR", QuoteCurrency = "USD", Rate = 1.1m, FetchedAt = DateTimeOffset.Now.AddDays(-1),
        });
        var tape = Expand(program).Tape;
        var editor = program.Surfaces.OpenProfileEditor(program.Surfaces.OpenProfileManager(tape), null);
        editor.AddTarget("USD");
        editor.AddTarget("GBP");
        editor.SaveCommand.Execute(null);

        // The profile saved without a name is listed as "Untitled profile".
        await tape.SelectProfileCommand.ExecuteAsync(tape.Currency!.ProfileMenuItems.Single(m => m.Name == "Untitled profile").Id);
        Assert.Equal(("1.1000", true), (tape.Currency.Targets[0].RateText, tape.Currency.Targets[0].IsStale));
        Assert.Equal("—", tape.Currency.Targets[1].RateText);
    }

    [Fact]
    public void Profile_manager_new_edit_duplicate_default_reorder_delete_export_and_import()
    {
        var program = Start();
        var manager = program.Surfaces.OpenProfileManager();

        program.Surfaces.OpenProfileEditor(manager, null).SaveCommand.Execute(null);
        Assert.Equal("Untitled profile", manager.Rows.Single().Name);

        var editor = program.Surfaces.OpenProfileEditor(manager, manager.Rows[0].Profile);
        editor.Name = "Travel";
        editor.BaseCurrencyCode = "USD";
        editor.Decimals = 3;
        // AddTarget returns the new target so it can be made manual; a manual rate shows the
        // "Manual rates" chip.
        editor.AddTarget("EUR").IsManual = true;
        editor.Targets[0].ManualRateText = "0.92";
        editor.SaveCommand.Execute(null);
        var row = manager.Rows.Single();
        Assert.Equal(("Travel", "USD → EUR", "Manual rates", 3), (row.Name, row.Summary, row.RateChipText, row.Profile.Decimals));
        Assert.Equal(0.92m, row.Profile.Targets[0].ManualRate);
        // Whole-number display is offered, and a rate of more than four places survives a later edit.
        editor = program.Surfaces.OpenProfileEditor(manager, row.Profile);
        // The six-place rate and zero decimals are saved in separate edits, and both are kept.
        editor.Targets[0].ManualRateText = "0.923456";
        editor.SaveCommand.Execute(null);
        editor = program.Surfaces.OpenProfileEditor(manager, manager.Rows.Single().Profile);
        editor.Decimals = 0;
        editor.SaveCommand.Execute(null);
        row = manager.Rows.Single();
        Assert.Equal((0, 0.923456m), (row.Profile.Decimals, row.Profile.Targets[0].ManualRate));

        manager.DuplicateRowCommand.Execute(row);
        // The copy is made default and then moved first; the original loses the default flag.
        manager.SetDefaultRowCommand.Execute(manager.Rows[1]);
        manager.ApplyReorder([manager.Rows[1].Id, manager.Rows[0].Id]);
        Assert.Equal([("Travel (copy)", true), ("Travel", false)], manager.Rows.Select(r => (r.Name, r.IsDefault)));

        string? exported = null;
        // Export hands its JSON to the event, captured before the delete so it still holds both
        // profiles.
        manager.ExportAllRequested += (_, json) => exported = json;
        manager.ExportAllCommand.Execute(null);
        manager.DeleteRowCommand.Execute(manager.Rows[1]);
        Assert.Equal("1 profile · stored on this device", manager.FooterCountText);

        // Import returns 2 and adds both profiles beside the remaining default, without taking the
        // default flag and with fresh distinct ids.
        Assert.Equal(2, manager.ImportJson(exported!));
        Assert.Equal([("Travel (copy)", true), ("Travel (copy)", false), ("Travel", false)], manager.Rows.Select(r => (r.Name, r.IsDefault)));
        Assert.Equal(3, manager.Rows.Select(r => r.Id).Distinct().Count());
        // Kept beside the settings: a new start reads them back.
        Assert.Equal(manager.Rows.Select(r => r.Name), new JsonTapeProfilesStore(_folder).GetAll().Select(p => p.Name));

        manager.BackCommand.Execute(null);
        Assert.IsType<SimpleModeViewModel>(program.Shell.ActiveView);
    }

    [Fact]
    public void Malformed_profile_json_is_refused_and_a_damaged_profiles_file_starts_empty()
    {
        var program = Start();
        var manager = program.Surfaces.OpenProfileManager();
        // Truncated JSON throws and adds no row.
        Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => manager.ImportJson("{ \"Name\": "));
        Assert.Empty(manager.Rows);

        File.WriteAllText(Path.Combine(_folder, "tape-profiles.json"), "[{ broken");
        // A damaged profiles file reads back as an empty list instead of throwing.
        Assert.Empty(new JsonTapeProfilesStore(_folder).GetAll());
    }
}
