namespace Meldero.Engine.Leibniz.Display;

/// <summary>
/// How <see cref="NumberFormatter"/> renders a number: mode, FIX digits, rounding and separators.
/// </summary>
public sealed record NumberFormatConfig(
    DisplayMode Mode,
    int FixDigits,
    RoundingMode Rounding,
    char DecimalSeparator,
    char GroupSeparator,
    int GroupSize,
    bool UseGroupSeparator)
{
    /// <summary>NORM shows magnitudes in [1e-10, 1e10) as plain decimals, others in SCI.</summary>
    public const decimal NormLowerThreshold = 0.0000000001m;
    public const decimal NormUpperThreshold = 10_000_000_000m;
}
