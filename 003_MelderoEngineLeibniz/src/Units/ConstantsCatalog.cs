/*
 * Builds, once in the static constructor, a read-only list of constants and a name index from the
 * parsed catalog. Physical entries are read first and mathematical ones second, and the two counts
 * depend on that order. Each entry goes through Register, which appends it to the list and indexes
 * its name and any alias. A clash on either aborts the whole load.
 */
using System.Collections.Frozen;
using Newtonsoft.Json.Linq;

namespace Meldero.Engine.Leibniz.Units;

/// <summary>
/// Physical and mathematical constants, loaded from the catalog file. Physical constants
/// carry their unit and uncertainty; mathematical constants are exact and unitless and may
/// be looked up by an alias as well as by name.
/// </summary>
public static class ConstantsCatalog
{
    /// <summary>
    /// Ordinal keys, so lookups are case-sensitive and "Planck" and "planck" differ; holds both
    /// primary names and aliases, each mapping to the same constant.
    /// </summary>
    private static readonly FrozenDictionary<string, NamedConstant> ByName;

    static ConstantsCatalog()
    {
        var catalog = CatalogJson.Load();
        var all = new List<NamedConstant>();
        var byName = new Dictionary<string, NamedConstant>(StringComparer.Ordinal);

        foreach (JObject entry in (JArray)catalog["physicalConstants"]!)
        {
            var constant = new NamedConstant(
                Name: (string)entry["name"]!,
                Alias: null,
                Symbol: (string)entry["symbol"]!,
                ValueText: (string)entry["value"]!,
                UnitExpression: (string)entry["unit"]!,
                UncertaintyText: (string)entry["uncertainty"]!,
                IsMathematical: false,
                Description: (string)entry["what"]!);
            Register(all, byName, constant);
        }
        // Read before the mathematical loop adds anything, so MathematicalCount can be found by
        // subtraction: 5 physical entries followed by 3 mathematical ones gives 8 − 5 = 3.
        PhysicalCount = all.Count;

        foreach (JObject entry in (JArray)catalog["mathematicalConstants"]!)
        {
            // An absent or empty alias becomes null, so Register indexes only the name.
            var alias = (string?)entry["alias"];
            // Mathematical constants get an empty unit expression and uncertainty "0", and their
            // symbol is reused as the description.
            var constant = new NamedConstant(
                Name: (string)entry["name"]!,
                Alias: string.IsNullOrEmpty(alias) ? null : alias,
                Symbol: (string)entry["symbol"]!,
                ValueText: (string)entry["value"]!,
                UnitExpression: string.Empty,
                UncertaintyText: "0",
                IsMathematical: true,
                Description: (string)entry["symbol"]!);
            Register(all, byName, constant);
        }
        MathematicalCount = all.Count - PhysicalCount;

        All = all;
        // Frozen only after every entry is registered, so readers see a fixed index.
        ByName = byName.ToFrozenDictionary(StringComparer.Ordinal);
    }

    public static IReadOnlyList<NamedConstant> All { get; }

    public static int PhysicalCount { get; }

    public static int MathematicalCount { get; }

    public static int Count => All.Count;

    /// <summary>
    /// Accepts a primary name or an alias; on a miss it returns false and constant is left at its
    /// default.
    /// </summary>
    public static bool TryGet(string name, out NamedConstant constant)
        => ByName.TryGetValue(name, out constant!);

    private static void Register(List<NamedConstant> all, Dictionary<string, NamedConstant> byName, NamedConstant constant)
    {
        all.Add(constant);
        // A throw here escapes the static constructor, so the first use of the class fails with a
        // TypeInitializationException and later uses keep failing.
        if (!byName.TryAdd(constant.Name, constant))
        {
            throw new InvalidOperationException($"Duplicate constant name '{constant.Name}'.");
        }
        // The alias is checked against every name and alias already registered, including physical
        // constants read earlier.
        if (constant.Alias is { } alias && !byName.TryAdd(alias, constant))
        {
            throw new InvalidOperationException($"Constant alias '{alias}' collides with an existing name.");
        }
    }
}
