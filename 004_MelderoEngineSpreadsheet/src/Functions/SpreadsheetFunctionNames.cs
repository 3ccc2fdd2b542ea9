namespace Meldero.Engine.Spreadsheet.Functions;

/// <summary>
/// The spreadsheet layer's canonical function names and their mnemonic aliases
/// (e.g. <c>CellSum</c> for <c>SUM</c>, <c>MEAN</c> for <c>AVERAGE</c>).
///
/// <para>The native names stay canonical so saved formulas keep resolving;
/// each alias maps onto one canonical name. Matching is case-insensitive.</para>
/// </summary>
public static class SpreadsheetFunctionNames
{
    /// <summary>
    /// <c>(canonical, aliases…)</c> pairs this layer registers.
    /// </summary>
    /// <remarks>
    /// <c>MEAN</c> is an alias of <c>AVERAGE</c> (spreadsheet convention);
    /// <c>STDEV</c>/<c>VAR</c> are the sample forms, <c>STDEVP</c>/<c>VARP</c>
    /// the population forms.
    /// </remarks>
    internal static readonly IReadOnlyList<(string Canonical, string[] Aliases)> Definitions =

    [
        ("SUM", ["CellSum"]),
        ("AVERAGE", ["CellMean", "MEAN"]),
        ("MEDIAN", ["CellMedian"]),
        ("MIN", ["CellMin"]),
        ("MAX", ["CellMax"]),
        ("PRODUCT", ["CellProd"]),
        ("COUNT", []),
        ("COUNTA", []),
        ("COUNTBLANK", []),
        ("COUNTIF", []),
        ("STDEVP", ["STDEV.P"]),        // population
        ("STDEV", ["STDEV.S"]),         // sample
        ("VARP", ["VAR.P"]),
        ("VAR", ["VAR.S"]),
        ("ROUND", []),
        ("ROUNDUP", []),
        ("ROUNDDOWN", []),
        ("TRUNC", []),
        ("FLOOR", []),
        ("CEILING", []),
        ("ABS", []),
        ("SQRT", []),
        ("POWER", []),
        ("INT", []),
        ("MOD", []),
        ("AND", []),
        ("OR", []),
        ("NOT", []),
        ("ISERROR", []),
        ("ISERR", []),
        ("ISNA", []),
        ("ISBLANK", []),
        ("ISNUMBER", []),
        ("ISTEXT", []),
        ("ISLOGICAL", []),
        ("MODE", []),
        ("QUARTILE", []),
        ("RANK", []),
        ("LARGE", []),
        ("SMALL", []),
        ("SUMIF", []),
        ("AVERAGEIF", []),
        ("SUMPRODUCT", []),
        ("LOOKUP", []),
        // Text functions.
        ("LEN", []),
        ("LEFT", []),
        ("RIGHT", []),
        ("MID", []),
        ("CONCAT", []),
        ("TRIM", []),
        ("UPPER", []),
        ("LOWER", []),
        // Two-range statistics.
        ("CORREL", []),
        ("SLOPE", []),
        ("INTERCEPT", []),
        ("RSQ", []),
    ];

    /// <summary>
    /// Built once when the type initialises, from Definitions; the same alias listed under two
    /// canonicals would map to the later one.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AliasToCanonical = BuildAliasMap();
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> CanonicalToAliases =
        BuildCanonicalToAliases();

    /// <summary>
    /// Map a name to its canonical key, so a result is keyed by the canonical
    /// function name rather than whichever alias the formula happened to spell.
    /// Unknown names are returned unchanged.
    /// </summary>
    public static string Canonicalise(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Lookup ignores case, but an unknown name comes back exactly as given, so callers still
        // see its original casing.
        return AliasToCanonical.TryGetValue(name, out var canonical) ? canonical : name;
    }

    /// <summary>
    /// Whether <paramref name="name"/> is a known canonical or alias spelling
    /// (case-insensitive); if so, <paramref name="canonical"/> is its canonical name.
    /// </summary>
    public static bool TryCanonicalise(string name, out string canonical)
    {
        ArgumentNullException.ThrowIfNull(name);
        // On failure canonical is left as the default value, despite the null-forgiving operator;
        // callers must check the return value first.
        return AliasToCanonical.TryGetValue(name, out canonical!);
    }

    /// <summary>
    /// The canonical spelling of every built-in function.
    /// </summary>
    public static IReadOnlyCollection<string> CanonicalNames => CanonicalToAliases.Keys.ToArray();

    /// <summary>The mnemonics that resolve to the canonical <paramref name="canonical"/> (empty if none).</summary>
    public static IReadOnlyList<string> AliasesOf(string canonical) =>
        CanonicalToAliases.TryGetValue(canonical, out var a) ? a : Array.Empty<string>();

    private static IReadOnlyDictionary<string, string> BuildAliasMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (canonical, aliases) in Definitions)
        {
            // Each canonical maps to itself, so TryCanonicalise accepts canonical names as well as
            // aliases.
            map[canonical] = canonical; // the canonical itself resolves
            foreach (var alias in aliases)
            {
                // Indexer assignment, not Add: a duplicate alias overwrites instead of throwing at
                // type initialisation.
                map[alias] = canonical;
            }
        }

        return map;
    }

    private static IReadOnlyDictionary<string, IReadOnlyList<string>> BuildCanonicalToAliases()
    {
        var map = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (canonical, aliases) in Definitions)
        {
            // The alias arrays are copied so callers of AliasesOf cannot change the entries stored
            // in Definitions.
            map[canonical] = aliases.ToArray();
        }

        return map;
    }
}
