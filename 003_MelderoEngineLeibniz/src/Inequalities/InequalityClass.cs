/*
 * Sorts an inequality's solution set as empty, all reals or bounded, and marks critical points as
 * roots or poles.
 */
namespace Meldero.Engine.Leibniz.Inequalities;

public enum InequalityClass
{
    Empty,
    AllReals,
    Bounded
}

public enum CriticalPointKind
{
    Root,
    Pole
}
