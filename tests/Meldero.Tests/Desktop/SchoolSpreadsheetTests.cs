using Meldero.Desktop.Input;
using Meldero.Desktop.Settings;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.School;
using Meldero.Desktop.ViewModels.School.Spreadsheet;
using Meldero.Engine.Spreadsheet.Model;
using Xunit;

namespace Meldero.Tests.Desktop;

public sealed class SchoolSpreadsheetTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "meldero-sheet-" + Guid.NewGuid().ToString("N"));
    private readonly DesktopTapeSession _session = new();

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>The surface as the School rail opens it, with its files beside a settings store.</summary>
    private SchoolSpreadsheetViewModel Open()
    {
        var school = new SchoolModeViewModel(_session, new DisplayFormatSettings(), settings: new JsonSettingsStore(_folder));
        school.NavigateToCommand.Execute(school.RailItems.Single(i => i.Kind == SchoolSurfaceKind.Spreadsheet));
        return (SchoolSpreadsheetViewModel)school.ActiveSurfaceContent!;
    }

    private static void Type(SchoolSpreadsheetViewModel vm, string a1, string text)
    {
        var cell = CellAddress.Parse(a1);
        vm.SelectCell(cell.Column, cell.Row, false);
        vm.BeginEdit(text);
        vm.CommitEdit(0, 1);
    }

    private static SchoolSpreadsheetViewModel Scores(SchoolSpreadsheetViewModel vm)
    {
        string[] values = ["3", "5", "8", "10", "4"];
        for (int i = 0; i < values.Length; i++) Type(vm, "A" + (i + 1), values[i]);
        Type(vm, "A6", "=AVERAGE(A1:A5)");
        return vm;
    }

    [Fact]
    public void Typed_cells_recalculate_the_average()
    {
        var vm = Scores(Open());
        Assert.Equal("6.0", vm.DisplayText("A6"));
        Type(vm, "A1", "13");
        Assert.Equal("8.0", vm.DisplayText("A6"));
        Assert.True(vm.IsDirty);
    }

    [Fact]
    public void Formula_bar_colours_references_and_completes_function_names()
    {
        var vm = Open();
        vm.BeginEdit("=AV");
        Assert.Equal("AVERAGE", vm.HelperFunctions[0].Name);
        Assert.True(vm.AcceptHelper());
        Assert.Equal("=AVERAGE(", vm.EditText);
        vm.EditText += "A1:A5)";
        vm.CaretIndex = vm.EditText.Length;
        Assert.Contains(vm.FormulaRuns, r => r is { Kind: FormulaRunKind.Reference, Text: "A1:A5" });
        Assert.Equal(FormulaRunKind.Equals, vm.FormulaRuns[0].Kind);
    }

    [Fact]
    public void A_third_shows_as_a_fraction_and_division_by_zero_as_an_error()
    {
        var vm = Open();
        Type(vm, "B1", "=1/3");
        var third = vm.Cells.Single(c => c is { Column: 2, Row: 1 });
        Assert.Equal(SheetCellKind.Fraction, third.Kind);
        Assert.Equal("1/3", vm.DisplayText("B1"));
        vm.FractionDisplay = false;
        Assert.Equal("0.3", vm.DisplayText("B1"));

        Type(vm, "A1", "4");
        Type(vm, "B2", "=A1/0");
        Assert.Equal("#DIV/0", vm.DisplayText("B2"));
        vm.SelectCell(2, 2, false);
        Assert.StartsWith("#DIV/0", vm.StatusText);
    }
}
