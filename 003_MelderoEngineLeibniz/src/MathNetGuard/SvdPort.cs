using MathNet.Numerics.LinearAlgebra;

namespace Meldero.Engine.Leibniz.MathNetGuard;

/// <summary>
/// Full singular value decomposition over Math.NET: A = U·S·Vᵀ with U m×m, S m×n diagonal and
/// V n×n; singular values in decreasing order.
/// </summary>
internal static class SvdPort
{
    public static SvdResult Decompose(Matrix<double> a, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(a);
        ct.ThrowIfCancellationRequested();
        var svd = a.Svd(computeVectors: true);
        ct.ThrowIfCancellationRequested();
        return new SvdResult(svd.U, svd.W, svd.VT.Transpose(), svd.S.ToArray());
    }
}
