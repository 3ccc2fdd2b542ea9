using Meldero.Engine.Spreadsheet.Model;

namespace Meldero.Engine.Spreadsheet.Formula;

/// <summary>
/// Resolves a sheet-qualified reference's sheet name to that sheet's grid.
/// </summary>
public interface ISheetResolver
{
    /// <summary>
    /// Returns the grid of the sheet named <paramref name="sheetName"/>, or <c>null</c> if
    /// no such sheet exists.</summary>
    ICellGrid? ResolveSheet(string sheetName);
}
