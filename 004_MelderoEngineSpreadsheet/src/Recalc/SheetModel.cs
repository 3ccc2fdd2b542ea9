/*
 * Keeps one sheet's cells as raw input keyed by (column, row), parses formulas, and registers
 * every cell as a node in a reactive dependency graph that holds computed values or errors.
 * Structural edits (fill, copy, cut, insert, delete, sort, clear) all work on a snapshot of raw
 * text. Formula references in that snapshot are rewritten through ReferenceRewriter, and the sheet
 * is rebuilt with ReplaceAllContent, which clears every cell, re-registers nodes with AutoRecalc
 * off and then recalculates. Single-cell writes mark one node and propagate only while AutoRecalc
 * is on. The graph's evaluator is routed through the host's EvaluateNode, and EvaluateOwnNode
 * computes and caches the state of a node this sheet owns. Cells whose formulas call refreshable
 * functions keep their cached value unless their key sits in _firingThisPass, which is emptied
 * after every propagation.
 */
using System.Globalization;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Units;
using Meldero.Engine.Spreadsheet.Edits;
using Meldero.Engine.Spreadsheet.Formula;
using Meldero.Engine.Spreadsheet.Functions;
using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Tape.Reactive;
using Meldero.Engine.Tape.Session;
using Meldero.Engine.Spreadsheet.Charts;
using Meldero.Engine.Spreadsheet.Conditional;

namespace Meldero.Engine.Spreadsheet.Recalc;


/// <summary>
/// Serves both cell values and cell errors to callers through ICellGrid and ICellErrorGrid. The
/// private dictionaries below share one (column, row) key space: _content is the authority, and
/// _parsed, _state and the node maps are derived from it.
/// </summary>
public sealed class SheetModel : ICellErrorGrid, ICellGrid
{
    /// <summary>
    /// Writes the source cell's raw input into every destination cell, shifting formula references
    /// by that cell's distance from the source through ReferenceRewriter.Offset. Example: source
    /// (1,1) filled into (3,4) is rewritten with delta (2,3). A destination that includes the
    /// source rewrites the source with delta (0,0).
    /// </summary>
    public void Fill(CellAddress source, CellRange destination)
    {
        var layout = SnapshotLayout();
        // An empty source yields null. ReplaceAllContent skips null entries, so filling from an
        // empty cell empties every destination cell.
        var sourceRaw = layout.TryGetValue((source.Column, source.Row), out var existing) ? existing : null;
        foreach (var cell in destination.EnumerateCells())
        {
            var deltaCol = cell.Column - source.Column;
            var deltaRow = cell.Row - source.Row;
            // Each destination cell gets its own delta, so the rewrite differs from cell to cell.
            layout[(cell.Column, cell.Row)] = OffsetRaw(sourceRaw, deltaCol, deltaRow);
        }

        // The live sheet changes only here; everything above edits a detached copy.
        ApplyLayout(layout);
    }

    /// <summary>
    /// A single cell is treated as a one-cell range, so both overloads share the same offset and
    /// bounds rules.
    /// </summary>
    public void CopyPaste(CellAddress source, CellAddress target)
    {
        CopyPaste(new CellRange(source, source), target);
    }

    /// <summary>
    /// Copies raw input from the source range to a block whose top-left is target, rewriting
    /// formulas by the block offset. Example: A1:B2 pasted at C5 uses delta (2,4), so B2 lands on
    /// D6. Empty source cells write null, which clears the matching target cells.
    /// </summary>
    public void CopyPaste(CellRange source, CellAddress target)
    {
        var deltaCol = target.Column - source.Start.Column;
        var deltaRow = target.Row - source.Start.Row;
        var layout = SnapshotLayout();
        // All source cells are read from the unmodified snapshot before any target is written, so
        // an overlapping source and target paste the original contents rather than values already
        // pasted.
        var pasted = new List<((int Col, int Row) Key, string? Raw)>();
        foreach (var cell in source.EnumerateCells())
        {
            var raw = layout.TryGetValue((cell.Column, cell.Row), out var existing) ? existing : null;
            pasted.Add(((cell.Column + deltaCol, cell.Row + deltaRow), OffsetRaw(raw, deltaCol, deltaRow)));
        }

        foreach (var (key, raw) in pasted)
        {
            // A throw here leaves the sheet unchanged, because layout is a local copy that is
            // never applied.
            RequireInBounds(key, "paste target");
            layout[key] = raw;
        }

        ApplyLayout(layout);
    }

    /// <summary>
    /// A single cell is treated as a one-cell range for cut-and-paste.
    /// </summary>
    public void CutPaste(CellAddress source, CellAddress target)
    {
        CutPaste(new CellRange(source, source), target);
    }

    /// <summary>
    /// Moves the source block to target. Unlike a copy, formulas elsewhere that point at moved
    /// cells are redirected to the new positions, and the vacated cells end up empty.
    /// </summary>
    public void CutPaste(CellRange source, CellAddress target)
    {
        var deltaCol = target.Column - source.Start.Column;
        var deltaRow = target.Row - source.Start.Row;
        // A zero offset would move every cell onto itself, so nothing is done.
        if (deltaCol == 0 && deltaRow == 0) return;

        var moved = new HashSet<(int Col, int Row)>();
        foreach (var cell in source.EnumerateCells())
            moved.Add((cell.Column, cell.Row));

        var layout = SnapshotLayout();
        var result = new Dictionary<(int Col, int Row), string?>();
        // This transform shifts only references to moved cells, keeping their absolute flags. A
        // reference that would land off the sheet is reported as Dead to the rewriter.
        var follow = FollowMovedTransform(moved, deltaCol, deltaRow);
        // Every cell outside the moved set is kept, with its references redirected. This includes
        // cells sitting at destination positions, which the loop below may overwrite.
        foreach (var (key, raw) in layout)
            if (!moved.Contains(key))
                result[key] = RewriteRaw(raw, follow);

        // Moved cells are not carried over at their old keys, so their old positions become empty
        // unless another moved cell lands there.
        foreach (var cell in source.EnumerateCells())
        {
            var raw = layout.TryGetValue((cell.Column, cell.Row), out var existing) ? existing : null;
            // An empty source cell writes nothing, so the destination cell under it keeps its
            // previous content.
            if (raw is null) continue;
            var destination = (cell.Column + deltaCol, cell.Row + deltaRow);
            RequireInBounds(destination, "cut-paste target");
            // The moved formula's own references are shifted by the block offset, the same way as
            // in a copy.
            result[destination] = OffsetRaw(raw, deltaCol, deltaRow);
        }

        ApplyLayout(result);
    }

    /// <summary>
    /// Pushes every row at or after at down by count, and rewrites references to match. Example:
    /// at=3, count=2 moves row 3 to row 5 and leaves row 2 in place. On a 10-row sheet, row 9 would
    /// go to row 11, and ShiftData drops it.
    /// </summary>
    public void InsertRows(int at, int count = 1)
    {
        ValidateBandEdit(at, count, _rows, "row");
        ShiftData(ReferenceRewriter.InsertRows(at, count, _columns, _rows),
            (col, row) => row >= at ? (col, row + count) : (col, row),
            null);
    }

    /// <summary>
    /// Does the same as InsertRows along columns: columns at or after at move right by count, and
    /// cells pushed past the last column are dropped.
    /// </summary>
    public void InsertColumns(int at, int count = 1)
    {
        ValidateBandEdit(at, count, _columns, "column");
        ShiftData(ReferenceRewriter.InsertColumns(at, count, _columns, _rows),
            (col, row) => col >= at ? (col + count, row) : (col, row),
            null);
    }

    /// <summary>
    /// Drops the rows from at to bandEnd and pulls later rows up by count. Example: at=3, count=2
    /// gives bandEnd 4, so rows 3 and 4 are discarded and row 5 becomes row 3.
    /// </summary>
    public void DeleteRows(int at, int count = 1)
    {
        ValidateBandEdit(at, count, _rows, "row");
        var bandEnd = at + count - 1;
        ShiftData(ReferenceRewriter.DeleteRows(at, count, _columns, _rows),
            (col, row) => row > bandEnd ? (col, row - count) : (col, row),
            (_, row) => row >= at && row <= bandEnd);
    }

    /// <summary>
    /// Does the same as DeleteRows for columns: the band at..bandEnd is removed and columns to its
    /// right shift left by count.
    /// </summary>
    public void DeleteColumns(int at, int count = 1)
    {
        ValidateBandEdit(at, count, _columns, "column");
        var bandEnd = at + count - 1;
        ShiftData(ReferenceRewriter.DeleteColumns(at, count, _columns, _rows),
            (col, row) => col > bandEnd ? (col - count, row) : (col, row),
            (col, _) => col >= at && col <= bandEnd);
    }

