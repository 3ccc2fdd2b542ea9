namespace Meldero.Engine.Spreadsheet.Charts;

/// <summary>
/// How a histogram's bins are chosen.
/// </summary>
public enum HistogramBinMode
{
    /// <summary>
    /// Sturges' rule for the bin count.</summary>
    Auto,
    /// <summary>
    /// A fixed number of equal-width bins.</summary>
    Count,
    /// <summary>
    /// Bins of a fixed width.</summary>
    Width,
}
