/*
 * Sorts unit tokens by domain and marks them with statuses such as deprecated, ambiguous or
 * reciprocal.
 */
namespace Meldero.Engine.Leibniz.Units;

public enum UnitDomain
{
    Base,
    Derived,
    Currency
}

public enum UnitTokenFlag
{
    None = 0,
    Deprecated = 1,
    Ambiguous = 2,
    Reciprocal = 3,
    MolarMassDependent = 4
}
