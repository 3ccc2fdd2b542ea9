/*
 * Checks recalculation across sheets, error codes for cycles and bad formulas, and how row edits,
 * sheet renames, sort, sequence and fill rewrite the stored formula text. Num and Raw read back a
 * cell's value and its formula source.
 */
using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Spreadsheet.Recalc;
using Xunit;

namespace Meldero.Tests.Spreadsheet;

public class WorkbookTests
{
    internal static decimal Num(SheetModel sheet, string a1)
    {
        Value v = sheet.GetCellValue(CellAddress.Parse(a1));
        // Values of BigInteger kind are converted so that every check compares decimals.
        return v.Kind == ValueKind.BigInteger ? (decimal)v.AsBigInteger : v.AsDecimal;
    }

    /// <summary>
    /// The cast throws for a cell that does not hold a formula. The returned text has no leading
    /// "=".
    /// </summary>
    private static string Raw(SheetModel sheet, string a1) =>
        ((CellContent.FormulaContent)sheet.GetCellContent(CellAddress.Parse(a1))).RawText;

    [Fact]
    public void SumAndCrossSheetReferenceRecalculateWhenAPrecedentChanges()
    {
        var book = new Workbook(5, 5);
        SheetModel main = book.Sheets[0];
        SheetModel data = book.AddSheet("Data");
        main.SetCell("A1", "1");
        main.SetCell("A2", "2");
        main.SetCell("A3", "3");
        main.SetCell("A4", "=SUM(A1:A3)");
        data.SetCell("B1", "=SHEET!A4*2");
        Assert.Equal(6m, Num(main, "A4"));
        Assert.Equal(12m, Num(data, "B1"));

        main.SetCell("A2", "10");
        // 1 + 10 + 3 = 14, and the dependent cell on the other sheet becomes 14 × 2 = 28.
        Assert.Equal(14m, Num(main, "A4"));
        Assert.Equal(28m, Num(data, "B1"));
    }

    [Fact]
    public void CycleDivisionByZeroAndBadFormulaGiveTheirErrors()
    {
        var sheet = new SheetModel(5, 5);
        sheet.SetCell("A1", "=B1");
        sheet.SetCell("B1", "=A1");
        sheet.SetCell("C1", "=1/0");
        sheet.SetCell("D1", "=1+");
        Assert.Equal(CellErrorCode.Cycle, sheet.GetCellError(CellAddress.Parse("A1"))?.Code);
        Assert.Equal(CellErrorCode.DivideByZero, sheet.GetCellError(CellAddress.Parse("C1"))?.Code);
        // The incomplete "=1+" reports CellErrorCode.Name, as this assertion expects.
        Assert.Equal(CellErrorCode.Name, sheet.GetCellError(CellAddress.Parse("D1"))?.Code);
    }

    [Fact]
    public void RowEditsRenameSortAndSequenceRewriteTheSheet()
    {
        var book = new Workbook(5, 10);
        SheetModel sheet = book.Sheets[0];
        SheetModel other = book.AddSheet("Data");
        sheet.SetCell("A1", "3");
        sheet.SetCell("A2", "1");
        sheet.SetCell("A3", "2");
        sheet.SetCell("B1", "=SUM(A1:A3)+Data!A1");
        sheet.InsertRows(2);
        // Inserting a row inside A1:A3 extends the range end to A4. The reference to the other
        // sheet is unchanged.
        Assert.Equal("SUM(A1:A4)+Data!A1", Raw(sheet, "B1"));
        sheet.DeleteRows(2);
        Assert.Equal("SUM(A1:A3)+Data!A1", Raw(sheet, "B1"));

        book.RenameSheet("Data", "Input");
        Assert.Equal("SUM(A1:A3)+Input!A1", Raw(sheet, "B1"));
        // The lower-case "input" finds the renamed sheet, so the lookup ignores case.
        Assert.Same(other, book.GetSheet("input"));

        sheet.Sort(CellRange.Parse("A1:A3"), 1, ascending: true);
        // The values 3, 1, 2 sort to 1, 2, 3.
        Assert.Equal([1m, 2m, 3m], new[] { Num(sheet, "A1"), Num(sheet, "A2"), Num(sheet, "A3") });

        sheet.Sequence("x*x", "x", 1, 3, 1, CellAddress.Parse("C1"));
        // x*x for x = 1, 2, 3 fills C1:C3 with 1, 4 and 9.
        Assert.Equal([1m, 4m, 9m], new[] { Num(sheet, "C1"), Num(sheet, "C2"), Num(sheet, "C3") });
        sheet.SetCell("D1", "=C1+$A$1");
        sheet.Fill(CellAddress.Parse("D1"), CellRange.Parse("D2:D3"));
        Assert.Equal("C3+$A$1", Raw(sheet, "D3"));
        // The relative C1 moves down to C3 while $A$1 stays fixed. 9 plus the sorted A1 value of 1
        // gives 10.
        Assert.Equal(10m, Num(sheet, "D3"));
    }

    [Fact]
    public void DeletingRowsAtTheEndOfASummedRangeLeavesTheRowBelowOut()
    {
        var sheet = new SheetModel(5, 10);
        sheet.SetCell("A1", "3");
        sheet.SetCell("A2", "1");
        sheet.SetCell("A3", "2");
        sheet.SetCell("A4", "5");
        sheet.SetCell("B1", "=SUM(A1:A3)");
        sheet.DeleteRows(2, 2);
        // The expected 3 is the surviving A1. A result of 8 would mean the 5 moved up from A4 had
        // been pulled into the shrunken range.
        Assert.Equal(3m, Num(sheet, "B1"));
    }
}
