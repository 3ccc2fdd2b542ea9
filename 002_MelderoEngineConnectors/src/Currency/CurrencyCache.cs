namespace Meldero.Engine.Connectors.Currency;

/// <summary>
/// One cached rate of a currency pair, as FileCurrencyCacheStore keeps it.
/// </summary>
public sealed class CurrencyCacheEntry
{
    public string BaseCurrency { get; set; } = string.Empty;

    public string QuoteCurrency { get; set; } = string.Empty;

    public decimal Rate { get; set; }

    public DateTimeOffset FetchedAt { get; set; }
}

/// <summary>
/// A rate read from the cache; StaleCache is set when the latest entry is past its scope.
/// </summary>
public sealed record CurrencyCacheRead(decimal Rate, DateTimeOffset FetchedAt, bool StaleCache);

/// <summary>
/// Reads rates through an <see cref="ICurrencyCacheStore"/>; the latest rate stays fresh until the
/// next local midnight after it was fetched.
/// </summary>
public sealed class CurrencyCache(ICurrencyCacheStore store)
{
    private readonly ICurrencyCacheStore _store = store ?? throw new ArgumentNullException(nameof(store));

    /// <summary>
    /// The latest rate of the pair, or null when none is cached.
    /// </summary>
    public CurrencyCacheRead? Read(string from, string to)
    {
        CurrencyCacheEntry? entry = _store.Load(from, to);
        return entry is null ? null : new CurrencyCacheRead(entry.Rate, entry.FetchedAt, entry.FetchedAt.ToLocalTime().Date < DateTime.Today);
    }

    /// <summary>
    /// The rate kept for one date; a dated rate does not go stale.
    /// </summary>
    public CurrencyCacheRead? Read(string from, string to, DateOnly asof)
    {
        CurrencyCacheEntry? entry = _store.Load(from, to, asof);
        return entry is null ? null : new CurrencyCacheRead(entry.Rate, entry.FetchedAt, false);
    }
}
