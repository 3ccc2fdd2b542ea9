using Meldero.Engine.Leibniz;

namespace Meldero.Engine.Spreadsheet.Model;

/// <summary>
/// A grid of cells whose values can be read by address.
/// </summary>
public interface ICellGrid
{
    /// <summary>
    /// The value of the cell at <paramref name="address"/>.</summary>
    Value GetCellValue(CellAddress address);
}
