/*
 * Carries a root search's outcome: whether it converged, the root, and the iteration count.
 */
namespace Meldero.Engine.Leibniz.NumericalMethods;

internal readonly record struct RootResult(bool Converged, double Root, int Iterations);
