namespace Meldero.Engine.Spreadsheet.Conditional;

/// <summary>
/// In-cell bar chart settings for numeric cells: the fill <see cref="Color"/>,
/// the anchors of the lower and upper band edges, optional fixed edge values,
/// and whether the cell value is shown alongside the bar.
/// </summary>
public readonly record struct DataBarConfig(
    RgbColor Color,
    DataBarAnchor MinAnchor,
    DataBarAnchor MaxAnchor,
    decimal? MinValue,
    decimal? MaxValue,
    bool ShowValue)
{
    /// <summary>Convenience: <see cref="DataBarAnchor.Auto"/> on both ends, value rendered.</summary>
    public static DataBarConfig Auto(RgbColor color, bool showValue = true)
        => new(color, DataBarAnchor.Auto, DataBarAnchor.Auto, null, null, showValue);

    /// <summary>Convenience: <see cref="DataBarAnchor.Number"/> on both ends with explicit min/max.</summary>
    public static DataBarConfig Fixed(RgbColor color, decimal min, decimal max, bool showValue = true)
        => new(color, DataBarAnchor.Number, DataBarAnchor.Number, min, max, showValue);
}

/// <summary>
/// Excel-style anchor for a <see cref="DataBarConfig"/> band edge.
/// </summary>
public enum DataBarAnchor
{
    /// <summary>Let the engine pick automatically.</summary>
    Auto,
    /// <summary>Anchor at the smallest value in the source range.</summary>
    Min,
    /// <summary>Anchor at the largest value in the source range.</summary>
    Max,
    /// <summary>Anchor at a caller-supplied fixed value.</summary>
    Number,
    /// <summary>Anchor at the requested percentile of the source range.</summary>
    Percentile
}
