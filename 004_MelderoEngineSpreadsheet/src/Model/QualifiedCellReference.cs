namespace Meldero.Engine.Spreadsheet.Model;

/// <summary>A cell on a named sheet.</summary>
public readonly record struct QualifiedCellReference(string Sheet, CellAddress Address)
{
    /// <summary>The reference as formula text, e.g. <c>Sheet2!A1</c> or <c>'My Sheet'!A1</c>.</summary>
    public string ToText() => SheetName.Quote(Sheet) + SheetName.Separator + Address.ToA1();
}
