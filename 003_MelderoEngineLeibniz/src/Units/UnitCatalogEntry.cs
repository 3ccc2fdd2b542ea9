/*
 * Immutable record describing one catalog unit token, with an optional affine offset.
 */
namespace Meldero.Engine.Leibniz.Units;

public sealed record UnitCatalogEntry(
    string Symbol,
    string Category,
    string CanonicalBaseSymbol,
    decimal Factor,
    bool IsBase,
    UnitDomain Domain,
    UnitTokenFlag Flag,
    decimal? AffineOffset);