    /// <summary>
    /// Passes null raw input to SetCell, so this follows SetCell's marking and propagation rules
    /// rather than rebuilding the whole sheet.
    /// </summary>
    public void ClearContent(CellAddress address)
    {
        SetCell(address, null);
    }

    /// <summary>
    /// Removes the range from a snapshot and rebuilds, so every node on the sheet is re-registered
    /// and recalculated, not only the cleared ones.
    /// </summary>
    public void ClearContent(CellRange range)
    {
        var layout = SnapshotLayout();
        foreach (var cell in range.EnumerateCells())
            layout.Remove((cell.Column, cell.Row));
        ApplyLayout(layout);
    }

    /// <summary>
    /// An empty layout makes ReplaceAllContent clear every cell and recalculate. Chart bindings and
    /// conditional formats are held in separate fields and are not touched.
    /// </summary>
    public void DeleteAll()
    {
        ApplyLayout(new Dictionary<(int Col, int Row), string?>());
    }

    public void Sequence(string expr, string @var, decimal start, decimal end, decimal increment, CellAddress anchor)
    {
        ArgumentException.ThrowIfNullOrEmpty(expr);
        ArgumentException.ThrowIfNullOrEmpty(@var, nameof(@var));
        // A zero increment would never reach end, so it is rejected before the loop.
        if (increment == 0m)
            throw new ArgumentOutOfRangeException(nameof(increment), increment, "Increment must be non-zero.");
        // The increment must point from start toward end. When start equals end, any non-zero
        // increment passes and yields exactly one step.
        if ((end > start && increment < 0m) || (end < start && increment > 0m))
            throw new ArgumentException(
                $"Increment {increment} does not move start ({start}) toward end ({end}).", nameof(increment));

        // FormulaParser expects the leading '=', as RegisterNode also supplies; the expression is
        // parsed once and reused for every step.
        var parse = FormulaParser.Parse("=" + expr);
        if (!parse.IsSuccess)
            throw new ArgumentException(
                "Sequence expression '" + expr + "' is not a valid formula: " + parse.Error!.Message, nameof(expr));

        var evaluator = SheetFunctionEvaluation.CreateEvaluator();
        var writes = new List<(CellAddress Address, Value Value)>();
        var row = anchor.Row;
        for (var current = start; !Past(current, end, increment); current += increment)
        {
            // Steps that would run past the sheet's last row are silently dropped. SetCellConstant
            // later throws for addresses outside the sheet in other directions.
            if (row > _rows) break;
            var context = new SingleVariableContext(@var, Value.Decimal(current));
            var result = evaluator.Evaluate(parse.Expression!, context);
            // A step whose evaluation fails or does not yield a decimal writes nothing, but the
            // row still advances, so that cell keeps its old content.
            if (result.IsSuccess && SpreadsheetValues.TryDecimal(result.Value, out var number))
                writes.Add((new CellAddress(anchor.Column, row), Value.Decimal(number)));
            row++;
        }

        // Writes are batched with AutoRecalc off so each one only registers its node. The flag is
        // restored in finally even when a write throws, and a single Recalculate then covers all
        // of them.
        var previousAuto = AutoRecalc;
        AutoRecalc = false;
        try
        {
            foreach (var (address, value) in writes)
                SetCellConstant(address, value);
        }
        finally
        {
            AutoRecalc = previousAuto;
        }

        Recalculate();
    }

    /// <summary>
    /// Equality with end is not past, so end itself is included when the steps hit it exactly.
    /// </summary>
    private static bool Past(decimal v, decimal end, decimal increment) =>
        increment > 0m ? v > end : v < end;

    /// <summary>
    /// Gives a mutable copy of every non-empty cell's raw input, so an edit can be composed freely
    /// before ApplyLayout commits it.
    /// </summary>
    private Dictionary<(int Col, int Row), string?> SnapshotLayout()
    {
        var layout = new Dictionary<(int Col, int Row), string?>();
        foreach (var (key, raw) in SnapshotRawContent())
            layout[key] = raw;
        return layout;
    }

    /// <summary>
    /// Null entries stand for empty cells; ReplaceAllContent skips them, so they are not written.
    /// </summary>
    private void ApplyLayout(Dictionary<(int Col, int Row), string?> layout)
    {
        var entries = new List<((int Col, int Row) Key, string? Raw)>(layout.Count);
        foreach (var (key, raw) in layout)
            entries.Add((key, raw));
        ReplaceAllContent(entries);
    }

    /// <summary>
    /// Shifts references by a fixed delta within the sheet's size, using ReferenceRewriter.Offset.
    /// </summary>
    private string? OffsetRaw(string? raw, int deltaCol, int deltaRow) =>
        RewriteRaw(raw, ReferenceRewriter.Offset(deltaCol, deltaRow, _columns, _rows));

    /// <summary>
    /// Only formulas, meaning raw input starting with '=', are rewritten; null, empty, text and
    /// constant input come back unchanged. rewriteRanges is false only for sorting, where ranges
    /// must stay put.
    /// </summary>
    private string? RewriteRaw(string? raw, ReferenceRewriter.TransformCell transform, bool rewriteRanges = true)
    {
        if (string.IsNullOrEmpty(raw) || raw[0] != '=')
            return raw;
        var body = raw.Substring(1);
        return "=" + ReferenceRewriter.RewriteBody(body, transform, _name, rewriteRanges);
    }

    /// <summary>
    /// Rebuilds the sheet after an insert or delete. It drops cells in the deleted band, moves each
    /// remaining key with keyShift, and discards any key that leaves the sheet. Formulas in kept
    /// cells are rewritten with refTransform. keyShift is one-to-one on kept cells, so a single
    /// pass cannot make two cells collide.
    /// </summary>
    private void ShiftData(
        ReferenceRewriter.TransformCell refTransform,
        Func<int, int, (int Col, int Row)> keyShift,
        Func<int, int, bool>? dropDeletedBand)
    {
        var layout = SnapshotLayout();
        var shifted = new Dictionary<(int Col, int Row), string?>();
        foreach (var (key, raw) in layout)
        {
            if (dropDeletedBand is not null && dropDeletedBand(key.Col, key.Row)) continue;
            var moved = keyShift(key.Col, key.Row);
            if (IsInBounds(moved))
                shifted[moved] = RewriteRaw(raw, refTransform);
        }

        ApplyLayout(shifted);
    }

    /// <summary>
    /// Redirects only references to moved cells. Example: with A1 moved by (2,0), a reference to A1
    /// becomes C1, while a reference to B1 is returned as is.
    /// </summary>
    private ReferenceRewriter.TransformCell FollowMovedTransform(HashSet<(int Col, int Row)> movedKeys, int dCol, int dRow)
    {
        return address =>
        {
            if (!movedKeys.Contains((address.Column, address.Row)))
                return ReferenceRewriter.RewriteResult.Ok(address);
            var col = address.Column + dCol;
            var row = address.Row + dRow;
            return IsInBounds((col, row))
                ? ReferenceRewriter.RewriteResult.Ok(new CellAddress(col, row, address.ColumnAbsolute, address.RowAbsolute))
                : ReferenceRewriter.RewriteResult.Dead;
        };
    }

    /// <summary>
    /// Both indexes are 1-based. at must name an existing row or column, so inserting after the
    /// last one is rejected, and count must be at least 1.
    /// </summary>
    private static void ValidateBandEdit(int at, int count, int axisLength, string axisName)
    {
        if (count < 1)
            throw new ArgumentOutOfRangeException(nameof(count), count, axisName + " count must be >= 1.");
        if (at < 1 || at > axisLength)
            throw new ArgumentOutOfRangeException(nameof(at), at, $"{axisName} index must be in [1, {axisLength}].");
    }

    /// <summary>
    /// The message names the nearest on-sheet cell. Example: key (0,12) on a 10-row sheet is
    /// clamped to (1,10) and reported as A10.
    /// </summary>
    private void RequireInBounds((int Col, int Row) key, string what)
    {
        if (IsInBounds(key)) return;
        var clamped = new CellAddress(Math.Clamp(key.Col, 1, _columns), Math.Clamp(key.Row, 1, _rows));
        throw new ArgumentOutOfRangeException(nameof(key), key,
            $"The {what} ({clamped.ToA1()} region) is outside the sheet.");
    }

