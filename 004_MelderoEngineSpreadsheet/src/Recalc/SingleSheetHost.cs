using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.Formula;
using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Tape.Reactive;
using Meldero.Engine.Tape.Session;

namespace Meldero.Engine.Spreadsheet.Recalc;

/// <summary>
/// The workbook host a standalone <see cref="SheetModel"/> is attached to before it is
/// placed under a real <see cref="Workbook"/> (which replaces its host when it adopts it).
/// A sheet on its own resolves same-sheet references and reports an unknown sheet for the
/// rest, exactly as a one-sheet workbook would.
/// </summary>
internal sealed class SingleSheetHost : IWorkbookHost, ISheetResolver
{
    private readonly SheetModel _sheet;

    public SingleSheetHost(SheetModel sheet)
    {
        // The sheet is held for this host's whole lifetime. Every query below compares against its
        // current name, so a rename made through SetName is followed automatically.
        _sheet = sheet ?? throw new ArgumentNullException(nameof(sheet));
    }

    public Value? EvaluateNode(TapeEntryId id)
    {
        return this._sheet.EvaluateOwnNode(id);
    }

    public bool TryGetNodeId(string sheetName, int col, int row, out TapeEntryId id)
    {
        // A qualified reference to the sheet's own name resolves locally. Any other sheet name
        // reports not-found, which callers surface as an unknown sheet.
        if (SheetName.Comparer.Equals(sheetName, this._sheet.Name))
        {
            // The node is allocated on demand, so asking for a cell's id may create its node.
            id = this._sheet.AllocateNodeId(col, row);
            return true;
        }
        id = default;
        return false;
    }

    /// <summary>
    /// This uses the same case-insensitive comparer as the workbook's name dictionary, so "sheet"
    /// and "SHEET" match here exactly as they would inside a Workbook.
    /// </summary>
    public bool SheetExists(string sheetName) =>
        SheetName.Comparer.Equals(sheetName, this._sheet.Name);

    public bool TryGetSheetBounds(string sheetName, out int columns, out int rows)
    {
        if (SheetName.Comparer.Equals(sheetName, this._sheet.Name))
        {
            columns = this._sheet.Columns;
            rows = this._sheet.Rows;
            return true;
        }
        // When the sheet is unknown the bounds are zeroed, because out parameters must be assigned
        // on every path.
        columns = 0;
        rows = 0;
        return false;
    }

    public CellError? GetCellError(string sheetName, int col, int row) =>
        SheetName.Comparer.Equals(sheetName, this._sheet.Name)
            ? this._sheet.GetCellErrorAt(col, row)
            : null;

    public void MarkCycleNode(TapeEntryId id)
    {
        this._sheet.MarkOwnCycleNode(id);
    }

    public void OnNodeAllocated(TapeEntryId id, SheetModel owner)
    {
        // The owner is registered by the time it allocates its own nodes, nothing to do.
    }

    public bool TryResolveNode(TapeEntryId id, out string sheetName, out CellAddress address)
    {
        // A standalone sheet hosts no other sheet's nodes: every node it owns resolves to
        // itself, anything unknown to it does not resolve.
        if (this._sheet.TryGetNodeLocation(id, out (int Col, int Row) location))
        {
            sheetName = this._sheet.Name;
            address = new CellAddress(location.Col, location.Row);
            return true;
        }
        sheetName = string.Empty;
        address = default;
        return false;
    }

    public ICellGrid? ResolveSheet(string sheetName) =>
        SheetName.Comparer.Equals(sheetName, this._sheet.Name) ? this._sheet : null;
}
