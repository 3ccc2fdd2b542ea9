using Meldero.Engine.Leibniz;

namespace Meldero.Engine.Spreadsheet.Charts;

/// <summary>
/// A source selection, resolved down to values: either one variable's column (histogram, boxplot,
/// bar) or two variables' paired columns (scatter, xy-line).
/// </summary>
public sealed class ResolvedDataset
{
    /// <summary>
    /// Only the two factories call this, so each shape has just its own series set: Series for one
    /// variable, X and Y for two.
    /// </summary>
    private ResolvedDataset(
        SelectionShape shape,
        ChartType chartType,
        Value? series,
        Value? xSeries,
        Value? ySeries,
        IReadOnlyList<HistogramBin>? bins)
    {
        Shape = shape;
        ChartType = chartType;
        Series = series;
        XSeries = xSeries;
        YSeries = ySeries;
        Bins = bins;
    }

    /// <summary>
    /// Which shape this dataset was read from — see <see cref="SelectionShape"/>.</summary>
    public SelectionShape Shape { get; }

    /// <summary>
    /// Which chart kind the caller asked for this dataset to be drawn as. <see cref="Shape"/> only says
    /// how many columns were read, and one shape fits more than one chart kind, so the user's actual pick
    /// is carried here.</summary>
    public ChartType ChartType { get; }

    /// <summary>
    /// The one selected variable's data, for a <see cref="SelectionShape.OneVariable"/> selection.</summary>
    public Value? Series { get; }

    /// <summary>
    /// The selection's first column's paired data, for a <see cref="SelectionShape.TwoVariable"/> selection.</summary>
    public Value? XSeries { get; }

    /// <summary>
    /// The selection's second column's paired data, for a <see cref="SelectionShape.TwoVariable"/> selection.</summary>
    public Value? YSeries { get; }

    /// <summary>
    /// Pre-resolved histogram bins, supplied only for a one-variable dataset.</summary>
    public IReadOnlyList<HistogramBin>? Bins { get; }

    /// <summary>
    /// The number of data points: the series' length for a one-variable selection, the x series'
    /// length otherwise.</summary>
    public int Count => Shape switch
    {
        SelectionShape.OneVariable => Series!.Value.AsBag.Count,
        _ => XSeries!.Value.AsBag.Count,
    };

    /// <summary>
    /// A dataset read from a one-variable selection.</summary>
    public static ResolvedDataset OneVar(ChartType chartType, Value series, IReadOnlyList<HistogramBin>? bins = null)
        => new(SelectionShape.OneVariable, chartType, series, null, null, bins);

    /// <summary>
    /// A dataset read from a two-variable selection.</summary>
    public static ResolvedDataset TwoVar(ChartType chartType, Value xSeries, Value ySeries)
        => new(SelectionShape.TwoVariable, chartType, null, xSeries, ySeries, null);
}
