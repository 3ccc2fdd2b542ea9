using Meldero.Engine.Connectors.Currency;

namespace Meldero.Engine.Spreadsheet.Functions.Currency;

/// <summary>
/// A <see cref="ISpreadsheetCurrencyProvider"/> backed by the connector's
/// <see cref="CurrencyCache"/> -- the store-backed store of ADR-0168 (locked
/// decision 6) on the spreadsheet read path. The cache is single-(from,to) and
/// freshness-keyed, so a dated as-of read hits the table directly; only the live,
/// undated read consults the staleness-aware newest read
/// (<see cref="CurrencyCache.Read(string,string)"/>).
/// </summary>
public sealed class CurrencyCacheRateProvider : ISpreadsheetCurrencyProvider
{
    private readonly CurrencyCache _cache;

    /// <summary>
    /// Creates a provider over the cache.
    /// </summary>
    /// <param name="cache">the connector currency cache (hydrate, migrate, already wired).</param>
    public CurrencyCacheRateProvider(CurrencyCache cache)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
    }

    /// <inheritdoc />
    public SpreadsheetRateOutcome GetRate(string from, string to, DateOnly? asof)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);

        // Both codes are validated before the identity shortcut. So "usd"/"USD" returns 1, while
        // an ill-formed code returns UnknownCurrency even when both sides match.
        if (!TryNormaliseCode(from, out var fromC))
        {
            return SpreadsheetRateOutcome.UnknownCurrency($"'{from}' is not a valid currency code");
        }

        if (!TryNormaliseCode(to, out var toC))
        {
            return SpreadsheetRateOutcome.UnknownCurrency($"'{to}' is not a valid currency code");
        }

        // An identity conversion is exact and needs no provider (ADR-0168).
        if (string.Equals(fromC, toC, StringComparison.Ordinal))
        {
            return SpreadsheetRateOutcome.Found(decimal.One, "identity");
        }

        // A date selects the dated cache read. With no date, the undated overload is used.
        var rate = asof is { } date
            ? _cache.Read(fromC, toC, date)
            : _cache.Read(fromC, toC);

        // A well-formed code the cache has no rate for ends up here as NoRate, not
        // UnknownCurrency, because only the shape of a code is checked.
        if (rate is null)
        {
            return SpreadsheetRateOutcome.NoRate(
                asof is { } d
                    ? $"no cached rate for {fromC}->{toC} on {d:yyyy-MM-dd}"
                    : $"no cached rate for {fromC}->{toC}");
        }

        // A stale rate is still returned as Found. Staleness shows only in the detail text.
        var detail = rate.StaleCache
            ? $"stale cache (fetched {rate.FetchedAt:yyyy-MM-dd})"
            : $"fetched {rate.FetchedAt:yyyy-MM-dd}";
        return SpreadsheetRateOutcome.Found(rate.Rate, detail);
    }

    private static bool TryNormaliseCode(string code, out string normalised)
    {
        normalised = string.Empty;
        var trimmed = code.Trim();
        // After trimming, a code must be exactly three ASCII letters: " eur " becomes "EUR", while
        // "EU", "E1R" or accented letters are rejected.
        if (trimmed.Length != 3)
        {
            return false;
        }

        foreach (var c in trimmed)
        {
            if (c is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z')))
            {
                return false;
            }
        }

        // Upper-casing makes the identity comparison and the cache lookup case-insensitive.
        normalised = trimmed.ToUpperInvariant();
        return true;
    }
}
