/*
 * Drives the School spreadsheet view model through the School rail, sharing one tape session and a
 * JSON settings store kept in a temporary folder for each test. Cells are typed by selecting,
 * starting an edit and committing it. Most tests start from a fixed column of scores in A1:A5 with
 * their average in A6, then cover recalculation, the formula bar, display of fractions and errors,
 * tabs, row edits, paste, charts, rules, the dependency overlay, fill, stored lists, CSV, saving,
 * autosave recovery and the tape. Each Open in a test uses the same folder, so a later instance
 * sees the files an earlier one left.
 */
using Meldero.Desktop.Input;
using Meldero.Desktop.Settings;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.School;
using Meldero.Desktop.ViewModels.School.Spreadsheet;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.Charts;
using Meldero.Engine.Spreadsheet.Edits;
using Meldero.Engine.Spreadsheet.Model;
using Xunit;

namespace Meldero.Tests.Desktop;

public sealed class SchoolSpreadsheetTests : IDisposable
{
    /// <summary>
    /// A fresh GUID for each test instance keeps repeated or parallel runs from sharing workbook or
    /// autosave files.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "meldero-sheet-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// One session for each test, so the store and push tests can read back the variables and tape
    /// entries the view model wrote.
    /// </summary>
    private readonly DesktopTapeSession _session = new();

