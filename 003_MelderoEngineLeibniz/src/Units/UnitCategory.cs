/*
 * Groups a category's unit tokens under a name and base symbol.
 */
using System.Collections.Generic;

namespace Meldero.Engine.Leibniz.Units;

public sealed record UnitCategory(
    string Name,
    string BaseSymbol,
    IReadOnlyList<UnitCatalogEntry> Tokens);
