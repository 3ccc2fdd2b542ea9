using Meldero.Engine.Spreadsheet.Charts;
using Newtonsoft.Json;

namespace Meldero.Engine.Spreadsheet.Persistence;

/// <summary>
/// One persisted chart binding. Charts are a view binding, not a value (spec §4.1):
/// this document carries only the chart configuration (chart type, bin configuration)
/// plus the source ranges as A1 text.
/// </summary>
public sealed class ChartBindingDocument
{
    /// <summary>Stable chart identity (preserved through save/load).</summary>
    [JsonProperty("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>Chart kind (Line/Bar/…).</summary>
    [JsonProperty("chartType")]
    public ChartType ChartType { get; set; }

    /// <summary>Source <c>CellRange</c>s as A1 text (one per series/region).</summary>
    [JsonProperty("sourceRanges")]
    public List<string> SourceRanges { get; set; } = [];

    /// <summary>Histogram bin-specification mode (ignored for non-histogram charts).</summary>
    [JsonProperty("histogramMode")]
    public HistogramBinMode HistogramMode { get; set; }

    /// <summary>Bin count for <see cref="HistogramBinMode.Count"/>.</summary>
    [JsonProperty("histogramBinCount", NullValueHandling = NullValueHandling.Ignore)]
    public int? HistogramBinCount { get; set; }

    /// <summary>Bin width for <see cref="HistogramBinMode.Width"/>.</summary>
    [JsonProperty("histogramBinWidth", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? HistogramBinWidth { get; set; }
}
