namespace Meldero.Engine.Spreadsheet.Functions;

/// <summary>
/// Which of the two dispersion statistics a STDEV/VAR spelling computes.
/// </summary>
public enum SpreadDispersionVariant
{
    /// <summary>
    /// No variant chosen.</summary>
    None,
    /// <summary>
    /// Sample dispersion — <c>n - 1</c> denominator (Bessel's correction).</summary>
    Sample,
    /// <summary>
    /// Population dispersion — <c>n</c> denominator.</summary>
    Population,
}
