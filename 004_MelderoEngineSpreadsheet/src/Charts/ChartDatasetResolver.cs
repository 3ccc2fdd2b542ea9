using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.Functions;
using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Spreadsheet.Recalc;

namespace Meldero.Engine.Spreadsheet.Charts;

// ══════════════════════════════════════════════════════════════════════
// Dataset resolution: binding + grid → essentials.
//
// What the chart resolver adds on top of a plain range read: two-variable
// pairing (column pair or two-column range), numeric filtering, and — for
// histograms — bin materialization via HistogramBinResolver.
// ══════════════════════════════════════════════════════════════════════

public static class ChartDatasetResolver
{
    /// <summary>Resolve a binding against the sheet's current state. Pure
    /// read; cells without a numeric computed value contribute
    /// nothing.</summary>
    public static ResolvedDataset Resolve(ChartBinding binding, SheetModel sheet)
    {
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(sheet);

        return binding.Shape == SelectionShape.OneVariable
            ? ResolveOneVariable(binding, sheet)
            : ResolveTwoVariable(binding, sheet);
    }

    private static ResolvedDataset ResolveOneVariable(ChartBinding binding, SheetModel sheet)
    {
        var values = new List<Value>();
        // Ranges are read in binding order and cells in each range's own enumeration order, and
        // that order carries through to the histogram input.
        foreach (var range in binding.SourceRanges)
            foreach (var cell in range.EnumerateCells())
                if (TryReadNumeric(sheet, cell, out var value))
                    values.Add(value);

        var essentials = Value.Bag(values);
        IReadOnlyList<HistogramBin>? bins = null;
        // Bins are computed only for histograms. Other one-variable types get null bins, and their
        // histogram options are ignored.
        if (binding.ChartType == ChartType.Histogram)
            bins = HistogramBinResolver.Resolve(ToDecimals(values), binding.HistogramOptions);

        return ResolvedDataset.OneVar(binding.ChartType, essentials, bins);
    }

    private static ResolvedDataset ResolveTwoVariable(ChartBinding binding, SheetModel sheet)
    {
        var (xCells, yCells) = ExtractTwoColumns(binding);
        // Pairs are matched by position, and the longer side's surplus cells are ignored. For
        // example, 10 x cells and 8 y cells yield at most 8 pairs.
        int count = Math.Min(xCells.Count, yCells.Count);

        var xValues = new List<Value>(count);
        var yValues = new List<Value>(count);
        for (int i = 0; i < count; i++)
        {
            // A pair is kept only when both cells are numeric — unreadable
            // pairs are dropped, not zero-filled.
            if (TryReadNumeric(sheet, xCells[i], out var x)
                && TryReadNumeric(sheet, yCells[i], out var y))
            {
                xValues.Add(x);
                yValues.Add(y);
            }
        }
        return ResolvedDataset.TwoVar(
            binding.ChartType, Value.Bag(xValues), Value.Bag(yValues));
    }

    private static (IReadOnlyList<CellAddress> X, IReadOnlyList<CellAddress> Y)
        ExtractTwoColumns(ChartBinding binding)
    {
        // Two ranges are each flattened column by column, so a multi-column range still lines up
        // cell-for-cell with its partner.
        if (binding.SourceRanges.Count == 2)
            return (ColumnMajorCells(binding.SourceRanges[0]),
                    ColumnMajorCells(binding.SourceRanges[1]));

        // One two-column range.
        var range = binding.SourceRanges[0];
        var xCells = new List<CellAddress>(range.RowCount);
        var yCells = new List<CellAddress>(range.RowCount);
        for (int row = range.Start.Row; row <= range.End.Row; row++)
        {
            xCells.Add(new CellAddress(range.Start.Column, row));
            yCells.Add(new CellAddress(range.Start.Column + 1, row));
        }
        return (xCells, yCells);
    }

    private static IReadOnlyList<CellAddress> ColumnMajorCells(CellRange range)
    {
        var cells = new List<CellAddress>(range.CellCount);
        for (int col = range.Start.Column; col <= range.End.Column; col++)
            for (int row = range.Start.Row; row <= range.End.Row; row++)
                cells.Add(new CellAddress(col, row));
        return cells;
    }

    private static bool TryReadNumeric(SheetModel sheet, CellAddress cell, out Value value)
    {
        // Every false return leaves value as Missing, so callers never see a partial read.
        value = Value.Missing();
        // Off-grid range cells read as nothing.
        if (cell.Column < 1 || cell.Column > sheet.Columns
            || cell.Row < 1 || cell.Row > sheet.Rows)
            return false;

        var state = sheet.GetCellState(cell);
        // A cell with no computed state counts the same as a non-numeric one, and it drops the
        // whole pair in two-variable charts.
        if (!state.HasValue) return false;
        var v = state.Value;
        if (!SpreadsheetValues.IsNumeric(v)) return false;
        value = v;
        return true;
    }

    /// <summary>Histogram binning works on plain decimals; the values keep
    /// their resolution order.</summary>
    private static IReadOnlyList<decimal> ToDecimals(IReadOnlyList<Value> values)
    {
        var numbers = new List<decimal>(values.Count);
        foreach (var v in values)
            if (SpreadsheetValues.TryDecimal(v, out var d))
                numbers.Add(d);
        return numbers;
    }
}