    /// <summary>
    /// Reorders the rows of range by the computed value in keyColumn. Only the range's columns
    /// move; cells outside it stay where they are. Example, ascending: rows 2–4 holding 5, "b" and
    /// 1 become 1, 5, "b", because numbers rank before text.
    /// </summary>
    public void Sort(CellRange range, int keyColumn, bool ascending)
    {
        if (keyColumn < range.Start.Column || keyColumn > range.End.Column)
            throw new ArgumentOutOfRangeException(nameof(keyColumn), keyColumn,
                $"Key column {keyColumn} is outside the range's columns [{range.Start.Column}, {range.End.Column}].");

        var firstRow = range.Start.Row;
        var lastRow = range.End.Row;
        // A single-row range is already sorted, so no rebuild happens.
        if (lastRow == firstRow) return;

        var order = new List<int>();
        for (var row = firstRow; row <= lastRow; row++)
            order.Add(row);
        // List.Sort is not stable, so equal keys fall back to the original row order, and ties
        // keep their relative order.
        order.Sort((rowA, rowB) =>
        {
            var cmp = CompareSortKeys(KeyValue(keyColumn, rowA), KeyValue(keyColumn, rowB), ascending);
            return cmp != 0 ? cmp : rowA.CompareTo(rowB);
        });

        // Maps every cell of each source row to the matching cell in its new row, across all of
        // the range's columns.
        var moveMap = new Dictionary<(int Col, int Row), (int Col, int Row)>();
        for (var i = 0; i < order.Count; i++)
        {
            var fromRow = order[i];
            var toRow = firstRow + i;
            for (var col = range.Start.Column; col <= range.End.Column; col++)
                moveMap[(col, fromRow)] = (col, toRow);
        }

        ApplyMovePermutation(moveMap);
    }

    /// <summary>
    /// Sorts by computed value, not raw input. A cell with no state, or a state without a value,
    /// sorts as Missing.
    /// </summary>
    private Value KeyValue(int column, int row)
    {
        return _state.TryGetValue((column, row), out var state) && state.HasValue
            ? state.Value
            : Value.Missing();
    }

    /// <summary>
    /// Numbers rank 0, text and booleans rank 1, and all other kinds rank 2. The rank-2 check
    /// returns before the direction is applied, so such values sort last whether ascending or
    /// descending, and two of them tie, falling back to row order.
    /// </summary>
    private static int CompareSortKeys(Value a, Value b, bool ascending)
    {
        var rankA = SortRank(a);
        var rankB = SortRank(b);
        if (rankA == 2 || rankB == 2)
            return rankA.CompareTo(rankB);

        int cmp;
        if (rankA != rankB)
            cmp = rankA.CompareTo(rankB);
        else if (rankA == 0)
        {
            // The TryDecimal results are ignored; a conversion that fails leaves its number at the
            // default of 0.
            SpreadsheetValues.TryDecimal(a, out var numberA);
            SpreadsheetValues.TryDecimal(b, out var numberB);
            cmp = numberA.CompareTo(numberB);
        }
        else
        {
            var textA = SpreadsheetValues.AsText(a);
            var textB = SpreadsheetValues.AsText(b);
            // Text is compared without case first. The ordinal pass then puts "A" and "a" in a
            // fixed order, so the sort is repeatable.
            cmp = string.Compare(textA, textB, StringComparison.OrdinalIgnoreCase);
            if (cmp == 0)
                cmp = string.Compare(textA, textB, StringComparison.Ordinal);
        }

        // Negating flips the direction only for ranks 0 and 1, which is why rank 2 returned
        // earlier.
        return ascending ? cmp : -cmp;
    }

    private static int SortRank(Value v) => v.Kind switch
    {
        ValueKind.Decimal or ValueKind.BigInteger or ValueKind.Rational => 0,
        ValueKind.Text or ValueKind.Bool => 1,
        _ => 2,
    };

    /// <summary>
    /// Applies a cell-to-cell move map. Moved cells carry their formulas, offset by their own
    /// shift, and other formulas have their single-cell references redirected to the new positions.
    /// </summary>
    private void ApplyMovePermutation(Dictionary<(int Col, int Row), (int Col, int Row)> moveMap)
    {
        var layout = SnapshotLayout();
        var result = new Dictionary<(int Col, int Row), string?>();
        var sources = new HashSet<(int Col, int Row)>(moveMap.Keys);
        var follow = FollowPermutationTransform(moveMap);
        var destinations = new HashSet<(int Col, int Row)>(moveMap.Values);
        // Cells that are sources or destinations are left out of the copy; source positions inside
        // the range are refilled by the move loop, and empty sources leave their destination
        // empty.
        // A range over the permuted block still covers the same cells after the reordering, so
        // only single-cell references follow their rows.
        foreach (var (key, raw) in layout)
            if (!sources.Contains(key) && !destinations.Contains(key))
                result[key] = RewriteRaw(raw, follow, rewriteRanges: false);

        // Example: a cell moving from row 4 to row 2 is offset by (0,-2), so its relative
        // references shift as if it were copied there.
        foreach (var (from, to) in moveMap)
        {
            var raw = layout.TryGetValue(from, out var existing) ? existing : null;
            if (raw is null) continue;
            result[to] = OffsetRaw(raw, to.Col - from.Col, to.Row - from.Row);
        }

        ApplyLayout(result);
    }

    /// <summary>
    /// Like FollowMovedTransform, but each cell has its own destination taken from moveMap rather
    /// than a shared delta. Absolute flags are kept.
    /// </summary>
    private ReferenceRewriter.TransformCell FollowPermutationTransform(
        Dictionary<(int Col, int Row), (int Col, int Row)> moveMap)
    {
        return address =>
        {
            if (!moveMap.TryGetValue((address.Column, address.Row), out var to))
                return ReferenceRewriter.RewriteResult.Ok(address);
            return IsInBounds(to)
                ? ReferenceRewriter.RewriteResult.Ok(new CellAddress(to.Col, to.Row, address.ColumnAbsolute, address.RowAbsolute))
                : ReferenceRewriter.RewriteResult.Dead;
        };
    }

    /// <summary>
    /// Normal and FormulasOnly both perform a plain CopyPaste. ValuesOnly and Transpose write
    /// computed values as constants, not formulas.
    /// </summary>
    public void PasteSpecial(CellRange source, CellAddress target, PasteMode mode)
    {
        switch (mode)
        {
            case PasteMode.Normal:
            case PasteMode.FormulasOnly:
                CopyPaste(source, target);
                return;
            case PasteMode.ValuesOnly:
                PasteValuesOnly(source, target);
                return;
            case PasteMode.Transpose:
                PasteTranspose(source, target);
                return;
            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown paste mode.");
        }
    }

    /// <summary>
    /// Computed values are read into writes before any cell changes, so an overlapping target still
    /// receives the original values. All targets are bounds-checked before anything is written.
    /// </summary>
    private void PasteValuesOnly(CellRange source, CellAddress target)
    {
        var deltaCol = target.Column - source.Start.Column;
        var deltaRow = target.Row - source.Start.Row;
        var writes = new List<(CellAddress Address, Value? Value)>();
        foreach (var cell in source.EnumerateCells())
        {
            var destination = new CellAddress(cell.Column + deltaCol, cell.Row + deltaRow);
            RequireInBounds((destination.Column, destination.Row), "values-only paste target");
            writes.Add((destination, PasteableValue(cell)));
        }

        ApplyConstantWrites(writes);
    }

    /// <summary>
    /// A source cell at offset (colOffset, rowOffset) lands at target + (rowOffset, colOffset).
    /// Example: A1:C2 transposed to E1 sends B2 to F2 and C1 to E3.
    /// </summary>
    private void PasteTranspose(CellRange source, CellAddress target)
    {
        var rowCount = source.RowCount;
        var columnCount = source.ColumnCount;
        // Every target is checked while collecting writes, so an out-of-bounds cell throws before
        // the sheet is modified.
        var writes = new List<(CellAddress Address, Value? Value)>(rowCount * columnCount);
        for (var rowOffset = 0; rowOffset < rowCount; rowOffset++)
        {
            for (var colOffset = 0; colOffset < columnCount; colOffset++)
            {
                var from = new CellAddress(source.Start.Column + colOffset, source.Start.Row + rowOffset);
                var col = target.Column + rowOffset;
                var row = target.Row + colOffset;
                RequireInBounds((col, row), "transpose paste target");
                writes.Add((new CellAddress(col, row), PasteableValue(from)));
            }
        }

        ApplyConstantWrites(writes);
    }

    /// <summary>
    /// Null means the target should be cleared. This covers sources with no value and sources whose
    /// value SpreadsheetValues treats as blank.
    /// </summary>
    private Value? PasteableValue(CellAddress source)
    {
        var state = GetCellState(source);
        if (!state.HasValue || SpreadsheetValues.IsBlank(state.Value))
            return null;
        return state.Value;
    }

    /// <summary>
    /// Writes constants or clears cells with AutoRecalc off, then recalculates once. If a write
    /// throws, earlier writes stay applied, the flag is restored, and Recalculate is skipped.
    /// </summary>
    private void ApplyConstantWrites(IReadOnlyList<(CellAddress Address, Value? Value)> writes)
    {
        var previousAuto = AutoRecalc;
        AutoRecalc = false;
        try
        {
            foreach (var (address, value) in writes)
            {
                if (value is { } constant)
                    SetCellConstant(address, constant);
                else
                    ClearCellConstant(address);
            }
        }
        finally
        {
            AutoRecalc = previousAuto;
        }

        Recalculate();
    }

