namespace Meldero.Engine.Spreadsheet.Conditional;

/// <summary>
/// The formatting a fired <see cref="ConditionalRule"/> applies to a cell.
/// Selective by design: a "second numeric column" rule sets only
/// <see cref="TextColor"/>, leaving the cell's fill and weight untouched. A
/// <c>null</c> field is "don't touch", so overlapping rules compose rather
/// than clobber each other.
/// </summary>
public readonly record struct CellFormat(
    RgbColor? TextColor,
    RgbColor? FillColor,
    bool? Bold)
{
    /// <summary>No formatting change (all fields <c>null</c>).</summary>
    public static CellFormat None => new(null, null, null);

    /// <summary>A format that only sets the cell's fill color.</summary>
    public static CellFormat WithFill(RgbColor fill) => new(null, fill, null);
}
