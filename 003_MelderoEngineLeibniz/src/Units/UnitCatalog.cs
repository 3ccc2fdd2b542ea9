/*
 * Builds the in-memory unit catalogue once, in the static constructor, from the shared embedded
 * JSON. Each token becomes an entry placed in the flat entry list, in its category, and in a
 * symbol index where one spelling may hold entries from several categories. ToUnit turns an entry
 * into a unit over its category's base symbol. An unknown flag or a symbol repeated within one
 * category throws during type initialization.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using Meldero.Engine.Leibniz.Numeric;
using Newtonsoft.Json.Linq;

namespace Meldero.Engine.Leibniz.Units;

internal static class UnitCatalog
{
    public static FrozenDictionary<string, ImmutableArray<UnitCatalogEntry>> BySymbol { get; }
    public static FrozenDictionary<string, UnitCategory> ByCategory { get; }
    public static IReadOnlyList<UnitCatalogEntry> AllEntries { get; }
    public static int TokenCount => AllEntries.Count;
    public static int CategoryCount => ByCategory.Count;
    public static int LongestSpelling { get; }

    static UnitCatalog()
    {
        JArray categories = (JArray)CatalogJson.Load()["categories"]!;
        List<UnitCatalogEntry> entries = new();
        Dictionary<string, UnitCategory> categoriesRaw = new(StringComparer.Ordinal);
        Dictionary<string, List<UnitCatalogEntry>> bySymbol = new(StringComparer.Ordinal);

        foreach (JObject cat in categories)
        {
            string name = (string)cat["name"]!;
            string baseSymbol = (string)cat["base"]!;
            JArray tokens = (JArray)cat["tokens"]!;
            List<UnitCatalogEntry> categoryEntries = new();
            bool hasBaseToken = false;

            foreach (JObject tok in tokens)
            {
                string symbol = (string)tok["symbol"]!;
                decimal factor = ParseDecimal((string)tok["factor"]!);
                // The base and affineOffset keys are optional: an absent base makes the token
                // derived, and an absent offset stays null rather than zero.
                bool isBase = tok["base"]?.Value<bool>() ?? false;
                UnitTokenFlag flags = ParseFlag((string?)tok["flag"]);
                decimal? offset = tok["affineOffset"] is null ? null : ParseDecimal((string)tok["affineOffset"]!);

                if (isBase)
                {
                    hasBaseToken = true;
                }

                UnitDomain domain = isBase ? UnitDomain.Base : UnitDomain.Derived;
                UnitCatalogEntry entry = new(symbol, name, baseSymbol, factor, isBase, domain, flags, offset);
                entries.Add(entry);
                categoryEntries.Add(entry);
                AddBySymbol(entry, bySymbol);
            }

            // When no token is marked base, an entry for the category's base symbol with factor 1
            // is added. It joins the category and the symbol index but not AllEntries, so
            // TokenCount leaves it out.
            if (!hasBaseToken)
            {
                UnitCatalogEntry baseEntry = new(
                    baseSymbol, name, baseSymbol, 1m, IsBase: true, Domain: UnitDomain.Base, Flag: UnitTokenFlag.None, AffineOffset: null);
                categoryEntries.Add(baseEntry);
                AddBySymbol(baseEntry, bySymbol);
            }

            categoriesRaw[name] = new UnitCategory(name, baseSymbol, categoryEntries);
        }

        AllEntries = entries;
        ByCategory = categoriesRaw.ToFrozenDictionary(StringComparer.Ordinal);
        BySymbol = bySymbol.ToFrozenDictionary(kv => kv.Key, kv => kv.Value.ToImmutableArray(), StringComparer.Ordinal);
        // Counted in UTF-16 chars over every indexed spelling, including added base symbols; for
        // the spellings m and km it is 2.
        LongestSpelling = bySymbol.Count == 0 ? 0 : bySymbol.Keys.Max(k => k.Length);
    }

    /// <summary>
    /// An entry km with base m and factor 1000 yields m to the power one, with factor 1000 and
    /// display spelling km.
    /// </summary>
    public static Unit ToUnit(UnitCatalogEntry entry)
    {
        // The category's base unit supplies the token; the catalog factor is carried in the unit factor.
        UnitToken token = new(entry.CanonicalBaseSymbol, UnitDomain.Base);
        return new Unit(
            ImmutableDictionary.CreateRange(new[] { new KeyValuePair<UnitToken, BigRational>(token, BigRational.One) }),
            entry.Factor,
            entry.Symbol);
    }

    /// <summary>
    /// Float style allows an exponent and the invariant culture fixes the decimal point, so 1e-3
    /// reads as 0.001 under any machine locale.
    /// </summary>
    private static decimal ParseDecimal(string text) => decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// Any non-null spelling other than the four listed, including a case variant, aborts loading
    /// of the catalogue.
    /// </summary>
    private static UnitTokenFlag ParseFlag(string? flag)
    {
        return flag switch
        {
            null => UnitTokenFlag.None,
            "deprecated" => UnitTokenFlag.Deprecated,
            "ambiguous" => UnitTokenFlag.Ambiguous,
            "reciprocal" => UnitTokenFlag.Reciprocal,
            "molar-mass-dependent" => UnitTokenFlag.MolarMassDependent,
            _ => throw new InvalidOperationException($"Unknown unit token flag '{flag}'.")
        };
    }

    /// <summary>
    /// The same symbol in different categories is kept as several entries, in catalogue order. A
    /// repeat within one category throws. This includes a token spelled like the category base but
    /// not flagged base, because it collides with the added base entry.
    /// </summary>
    private static void AddBySymbol(UnitCatalogEntry e, Dictionary<string, List<UnitCatalogEntry>> bySymbol)
    {
        if (!bySymbol.TryGetValue(e.Symbol, out List<UnitCatalogEntry>? existing))
        {
            existing = new List<UnitCatalogEntry>(1);
            bySymbol[e.Symbol] = existing;
        }

        if (existing.Any(x => string.Equals(x.Category, e.Category, StringComparison.Ordinal)))
        {
            throw new InvalidOperationException($"Duplicate unit token '{e.Symbol}' within category '{e.Category}'.");
        }

        existing.Add(e);
    }
}