    /// <summary>
    /// These stores are created on first access. HasContent reads the fields directly, so stores
    /// that were never touched do not count as content.
    /// </summary>
    private ChartBindingStore? _chartBindings;
    private ConditionalFormatStore? _conditionalFormats;
    public ChartBindingStore Charts => _chartBindings ??= new ChartBindingStore(this);
    public ConditionalFormatStore ConditionalFormats => _conditionalFormats ??= new ConditionalFormatStore(this);
    /// <summary>
    /// Builds a standalone sheet named SHEET, with its own graph and a SingleSheetHost.
    /// </summary>
    public SheetModel(int columns, int rows, IEvalContext? alphaBindings = null)
        : this(columns, rows, "SHEET", null, null, alphaBindings)
    { }
    private readonly int _columns;
    private readonly int _rows;
    private readonly ReactiveGraph _graph;
    private readonly IWorkbookHost _host;
    private string _name;
    private readonly IEvalContext _alpha;
    /// <summary>
    /// The authoritative cell input; every other per-cell dictionary is derived from it or kept in
    /// step with it.
    /// </summary>
    private readonly Dictionary<(int Col, int Row), CellContent> _content = new();
    /// <summary>
    /// Holds parse results, including failed parses, so ComputeFormula and the precedent queries
    /// can skip reparsing.
    /// </summary>
    private readonly Dictionary<(int Col, int Row), FormulaParseResult> _parsed = new();
    /// <summary>
    /// Holds the last computed value or error per cell. A cell with no entry reads as Blank.
    /// </summary>
    private readonly Dictionary<(int Col, int Row), CellComputedState> _state = new();
    /// <summary>
    /// Node IDs are kept for as long as the sheet is attached. ClearCell resets a node's edges but
    /// keeps its ID, so formulas that depend on an emptied cell keep their graph edges.
    /// </summary>
    private readonly Dictionary<(int Col, int Row), TapeEntryId> _nodeIds = new();
    /// <summary>
    /// The reverse of _nodeIds; GetOrAllocateNodeId fills both together, and DetachFromGraph clears
    /// both.
    /// </summary>
    private readonly Dictionary<TapeEntryId, (int Col, int Row)> _nodeLocations = new();
    /// <summary>
    /// Cells whose formula calls a refreshable function. RegisterNode resets this flag on every
    /// re-registration.
    /// </summary>
    private readonly HashSet<(int Col, int Row)> _refreshable = new();
    /// <summary>
    /// Refreshable cells allowed to recompute in the current propagation. Propagate empties this
    /// set in its finally block.
    /// </summary>
    private readonly HashSet<(int Col, int Row)> _firingThisPass = new();
    /// <summary>
    /// When false, single-cell writes only register their nodes, and callers must call Recalculate
    /// or propagate themselves.
    /// </summary>
    public bool AutoRecalc { get; set; } = true;

    /// <summary>
    /// Setting NodeEvaluator replaces any evaluator already on a graph passed in. Node evaluation
    /// for this graph then goes through this sheet's host.
    /// </summary>
    internal SheetModel(int columns, int rows, string name, IWorkbookHost? host, ReactiveGraph? graph,
        IEvalContext? alphaBindings = null)
    {
        if (columns < 1) throw new ArgumentOutOfRangeException(nameof(columns), columns, "Sheet must have >= 1 column.");
        if (rows < 1) throw new ArgumentOutOfRangeException(nameof(rows), rows, "Sheet must have >= 1 row.");
        ArgumentException.ThrowIfNullOrEmpty(name);
        _columns = columns;
        _rows = rows;
        _name = name;
        _alpha = alphaBindings ?? EmptyAlpha.Instance;
        _graph = graph ?? new ReactiveGraph();
        _host = host ?? new SingleSheetHost(this);
        _graph.NodeEvaluator = node => _host.EvaluateNode(node.Id);
    }

    public string Name => _name;

    internal ReactiveGraph Graph => _graph;

    public int Columns => _columns;
    public int Rows => _rows;

    /// <summary>
    /// Returns Missing both for cells never computed and for states without a value.
    /// </summary>
    public Value GetCellValue(CellAddress address)
    {
        var key = (address.Column, address.Row);
        return _state.TryGetValue(key, out var state) && state.HasValue
            ? state.Value
            : Value.Missing();
    }

    public CellComputedState GetCellState(CellAddress address)
    {
        var key = (address.Column, address.Row);
        return !_state.TryGetValue(key, out var state) ? CellComputedState.Blank : state;
    }

    public CellError? GetCellError(CellAddress address)
    {
        var key = (address.Column, address.Row);
        return !_state.TryGetValue(key, out var state) || !state.IsError ? null : state.Error;
    }

    public CellContent GetCellContent(CellAddress address)
    {
        var key = (address.Column, address.Row);
        return !_content.TryGetValue(key, out var content) ? CellContent.Empty : content;
    }

    /// <summary>
    /// Empty input clears the cell. Otherwise the cell's content and node are replaced, and the
    /// node's edges are rebuilt from the new formula.
    /// </summary>
    public void SetCell(CellAddress address, string? rawInput)
    {
        var key = (address.Column, address.Row);
        var content = CellContent.FromRawInput(rawInput);
        if (content.Kind == CellContentKind.Empty)
            ClearCell(key);
        else
        {
            _content[key] = content;
            // The stale parse is dropped; RegisterNode parses formulas again and refills the
            // cache.
            _parsed.Remove(key);
            RegisterNode(key, content);
        }
        // Authorises a refreshable formula to compute on this write instead of returning its
        // cached state.
        _firingThisPass.Add(key);

        if (AutoRecalc)
        {
            // Only this node is marked; the graph propagates from it to its dependents.
            if (_nodeIds.TryGetValue(key, out var nodeId) && nodeId != default(TapeEntryId)) _graph.Mark(nodeId);
            Propagate();
        }
        else
            _firingThisPass.Remove(key);
    }

    public void SetCell(string a1, string? rawInput)
    {
        SetCell(CellAddress.Parse(a1), rawInput);
    }

    /// <summary>
    /// Marks every node on this sheet, including nodes for empty cells. Refreshable cells still
    /// return their cached state unless they have been authorised.
    /// </summary>
    public void Recalculate()
    {
        foreach (var nodeId in _nodeIds.Values) _graph.Mark(nodeId);
        Propagate();
    }

    /// <summary>
    /// Makes the cell's graph node match its content. Constants and text get no dependencies. A
    /// formula gets an edge to every referenced cell on this sheet, with each cell of a range
    /// expanded, and to cross-sheet cells that the host can resolve.
    /// </summary>
    private void RegisterNode((int Col, int Row) key, CellContent content)
    {
        var nodeId = GetOrAllocateNodeId(key);
        _refreshable.Remove(key);
        var deps = new List<TapeEntryId>();
        if (content.Kind == CellContentKind.Formula)
        {
            var formula = (CellContent.FormulaContent)content;
            // Formula content stores its text without '=', so it is added back for the parser.
            var parse = FormulaParser.Parse("=" + formula.RawText);
            _parsed[key] = parse;
            if (FormulaCallsRefreshable(parse))
                _refreshable.Add(key);
            // A failed parse, a reference error or an off-sheet reference leaves the node with no
            // dependencies; ComputeFormula reports the error instead.
            if (parse is { IsSuccess: true, HasReferenceError: false } && !HasOffBoundsReference(parse))
            {
                foreach (var (col, row) in CollectDependencyLocations(parse))
                    deps.Add(GetOrAllocateNodeId((col, row)));
                foreach (var (sheet, col, row) in CollectCrossSheetDependencyLocations(parse))
                    if (_host.TryGetNodeId(sheet, col, row, out var crossSheetDep))
                        deps.Add(crossSheetDep);
            }
        }

        // Passing the full dependency list replaces the node's previous edges.
        _graph.AddNode(nodeId, null, deps);
    }

    /// <summary>
    /// Collects cells named directly inside an IS* predicate call. ComputeFormula does not pass on
    /// errors from these cells, so a formula like ISERROR(A1) can test A1's error. A cell that also
    /// appears outside a predicate is still in the set.
    /// </summary>
    private static HashSet<(int Col, int Row)> CollectTransparentCells(FormulaParseResult parse)
    {
        var transparent = new HashSet<(int Col, int Row)>();
        if (parse.Expression is { } root)
            WalkForTransparentCells(root, insidePredicate: false, transparent);
        return transparent;
    }