    public void Dispose()
    {
        // The recursive delete removes saved workbooks and autosave files together, and is skipped
        // when the folder was never created.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>The surface as the School rail opens it, with its files beside a settings store.</summary>
    private SchoolSpreadsheetViewModel Open()
    {
        // The named settings argument points the store at the test's temporary folder, where the
        // workbook files then live.
        var school = new SchoolModeViewModel(_session, new DisplayFormatSettings(), settings: new JsonSettingsStore(_folder));
        school.NavigateToCommand.Execute(school.RailItems.Single(i => i.Kind == SchoolSurfaceKind.Spreadsheet));
        return (SchoolSpreadsheetViewModel)school.ActiveSurfaceContent!;
    }

    private static void Type(SchoolSpreadsheetViewModel vm, string a1, string text)
    {
        // CellAddress.Parse turns A1-style text into the column and row numbers SelectCell takes,
        // with column A as 1.
        var cell = CellAddress.Parse(a1);
        vm.SelectCell(cell.Column, cell.Row, false);
        vm.BeginEdit(text);
        vm.CommitEdit(0, 1);
    }

    private static SchoolSpreadsheetViewModel Scores(SchoolSpreadsheetViewModel vm)
    {
        // 3 + 5 + 8 + 10 + 4 = 30, so the average in A6 is 6.
        string[] values = ["3", "5", "8", "10", "4"];
        for (int i = 0; i < values.Length; i++) Type(vm, "A" + (i + 1), values[i]);
        Type(vm, "A6", "=AVERAGE(A1:A5)");
        return vm;
    }

    [Fact]
    public void Typed_cells_recalculate_the_average()
    {
        var vm = Scores(Open());
        // Formula results show one decimal place, so the average reads 6.0.
        Assert.Equal("6.0", vm.DisplayText("A6"));
        // Raising A1 by 10 makes the sum 40 and the average 8.
        Type(vm, "A1", "13");
        Assert.Equal("8.0", vm.DisplayText("A6"));
        Assert.True(vm.IsDirty);
    }

    [Fact]
    public void Formula_bar_colours_references_and_completes_function_names()
    {
        var vm = Open();
        vm.BeginEdit("=AV");
        // For the prefix AV the helper lists AVERAGE first; accepting it completes the name and
        // opens the bracket.
        Assert.Equal("AVERAGE", vm.HelperFunctions[0].Name);
        Assert.True(vm.AcceptHelper());
        Assert.Equal("=AVERAGE(", vm.EditText);
        vm.EditText += "A1:A5)";
        vm.CaretIndex = vm.EditText.Length;
        Assert.Contains(vm.FormulaRuns, r => r is { Kind: FormulaRunKind.Reference, Text: "A1:A5" });
    }

    [Fact]
    public void A_third_shows_as_a_fraction_and_division_by_zero_as_an_error()
    {
        var vm = Open();
        Type(vm, "B1", "=1/3");
        var third = vm.Cells.Single(c => c is { Column: 2, Row: 1 });
        // 1/3 is kept as a fraction; with fraction display off it falls back to the decimal 0.3.
        Assert.Equal(SheetCellKind.Fraction, third.Kind);
        Assert.Equal("1/3", vm.DisplayText("B1"));
        vm.FractionDisplay = false;
        Assert.Equal("0.3", vm.DisplayText("B1"));

        Type(vm, "A1", "4");
        Type(vm, "B2", "=A1/0");
        // Dividing by zero shows #DIV/0 in the cell, in the status line once selected, and as the
        // last working step.
        Assert.Equal("#DIV/0", vm.DisplayText("B2"));
        vm.SelectCell(2, 2, false);
        Assert.StartsWith("#DIV/0", vm.StatusText);
        Assert.Equal("#DIV/0", vm.Working[^1].Value);

        Type(vm, "B3", "=AVERGE(A1)");
        vm.SelectCell(2, 3, false);
        // For the misspelt AVERGE the status text points to AVERAGE.
        Assert.Contains("AVERAGE", vm.StatusText);
    }

    private static void Select(SchoolSpreadsheetViewModel vm, string from, string to)
    {
        var a = CellAddress.Parse(from);
        var b = CellAddress.Parse(to);
        vm.SelectCell(a.Column, a.Row, false);
        // The second call passes true, extending the selection from the first corner to a range.
        vm.SelectCell(b.Column, b.Row, true);
    }

    private static SheetCellVisual Cell(SchoolSpreadsheetViewModel vm, string a1)
    {
        var at = CellAddress.Parse(a1);
        // Single throws if the cell has no visual entry or more than one.
        return vm.Cells.Single(c => c.Column == at.Column && c.Row == at.Row);
    }

    [Fact]
    public void Sheet_tabs_are_added_renamed_and_deleted()
    {
        var vm = Open();
        vm.AddSheetCommand.Execute(null);
        Assert.Equal(2, vm.Tabs.Count);
        // A new sheet becomes the active tab.
        Assert.True(vm.Tabs[1].IsActive);

        vm.BeginRenameCommand.Execute(null);
        vm.RenameBuffer = "Marks";
        vm.CommitRenameCommand.Execute(null);
        Assert.Equal("Marks", vm.Tabs[1].Name);

        vm.BeginRenameCommand.Execute(null);
        vm.RenameBuffer = "bad name!";
        // A name with a space and ! is refused: an error is set and the sheet keeps the name
        // Marks.
        vm.CommitRenameCommand.Execute(null);
        Assert.NotEmpty(vm.SaveErrorMessage);
        Assert.Equal("Marks", vm.ActiveSheetName);

        vm.RequestDeleteSheetCommand.Execute(null);
        // Deleting goes through a confirm step before the tab is removed.
        Assert.True(vm.IsDeleteSheetConfirmOpen);
        vm.ConfirmDeleteSheetCommand.Execute(null);
        Assert.Single(vm.Tabs);
    }

    [Fact]
    public void Sort_and_row_edits_keep_the_formula_on_its_inputs()
    {
        var vm = Scores(Open());
        Select(vm, "A1", "A5");
        vm.SortCommand.Execute(true);
        // An ascending sort of A1:A5 gives 3, 4, 5, 8, 10.
        Assert.Equal(["3", "4", "5", "8", "10"], Enumerable.Range(1, 5).Select(r => vm.DisplayText("A" + r)));

        vm.SelectCell(1, 3, false);
        // Inserting a row at row 3 moves the formula to A7 and widens its range to A1:A6.
        vm.InsertRowCommand.Execute(null);
        Assert.Equal("=AVERAGE(A1:A6)", vm.RawInput(CellAddress.Parse("A7")));
        Type(vm, "A3", "30");
        // The new A3 = 30 makes the sum 60 over six cells, so the average is 10.
        Assert.Equal("10.0", vm.DisplayText("A7"));
        vm.SelectCell(1, 3, false);
        vm.DeleteRowCommand.Execute(null);
        // Deleting the row returns the formula to A6 over the five original values, 30 / 5 = 6.
        Assert.Equal("6.0", vm.DisplayText("A6"));
    }

    [Fact]
    public void Paste_special_values_drops_the_formula()
    {
        var vm = Scores(Open());
        vm.SelectCell(1, 6, false);
        vm.CopyCommand.Execute(null);
        vm.SelectCell(2, 1, false);
        vm.PasteSpecialCommand.Execute(PasteMode.ValuesOnly);
        Assert.Equal(SheetCellKind.Constant, Cell(vm, "B1").Kind);
        // A values-only paste stores the result as a constant, shown as 6 without the decimal
        // place a formula result gets.
        Assert.Equal("6", vm.DisplayText("B1"));
    }

    [Fact]
    public void The_selection_charts_as_a_histogram_and_a_scatter_with_a_gated_line()
    {
        var vm = Scores(Open());
        Select(vm, "A1", "A5");
        vm.SelectChartType(ChartType.Histogram);
        // There is one bar per bin, and the counts across all bars add up to the five values.
        Assert.Equal(vm.BinCount, vm.Chart!.Bars.Count);
        Assert.Equal(5, vm.Chart.Bars.Sum(b => b.Count));

        // B1:B5 get 2, 4, 6, 8, 10, giving an x–y pair on each row.
        for (int r = 1; r <= 5; r++) Type(vm, "B" + r, (2 * r).ToString());
        Select(vm, "A1", "B5");
        vm.TrainingMode = true;
        vm.SelectChartType(ChartType.Scatter);
        Assert.Equal(5, vm.Chart!.Points.Count);
        // In training mode the regression line stays hidden until it is unlocked.
        Assert.True(vm.IsRegressionGated);
        Assert.Null(vm.Chart.Line);
        vm.UnlockRegressionCommand.Execute(null);
        Assert.NotNull(vm.Chart!.Line);

        Select(vm, "A1", "A5");
        // A single column gives no scatter chart, only a summary text.
        Assert.Null(vm.Chart);
        Assert.NotEmpty(vm.ChartSummary);
    }

    [Fact]
    public void Data_bars_and_thresholds_change_the_cells()
    {
        var vm = Scores(Open());
        Select(vm, "A1", "A5");
        vm.AddDataBarCommand.Execute(null);
        vm.ThresholdValue = "5";
        vm.AddThresholdCommand.Execute(null);
        Assert.Equal(2, vm.RuleCards.Count);
        // A4 holds the largest value, 10, so its bar is full.
        Assert.Equal(1.0, Cell(vm, "A4").ConditionalFormat!.BarFraction);
        // A threshold of 5 highlights A3 = 8 but not A2 = 5, so a value equal to the threshold is
        // not highlighted.
        Assert.True(Cell(vm, "A3").ConditionalFormat!.ThresholdHighlight);
        Assert.False(Cell(vm, "A2").ConditionalFormat!.ThresholdHighlight);

        vm.ThresholdValue = "five";
        vm.AddThresholdCommand.Execute(null);
        // A threshold that is not a number adds no rule.
        Assert.Equal(2, vm.RuleCards.Count);
        vm.RemoveRule(vm.RuleCards[0].Id);
        Assert.Single(vm.RuleCards);
    }

    [Fact]
    public void The_precedent_overlay_shows_the_formula_inputs()
    {
        var vm = Scores(Open());
        vm.SelectCell(1, 6, false);
        vm.ToggleDependenciesCommand.Execute(null);
        // A6's precedents are column 1, rows 1 to 5, that is A1:A5.
        Assert.Contains(new SheetOverlayRange(1, 1, 1, 5), vm.DependencyOverlay!.PrecedentRanges);
        vm.SelectCell(1, 2, false);
        // Selecting A2 lists A6 as its dependent.
        Assert.Contains((1, 6), vm.DependencyOverlay!.DependentCells);
    }

    [Fact]
    public void Fill_sequence_writes_a_column()
    {
        var vm = Open();
        vm.SelectCell(3, 1, false);
        vm.OpenSequenceCommand.Execute(null);
        (vm.SequenceStart, vm.SequenceStep, vm.SequenceEnd) = ("1", "-2", "9");
        // Step −2 from 1 never reaches 9, and the preview says so.
        Assert.Contains("toward", vm.SequencePreview);
        vm.SequenceStep = "2";
        vm.SaveSequenceCommand.Execute(null);
        Assert.False(vm.IsModalOpen);
        // Step 2 from 1 to 9 writes 1, 3, 5, 7, 9 down column C from C1.
        Assert.Equal(["1", "3", "5", "7", "9"], Enumerable.Range(1, 5).Select(r => vm.DisplayText("C" + r)));
    }

    [Fact]
    public void A_stored_list_reads_back_through_the_shared_variables()
    {
        var vm = Scores(Open());
        Select(vm, "A1", "A5");
        vm.OpenStoreCommand.Execute(null);
        vm.StoreName = "scores";
        vm.CommitStoreCommand.Execute(null);
        // The stored name resolves in the session's shared context as a bag of the five values.
        Assert.Equal(5, _session.Context.ResolveVariable("scores")!.Value.AsBag.Count);
        Assert.Contains("scores", vm.VariableNames);

        vm.SelectCell(4, 1, false);
        vm.RecallCommand.Execute(null);
        // Recall writes the list down column D, starting at D1.
        Assert.Equal(["3", "5", "8", "10", "4"], Enumerable.Range(1, 5).Select(r => vm.DisplayText("D" + r)));
        vm.StoreName = "nothing";
        vm.RecallCommand.Execute(null);
        // Recalling an unknown name reports that name in the store message.
        Assert.Contains("nothing", vm.StoreMessage);
    }

    [Fact]
    public void Csv_export_imports_back()
    {
        // The export comes from one instance and is imported into a second one that shares the
        // folder.
        var csv = Scores(Open()).ExportCsv();
        var copy = Open();
        copy.OpenCsvImportCommand.Execute(null);
        copy.CsvText = csv;
        copy.CommitCsvImportCommand.Execute(null);
        Assert.Equal("10", copy.DisplayText("A4"));
        // A6 reads back as 6 with no decimal place, the way a constant displays.
        Assert.Equal("6", copy.DisplayText("A6"));
    }

    [Fact]
    public void A_saved_workbook_opens_again()
    {
        var vm = Scores(Open());
        Select(vm, "A1", "A5");
        vm.AddDataBarCommand.Execute(null);
        vm.AddSheetCommand.Execute(null);
        // The first sheet is named SHEET, so this cell on SHEET2 reads 6 × 2 = 12.
        Type(vm, "A1", "=SHEET!A6*2");
        var path = Path.Combine(_folder, "class.mwb");
        // Saving clears the dirty flag and names the document after the file.
        Assert.Equal(WorkbookSaveOutcome.Saved, vm.SavePath(path));
        Assert.False(vm.IsDirty);
        Assert.Equal("class.mwb", vm.DocumentName);

        var again = Open();
        Assert.Equal(WorkbookOpenOutcome.Opened, again.OpenPath(path));
        Assert.Equal("6.0", again.DisplayText("A6"));
        // The data-bar rule survives the save and reload.
        Assert.Single(again.RuleCards);
        again.SelectSheetCommand.Execute("SHEET2");
        Assert.Equal("12.0", again.DisplayText("A1"));
        // A missing file gives the Error outcome instead of an exception.
        Assert.Equal(WorkbookOpenOutcome.Error, again.OpenPath(Path.Combine(_folder, "missing.mwb")));
    }

    [Fact]
    public void After_a_forced_stop_the_autosave_is_offered()
    {
        // This instance is typed into and never saved, leaving its autosave in the shared folder.
        Scores(Open());
        var next = Open();
        // The next instance offers that one autosave; recovering it restores the average and
        // empties the list.
        Assert.Single(next.RecoveryItems);
        next.RecoveryItems[0].RecoverCommand.Execute(null);
        Assert.Equal("6.0", next.DisplayText("A6"));
        Assert.Empty(next.RecoveryItems);
    }

    [Fact]
    public void A_cell_is_pushed_to_the_tape()
    {
        var vm = Scores(Open());
        vm.SelectCell(1, 6, false);
        vm.PushToTapeCommand.Execute(null);
        Assert.True(vm.IsPushedToTape);
        var entry = _session.Tape.Entries[^1];
        // The pushed entry carries the display text 6.0 and the decimal value 6.
        Assert.Equal("6.0", entry.DisplayString);
        Assert.Equal(6m, entry.Value!.Value.AsDecimal);
    }
}
