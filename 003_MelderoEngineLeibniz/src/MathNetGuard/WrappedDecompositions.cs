using System.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace Meldero.Engine.Leibniz.MathNetGuard;

/// <summary>
/// Math.NET factorizations used as they are, with the cancellation token checked around each
/// call and Math.NET's failures turned into this namespace's exceptions.
/// </summary>
internal static class WrappedDecompositions
{
    /// <summary>The lower-triangular L with A = L·Lᵀ.</summary>
    /// <exception cref="CholeskyFailedException">A is not symmetric positive-definite.</exception>
    public static Matrix<double> Cholesky(Matrix<double> a, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(a);
        ct.ThrowIfCancellationRequested();
        if (!a.IsSymmetric()) throw new CholeskyFailedException();
        try
        {
            return a.Cholesky().Factor;
        }
        catch (ArgumentException)
        {
            throw new CholeskyFailedException();
        }
    }

    /// <summary>Eigenvalues of a general real matrix and the eigenvectors in matching columns.</summary>
    public static (Complex[] Eigenvalues, Matrix<Complex> Eigenvectors) NonSymmetricEigen(Matrix<double> a, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(a);
        ct.ThrowIfCancellationRequested();
        var evd = a.Evd(Symmetricity.Asymmetric);
        ct.ThrowIfCancellationRequested();
        var n = a.RowCount;
        var values = evd.EigenValues.ToArray();
        var vectors = Matrix<Complex>.Build.Dense(n, n);
        // Math.NET stores a complex pair's vector as two real columns: real part, then imaginary part.
        for (var j = 0; j < n; j++)
        {
            var im = values[j].Imaginary;
            for (var i = 0; i < n; i++)
            {
                vectors[i, j] = im == 0.0 ? new Complex(evd.EigenVectors[i, j], 0.0)
                    : im > 0.0 ? new Complex(evd.EigenVectors[i, j], evd.EigenVectors[i, j + 1])
                    : new Complex(evd.EigenVectors[i, j - 1], -evd.EigenVectors[i, j]);
            }
        }
        return (values, vectors);
    }
}

/// <summary>Raised when a matrix has no Cholesky factor (it is not symmetric positive-definite).</summary>
public sealed class CholeskyFailedException : Exception
{
    public CholeskyFailedException() : base("Matrix must be symmetric positive-definite.")
    {
    }
}
