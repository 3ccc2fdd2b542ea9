namespace Meldero.Engine.Spreadsheet.Conditional;

/// <summary>
/// One stop on a colour scale: where it is anchored, an optional numeric
/// value for the anchor, and the colour at that stop.
/// </summary>
public readonly record struct ScalePoint(
    ScaleAnchor Anchor,
    decimal? Value,
    RgbColor Color)
{
    /// <summary>Convenience: anchor at the lowest value in the source range.</summary>
    public static ScalePoint AtMin(RgbColor color)
        => new(ScaleAnchor.MinValue, null, color);
    /// <summary>Convenience: anchor at the highest value in the source range.</summary>
    public static ScalePoint AtMax(RgbColor color)
        => new(ScaleAnchor.MaxValue, null, color);
    /// <summary>Convenience: anchor at a fixed numeric value.</summary>
    public static ScalePoint AtNumber(decimal value, RgbColor color)
        => new(ScaleAnchor.Number, value, color);
    /// <summary>Convenience: anchor at the named percentile (0..100) of the source range.</summary>
    public static ScalePoint AtPercentile(decimal percentile, RgbColor color)
        => new(ScaleAnchor.Percentile, percentile, color);
}

/// <summary>The anchor type of a colour-scale stop.</summary>
public enum ScaleAnchor
{
    /// <summary>Anchor at the smallest value in the source range.</summary>
    MinValue,
    /// <summary>Anchor at a fixed numeric value.</summary>
    Number,
    /// <summary>Anchor at the named percentile (0..100) of the source range.</summary>
    Percentile,
    /// <summary>Anchor at the largest value in the source range.</summary>
    MaxValue,
}
