using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace Meldero.Engine.Leibniz.MathNetGuard;

/// <summary>
/// Eigen decomposition of a real symmetric matrix over Math.NET: real eigenvalues in ascending
/// order, orthonormal eigenvectors in the matching columns.
/// </summary>
internal static class SymmetricEigenPort
{
    public static SymmetricEigenResult Decompose(Matrix<double> a, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(a);
        ct.ThrowIfCancellationRequested();
        var evd = a.Evd(Symmetricity.Symmetric);
        ct.ThrowIfCancellationRequested();
        return new SymmetricEigenResult(evd.EigenValues.Select(z => z.Real).ToArray(), evd.EigenVectors);
    }
}
