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
/// Reads rates through an <see cref="ICurrencyCacheStore"/> and judges the freshness of the latest
/// one by the scope: until the next local midnight, for a number of hours, or never fresh.
/// </summary>
public sealed class CurrencyCache(ICurrencyCacheStore store, CurrencyCacheScope scope = CurrencyCacheScope.UntilNextLocalMidnight, int hours = 24, TimeProvider? clock = null)
{
    private readonly ICurrencyCacheStore _store = store ?? throw new ArgumentNullException(nameof(store));

    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>
    /// The latest rate of the pair, or null when none is cached.
    /// </summary>
    public CurrencyCacheRead? Read(string from, string to)
    {
        CurrencyCacheEntry? entry = _store.Load(from, to);
        return entry is null ? null : new CurrencyCacheRead(entry.Rate, entry.FetchedAt, IsStale(entry.FetchedAt));
    }

    /// <summary>
    /// The rate kept for one date; a dated rate does not go stale.
    /// </summary>
    public CurrencyCacheRead? Read(string from, string to, DateOnly asof)
    {
        CurrencyCacheEntry? entry = _store.Load(from, to, asof);
        return entry is null ? null : new CurrencyCacheRead(entry.Rate, entry.FetchedAt, false);
    }

    private bool IsStale(DateTimeOffset fetchedAt)
    {
        DateTimeOffset now = _clock.GetLocalNow();
        return scope switch
        {
            CurrencyCacheScope.UntilNextLocalMidnight => fetchedAt.ToOffset(now.Offset).Date < now.Date,
            CurrencyCacheScope.ForHours => now - fetchedAt > TimeSpan.FromHours(hours),
            _ => true,
        };
    }
}
