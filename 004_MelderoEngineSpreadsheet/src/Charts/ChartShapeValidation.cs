using Meldero.Engine.Spreadsheet.Model;

namespace Meldero.Engine.Spreadsheet.Charts;

/// <summary>
/// How a selection's size relates to the charts it supports, so the host can ask "which charts fit this
/// selection?" and offer a picker, and so shape validation has a single home.
/// </summary>
public static class ChartShapeValidation
{
    /// <summary>
    /// What a selection of the given ranges amounts to, judged by its total column count. 1 column is
    /// <see cref="SelectionShape.OneVariable"/>, 2 is <see cref="SelectionShape.TwoVariable"/>, and any
    /// other count fits no chart type (and returns <c>null</c>).
    /// </summary>
    public static SelectionShape? ClassifyShape(IReadOnlyList<CellRange> sourceRanges, out int columns)
    {
        // The total is summed across all ranges, so two one-column ranges classify the same as one
        // two-column range.
        ArgumentNullException.ThrowIfNull(sourceRanges);
        columns = TotalColumns(sourceRanges);
        return columns switch
        {
            1 => SelectionShape.OneVariable,
            2 => SelectionShape.TwoVariable,
            _ => null,
        };
    }

    /// <summary>
    /// The shape a given chart type draws from.</summary>
    public static SelectionShape RequiredShape(ChartType type) => type switch
    {
        ChartType.Histogram or ChartType.BoxPlot or ChartType.Bar => SelectionShape.OneVariable,
        ChartType.Scatter or ChartType.XYLine => SelectionShape.TwoVariable,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown chart type."),
    };

    /// <summary>
    /// Every chart type whose required shape matches <paramref name="shape"/> — the host's picker offers
    /// exactly these.</summary>
    public static IReadOnlyList<ChartType> ValidTypesFor(SelectionShape shape) => shape switch
    {
        SelectionShape.OneVariable => [ChartType.Histogram, ChartType.BoxPlot, ChartType.Bar],
        SelectionShape.TwoVariable => [ChartType.Scatter, ChartType.XYLine],
        _ => throw new ArgumentOutOfRangeException(nameof(shape), shape, "Unknown selection shape."),
    };

    /// <summary>
    /// The chart types the host's picker should offer for a given selection; an unmatched shape has
    /// nothing to offer, and returns an empty list (not <c>null</c>).</summary>
    public static IReadOnlyList<ChartType> ValidTypesFor(IReadOnlyList<CellRange> sourceRanges)
    {
        var shape = ClassifyShape(sourceRanges, out _);
        return shape is null ? [] : ValidTypesFor(shape.Value);
    }

    /// <summary>
    /// Whether these source ranges are a valid binding for the given chart type; a failure comes with a
    /// message naming what the selection actually contains.</summary>
    public static bool Validate(IReadOnlyList<CellRange> sourceRanges, ChartType type, out string? error)
    {
        ArgumentNullException.ThrowIfNull(sourceRanges);

        // Checked before classifying so an empty list gets its own message rather than the
        // zero-column one.
        if (sourceRanges.Count == 0)
        {
            error = "A chart binding needs at least one source range.";
            return false;
        }

        var shape = ClassifyShape(sourceRanges, out var columns);
        if (shape is null)
        {
            // Zero columns gets a separate message because the general one would read "A 0-column
            // selection".
            error = columns == 0
                ? "The selection has no data columns."
                : $"A {columns}-column selection fits no chart type; pick 1 column " +
                  "(histogram/box/bar) or 2 columns (scatter/xy-line).";
            return false;
        }

        var required = RequiredShape(type);
        // Shape is known to be non-null here, so a mismatch means the selection fits some chart
        // type, just not this one.
        if (shape.Value != required)
        {
            // Only two shapes exist, so the default arm is the two-column requirement; its message
            // handles "1 column." versus "N columns.".
            error = required switch
            {
                SelectionShape.OneVariable => $"{type} needs a single column of data, but the selection has {columns} columns.",
                _ => $"{type} needs two columns (x and y), but the selection has {columns} column{(columns == 1 ? "." : "s.")}",
            };
            return false;
        }

        error = null;
        return true;
    }

    private static int TotalColumns(IReadOnlyList<CellRange> sourceRanges)
    {
        var total = 0;
        foreach (var range in sourceRanges)
        {
            // Column counts add up without checking for overlap, so a range listed twice counts
            // twice.
            total += range.ColumnCount;
        }
        return total;
    }
}