    private static void WalkForTransparentCells(IrExpression expr, bool insidePredicate, HashSet<(int Col, int Row)> transparent)
    {
        switch (expr)
        {
            case VariableReference var:
                // Names containing ':' are skipped, so cells reached only through a range are
                // never transparent.
                if (insidePredicate && !var.Name.Contains(':')
                    && CellAddress.TryParse(var.Name, out var addr, out _))
                {
                    transparent.Add((addr.Column, addr.Row));
                }
                break;

            case FunctionCall call:
                // Once inside a predicate, everything below it counts as inside. Example: in
                // ISERROR(A1+B1), both A1 and B1 are transparent.
                var childPredicate = insidePredicate || IsPredicateNames.Contains(call.Name);
                foreach (var arg in call.Args)
                    WalkForTransparentCells(arg, childPredicate, transparent);
                break;

            case BinaryOperator bin:
                WalkForTransparentCells(bin.Left, insidePredicate, transparent);
                WalkForTransparentCells(bin.Right, insidePredicate, transparent);
                break;

            case UnaryOperator unary:
                WalkForTransparentCells(unary.Operand, insidePredicate, transparent);
                break;

            case IfExpression ife:
                WalkForTransparentCells(ife.Condition, insidePredicate, transparent);
                WalkForTransparentCells(ife.WhenTrue, insidePredicate, transparent);
                WalkForTransparentCells(ife.WhenFalse, insidePredicate, transparent);
                break;

            case BagLiteral bag:
                foreach (var element in bag.Elements)
                {
                    var inner = element is BagNamedElement named ? named.Expression : element;
                    WalkForTransparentCells(inner, insidePredicate, transparent);
                }
                break;
        }
    }

    /// <summary>
    /// Lazily yields each distinct cell position once: direct cell references first, then every
    /// cell of each range.
    /// </summary>
    private static IEnumerable<(int Col, int Row)> CollectDependencyLocations(FormulaParseResult parse)
    {
        var seen = new HashSet<(int Col, int Row)>();
        foreach (var cell in parse.Cells)
            if (seen.Add((cell.Column, cell.Row)))
                yield return (cell.Column, cell.Row);
        foreach (var range in parse.Ranges)
            foreach (var cell in range.EnumerateCells())
                if (seen.Add((cell.Column, cell.Row)))
                    yield return (cell.Column, cell.Row);
    }

    /// <summary>
    /// Deduplicates by sheet name with the tuple's default string equality, which is ordinal, so
    /// names differing only in case are kept apart.
    /// </summary>
    private static IEnumerable<(string Sheet, int Col, int Row)> CollectCrossSheetDependencyLocations(
        FormulaParseResult parse)
    {
        var seen = new HashSet<(string Sheet, int Col, int Row)>();
        foreach (var reference in parse.QualifiedCells)
        {
            var key = (reference.Sheet, reference.Address.Column, reference.Address.Row);
            if (seen.Add(key))
                yield return key;
        }

        foreach (var ranged in parse.QualifiedRanges)
        foreach (var cell in ranged.Range.EnumerateCells())
        {
            var key = (ranged.Sheet, cell.Column, cell.Row);
            if (seen.Add(key))
                yield return key;
        }
    }

    /// <summary>
    /// Runs the graph and, if it finds a cycle, marks the cycle and everything downstream of it.
    /// The finally block ends refresh authorisation even if propagation throws.
    /// </summary>
    private void Propagate()
    {
        try
        {
            var outcome = _graph.Propagate();
            if (outcome.Cycle.HasCycle)
                MarkCycle(outcome.Cycle.Path);
        }
        finally
        {
            _firingThisPass.Clear();
        }
    }

    /// <summary>
    /// Returns null for nodes owned by another sheet and for blank or error states. An unauthorised
    /// refreshable cell that has state returns its cached value and is not recomputed.
    /// </summary>
    internal Value? EvaluateOwnNode(TapeEntryId id)
    {
        if (!_nodeLocations.TryGetValue(id, out var key))
            return null;
        if (_refreshable.Contains(key) && !_firingThisPass.Contains(key)
            && _state.TryGetValue(key, out var cachedState))
            return cachedState.HasValue ? cachedState.Value : null;
        var content = _content.TryGetValue(key, out var resolvedContent)
            ? resolvedContent
            : CellContent.Empty;
        var fresh = ComputeState(key, content);
        // The fresh state is cached before it is returned, so values and errors read back later
        // match what the graph saw.
        _state[key] = fresh;
        return fresh.HasValue ? fresh.Value : null;
    }

    internal TapeEntryId AllocateNodeId(int col, int row) => GetOrAllocateNodeId((col, row));

    internal CellError? GetCellErrorAt(int col, int row) =>
        !_state.TryGetValue((col, row), out var state) || !state.IsError ? null : state.Error;

    /// <summary>
    /// Only the name changes; references in formulas are not rewritten here.
    /// </summary>
    internal void SetName(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        _name = name;
    }

    /// <summary>
    /// Text becomes a Text value, and constants return the value stored at input. Only formulas do
    /// real work.
    /// </summary>
    private CellComputedState ComputeState((int Col, int Row) key, CellContent content)
    {
        switch (content.Kind)
        {
            case CellContentKind.Empty:
                return CellComputedState.Blank;
            case CellContentKind.Text:
                return CellComputedState.FromValue(Value.Text(((CellContent.TextContent)content).Label));
            case CellContentKind.Constant:
                return CellComputedState.FromValue(((CellContent.ConstantContent)content).Value);
            case CellContentKind.Formula:
                return ComputeFormula(key, (CellContent.FormulaContent)content);
            default:
                return CellComputedState.Blank;
        }
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure wins. The order is: parse failure,
    /// reference error, off-sheet cells and range ends, cross-sheet validity, errors in this
    /// sheet's dependencies, errors in cross-sheet dependencies, and finally evaluation.
    /// </summary>
    private CellComputedState ComputeFormula((int Col, int Row) key, CellContent.FormulaContent formula)
    {
        var parse = _parsed.TryGetValue(key, out var cached) ? cached : FormulaParser.Parse("=" + formula.RawText);
        var owner = OwnAddress(key);
        if (!parse.IsSuccess)
        {
            // A malformed range gives a Range error; every other parse failure is reported as a
            // Name error.
            var code = parse.Error!.Cause == FormulaParseErrorCause.MalformedRange
                ? CellErrorCode.Range
                : CellErrorCode.Name;
            // The error's root is set to this cell.
            return CellComputedState.FromError(CellError.Of(code, owner, parse.Error.Message));
        }

        if (parse.HasReferenceError)
            return CellComputedState.FromError(
                CellError.Of(CellErrorCode.Reference, owner,
                    "a reference was deleted or shifted off the sheet"));
        foreach (var cell in parse.Cells)
            if (!IsInBounds((cell.Column, cell.Row)))
                return CellComputedState.FromError(
                    CellError.Of(CellErrorCode.Reference, owner, cell.ToA1() + " is outside the sheet"));
        // Only the two corners are checked; a range whose corners are on the sheet lies entirely
        // on it.
        foreach (var range in parse.Ranges)
            if (!IsInBounds((range.Start.Column, range.Start.Row))
                || !IsInBounds((range.End.Column, range.End.Row)))
                return CellComputedState.FromError(
                    CellError.Of(CellErrorCode.Reference, owner, range.ToA1() + " is outside the sheet"));
        var crossSheetError = ValidateCrossSheetReferences(parse, owner);
        if (crossSheetError is not null)
            return CellComputedState.FromError(crossSheetError);

        var transparent = CollectTransparentCells(parse);
        // A dependency error is passed on as is, keeping its own root. Example: =A1+B1 with B1 in
        // a Cycle error returns B1's error, not a new one rooted here.
        foreach (var (col, row) in CollectDependencyLocations(parse))
        {
            if (transparent.Contains((col, row))) continue;
            if (_state.TryGetValue((col, row), out var state) && state.IsError)
                return CellComputedState.FromError(state.Error!);
        }

        foreach (var (sheet, col, row) in CollectCrossSheetDependencyLocations(parse))
        {
            var error = _host.GetCellError(sheet, col, row);
            if (error is not null) return CellComputedState.FromError(error);
        }

        // Evaluation failures are mapped to cell errors and rooted at this cell.
        var result = SheetFunctionEvaluation.Evaluate(parse, this, _alpha, _host);
        return result.IsSuccess
            ? CellComputedState.FromValue(result.Value!)
            : CellComputedState.FromError(EngineErrorMapper.Map(result.Error!).WithRoot(owner));
    }

    /// <summary>
    /// Returns the first bad reference found: a sheet the host does not know, or an address outside
    /// that sheet's size. Single cells are checked before ranges.
    /// </summary>
    private CellError? ValidateCrossSheetReferences(FormulaParseResult parse, CellAddress owner)
    {
        foreach (var reference in parse.QualifiedCells)
        {
            if (!_host.TryGetSheetBounds(reference.Sheet, out var columns, out var rows))
                return CellError.Of(CellErrorCode.Reference, owner,
                    $"sheet '{reference.Sheet}' does not exist (deleted or renamed)");
            if (!InBounds(reference.Address.Column, reference.Address.Row, columns, rows))
                return CellError.Of(CellErrorCode.Reference, owner,
                    reference.ToText() + " is outside sheet '" + reference.Sheet + "'");
        }

        foreach (var ranged in parse.QualifiedRanges)
        {
            if (!_host.TryGetSheetBounds(ranged.Sheet, out var columns, out var rows))
                return CellError.Of(CellErrorCode.Reference, owner,
                    $"sheet '{ranged.Sheet}' does not exist (deleted or renamed)");
            if (!InBounds(ranged.Range.Start.Column, ranged.Range.Start.Row, columns, rows)
                || !InBounds(ranged.Range.End.Column, ranged.Range.End.Row, columns, rows))
                return CellError.Of(CellErrorCode.Reference, owner,
                    ranged.ToText() + " is outside sheet '" + ranged.Sheet + "'");
        }

        return null;
    }

    private static bool InBounds(int col, int row, int columns, int rows) =>
        col >= 1 && col <= columns && row >= 1 && row <= rows;

    /// <summary>
    /// Every node reachable from the cycle is marked, including nodes on other sheets, because the
    /// host is asked to mark each one.
    /// </summary>
    private void MarkCycle(IReadOnlyList<TapeEntryId> cyclePath)
    {
        foreach (var id in DownstreamClosure(cyclePath))
            _host.MarkCycleNode(id);
    }

    /// <summary>
    /// Overwrites the cached state with a Cycle error. IDs this sheet does not own are ignored.
    /// </summary>
    internal void MarkOwnCycleNode(TapeEntryId id)
    {
        if (_nodeLocations.TryGetValue(id, out var key))
            _state[key] = CellComputedState.FromError(
                CellError.Of(CellErrorCode.Cycle, OwnAddress(key), "participates in a dependency cycle"));
    }

    /// <summary>
    /// A breadth-first walk over dependents. The seeds are part of the result, and the closure.Add
    /// check makes duplicate seeds and repeat visits harmless.
    /// </summary>
    private HashSet<TapeEntryId> DownstreamClosure(IReadOnlyList<TapeEntryId> seeds)
    {
        var closure = new HashSet<TapeEntryId>();
        var queue = new Queue<TapeEntryId>(seeds);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            if (!closure.Add(id)) continue;
            foreach (var dependent in _graph.DirectDependents(id))
                if (!closure.Contains(dependent)) queue.Enqueue(dependent);
        }

        return closure;
    }

