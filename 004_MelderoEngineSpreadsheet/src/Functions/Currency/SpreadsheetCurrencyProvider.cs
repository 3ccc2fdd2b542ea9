namespace Meldero.Engine.Spreadsheet.Functions.Currency;

/// <summary>
/// A spreadsheet-consumer currency provider: resolves an exact stored conversion
/// rate -- base-anchored (EUR) or aggregated per ADR-0168 -- on the cell surface
/// (the RATE/CONVERT cell functions) over the connector's store-backed
/// <c>CurrencyCache</c> (ADR-0168, locked decision 6). The base is fixed and never
/// part of a conversion's arithmetic: a cell's value is never the rate's volatile
/// basis (locked decision 2). No network runs here -- production populates the
/// cache ahead of time (locked decision 7). This provider is the spreadsheet-only
/// sibling of the connector's per-value <c>ICurrencyProvider</c> (DEC-0171-M).
/// </summary>
/// <remarks>
/// <para>The outcome vocabulary is a spreadsheet-consumer boundary type: it names
/// no engine operation and never enters a Calculus result. The function sources
/// project it onto the graduated Leibniz vocabulary
/// (<c>function.not-found</c> / <c>function.domain</c>) by status, never payload
/// interpretation; the currently-deprecated Leibniz currency built-ins map the same
/// outcomes onto <c>CurrencyError.NoRateAvailable</c> (locked decision 9).</para>
/// </remarks>
public interface ISpreadsheetCurrencyProvider
{
    /// <summary>
    /// Resolves the exact conversion rate between two currencies.
    /// </summary>
    /// <param name="from">the ISO currency code to convert from.</param>
    /// <param name="to">the ISO currency code to convert to.</param>
    /// <param name="asof">the as-of date; absent denotes the live rate.</param>
    /// <returns>the outcome; never throws for an unknown currency or a missing rate.</returns>
    SpreadsheetRateOutcome GetRate(string from, string to, DateOnly? asof);
}

/// <summary>
/// A spreadsheet rate outcome classification. Each failure maps to a Leibniz
/// operation-error code at the function-source boundary; the currently-deprecated
/// Leibniz currency built-ins map the same outcomes onto
/// <c>CurrencyError.NoRateAvailable</c> (locked decision 9).
/// </summary>
public enum SpreadsheetRateStatus
{
    /// <summary>A rate was resolved.</summary>
    Found,

    /// <summary>No source carries a rate for the pair (<c>function.not-found</c>).</summary>
    NoRate,

    /// <summary>A currency code is invalid / unknown (<c>function.domain</c>).</summary>
    UnknownCurrency,

    /// <summary>The source could not be reached (<c>function.domain</c>).</summary>
    SourceFailure,
}

/// <summary>
/// The outcome of a <see cref="ISpreadsheetCurrencyProvider.GetRate"/> lookup: a
/// consumer-boundary type that names no engine operation (ADR-0171 §8), so a
/// <see cref="SpreadsheetRateStatus.NoRate"/> cannot enter a Calculus result; it
/// becomes a graduated Leibniz error code at the function-source boundary.
/// </summary>
public readonly struct SpreadsheetRateOutcome
{
    /// <summary>
    /// Private, so a valid outcome comes only from the four factories. Every failure then carries
    /// Rate zero, and callers must branch on Status rather than treat zero as a missing rate.
    /// Detail may be null in any status.
    /// </summary>
    private SpreadsheetRateOutcome(SpreadsheetRateStatus status, decimal rate, string? detail)
    {
        // Being a struct, default(SpreadsheetRateOutcome) skips the factories and reads as Found
        // with Rate 0, because Found is the enum's zero value. Reordering the enum changes what a
        // default outcome means.
        Status = status;
        Rate = rate;
        Detail = detail;
    }

    /// <summary>The lookup status.</summary>
    public SpreadsheetRateStatus Status { get; }

    /// <summary>The exact rate; meaningful when <see cref="Status"/> is <see cref="SpreadsheetRateStatus.Found"/>.</summary>
    public decimal Rate { get; }

    /// <summary>Optional human-readable diagnostic detail.</summary>
    public string? Detail { get; }

    /// <summary>True when a rate was resolved.</summary>
    public bool IsFound => Status == SpreadsheetRateStatus.Found;

    /// <summary>A resolved rate (e.g. a stored rate, the identity, or an aggregate).</summary>
    public static SpreadsheetRateOutcome Found(decimal rate, string? detail = null)
        => new(SpreadsheetRateStatus.Found, rate, detail);

    /// <summary>An unknown or invalid currency code; the pair cannot be resolved at all.</summary>
    public static SpreadsheetRateOutcome UnknownCurrency(string? detail = null)
        => new(SpreadsheetRateStatus.UnknownCurrency, decimal.Zero, detail);

    /// <summary>No source carries a rate for the pair; graduates to <c>function.not-found</c> at the function layer.</summary>
    public static SpreadsheetRateOutcome NoRate(string? detail = null)
        => new(SpreadsheetRateStatus.NoRate, decimal.Zero, detail);

    /// <summary>The source could not be reached; graduates to <c>function.domain</c> at the function layer.</summary>
    public static SpreadsheetRateOutcome SourceFailure(string? detail = null)
        => new(SpreadsheetRateStatus.SourceFailure, decimal.Zero, detail);
}
