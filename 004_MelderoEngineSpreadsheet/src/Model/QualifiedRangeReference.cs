namespace Meldero.Engine.Spreadsheet.Model;

/// <summary>A range on a named sheet.</summary>
public readonly record struct QualifiedRangeReference(string Sheet, CellRange Range)
{
    /// <summary>The reference as formula text, e.g. <c>Sheet2!A1:B3</c>.</summary>
    public string ToText() => SheetName.Quote(Sheet) + SheetName.Separator + Range.ToA1();
}
