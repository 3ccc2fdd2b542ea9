using Meldero.Engine.Spreadsheet.Model;

namespace Meldero.Engine.Spreadsheet.Charts;

// ══════════════════════════════════════════════════════════════════════
// ChartBinding — one chart's input ranges, chosen type and (for
// histogram) option choices. Resolution against a sheet lives in
// ChartDatasetResolver.
// ══════════════════════════════════════════════════════════════════════

public sealed class ChartBinding
{
    private ChartBinding(string id, IReadOnlyList<CellRange> sourceRanges,
        ChartType chartType, HistogramOptions options)
    {
        Id = id;
        SourceRanges = sourceRanges;
        ChartType = chartType;
        HistogramOptions = options;
    }

    /// <summary>Stable identity of the binding. Generated when
    /// not supplied.</summary>
    public string Id { get; }

    /// <summary>Where the data lives. One-variable charts read the ranges
    /// in order (usually one); two-variable charts read a column pair (two
    /// ranges) or a two-column range (one range).</summary>
    public IReadOnlyList<CellRange> SourceRanges { get; }

    public ChartType ChartType { get; }

    /// <summary>Histogram options; ignored for non-histogram types.</summary>
    public HistogramOptions HistogramOptions { get; }

    /// <summary>
    /// Derived from the chart type on each read, so it always agrees with the type that Create
    /// validated the ranges against.
    /// </summary>
    public SelectionShape Shape => ChartShapeValidation.RequiredShape(ChartType);

    public static ChartBinding Create(IReadOnlyList<CellRange> sourceRanges,
        ChartType chartType, HistogramOptions? options = null, string? id = null)
    {
        ArgumentNullException.ThrowIfNull(sourceRanges);
        // The array copy is what gets validated and stored, so later changes to the caller's list
        // cannot reach the binding or bypass the shape check.
        var ranges = sourceRanges.ToArray();
        if (!ChartShapeValidation.Validate(ranges, chartType, out var reason))
            throw new ArgumentException(reason, nameof(sourceRanges));
        // A generated id is a GUID in "N" format: 32 hex digits with no hyphens.
        return new ChartBinding(
            id ?? Guid.NewGuid().ToString("N"),
            ranges,
            chartType,
            options ?? HistogramOptions.Auto);
    }

    /// <summary>
    /// This is a single-range convenience overload; its input goes through the same validation as
    /// the list form.
    /// </summary>
    public static ChartBinding Create(CellRange sourceRange, ChartType chartType,
        HistogramOptions? options = null, string? id = null) =>
        Create([sourceRange], chartType, options, id);
}
