using Meldero.Engine.Spreadsheet.Functions;
using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Spreadsheet.Recalc;

namespace Meldero.Engine.Spreadsheet.Conditional;

/// <summary>
/// Evaluates a single <see cref="ConditionalRule"/> against a cell, purely from a sheet's
/// already-computed values — no recalc.
///
/// <para><b>Percentile convention:</b> <c>Percentile(p)</c> is the linear-interpolation
/// percentile over the rule's <em>non-null, numeric</em> scope values, matching spreadsheet
/// <c>PERCENTILE</c>: sort ascending into <c>v[0..m-1]</c>, set
/// <c>rank = clamp(p, 0, 100) / 100 * (m - 1)</c>, then interpolate between <c>v[floor(rank)]</c>
/// and <c>v[floor(rank) + 1]</c> (clamping the upper index when <c>floor(rank) + 1</c> would
/// run off the end). <c>Min</c>/<c>Max</c> are the straight scope extremes.</para>
/// </summary>
internal static class ConditionalRuleEvaluator
{
    /// <summary>
    /// The verdict for <paramref name="cell"/> under <paramref name="rule"/>, or null when the
    /// rule doesn't apply here (out of scope, the cell has no readable numeric value, or a
    /// threshold rule's bound can't be resolved/doesn't match).
    /// </summary>
    public static ConditionalVerdict? Evaluate(ConditionalRule rule, CellAddress cell, SheetModel sheet)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(sheet);

        if (!InScope(rule.Scope, cell))
        {
            return null;
        }

        // A cell that is empty, text or off the sheet gets no verdict of any kind, even if it lies
        // inside a scale's range.
        if (!TryReadNumber(sheet, cell, out decimal cellValue))
        {
            return null;
        }

