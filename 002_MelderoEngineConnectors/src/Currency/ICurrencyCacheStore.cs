/*
 * Contract for storing cached rate entries per currency pair, in undated and as-of-date forms,
 * plus the cache scope options.
 */
using System;

namespace Meldero.Engine.Connectors.Currency;

public enum CurrencyCacheScope
{
    UntilNextLocalMidnight = 0,
    ForHours = 1,
    ForceOnline = 2,
}

public interface ICurrencyCacheStore
{
    CurrencyCacheEntry? Load ( string baseCcy, string quoteCcy );

    void Save ( CurrencyCacheEntry entry );

    CurrencyCacheEntry? Load ( string baseCcy, string quoteCcy, DateOnly asof );

    void Save ( CurrencyCacheEntry entry, DateOnly asof );
}
