using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using Meldero.Build;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Leibniz.Units.Parser;
using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Units;

/// <summary>
/// Wire shape of one entry of a template's custom-units map: a named unit
/// layered onto <see cref="UnitCatalog"/>. <see cref="ToUnit"/> turns it into
/// the engine's <see cref="Unit"/>.
/// </summary>
/// <remarks>
/// <see cref="ToUnit"/> is a pure function of the DTO's fields: no mutation
/// and no per-process state, so two DTOs read from the same JSON produce
/// value-equal units.
/// </remarks>
[ReactorObfuscation(Exclude = true)]
public sealed class UserUnitDto
{
    #region Fields

    /// <summary>
    /// The user-visible unit name; also the printed symbol when
    /// <see cref="Display"/> is empty.
    /// </summary>
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The canonical dimension, expressed as a <see cref="UnitCategory"/>
    /// name (e.g. <c>"Length"</c>, <c>"Power"</c>).
    /// </summary>
    /// <remarks>
    /// Resolution is by exact category name first, then through a small fixed
    /// alias table (<c>"electric-current"</c> → <c>"Electric current"</c> and
    /// similar), then by category name compared case-insensitively. Any other
    /// spelling is handed to <see cref="CompoundUnitParser.Parse"/>, so a
    /// composite dimension string such as <c>"kg*m*s^-3"</c> resolves to its
    /// own <see cref="Unit"/>.
    /// </remarks>
    [JsonProperty("dimension")]
    public string Dimension { get; set; } = string.Empty;

    /// <summary>
    /// The scale factor relative to the dimension, as an invariant-culture
    /// decimal string. Malformed input is surfaced through
    /// <see cref="ToUnit"/>, never defaulted.
    /// </summary>
    [JsonProperty("factor")]
    public string Factor { get; set; } = "1";

    /// <summary>
    /// The display form to print the unit as; empty means the printed symbol
    /// is simply <see cref="Name"/>.
    /// </summary>
    [JsonProperty("display")]
    public string? Display { get; set; }

    #endregion
    #region methods

    /// <summary>
    /// Build the engine's <see cref="Unit"/> for this DTO: the exponents of the
    /// resolved <see cref="Dimension"/>, its scale factor multiplied by
    /// <see cref="Factor"/>, and the display symbol.
    /// </summary>
    /// <returns>The user unit as an engine <see cref="Unit"/>.</returns>
    /// <exception cref="InvalidOperationException">
    /// <see cref="Name"/> or <see cref="Dimension"/> is empty/whitespace.
    /// </exception>
    /// <exception cref="FormatException">
    /// <see cref="Factor"/> is not a parseable decimal.
    /// </exception>
    public Unit ToUnit()
    {
        // Whitespace-only names are rejected as well as empty ones, since an all-space name would
        // also become the printed symbol below.
        if (string.IsNullOrWhiteSpace(this.Name))
        {
            throw new InvalidOperationException("A user unit DTO must have a non-empty name.");
        }

        // The factor is parsed before the dimension is resolved, so a DTO with both a bad factor
        // and a bad dimension reports the FormatException first. NumberStyles.Float accepts
        // exponent notation such as "1e-3" but not thousands separators.
        decimal factor = decimal.Parse(this.Factor, NumberStyles.Float, CultureInfo.InvariantCulture);
        // A null or empty Display falls back to Name, but a whitespace-only Display is kept as
        // given.
        string display = string.IsNullOrEmpty(this.Display) ? this.Name : this.Display;
        // The dimension's own scale factor is kept, because a compound dimension such as "km"
        // already carries 1000; a category match always contributes 1.
        Unit dimensionComposition = ResolveDimension(this.Dimension);
        // Example: factor "0.3048" over a category base unit gives scale 0.3048 × 1 = 0.3048;
        // factor "2" over dimension "km" gives 2 × 1000 = 2000.
        return new Unit(dimensionComposition.Exponents, factor * dimensionComposition.ScaleFactor, display);
    }

    #endregion
    #region helpers

