/*
 * Persists currency cache entries as indented JSON files in a "CurrencyCache" folder under the
 * given base directory, one file per currency pair and, in the dated overloads, one per pair and
 * as-of day. Load returns null when no file exists, and Save creates the folder itself, so no
 * setup call is needed before the first write. Currency codes are upper-cased invariantly, so
 * "eur"/"usd" and "EUR"/"USD" map to the same file.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace Meldero.Engine.Connectors.Currency;

public sealed class FileCurrencyCacheStore : ICurrencyCacheStore
{
    private const string SubDirectory = "CurrencyCache";

    /// <summary>
    /// Full path of the cache folder, computed once here and created on disk only when Save runs.
    /// </summary>
    private readonly string _directory;

    public FileCurrencyCacheStore ( string cacheBaseDirectory )
    {
        ArgumentException.ThrowIfNullOrEmpty ( cacheBaseDirectory, nameof ( cacheBaseDirectory ) );

        // Only path arithmetic happens here, so a store can be built for a directory that does not
        // exist yet.
        _directory = Path.Combine ( cacheBaseDirectory, SubDirectory );
    }

    public CurrencyCacheEntry? Load ( string baseCcy, string quoteCcy )
    {
        String path = PathFor ( baseCcy, quoteCcy );

        // A missing file means nothing is cached, which is reported as null rather than as an
        // exception.
        if ( !File.Exists ( path ) )
        {
            return null;
        }

        String raw = File.ReadAllText ( path );

        return JsonConvert.DeserializeObject<CurrencyCacheEntry> ( raw );
    }

    public void Save ( CurrencyCacheEntry entry )
    {
        if ( entry is null )
        {
            throw new ArgumentNullException ( nameof ( entry ) );
        }

        // CreateDirectory does nothing if the folder already exists, so every save can call it.
        Directory.CreateDirectory ( _directory );
        String raw = JsonConvert.SerializeObject ( entry, Formatting.Indented );
        // The name comes from the entry's own currencies, so Load with the same pair in any letter
        // case finds it, and an earlier file for that pair is overwritten.
        File.WriteAllText ( PathFor ( entry.BaseCurrency, entry.QuoteCurrency ), raw );
    }

    /// <summary>
    /// The dated overloads use a separate file per day, apart from the undated file for the same
    /// pair.
    /// </summary>
    public CurrencyCacheEntry? Load ( string baseCcy, string quoteCcy, DateOnly asof )
    {
        String path = PathFor ( baseCcy, quoteCcy, asof );

        if ( !File.Exists ( path ) )
        {
            return null;
        }

        String raw = File.ReadAllText ( path );

        return JsonConvert.DeserializeObject<CurrencyCacheEntry> ( raw );
    }

    public void Save ( CurrencyCacheEntry entry, DateOnly asof )
    {
        if ( entry is null )
        {
            throw new ArgumentNullException ( nameof ( entry ) );
        }

        Directory.CreateDirectory ( _directory );
        String raw = JsonConvert.SerializeObject ( entry, Formatting.Indented );
        File.WriteAllText ( PathFor ( entry.BaseCurrency, entry.QuoteCurrency, asof ), raw );
    }

    private string PathFor ( string baseCcy, string quoteCcy )
    {
        // For example, "eur" and "usd" give EUR-USD.json.
        return Path.Combine ( _directory, $"{baseCcy.ToUpperInvariant ()}-{quoteCcy.ToUpperInvariant ()}.json" );
    }

    private string PathFor ( string baseCcy, string quoteCcy, DateOnly asof )
    {
        // The date is formatted as yyyy-MM-dd, giving names of the form EUR-USD-yyyy-MM-dd.json.
        return Path.Combine ( _directory, $"{baseCcy.ToUpperInvariant ()}-{quoteCcy.ToUpperInvariant ()}-{asof:yyyy-MM-dd}.json" );
    }
}
