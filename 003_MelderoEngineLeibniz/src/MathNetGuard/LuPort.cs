/*
 * Factors a square matrix so that P·a = L·U, with every step done on a copied double[,], so the
 * input matrix is never changed. Decompose picks, for each column, the entry of largest magnitude
 * as pivot, swaps that row up while tracking the original row order in pivot and flipping sign,
 * then eliminates below it. Multipliers are stored in the strictly lower part of the working array
 * and U in the rest. Materialise then splits that single array into L, U and the permutation
 * matrix.
 */
using MathNet.Numerics.LinearAlgebra;

namespace Meldero.Engine.Leibniz.MathNetGuard;

/// <summary>
/// LU decomposition with partial pivoting, returning L, U, the permutation matrix and the
/// permutation sign.
///
/// <para><see cref="CancellationToken"/> is checked once per outer elimination step. Row swaps
/// are applied directly to the <c>double[,]</c> working array.</para>
/// </summary>
internal static class LuPort
{
    /// <summary>
    /// Computes <c>a</c>'s (partial pivoting) LU decomposition, with <paramref name="ct"/> checked
    /// once per outer elimination step.
    /// </summary>
    public static LuResult Decompose(Matrix<double> a, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(a);
        if (a.RowCount != a.ColumnCount)
        {
            throw new ArgumentException("LU decomposition requires a square matrix.", nameof(a));
        }

        var size = a.RowCount;
        var work = a.ToArray();
        var pivot = new int[size];
        for (var i = 0; i < size; i++)
        {
            pivot[i] = i;
        }

        // Parity of the row swaps: +1 for none or an even count, -1 for an odd count, as a
        // determinant would need.
        var sign = 1;
        for (var k = 0; k < size; k++)
        {
            ct.ThrowIfCancellationRequested();

            var kp1 = k + 1;
            var p = k;
            var max = Math.Abs(work[k, k]);

            for (var i = kp1; i < size; i++)
            {
                var a4i = Math.Abs(work[i, k]);
                if (a4i > max)
                {
                    max = a4i;
                    p = i;
                }
            }

            if (p != k)
            {
                // Whole rows are swapped, so the multipliers already stored to the left move with
                // their rows and L stays consistent with the permutation.
                SwapRows(work, k, p, size);
                (pivot[p], pivot[k]) = (pivot[k], pivot[p]);
                sign = -sign;
            }

            var a4kk = work[k, k];
            // A zero pivot skips elimination for this column instead of dividing by zero, leaving
            // a zero on U's diagonal rather than failing.
            if (a4kk == 0.0)
            {
                continue;
            }

            for (var i = kp1; i < size; i++)
            {
                // The multiplier overwrites work[i, k] in place; that slot becomes L's entry.
                // Example: for [[1,2],[3,4]] the rows swap, the multiplier is 1/3, and work[1,1]
                // becomes 2 - 4/3 = 2/3.
                var a4iColk = work[i, k] /= a4kk;
                for (var j = kp1; j < size; j++)
                {
                    work[i, j] -= a4iColk * work[k, j];
                }
            }
        }

        return Materialise(work, pivot, sign, size);
    }

    private static void SwapRows(double[,] m, int r1, int r2, int n)
    {
        for (var c = 0; c < n; c++)
        {
            (m[r1, c], m[r2, c]) = (m[r2, c], m[r1, c]);
        }
    }

    private static LuResult Materialise(double[,] work, int[] pivot, int sign, int n)
    {
        var l = Matrix<double>.Build.Dense(n, n);
        var u = Matrix<double>.Build.Dense(n, n);
        var p = Matrix<double>.Build.Dense(n, n);

        for (var r = 0; r < n; r++)
        {
            l[r, r] = 1.0;
            for (var c = 0; c < n; c++)
            {
                if (c < r)
                {
                    l[r, c] = work[r, c];
                }
                else
                {
                    u[r, c] = work[r, c];
                }
            }

            // pivot[r] is the input row that ended up at row r, so row r of P selects it.
            p[r, pivot[r]] = 1.0;
        }

        return new LuResult(l, u, p, sign);
    }
}
