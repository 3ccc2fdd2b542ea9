using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.Edits;
using Meldero.Engine.Spreadsheet.Formula;
using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Tape.Reactive;
using Meldero.Engine.Tape.Session;

namespace Meldero.Engine.Spreadsheet.Recalc;

/// <summary>
/// An ordered collection of <see cref="SheetModel"/>s that together form one
/// cross-sheet evaluation graph: a single shared <see cref="ReactiveGraph"/> every sheet
/// allocates its cell nodes out of, so a formula on one sheet can read a cell (or range)
/// of another and the normal dependency-and-dirty machinery covers it unchanged. The
/// first sheet defaults to the name <c>SHEET</c>; an unqualified reference resolves on
/// the sheet that owns the formula, so existing single-sheet formulas evaluate exactly as
/// before, while <c>{Sheet2!A1}</c> reaches across.
/// </summary>
public sealed class Workbook : IWorkbookHost, ISheetResolver
{
    /// <summary>The name of the workbook's first sheet.</summary>
    public const string DefaultSheetName = "SHEET";

    /// <summary>The maximum number of sheets in a workbook.</summary>
    public const int MaxSheets = 64;

    /// <summary>
    /// Every sheet gets these dimensions. Bounds are fixed when the workbook is built and are not
    /// set per sheet.
    /// </summary>
    private readonly int _columns;
    private readonly int _rows;
    private readonly IEvalContext? _alpha;
    /// <summary>
    /// A single graph is shared by every sheet, and the node ids from all sheets live in this one
    /// space. That sharing is what makes _nodeOwners a complete map from id to sheet.
    /// </summary>
    private readonly ReactiveGraph _graph = new();
    private readonly List<SheetModel> _sheets = [];
    private readonly Dictionary<string, SheetModel> _byName = new(SheetName.Comparer);
    /// <summary>
    /// Sheets fill this map through OnNodeAllocated. DeleteSheet removes the entries for a dropped
    /// sheet; otherwise EvaluateNode could still route to a detached sheet.
    /// </summary>
    private readonly Dictionary<TapeEntryId, SheetModel> _nodeOwners = new();

