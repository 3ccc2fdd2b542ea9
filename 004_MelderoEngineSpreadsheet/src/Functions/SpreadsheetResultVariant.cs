using Meldero.Engine.Spreadsheet;

namespace Meldero.Engine.Spreadsheet.Functions;

/// <summary>
/// The result-variant classification shared by <c>STDEV</c>/<c>VAR</c> (sample, n-1) and
/// <c>STDEVP</c>/<c>VARP</c> (population, n), and the documented <c>QUARTILE</c>
/// interpolation method. A pure (function, name) -&gt; value mapping (ADR-0171 §3).
/// </summary>
public static class SpreadsheetResultVariant
{
    /// <summary>The documented <c>QUARTILE</c> interpolation method: the R-7 inclusive
    /// method (Excel's <c>QUARTILE.INC</c> / NumPy's default).</summary>
    public const string QuartileMethod = "R-7 (inclusive linear interpolation, index (n-1)*q/4)";

    /// <summary>
    /// The <see cref="SpreadDispersionVariant"/> a spread function name denotes. An
    /// unknown or non-dispersion name yields <see cref="SpreadDispersionVariant.None"/>.
    /// </summary>
    public static SpreadDispersionVariant VariantOf(string name)
    {
        // A null name throws instead of yielding None, so None always means a real name that has
        // no variant.
        ArgumentNullException.ThrowIfNull(name);

        // Matching uses the canonicalised name, so every spelling that Canonicalise maps onto one
        // of the four constants gets the same variant. Any other name, including the other
        // aggregates, falls through to None, and HasDispersionVariant depends on that.
        return SpreadsheetFunctionNames.Canonicalise(name) switch
        {
            "STDEV" or "VAR" =>
                SpreadDispersionVariant.Sample,
            "STDEVP" or "VARP" =>
                SpreadDispersionVariant.Population,
            _ => SpreadDispersionVariant.None,
        };
    }

    /// <summary>True when <paramref name="name"/> is a dispersion function with a
    /// selectable sample/population variant (<c>STDEV</c>/<c>VAR</c>/<c>STDEVP</c>/
    /// <c>VARP</c>).</summary>
    public static bool HasDispersionVariant(string name)
        => VariantOf(name) is not SpreadDispersionVariant.None;
}
