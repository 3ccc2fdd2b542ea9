using MathNet.Numerics.LinearAlgebra;

namespace Meldero.Engine.Leibniz.MathNetGuard;

/// <summary>
/// Householder QR decomposition. The squared norm is taken over column <c>k</c> from row
/// <c>k</c> onward, the sign-flipped Householder reflector is applied to both <c>R</c> and
/// <c>Q</c>, and both factors are materialised through <c>Matrix&lt;double&gt;.Build.DenseOfArray</c>.
///
/// <para><see cref="CancellationToken"/> is checked once per outer column iteration.</para>
/// </summary>
internal static class QrPort
{
    /// <summary>
    /// Computes the QR decomposition of <c>a</c> (full <c>Q</c> of size rowCount × rowCount),
    /// with <paramref name="ct"/> checked inside the outer column loop.
    /// </summary>
    public static QrResult Decompose(Matrix<double> a, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(a);
        var rowCount = a.RowCount;
        var columnCount = a.ColumnCount;
        var r = a.ToArray();
        var q = IdentityArray(rowCount);

        var min = Math.Min(rowCount, columnCount);
        for (var k = 0; k < min; k++)
        {
            ct.ThrowIfCancellationRequested();

            // Norm over column k, rows k to rowCount-1.
            var norm = 0.0;
            for (var i = k; i < rowCount; i++)
            {
                norm += r[i, k] * r[i, k];
            }

            norm = Math.Sqrt(norm);
            if (norm != 0.0)
            {
                // Sign-flipped Householder: x0 = -norm when R[k,k] >= 0, x0 = norm when R[k,k] < 0.
                var r4kk = r[k, k];
                // x0 takes the sign opposite to R[k,k], so x[k] - x0 adds magnitudes and avoids
                // cancellation.
                var x0 = r4kk >= 0.0 ? -norm : norm;

                // x stays zero above row k, so the reflector leaves the first k rows untouched.
                var x = new double[rowCount];
                for (var i = k; i < rowCount; i++)
                {
                    x[i] = r[i, k];
                }

                x[k] -= x0;

                var xDotx = 0.0;
                for (var i = k; i < rowCount; i++)
                {
                    xDotx += x[i] * x[i];
                }

                // A zero norm skips the column, and a zero xDotx guards the division; either way
                // the step applies no reflection.
                if (xDotx != 0.0)
                {
                    // R = HR, columns j = k to columnCount.
                    for (var j = k; j < columnCount; j++)
                    {
                        var xDotrj = 0.0;
                        for (var i = k; i < rowCount; i++)
                        {
                            xDotrj += x[i] * r[i, j];
                        }

                        // H = I - 2xxᵀ/(xᵀx) is applied one column at a time without forming H.
                        var a4 = 2.0 * xDotrj / xDotx;
                        for (var i = k; i < rowCount; i++)
                        {
                            r[i, j] -= a4 * x[i];
                        }
                    }

                    // Q = QH, every row.
                    for (var j = 0; j < rowCount; j++)
                    {
                        var xDotqj = 0.0;
                        for (var i = k; i < rowCount; i++)
                        {
                            xDotqj += x[i] * q[j, i];
                        }

                        var a4 = 2.0 * xDotqj / xDotx;
                        for (var i = k; i < rowCount; i++)
                        {
                            q[j, i] -= a4 * x[i];
                        }
                    }
                }
            }
        }

        // Zero out everything below R's diagonal.
        for (var k = 0; k < columnCount; k++)
        {
            for (var j = k + 1; j < rowCount; j++)
            {
                r[j, k] = 0.0;
            }
        }

        return new QrResult(Matrix<double>.Build.DenseOfArray(q), Matrix<double>.Build.DenseOfArray(r));
    }

    /// <summary>
    /// Builds an <paramref name="n"/> × <paramref name="n"/> identity array.
    /// </summary>
    private static double[,] IdentityArray(int n)
    {
        var q = new double[n, n];
        for (var i = 0; i < n; i++)
        {
            q[i, i] = 1.0;
        }

        return q;
    }
}