    /// <summary>
    /// Creates a workbook with its first sheet, named <see cref="DefaultSheetName"/>,
    /// of the given dimensions.
    /// </summary>
    /// <param name="columns">Column count per sheet, at least 1.</param>
    /// <param name="rows">Row count per sheet, at least 1.</param>
    /// <param name="alphaBindings">
    /// The engine evaluation context tagged-unit formulas evaluate under (null: bare loads, no ALPHA evaluation).
    /// </param>
    public Workbook(int columns, int rows, IEvalContext? alphaBindings = null)
    {
        if (columns < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(columns), columns, "Workbook must have >= 1 column.");
        }
        if (rows < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(rows), rows, "Workbook must have >= 1 row.");
        }

        this._columns = columns;
        this._rows = rows;
        this._alpha = alphaBindings;
        // The graph calls back through the explicit interface member, so every evaluation is
        // dispatched to the owning sheet by node id.
        this._graph.NodeEvaluator = node => ((IWorkbookHost)this).EvaluateNode(node.Id);
        // The default sheet skips AddSheet's checks. Its name is a constant and the workbook is
        // empty at this point, so the checks cannot fail.
        _ = this.AddSheetInternal(DefaultSheetName);
    }

    /// <summary>The workbook's sheets, in order (the first is the default).</summary>
    public IReadOnlyList<SheetModel> Sheets => this._sheets;

    /// <summary>The number of sheets.</summary>
    public int SheetCount => this._sheets.Count;

    /// <summary>The number of cell nodes the workbook currently hosts on its graph.</summary>
    internal int NodeOwnerCount => this._nodeOwners.Count;

    /// <summary>Looks a sheet up by name (case-insensitively), or null when there is none.</summary>
    public SheetModel? GetSheet(string name)
    {
        return this._byName.TryGetValue(name, out SheetModel? sheet) ? sheet : null;
    }

    /// <summary>The sheet at <paramref name="index"/> in order.</summary>
    public SheetModel SheetAt(int index)
    {
        if (index < 0 || index >= this._sheets.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, "Sheet index is out of range.");
        }
        return this._sheets[index];
    }

    /// <summary>
    /// Appends a new empty sheet. Its name must be a valid sheet name and not already
    /// taken (case-insensitively).
    /// </summary>
    public SheetModel AddSheet(string name)
    {
        if (!SheetName.IsValid(name))
        {
            throw new ArgumentException($"'{name}' is not a valid sheet name (it must be non-empty and not contain '!').", nameof(name));
        }
        if (this._byName.ContainsKey(name))
        {
            throw new ArgumentException($"A sheet named '{name}' already exists.", nameof(name));
        }
        // The name checks run before the count limit. A duplicate or invalid name is therefore
        // reported as an argument error even when the workbook is already full.
        if (this._sheets.Count >= MaxSheets)
        {
            throw new InvalidOperationException($"The workbook already has the maximum of {MaxSheets} sheets.");
        }
        return this.AddSheetInternal(name);
    }

    private SheetModel AddSheetInternal(string name)
    {
        SheetModel sheet = new(this._columns, this._rows, name, this, this._graph, this._alpha);
        this._sheets.Add(sheet);
        this._byName[name] = sheet;
        return sheet;
    }

    /// <summary>
    /// Renames a sheet, rewriting every cross-sheet reference to it in the
    /// sheets' formula bodies (case-insensitive). Every cell of every sheet is
    /// then recalculated.
    /// </summary>
    public void RenameSheet(string oldName, string newName)
    {
        ArgumentNullException.ThrowIfNull(oldName);
        if (!this._byName.TryGetValue(oldName, out SheetModel? sheet))
        {
            throw new ArgumentException($"No sheet named '{oldName}'.", nameof(oldName));
        }
        if (!SheetName.IsValid(newName))
        {
            throw new ArgumentException($"'{newName}' is not a valid sheet name.", nameof(newName));
        }
        // Renaming a sheet to its own name, including a change of case only, is allowed. The
        // lookup finds the same sheet, so it is not treated as a clash.
        if (this._byName.TryGetValue(newName, out SheetModel? existing) && !ReferenceEquals(existing, sheet))
        {
            throw new ArgumentException($"A sheet named '{newName}' already exists.", nameof(newName));
        }

        // The stored name is captured before SetName changes it. The dictionary removal and the
        // rewrite both need the old spelling, not the caller's possibly differently-cased oldName.
        string canonicalOld = sheet.Name;
        // Re-key the dictionary before any rewrite runs: the rewrite re-defines every
        // formula, which re-walks its references and may look the renamed sheet up by
        // its new name.
        _ = this._byName.Remove(canonicalOld);
        sheet.SetName(newName);
        this._byName[newName] = sheet;

        // Patch every sheet's formulas; the renamed sheet's own bodies too, since a
        // self-qualified reference (SHEET!A1 from the sheet SHEET) must follow it.
        foreach (SheetModel host in this._sheets)
        {
            // Only the sheet name is rewritten at this step. RecalculateWorkbook runs once
            // afterwards, instead of each sheet recalculating on its own.
            host.RebuildWithFormulaRewriteDeferred(body =>
                SheetNameRewriter.RewriteBody(body, canonicalOld, newName));
        }
        this.RecalculateWorkbook();
    }

    /// <summary>Moves the sheet at <paramref name="fromIndex"/> to <paramref name="toIndex"/> in the order.</summary>
    public void ReorderSheet(int fromIndex, int toIndex)
    {
        if (fromIndex < 0 || fromIndex >= this._sheets.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(fromIndex), fromIndex, "Sheet index is out of range.");
        }
        // An out-of-range target is clamped rather than rejected. For example, with 3 sheets,
        // toIndex 10 moves the sheet to index 2 and -5 moves it to index 0.
        int to = Math.Clamp(toIndex, 0, this._sheets.Count - 1);
        if (to == fromIndex)
        {
            return;
        }
        SheetModel sheet = this._sheets[fromIndex];
        this._sheets.RemoveAt(fromIndex);
        // After RemoveAt the list is one shorter, so inserting at `to` places the sheet at its
        // final index. Reordering changes only the list order; names and the graph are untouched.
        this._sheets.Insert(to, sheet);
    }

    /// <summary>
    /// Deletes a sheet, dropping its cells' nodes from the shared graph. A surviving
    /// formula elsewhere that referenced it starts failing to resolve on its next
    /// recalculation (an "unknown sheet" error); no rewrite, the sheet is gone.
    /// </summary>
    public void DeleteSheet(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (!this._byName.TryGetValue(name, out SheetModel? sheet))
        {
            throw new ArgumentException($"No sheet named '{name}'.", nameof(name));
        }
        // At least one sheet must always remain. RecalculateWorkbook and RefreshAll propagate
        // through _sheets[0].
        if (this._sheets.Count == 1)
        {
            throw new InvalidOperationException("A workbook must keep at least one sheet.");
        }

        // Before dropping the nodes, mark the deleted sheet's dependents dirty: their
        // cached values reference a sheet that is now gone and must be re-evaluated to
        // surface the unknown-sheet error. (The sheet's own nodes are removed outright,
        // so marking them dirty would do nothing.)
        var orphaned = new HashSet<TapeEntryId>();
        // Dependents are collected while the sheet is still attached. Once it is detached,
        // DirectDependents no longer has edges to follow from its nodes.
        foreach (TapeEntryId own in sheet.NodeIds)
        {
            foreach (TapeEntryId dependent in this._graph.DirectDependents(own))
            {
                if (!sheet.OwnsNode(dependent))
                {
                    _ = orphaned.Add(dependent);
                }
            }
        }

        // The ids are copied first because DetachFromGraph may change what sheet.NodeIds yields.
        List<TapeEntryId> detached = [.. sheet.NodeIds];
        sheet.DetachFromGraph();
        foreach (TapeEntryId node in detached)
        {
            _ = this._nodeOwners.Remove(node);
        }
        _ = this._sheets.Remove(sheet);
        // The key is sheet.Name, the sheet's own spelling, rather than the caller's name. The
        // comparer is case-insensitive, so either would match.
        _ = this._byName.Remove(sheet.Name);

        foreach (TapeEntryId id in orphaned)
        {
            // The orphaned nodes were already marked dirty here, but the whole-workbook
            // recalculation below marks every node anyway.
            this._graph.Mark(id, true);
        }
        this.RecalculateWorkbook();
    }

    /// <summary>
    /// Recalculates the whole workbook: marks every cell of every sheet dirty (so even
    /// an unchanged value re-evaluates, surfacing new errors) and propagates.
    /// </summary>
    public void RecalculateWorkbook()
    {
        foreach (SheetModel sheet in this._sheets)
        {
            sheet.MarkAllNodesDirty();
        }
        // The count guard cannot fail given DeleteSheet's rule, but it keeps the [0] index from
        // throwing if that rule ever changes.
        if (this._sheets.Count > 0)
        {
            // Every sheet's nodes are on this shared graph, so propagating from any one
            // of them reaches every dirty node in the workbook.
            this._sheets[0].PropagateShared();
        }
    }

    /// <summary>
    /// Re-runs every refreshable formula across all sheets.
    /// </summary>
    public void RefreshAll()
    {
        foreach (SheetModel sheet in this._sheets)
        {
            sheet.AuthoriseAllRefreshableDeferred();
        }
        if (this._sheets.Count > 0)
        {
            this._sheets[0].PropagateShared();
        }
    }

    /// <summary>
    /// Whether the workbook carries anything worth persisting: a second sheet, a
    /// renamed first sheet, or content on any sheet. The default empty workbook
    /// reports false.
    /// </summary>
    public bool HasContent()
    {
        // Any second sheet, or a first sheet renamed away from SHEET (compared
        // case-insensitively), counts as content even when every cell is empty.
        if (this._sheets.Count != 1 || !SheetName.Comparer.Equals(this._sheets[0].Name, DefaultSheetName))
        {
            return true;
        }
        return this._sheets[0].HasContent();
    }

    Value? IWorkbookHost.EvaluateNode(TapeEntryId id)
    {
        // A null result means the node belongs to no live sheet, for example a node of a deleted
        // sheet that is still reachable on the graph.
        return this._nodeOwners.TryGetValue(id, out SheetModel? owner) ? owner.EvaluateOwnNode(id) : null;
    }

    bool IWorkbookHost.TryGetNodeId(string sheetName, int col, int row, out TapeEntryId id)
    {
        if (this._byName.TryGetValue(sheetName, out SheetModel? sheet))
        {
            // Allocation goes through the owning sheet, which reports back through
            // OnNodeAllocated. The id therefore lands in _nodeOwners without this method
            // registering it.
            id = sheet.AllocateNodeId(col, row); // allocated by its owner, which registers itself
            return true;
        }
        id = default;
        return false;
    }

    bool IWorkbookHost.SheetExists(string sheetName) => this._byName.ContainsKey(sheetName);

    bool IWorkbookHost.TryGetSheetBounds(string sheetName, out int columns, out int rows)
    {
        if (this._byName.TryGetValue(sheetName, out SheetModel? sheet))
        {
            columns = sheet.Columns;
            rows = sheet.Rows;
            return true;
        }
        columns = 0;
        rows = 0;
        return false;
    }

    CellError? IWorkbookHost.GetCellError(string sheetName, int col, int row) =>
        this._byName.TryGetValue(sheetName, out SheetModel? sheet) ? sheet.GetCellErrorAt(col, row) : null;

    void IWorkbookHost.MarkCycleNode(TapeEntryId id)
    {
        if (this._nodeOwners.TryGetValue(id, out SheetModel? owner))
        {
            owner.MarkOwnCycleNode(id);
        }
    }

    void IWorkbookHost.OnNodeAllocated(TapeEntryId id, SheetModel owner)
    {
        // Plain assignment means that re-announcing an id simply overwrites the previous owner.
        this._nodeOwners[id] = owner;
    }

    bool IWorkbookHost.TryResolveNode(TapeEntryId id, out string sheetName, out CellAddress address)
    {
        if (this._nodeOwners.TryGetValue(id, out SheetModel? owner)
            && owner.TryGetNodeLocation(id, out (int Col, int Row) location))
        {
            sheetName = owner.Name;
            address = new CellAddress(location.Col, location.Row);
            return true;
        }
        sheetName = string.Empty;
        address = default;
        return false;
    }

    ICellGrid? ISheetResolver.ResolveSheet(string sheetName) =>
        this._byName.TryGetValue(sheetName, out SheetModel? sheet) ? sheet : null;
}