    /// <summary>
    /// Wire dimension spellings that are not the catalog's
    /// <see cref="UnitCategory"/> name text, keyed case-insensitively and
    /// mapped to the category name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DimensionAliasMap
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["electric-current"] = "Electric current",
            ["amount-of-substance"] = "Amount of substance",
            ["data-storage"] = "Data storage",
            ["data-rate"] = "Data rate",
            ["fuel-economy"] = "Fuel economy",
            ["solid-angle"] = "Solid angle",
            ["magnetic-flux"] = "Magnetic flux",
            ["magnetic-flux-density"] = "Magnetic flux density",
            ["radiation-absorbed-dose"] = "Radiation absorbed dose",
            ["radiation-equivalent-dose"] = "Radiation equivalent dose",
            ["luminous-flux"] = "Luminous flux",
            ["luminous-intensity"] = "Luminous intensity",
            ["viscosity-dynamic"] = "Viscosity (dynamic)",
            ["viscosity-kinematic"] = "Viscosity (kinematic)",
            ["viscosity (dynamic)"] = "Viscosity (dynamic)",
            ["viscosity (kinematic)"] = "Viscosity (kinematic)",
        };

    /// <summary>
    /// Resolve a dimension string to its base-dimension <see cref="Unit"/>.
    /// </summary>
    /// <returns>
    /// For a matching <see cref="UnitCategory"/> (exact name, alias, or
    /// case-insensitive name): a unit of the category's base symbol with
    /// exponent one and scale factor one. For any other spelling: the result
    /// of <see cref="CompoundUnitParser.Parse"/>.
    /// </returns>
    /// <exception cref="InvalidOperationException">
    /// <paramref name="dimension"/> is empty/whitespace.
    /// </exception>
    /// <exception cref="EngineException">
    /// <paramref name="dimension"/> is not a known category name, alias, or
    /// parseable compound-unit expression.
    /// </exception>
    private static Unit ResolveDimension(string dimension)
    {
        // Checked here as well as in the parser, so that a blank dimension surfaces as
        // InvalidOperationException rather than the parser's EngineException.
        if (string.IsNullOrWhiteSpace(dimension))
        {
            throw new InvalidOperationException("A user unit DTO must have a non-empty dimension.");
        }

        // Trimming means " Length " still matches the category exactly and the parser never sees
        // surrounding spaces.
        string key = dimension.Trim();

        // a) Exact category name.
        if (UnitCatalog.ByCategory.TryGetValue(key, out UnitCategory? category) == false)
        {
            // b) Known alias, then the same exact lookup on the target name.
            if (DimensionAliasMap.TryGetValue(key, out string? aliasTarget))
            {
                // An alias whose target is missing from the catalog leaves category null, so the
                // case-insensitive scan below still runs.
                UnitCatalog.ByCategory.TryGetValue(aliasTarget, out category);
            }

            // c) Case-insensitive category-name fallback.
            if (category is null)
            {
                // A linear scan is used because ByCategory is looked up with its own comparer; the
                // first case-insensitive match in enumeration order wins.
                foreach (KeyValuePair<string, UnitCategory> entry in UnitCatalog.ByCategory)
                {
                    if (string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase))
                    {
                        category = entry.Value;
                        break;
                    }
                }
            }
        }

        // The category's base unit, built directly from its base symbol.
        if (category is not null)
        {
            // A category resolves to a single base token with exponent one, independent of any
            // catalog unit that shares that symbol.
            var baseToken = new UnitToken(category.BaseSymbol, UnitDomain.Base);
            // The display here is the base symbol; ToUnit replaces it with the user's display, so
            // only the exponents and the scale factor of 1 carry through.
            return new Unit(
                ImmutableDictionary<UnitToken, BigRational>.Empty.Add(baseToken, BigRational.One),
                1m,
                category.BaseSymbol);
        }

        // Any other spelling is parsed as a compound unit expression;
        // the parser's own EngineException propagates as is.
        return CompoundUnitParser.Parse(key);
    }

    #endregion
}