    /// <summary>
    /// Removes all per-cell data but keeps the node ID. The node is reset to no dependencies and
    /// marked, so its dependents recompute against a blank cell at the next propagation.
    /// </summary>
    private void ClearCell((int Col, int Row) key)
    {
        _content.Remove(key);
        _parsed.Remove(key);
        _state.Remove((key.Col, key.Row));
        _refreshable.Remove(key);
        _firingThisPass.Remove(key);
        if (_nodeIds.TryGetValue(key, out var nodeId))
        {
            _graph.AddNode(nodeId, null, Array.Empty<TapeEntryId>());
            _graph.Mark(nodeId);
        }
    }

    /// <summary>
    /// Both maps are filled together, and the host is told of every new ID so it can route
    /// evaluation and lookups back to this sheet.
    /// </summary>
    private TapeEntryId GetOrAllocateNodeId((int Col, int Row) key)
    {
        if (_nodeIds.TryGetValue(key, out var existing))
            return existing;
        var id = TapeEntryId.New();
        _nodeIds[key] = id;
        _nodeLocations[id] = key;
        _host.OnNodeAllocated(id, this);
        return id;
    }

    /// <summary>
    /// Positions are 1-based and inclusive on both axes.
    /// </summary>
    private bool IsInBounds((int Col, int Row) key) =>
        key is { Col: >= 1 } && key.Col <= _columns && key.Row >= 1 && key.Row <= _rows;

    /// <summary>
    /// Runs the same on-sheet test as ComputeFormula, so a formula that will show a Reference error
    /// gets no edges.
    /// </summary>
    private bool HasOffBoundsReference(FormulaParseResult parse)
    {
        foreach (var cell in parse.Cells)
            if (!IsInBounds((cell.Column, cell.Row))) return true;
        foreach (var range in parse.Ranges)
            if (!IsInBounds((range.Start.Column, range.Start.Row))
                || !IsInBounds((range.End.Column, range.End.Row))) return true;
        return false;
    }

    private static CellAddress OwnAddress((int Col, int Row) key) => new(key.Col, key.Row);

    /// <summary>
    /// Rebuilds the raw input from stored content: formulas regain '=', text labels are wrapped in
    /// double quotes, and constants return their original raw input. Example: label Total becomes
    /// "Total" with the quotes. Empty content gives null.
    /// </summary>
    internal static string? RawInputOf(CellContent content) => content.Kind switch
    {
        CellContentKind.Empty => null,
        CellContentKind.Formula => "=" + ((CellContent.FormulaContent)content).RawText,
        CellContentKind.Text => "\"" + ((CellContent.TextContent)content).Label + "\"",
        CellContentKind.Constant => ((CellContent.ConstantContent)content).RawInput,
        _ => null,
    };

    /// <summary>
    /// Cells whose content reconstructs to null are left out.
    /// </summary>
    internal IReadOnlyList<((int Col, int Row) Key, string Raw)> SnapshotRawContent()
    {
        var snapshot = new List<((int Col, int Row) Key, string Raw)>(_content.Count);
        foreach (var (key, content) in _content)
        {
            var raw = RawInputOf(content);
            if (raw is not null) snapshot.Add((key, raw));
        }

        return snapshot;
    }
    /// <summary>
    /// The key list is copied because ClearCell removes entries from _content while the loop runs.
    /// Cleared cells keep their node IDs, which lets formulas elsewhere keep edges to cells that
    /// are rebuilt or emptied. For duplicate keys in layout, the later entry wins.
    /// </summary>
    internal void ReplaceAllContent(IEnumerable<((int Col, int Row) Key, string Raw)> layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var previousAuto = AutoRecalc;
        AutoRecalc = false;
        try
        {
            foreach (var key in new List<(int Col, int Row)>(_content.Keys))
                ClearCell(key);
            foreach (var ((col, row), raw) in layout)
            {
                // Null or empty raw input and input that parses to Empty are skipped, which is how
                // a layout expresses an empty cell.
                if (string.IsNullOrEmpty(raw)) continue;
                var content = CellContent.FromRawInput(raw);
                if (content.Kind == CellContentKind.Empty) continue;
                var key = (col, row);
                _content[key] = content;
                _parsed.Remove(key);
                RegisterNode(key, content);
            }
        }
        finally
        {
            AutoRecalc = previousAuto;
        }

        // Runs after the flag is restored, so every node is recalculated exactly once for the
        // rebuild.
        Recalculate();
    }
        
    internal int MaxColumnBound => _columns;
    internal int MaxRowBound => _rows;

    /// <summary>
    /// Rebuilds every cell like ReplaceAllContent, but passes each formula body, without '=',
    /// through transform first. It does not recalculate, so values stay stale until something marks
    /// and propagates, such as MarkAllNodesDirty followed by PropagateShared.
    /// </summary>
    internal void RebuildWithFormulaRewriteDeferred(Func<string, string> transform)
    {
        ArgumentNullException.ThrowIfNull(transform);
        var layout = new List<((int Col, int Row) Key, string Raw)>(_content.Count);
        foreach (var ((col, row), content) in _content)
        {
            var raw = RawInputOf(content);
            if (raw is not null && content.Kind == CellContentKind.Formula)
            {
                var body = raw.Substring(1);
                raw = "=" + transform(body);
            }
            layout.Add(((col, row), raw));
        }

        var previousAuto = AutoRecalc;
        AutoRecalc = false;
        try
        {
            foreach (var key in new List<(int Col, int Row)>(_content.Keys))
                ClearCell(key);
            foreach (var ((col, row), raw) in layout)
            {
                if (string.IsNullOrEmpty(raw)) continue;
                var content = CellContent.FromRawInput(raw);
                if (content.Kind == CellContentKind.Empty) continue;
                var key = (col, row);
                _content[key] = content;
                _parsed.Remove(key);
                RegisterNode(key, content);
            }
        }
        finally
        {
            AutoRecalc = previousAuto;
        }
    }

    /// <summary>
    /// Marks nodes without propagating, so one propagation can follow edits on several sheets.
    /// </summary>
    internal void MarkAllNodesDirty()
    {
        foreach (var nodeId in _nodeIds.Values)
            _graph.Mark(nodeId);
    }

