/*
 * Declares the workbook-level services a sheet calls during recalculation: sheet lookup by name,
 * node evaluation, mapping between cells and node ids in both directions, sheet bounds, per-cell
 * errors and cycle marking.
 */
using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.Formula;
using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Tape.Session;

namespace Meldero.Engine.Spreadsheet.Recalc;

/// <summary>
/// The workbook-level services a sheet needs during recalculation.
/// </summary>
internal interface IWorkbookHost : ISheetResolver
{
    Value? EvaluateNode(TapeEntryId id);

    bool TryGetNodeId(string sheetName, int col, int row, out TapeEntryId id);

    bool SheetExists(string sheetName);

    bool TryGetSheetBounds(string sheetName, out int columns, out int rows);

    CellError GetCellError(string sheetName, int col, int row);

    void MarkCycleNode(TapeEntryId id);

    void OnNodeAllocated(TapeEntryId id, SheetModel owner);

    /// <summary>
    /// The reverse of TryGetNodeId: recovers the owning sheet name and cell address from a node id.
    /// </summary>
    bool TryResolveNode(TapeEntryId id, out string sheetName, out CellAddress address);
}
