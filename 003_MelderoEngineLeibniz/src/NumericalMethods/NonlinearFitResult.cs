/*
 * Holds a nonlinear fit's outcome; record equality compares Parameters by array reference, not
 * contents.
 */
namespace Meldero.Engine.Leibniz.NumericalMethods
{
    internal readonly record struct NonlinearFitResult(bool Converged, double[] Parameters, double RSquared, int Iterations);
}
