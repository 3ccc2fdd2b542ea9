/*
 * Finds all complex roots of a polynomial whose coefficients run from the highest degree down. It
 * normalizes them to a monic polynomial, builds the companion matrix and returns that matrix's
 * eigenvalues from Math.NET's eigendecomposition.
 */
namespace Meldero.Engine.Leibniz.NumericalMethods;

/// <summary>Polynomial root finding via companion matrix eigendecomposition.</summary>
internal static class PolynomialRoots
{
    public static System.Numerics.Complex[] Solve(double[] coefficients, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(coefficients);

        var degree = coefficients.Length - 1;
        var leading = coefficients[0];
        var normalized = new double[degree + 1];
        for (var i = 0; i <= degree; i++)
        {
            normalized[i] = coefficients[i] / leading;
        }

        var companion = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(degree, degree);
        for (var j = 0; j < degree; j++)
        {
            // The top row holds the negated lower coefficients, with ones on the subdiagonal. For
            // example x² − 3x + 2 gives [[3, −2], [1, 0]], whose eigenvalues are 2 and 1.
            companion[0, j] = -normalized[j + 1];
        }

        for (var i = 1; i < degree; i++)
        {
            companion[i, i - 1] = 1.0;
        }

        ct.ThrowIfCancellationRequested();
        var evd = companion.Evd();
        ct.ThrowIfCancellationRequested();

        return evd.EigenValues.ToArray();
    }
}