        return rule.Type switch
        {
            ConditionalRuleType.Threshold => EvaluateThreshold(rule, cell, cellValue, sheet),
            ConditionalRuleType.ColorScale => EvaluateColorScale(rule, cell, cellValue, sheet),
            ConditionalRuleType.DataBar => EvaluateDataBar(rule, cell, cellValue, sheet),
            _ => null,
        };
    }

    /// <summary>Every verdict <paramref name="rule"/> produces across its scope.</summary>
    public static IReadOnlyList<ConditionalVerdict> EvaluateScope(ConditionalRule rule, SheetModel sheet)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(sheet);

        var verdicts = new List<ConditionalVerdict>();
        foreach (CellAddress cell in rule.Scope.EnumerateCells())
        {
            ConditionalVerdict? verdict = Evaluate(rule, cell, sheet);
            if (verdict is not null)
            {
                verdicts.Add(verdict.Value);
            }
        }

        return verdicts;
    }

    private static ConditionalVerdict? EvaluateThreshold(
        ConditionalRule rule, CellAddress cell, decimal cellValue, SheetModel sheet)
    {
        if (!TryResolveBound(rule.Value1, sheet, out decimal lower))
        {
            return null;
        }

        bool matches;
        switch (rule.Comparison)
        {
            case ThresholdComparison.GreaterThan:
                matches = cellValue > lower;
                break;
            case ThresholdComparison.LessThan:
                matches = cellValue < lower;
                break;
            case ThresholdComparison.GreaterThanOrEqual:
                matches = cellValue >= lower;
                break;
            case ThresholdComparison.LessThanOrEqual:
                matches = cellValue <= lower;
                break;
            case ThresholdComparison.Equal:
                matches = cellValue == lower;
                break;
            case ThresholdComparison.NotEqual:
                matches = cellValue != lower;
                break;
            case ThresholdComparison.Between:
            case ThresholdComparison.NotBetween:
                // The factory guarantees Value2 is set for these two operators. A bound that
                // points to a non-numeric cell makes the rule silently not match.
                if (!TryResolveBound(rule.Value2!.Value, sheet, out decimal upper))
                {
                    return null;
                }

                // The bounds may be given in either order. Between 10 and 5 is treated as the
                // inclusive range 5 through 10.
                decimal low = Math.Min(lower, upper);
                decimal high = Math.Max(lower, upper);
                // Both ends are inclusive, so NotBetween excludes the bound values themselves.
                bool inside = cellValue >= low && cellValue <= high;
                matches = rule.Comparison == ThresholdComparison.Between ? inside : !inside;
                break;
            default:
                return null;
        }

        return matches ? ConditionalVerdict.ThresholdMatch(rule, cell, rule.Format) : null;
    }

    private static ConditionalVerdict? EvaluateColorScale(
        ConditionalRule rule, CellAddress cell, decimal cellValue, SheetModel sheet)
    {
        IReadOnlyList<ScalePoint> points = rule.ScalePoints!;
        // The distribution is gathered from the whole scope on every call, so Min, Max and
        // Percentile anchors reflect the current values.
        IReadOnlyList<decimal> distribution = CollectScopeNumbers(rule.Scope, sheet);

        if (!TryResolveScaleAnchor(points[0], distribution, out decimal low)
            || !TryResolveScaleAnchor(points[^1], distribution, out decimal high))
        {
            return null;
        }

        decimal position;
        if (points.Count >= 3)
        {
            if (!TryResolveScaleAnchor(points[1], distribution, out decimal mid))
            {
                return null;
            }

            // Each half of a 3-point scale is normalised separately. For low 0, mid 10, high 100
            // and a value of 55, the result is 0.5 + 0.5 * 0.5 = 0.75.
            position = cellValue <= mid
                ? 0.5m * Normalise(cellValue, low, mid)
                : 0.5m + (0.5m * Normalise(cellValue, mid, high));
        }
        else
        {
            position = Normalise(cellValue, low, high);
        }

        return ConditionalVerdict.ScalePosition(rule, cell, position);
    }

    private static bool TryResolveScaleAnchor(
        ScalePoint point, IReadOnlyList<decimal> distribution, out decimal value)
    {
        switch (point.Anchor)
        {
            case ScaleAnchor.Number:
                // A Number anchor with no Value resolves to 0 rather than failing.
                value = point.Value.GetValueOrDefault();
                return true;
            case ScaleAnchor.MinValue:
                // An all-non-numeric scope has no extremes, so the rule yields no verdict instead
                // of using a fake anchor.
                if (distribution.Count == 0)
                {
                    value = 0m;
                    return false;
                }

                value = Min(distribution);
                return true;
            case ScaleAnchor.MaxValue:
                if (distribution.Count == 0)
                {
                    value = 0m;
                    return false;
                }

                value = Max(distribution);
                return true;
            case ScaleAnchor.Percentile:
                if (distribution.Count == 0)
                {
                    value = 0m;
                    return false;
                }

                value = Percentile(distribution, point.Value.GetValueOrDefault());
                return true;
            default:
                value = 0m;
                return false;
        }
    }

    private static ConditionalVerdict? EvaluateDataBar(
        ConditionalRule rule, CellAddress cell, decimal cellValue, SheetModel sheet)
    {
        DataBarConfig config = rule.DataBar!.Value;
        IReadOnlyList<decimal> distribution = CollectScopeNumbers(rule.Scope, sheet);

        decimal low;
        if (config.MinAnchor == DataBarAnchor.Number)
        {
            low = config.MinValue.GetValueOrDefault();
        }
        else
        {
            // Unlike scale anchors, any non-Number data-bar anchor is resolved as the scope
            // extreme.
            if (distribution.Count == 0)
            {
                return null;
            }

            low = Min(distribution);
        }

        decimal high;
        if (config.MaxAnchor == DataBarAnchor.Number)
        {
            high = config.MaxValue.GetValueOrDefault();
        }
        else
        {
            if (distribution.Count == 0)
            {
                return null;
            }

            high = Max(distribution);
        }

        decimal fraction = Normalise(cellValue, low, high);
        return ConditionalVerdict.BarFraction(rule, cell, fraction);
    }

    /// <summary>
    /// <c>clamp((<paramref name="value"/> - <paramref name="low"/>) / (<paramref name="high"/> -
    /// <paramref name="low"/>), 0, 1)</c>; <c>0</c> when they're equal (a flat scale point), and
    /// tolerant of <paramref name="high"/> &lt; <paramref name="low"/> by ordering them first.
    /// </summary>
    private static decimal Normalise(decimal value, decimal low, decimal high)
    {
        // Checking equality first avoids dividing by zero. A flat range maps every value to 0, not
        // to 1.
        if (high == low)
        {
            return 0m;
        }

        decimal actualLow = Math.Min(low, high);
        decimal actualHigh = Math.Max(low, high);

        if (value <= actualLow)
        {
            return 0m;
        }

        if (value >= actualHigh)
        {
            return 1m;
        }

        return (value - actualLow) / (actualHigh - actualLow);
    }

    /// <summary>
    /// Linear-interpolation percentile (see the class doc): sorts a copy ascending,
    /// <c>rank = clamp(p, 0, 100) / 100 * (count - 1)</c>, then interpolates between the two
    /// bracketing indices (with the standard edge clamp).
    /// </summary>
    private static decimal Percentile(IReadOnlyList<decimal> distribution, decimal percentile)
    {
        List<decimal> sorted = distribution.OrderBy(x => x).ToList();
        int count = sorted.Count;

        // With one value, m - 1 = 0, so every percentile returns that value. This branch also
        // avoids indexing past the end.
        if (count == 1)
        {
            return sorted[0];
        }

        decimal clampedPercentile = Math.Clamp(percentile, 0m, 100m);
        // Example: for sorted values [10, 20, 30, 40] and p = 50, rank = 0.5 * 3 = 1.5, giving 20
        // + 0.5 * 10 = 25.
        decimal rank = (clampedPercentile / 100m) * (count - 1);
        int lowerIndex = (int)decimal.Floor(rank);

        // This only happens when p is clamped to 100, where rank equals count - 1 and there is no
        // upper neighbour.
        if (lowerIndex >= count - 1)
        {
            return sorted[count - 1];
        }

        decimal fraction = rank - lowerIndex;
        decimal low = sorted[lowerIndex];
        decimal high = sorted[lowerIndex + 1];
        return low + (fraction * (high - low));
    }

    /// <summary>
    /// The caller must pass a non-empty list. Every call site checks Count first.
    /// </summary>
    private static decimal Min(IReadOnlyList<decimal> values)
    {
        decimal result = values[0];
        for (int i = 1; i < values.Count; i++)
        {
            if (values[i] < result)
            {
                result = values[i];
            }
        }

        return result;
    }

    private static decimal Max(IReadOnlyList<decimal> values)
    {
        decimal result = values[0];
        for (int i = 1; i < values.Count; i++)
        {
            if (values[i] > result)
            {
                result = values[i];
            }
        }

        return result;
    }

    /// <summary>
    /// Reads every numeric value across <paramref name="scope"/> (skipping empty, text and void
    /// cells, and any address that lies off the sheet).
    /// </summary>
    private static List<decimal> CollectScopeNumbers(CellRange scope, SheetModel sheet)
    {
        var numbers = new List<decimal>();
        foreach (CellAddress cell in scope.EnumerateCells())
        {
            if (TryReadNumber(sheet, cell, out decimal value))
            {
                numbers.Add(value);
            }
        }

        return numbers;
    }

    private static bool TryResolveBound(RuleValue bound, SheetModel sheet, out decimal value)
    {
        // A literal bound is used as given. Only a cell-reference bound can fail to resolve.
        if (!bound.IsCellReference)
        {
            value = bound.Literal;
            return true;
        }

        return TryReadNumber(sheet, bound.Cell, out value);
    }

    /// <summary>
    /// Reads <paramref name="cell"/>'s computed value as a decimal number, or false when the
    /// address is off the sheet, the cell has no value, or its value is not numeric.
    /// </summary>
    private static bool TryReadNumber(SheetModel sheet, CellAddress cell, out decimal value)
    {
        value = 0m;

        // Rows and columns are 1-based. Any scope address outside the sheet's current size is
        // skipped rather than read.
        if (cell.Column < 1 || cell.Column > sheet.Columns || cell.Row < 1 || cell.Row > sheet.Rows)
        {
            return false;
        }

        CellComputedState state = sheet.GetCellState(cell);
        if (!state.HasValue)
        {
            return false;
        }

        return SpreadsheetValues.TryDecimal(state.Value, out value);
    }

    /// <summary>
    /// This assumes Start is the top-left corner and End is the bottom-right corner. A range given
    /// the other way round would contain no cells.
    /// </summary>
    private static bool InScope(CellRange scope, CellAddress cell) =>
        cell.Column >= scope.Start.Column && cell.Column <= scope.End.Column
        && cell.Row >= scope.Start.Row && cell.Row <= scope.End.Row;
}
