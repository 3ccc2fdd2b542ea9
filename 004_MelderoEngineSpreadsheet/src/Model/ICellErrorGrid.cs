namespace Meldero.Engine.Spreadsheet.Model;

/// <summary>
/// A cell grid that can also report each cell's error.
/// </summary>
public interface ICellErrorGrid : ICellGrid
{
    /// <summary>
    /// The error of the cell at <paramref name="address"/>.</summary>
    CellError GetCellError(CellAddress address);
}