    internal void PropagateShared() => Propagate();

    /// <summary>
    /// A copy, so callers can enumerate it while this sheet allocates or removes nodes.
    /// </summary>
    internal IReadOnlyCollection<TapeEntryId> NodeIds =>
        new List<TapeEntryId>(_nodeIds.Values);

    internal bool OwnsNode(TapeEntryId id) => _nodeLocations.ContainsKey(id);

    internal bool TryGetNodeLocation(TapeEntryId id, out (int Col, int Row) key) =>
        _nodeLocations.TryGetValue(id, out key);

    /// <summary>
    /// Removes every node from the graph and wipes all cell data, leaving an empty sheet. The chart
    /// and format stores are not touched. Later writes allocate fresh node IDs.
    /// </summary>
    internal void DetachFromGraph()
    {
        foreach (var nodeId in new List<TapeEntryId>(_nodeIds.Values))
            _graph.RemoveNode(nodeId);
        _nodeIds.Clear();
        _nodeLocations.Clear();
        _content.Clear();
        _parsed.Clear();
        _state.Clear();
        _refreshable.Clear();
        _firingThisPass.Clear();
    }

    internal string? GetRawInput((int Col, int Row) key) =>
        _content.TryGetValue(key, out var content) ? RawInputOf(content) : null;

    /// <summary>
    /// Lists direct precedents: cells on this sheet that are on the sheet, and cross-sheet cells on
    /// sheets that exist and within their size, each listed once. Cells without a good cached parse
    /// return an empty list.
    /// </summary>
    public IReadOnlyList<QualifiedCellReference> GetPrecedents(CellAddress cell)
    {
        var result = new List<QualifiedCellReference>();
        var seen = new HashSet<QualifiedCellReference>();
        CollectDirectPrecedents((cell.Column, cell.Row), result, seen);
        return result;
    }

    /// <summary>
    /// Lists the ranges a formula reads. Ranges on this sheet are converted with AsRelative and
    /// qualified with the sheet's current name; cross-sheet ranges are added as parsed. Duplicates
    /// are dropped.
    /// </summary>
    public IReadOnlyList<QualifiedRangeReference> GetPrecedentRanges(CellAddress cell)
    {
        var result = new List<QualifiedRangeReference>();
        var seen = new HashSet<QualifiedRangeReference>();
        var key = (cell.Column, cell.Row);
        if (!TryGetFormulaParse(key, out var parse))
            return result;
        foreach (var range in parse.Ranges)
        {
            var reference = new QualifiedRangeReference(_name, range.AsRelative());
            if (seen.Add(reference)) result.Add(reference);
        }
        foreach (var range in parse.QualifiedRanges)
        {
            if (seen.Add(range)) result.Add(range);
        }
        return result;
    }

    /// <summary>
    /// Takes direct dependents from the graph, so they can be on any sheet. Nodes the host cannot
    /// resolve are left out.
    /// </summary>
    public IReadOnlyList<QualifiedCellReference> GetDependents(CellAddress cell)
    {
        var result = new List<QualifiedCellReference>();
        var seen = new HashSet<QualifiedCellReference>();
        if (!_nodeIds.TryGetValue((cell.Column, cell.Row), out var nodeId))
            return result;
        foreach (var dependentId in _graph.DirectDependents(nodeId))
            AddResolvedNode(dependentId, result, seen);
        return result;
    }

    /// <summary>
    /// A breadth-first walk that follows precedents across sheets. The start cell is marked seen
    /// before the walk, so a cycle back to it does not list it as its own precedent.
    /// </summary>
    public IReadOnlyList<QualifiedCellReference> GetPrecedentsTransitive(CellAddress cell)
    {
        var result = new List<QualifiedCellReference>();
        var seen = new HashSet<QualifiedCellReference>();
        var owner = new QualifiedCellReference(_name, cell.AsRelative());
        seen.Add(owner);
        var queue = new Queue<QualifiedCellReference>();
        queue.Enqueue(owner);
        while (queue.Count > 0)
        {
            var reference = queue.Dequeue();
            foreach (var next in PrecedentsOf(reference))
                if (seen.Add(next))
                {
                    result.Add(next);
                    queue.Enqueue(next);
                }
        }

        return result;
    }

    /// <summary>
    /// Walks node IDs rather than addresses. A node the host cannot resolve is still traversed, so
    /// its resolvable dependents are listed, but it is not listed itself.
    /// </summary>
    public IReadOnlyList<QualifiedCellReference> GetDependentsTransitive(CellAddress cell)
    {
        var result = new List<QualifiedCellReference>();
        var nodeSeen = new HashSet<TapeEntryId>();
        if (!_nodeIds.TryGetValue((cell.Column, cell.Row), out var startNode))
            return result;
        nodeSeen.Add(startNode);
        var queue = new Queue<TapeEntryId>();
        queue.Enqueue(startNode);
        while (queue.Count > 0)
        {
            var nodeId = queue.Dequeue();
            foreach (var dependentId in _graph.DirectDependents(nodeId))
                if (nodeSeen.Add(dependentId))
                {
                    if (_host.TryResolveNode(dependentId, out var sheet, out var address))
                        result.Add(new QualifiedCellReference(sheet, address));
                    queue.Enqueue(dependentId);
                }
        }

        return result;
    }

    /// <summary>
    /// Uses this sheet's parse cache for its own name, compared with SheetName.Comparer. Any other
    /// sheet is asked for its own precedents, and an unknown sheet yields none.
    /// </summary>
    private IEnumerable<QualifiedCellReference> PrecedentsOf(QualifiedCellReference cell)
    {
        if (SheetName.Comparer.Equals(cell.Sheet, _name))
            return GetPrecedents(cell.Address);

        return _host.ResolveSheet(cell.Sheet) is SheetModel other
            ? other.GetPrecedents(cell.Address)
            : Array.Empty<QualifiedCellReference>();
    }

    private void CollectDirectPrecedents(
        (int Col, int Row) key,
        List<QualifiedCellReference> result,
        HashSet<QualifiedCellReference> seen)
    {
        if (!TryGetFormulaParse(key, out var parse))
            return;

        foreach (var (col, row) in CollectDependencyLocations(parse))
            if (IsInBounds((col, row)))
                Add(new QualifiedCellReference(_name, new CellAddress(col, row)), result, seen);

        foreach (var (sheet, col, row) in CollectCrossSheetDependencyLocations(parse))
        {
            if (!_host.TryGetSheetBounds(sheet, out var columns, out var rows)
                || !InBounds(col, row, columns, rows))
                continue;
            Add(new QualifiedCellReference(sheet, new CellAddress(col, row)), result, seen);
        }
    }

    private void AddResolvedNode(
        TapeEntryId id,
        List<QualifiedCellReference> result,
        HashSet<QualifiedCellReference> seen)
    {
        if (_host.TryResolveNode(id, out var sheet, out var address))
            Add(new QualifiedCellReference(sheet, address), result, seen);
    }

    private static void Add(
        QualifiedCellReference reference,
        List<QualifiedCellReference> result,
        HashSet<QualifiedCellReference> seen)
    {
        if (seen.Add(reference))
            result.Add(reference);
    }

    /// <summary>
    /// Only successful parses without a reference error count. Failed or broken formulas, and
    /// non-formula cells, report no precedents.
    /// </summary>
    private bool TryGetFormulaParse((int Col, int Row) key, out FormulaParseResult parse)
    {
        if (_parsed.TryGetValue(key, out var cached) && cached.IsSuccess && !cached.HasReferenceError)
        {
            parse = cached;
            return true;
        }

        parse = null!;
        return false;
    }

    /// <summary>
    /// Constants carry their Value as well as their raw text, so LoadCell can restore the exact
    /// value without reparsing.
    /// </summary>
    internal IReadOnlyList<PersistableCell> SnapshotForPersistence()
    {
        var snapshot = new List<PersistableCell>(_content.Count);
        foreach (var ((col, row), content) in _content)
        {
            var raw = RawInputOf(content);
            if (raw is null) continue;
            Value? constant = content is CellContent.ConstantContent cc ? cc.Value : null;
            snapshot.Add(new PersistableCell(col, row, raw, constant));
        }
        return snapshot;
    }

    /// <summary>
    /// A sheet with no cells still counts as having content if it has conditional-format rules or
    /// chart bindings.
    /// </summary>
    internal bool HasContent() =>
        _content.Count > 0 || (_conditionalFormats is { Rules.Count: > 0 }) || _chartBindings is { Bindings.Count: > 0 };

