namespace Meldero.Engine.Spreadsheet.Conditional;

/// <summary>
/// What a conditional-formatting verdict describes.
/// </summary>
public enum ConditionalVerdictKind
{
    /// <summary>
    /// Whether a threshold comparison matched.</summary>
    ThresholdMatch,
    /// <summary>
    /// A position along a color scale.</summary>
    ScalePosition,
    /// <summary>
    /// How full a data bar is.</summary>
    BarFraction,
}
