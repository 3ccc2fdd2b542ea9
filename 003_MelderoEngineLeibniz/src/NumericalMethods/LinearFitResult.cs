/*
 * Holds a linear fit's outcome; record equality compares Coefficients by array reference, not
 * element by element.
 */
namespace Meldero.Engine.Leibniz.NumericalMethods
{
    internal readonly record struct LinearFitResult(double[] Coefficients, double RSquared, bool UsedSvd);
}