    /// <summary>
    /// Loads one persisted cell with AutoRecalc off, so nothing is computed. After loading, the
    /// caller must recalculate. Cells outside the sheet throw before anything changes.
    /// </summary>
    internal void LoadCell(PersistableCell cell)
    {
        var key = (cell.Col, cell.Row);
        if (!IsInBounds(key))
            throw new ArgumentOutOfRangeException(nameof(cell),
                new CellAddress(cell.Col, cell.Row).ToA1(),
                "A persisted cell is outside the loaded sheet's bounds.");

        var previousAuto = AutoRecalc;
        AutoRecalc = false;
        try
        {
            if (cell.ConstantValue is { } constant)
            {
                // Constants are rebuilt from their value, and SetCellConstant derives new raw text
                // with ExactLiteral, so the persisted raw text is not used for them.
                SetCellConstant(new CellAddress(cell.Col, cell.Row), constant);
            }
            else
            {
                // Non-constant raw input is stored as parsed, without the Empty check that
                // ReplaceAllContent applies.
                _content[key] = CellContent.FromRawInput(cell.Raw);
                _parsed.Remove(key);
                RegisterNode(key, _content[key]);
            }
        }
        finally
        {
            AutoRecalc = previousAuto;
        }
    }

    
    /// <summary>
    /// Uses ordinal comparison, so a call name must match these upper-case spellings exactly to
    /// count as a predicate.
    /// </summary>
    private static readonly HashSet<string> IsPredicateNames = new(StringComparer.Ordinal)
    {
        "ISERROR", "ISERR", "ISNA", "ISBLANK", "ISNUMBER", "ISTEXT", "ISLOGICAL",
    };

    /// <summary>
    /// Resolves exactly one variable name, matched ordinally, and returns null for every other
    /// name. Sequence builds a new one, with its own unit registry, for each step.
    /// </summary>
    private sealed class SingleVariableContext : IEvalContext
    {
        public IFunctionRegistry Functions => SheetFunctionEvaluation.Functions;
        public IUnitRegistry Units => _units;

        private readonly string _name;
        private readonly Value _value;
        private readonly UnitRegistry _units = new();

        public SingleVariableContext(string name, Value value)
        {
            _name = name;
            _value = value;
        }

        public Value? ResolveVariable(string name) =>
            !string.Equals(name, _name, StringComparison.Ordinal) ? null : _value;
    }

    private static bool FormulaCallsRefreshable(FormulaParseResult parse)
    {
        return parse.Expression is { } expression && WalkForRefreshableCall(expression);
    }

    /// <summary>
    /// Searches the same expression kinds as WalkForTransparentCells and stops at the first
    /// refreshable call found. Variables and other leaves return false.
    /// </summary>
    private static bool WalkForRefreshableCall(IrExpression expression)
    {
        switch (expression)
        {
            case FunctionCall { Name: var name, Args: var args }:
                if (SheetFunctionEvaluation.IsRefreshableFunction(name)) return true;
                foreach (var arg in args)
                    if (WalkForRefreshableCall(arg)) return true;
                return false;
            case BinaryOperator bin:
                return WalkForRefreshableCall(bin.Left) || WalkForRefreshableCall(bin.Right);
            case UnaryOperator unary:
                return WalkForRefreshableCall(unary.Operand);
            case IfExpression ife:
                return WalkForRefreshableCall(ife.Condition)
                    || WalkForRefreshableCall(ife.WhenTrue)
                    || WalkForRefreshableCall(ife.WhenFalse);
            case BagLiteral bag:
                foreach (var element in bag.Elements)
                {
                    var inner = element is BagNamedElement named ? named.Expression : element;
                    if (WalkForRefreshableCall(inner)) return true;
                }
                return false;
            default:
                return false;
        }
    }

    public bool IsRefreshable(CellAddress address)
    {
        return _refreshable.Contains((address.Column, address.Row));
    }

    public bool IsRefreshable(string a1)
    {
        return IsRefreshable(CellAddress.Parse(a1));
    }

    /// <summary>
    /// A copy, so callers can enumerate it while refresh and registration change the live set.
    /// </summary>
    internal IReadOnlyCollection<(int Col, int Row)> RefreshableLocations =>
        new List<(int Col, int Row)>(_refreshable);

    /// <summary>
    /// Addresses that are not refreshable are ignored, so this never forces an ordinary cell to
    /// recompute.
    /// </summary>
    public void RefreshCell(CellAddress address)
    {
        var key = (address.Column, address.Row);
        if (!_refreshable.Contains(key)) return;
        RefreshLocations(new[] { key });
    }

    public void RefreshCell(int col, int row)
    {
        RefreshCell(new CellAddress(col, row));
    }

    public void RefreshCell(string a1)
    {
        RefreshCell(CellAddress.Parse(a1));
    }

    public void RefreshAll()
    {
        RefreshLocations(new List<(int Col, int Row)>(_refreshable));
    }

    /// <summary>
    /// Authorises and marks every refreshable cell without propagating. The authorisation lasts
    /// until the next Propagate on this sheet clears _firingThisPass.
    /// </summary>
    internal void AuthoriseAllRefreshableDeferred()
    {
        foreach (var key in _refreshable)
        {
            _firingThisPass.Add(key);
            if (_nodeIds.TryGetValue(key, out var id))
                _graph.Mark(id);
        }
    }

    /// <summary>
    /// Each target is authorised and marked before one shared propagation. An empty collection
    /// returns early without propagating.
    /// </summary>
    private void RefreshLocations(IReadOnlyCollection<(int Col, int Row)> targets)
    {
        if (targets.Count == 0) return;
        foreach (var key in targets)
        {
            _firingThisPass.Add(key);
            if (_nodeIds.TryGetValue(key, out var id)) _graph.Mark(id);
        }

        Propagate();
    }

    /// <summary>
    /// Unlike TryGetFormulaParse, this also returns failed parses and parses with reference errors.
    /// </summary>
    internal FormulaParseResult? GetParsedFormula(CellAddress address)
    {
        return _parsed.TryGetValue(
            (address.Column, address.Row),
            out var parse)
            ? parse
            : null;
    }

    internal IEvalContext AlphaBindings => _alpha;
    internal ISheetResolver SheetResolver => _host;

    /// <summary>
    /// Writes a constant through the same registration path as SetCell, with raw text made by
    /// ExactLiteral. Unlike SetCell, it does not authorise a refresh and throws for addresses
    /// outside the sheet.
    /// </summary>
    internal void SetCellConstant(CellAddress address, Value value)
    {
        var key = (address.Column, address.Row);
        if (!IsInBounds(key))
            throw new ArgumentOutOfRangeException(nameof(address), address.ToA1(),
                "Recall target cell is outside the sheet.");
        var content = CellContent.ConstantContent.FromValue(ExactLiteral(value), value);
        _content[key] = content;
        _parsed.Remove(key);
        RegisterNode(key, content);
        if (AutoRecalc)
        {
            // The default ID is skipped.
            if (_nodeIds.TryGetValue(key, out var nodeId) && nodeId != default) _graph.Mark(nodeId);
            Propagate();
        }
    }

    /// <summary>
    /// ClearCell already marks the cell's node, so only a propagation is needed here.
    /// </summary>
    internal void ClearCellConstant(CellAddress address)
    {
        var key = (address.Column, address.Row);
        if (!IsInBounds(key))
            throw new ArgumentOutOfRangeException(nameof(address), address.ToA1(),
                "Recall target cell is outside the sheet.");
        ClearCell(key);
        if (AutoRecalc)
            Propagate();
    }

    /// <summary>
    /// Gives invariant-culture text that keeps the value exact. Example: Decimal 1.50 keeps its
    /// scale as "1.50", and true becomes "TRUE". Kinds not listed here become "0".
    /// </summary>
    private static string ExactLiteral(Value value) => value.Kind switch
    {
        ValueKind.Decimal => value.AsDecimal.ToString(CultureInfo.InvariantCulture),
        ValueKind.BigInteger => value.AsBigInteger.ToString("R", CultureInfo.InvariantCulture),
        ValueKind.Rational => value.AsRational.ToString(),
        ValueKind.Text => value.AsText,
        ValueKind.Bool => value.AsBool ? "TRUE" : "FALSE",
        _ => "0",
    };

    /// <summary>
    /// Holds no variables. Its shared instance is used when a sheet is built without alpha
    /// bindings.
    /// </summary>
    private sealed class EmptyAlpha : IEvalContext
    {
        private readonly UnitRegistry _units = new();
        public static EmptyAlpha Instance { get; } = new();
        public IFunctionRegistry Functions => SheetFunctionEvaluation.Functions;
        public IUnitRegistry Units => _units;
        public Value? ResolveVariable(string name) => null;
    }
    
    /// <summary>
    /// One saved cell. ConstantValue is set only for constant content; for formulas and text it is
    /// null and Raw is used on load.
    /// </summary>
    internal readonly record struct PersistableCell(
        int Col,
        int Row,
        string Raw,
        Value? ConstantValue);
}
