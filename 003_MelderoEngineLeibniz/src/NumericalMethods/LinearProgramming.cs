namespace Meldero.Engine.Leibniz.NumericalMethods;

using System;
using System.Threading;

/// <summary>
/// A small dense two-phase simplex LP solver. Internal helper for
/// <c>lp_simplex</c> (<c>minimize c . x subject to A x &lt;= b, A_eq x = b_eq, x &gt;= 0</c>).
/// </summary>
/// <remarks>
/// The tableau rows each carry <c>total + 1</c> entries (coefficients, RHS at index <c>total</c>).
/// Columns are the decision variables (kept non-negative), one slack column per inequality
/// row, then one artificial column per row that has no slack basis (equality rows and
/// inequality rows whose right-hand side was negated). Phase 1 minimises the sum of the
/// artificial columns; Phase 2 then minimises <c>c . x</c>. Bland's rule (lowest-index
/// entering column, lowest basic index on ratio ties) keeps the pivot loop finite in exact
/// arithmetic; a pivot cap proportional to the problem dimensions, plus the cancellation
/// token, bounds it in floating point.
/// </remarks>
internal static class LinearProgramming
{
    // Reduced cost / pivot ratio tolerance.
    private const double Tol = 1e-9;
    /// <summary>
    /// Multiplied by the tableau's column count plus row count plus one to give the pivot cap for
    /// each phase; e.g. 2 variables, 1 inequality and 1 equality give 5 columns, 2 rows, so 50 * 8
    /// = 400 pivots.
    /// </summary>
    private const int MaxPivotsFactor = 50;

    /// <summary>
    /// Solves the LP. <paramref name="c"/>: objective coefficients, length <c>n</c>.
    /// <paramref name="aUb"/>/<paramref name="bUb"/>: the inequality rows (<c>m_ub x n</c>, <c>m_ub</c>).
    /// <paramref name="aEq"/>/<paramref name="bEq"/>: the equality rows (<c>m_eq x n</c>, <c>m_eq</c>).
    /// The caller is responsible for shape checking (<c>n</c> = <c>c.Length</c>,
    /// each row length = <c>n</c>) before calling.
    /// </summary>
    public static LpResult Solve(double[] c, double[][] aUb, double[] bUb, double[][] aEq, double[] bEq, CancellationToken ct)
    {
        // No shape checks happen here; a short row in aUb or aEq throws inside Array.Copy, so
        // callers must validate first.
        int n = c.Length;
        int mUb = aUb.Length;
        int mEq = aEq.Length;
        int rows = mUb + mEq;

        // Per-row working arrays (negate any row with a negative RHS so RHS >= 0).
        double[][] rowCoef = new double[rows][];
        double[] rowRhs = new double[rows];
        bool[] rowIsIneq = new bool[rows];
        double[] ineqSlackSign = new double[rows];

        for (int r = 0; r < mUb; r++)
        {
            // Rows are cloned because the sign flip below mutates coefficients in place and must
            // not touch the caller's arrays.
            rowCoef[r] = (double[])aUb[r].Clone();
            rowRhs[r] = bUb[r];
            rowIsIneq[r] = true;
            ineqSlackSign[r] = 1.0;
        }

        for (int r = 0; r < mEq; r++)
        {
            int row = mUb + r;
            rowCoef[row] = (double[])aEq[r].Clone();
            rowRhs[row] = bEq[r];
            rowIsIneq[row] = false;
            // A zero slack sign marks an equality row; only a sign of +1 lets a row start with its
            // slack as the basic variable.
            ineqSlackSign[row] = 0.0;
        }

        for (int r = 0; r < rows; r++)
        {
            // Phase 1 needs a starting basis with non-negative values, so any row with RHS below
            // zero is multiplied by -1. For an inequality this turns the +1 slack into -1 (a
            // surplus), which cannot start in the basis.
            if (rowRhs[r] < 0.0)
            {
                for (int j = 0; j < n; j++)
                {
                    rowCoef[r][j] = -rowCoef[r][j];
                }
                rowRhs[r] = -rowRhs[r];
                if (rowIsIneq[r])
                {
                    ineqSlackSign[r] = -1.0;
                }
            }
        }

        // Every inequality row gets a slack column, even a flipped one, so slack indices follow
        // the inequality row order.
        int numSlack = mUb;
        bool[] needsArtificial = new bool[rows];
        int numArtificial = 0;
        for (int r = 0; r < rows; r++)
        {
            // Only an unflipped inequality row can use its slack as the initial basic variable;
            // every other row needs an artificial.
            bool slackBasic = rowIsIneq[r] && ineqSlackSign[r] > 0.0;
            needsArtificial[r] = !slackBasic;
            if (needsArtificial[r])
            {
                numArtificial++;
            }
        }

        int totalCols = n + numSlack + numArtificial;
        int slackStart = n;
        int artStart = n + numSlack;

        double[][] tableau = new double[rows][];
        int[] basis = new int[rows];

        int slackIdx = 0;
        int artIdx = 0;
        for (int r = 0; r < rows; r++)
        {
            double[] trow = new double[totalCols + 1];
            Array.Copy(rowCoef[r], trow, n);
            if (rowIsIneq[r])
            {
                trow[slackStart + slackIdx] = ineqSlackSign[r];
            }

            // The slack column is captured before slackIdx advances, since it is the basis entry
            // when this row needs no artificial.
            int colSlack = rowIsIneq[r] ? slackStart + slackIdx : -1;
            if (rowIsIneq[r])
            {
                slackIdx++;
            }

            if (needsArtificial[r])
            {
                trow[artStart + artIdx] = 1.0;
                basis[r] = artStart + artIdx;
                artIdx++;
            }
            else
            {
                basis[r] = colSlack;
            }

            // The RHS sits in the last slot, at index totalCols, which every later routine reads
            // as tableau[r][Length - 1].
            trow[totalCols] = rowRhs[r];
            tableau[r] = trow;
        }

        int maxPivots = MaxPivotsFactor * (totalCols + rows + 1);

        // Phase 1: minimise the sum of the artificial variables.
        if (numArtificial > 0)
        {
            double[] phase1Cost = new double[totalCols];
            for (int j = artStart; j < totalCols; j++)
            {
                phase1Cost[j] = 1.0;
            }

            // A false result here can only mean the pivot cap was reached: Phase 1 cannot be
            // unbounded because the artificial sum is bounded below by zero. Hitting the cap is
            // also reported as infeasible.
            if (!Optimise(tableau, basis, phase1Cost, rows, totalCols, maxPivots, ct, out double infeasibility))
            {
                return new LpResult(LpStatus.Infeasible, 0.0, Array.Empty<double>());
            }

            // A looser threshold than Tol is used, so rounding left over from many pivots is not
            // taken as infeasibility.
            if (infeasibility > 1e-7)
            {
                return new LpResult(LpStatus.Infeasible, 0.0, Array.Empty<double>());
            }

            // Drive any artificial still in the basis out (it sits at value 0 after a
            // feasible Phase 1); a row whose every candidate column is zero is redundant
            // and is left in place.
            for (int r = 0; r < rows; r++)
            {
                if (basis[r] >= artStart)
                {
                    int swap = -1;
                    // Only decision and slack columns are searched, so an artificial is never
                    // swapped for another artificial.
                    for (int j = 0; j < artStart; j++)
                    {
                        if (Math.Abs(tableau[r][j]) > Tol)
                        {
                            swap = j;
                            break;
                        }
                    }

                    if (swap >= 0)
                    {
                        Pivot(tableau, basis, rows, totalCols, r, swap);
                    }
                }
            }
        }

        // Phase 2: minimise the true objective, excluding artificial columns from entering.
        double[] cost = new double[totalCols];
        Array.Copy(c, cost, n);

        // The column limit artStart keeps artificial columns from re-entering. Because the pivot
        // budget is shared, running out of pivots here is also reported as Unbounded.
        if (!Optimise(tableau, basis, cost, rows, artStart, maxPivots, ct, out double objValue))
        {
            return new LpResult(LpStatus.Unbounded, double.NegativeInfinity, Array.Empty<double>());
        }

        double[] x = new double[n];
        for (int r = 0; r < rows; r++)
        {
            int col = basis[r];
            // Basic slack and artificial columns are skipped. Non-basic variables stay at the zero
            // already in x.
            if (col < n)
            {
                x[col] = tableau[r][totalCols];
            }
        }

        // The objective is recomputed from c and x rather than taken from objValue, so it uses
        // only the decision variables.
        double objective = 0.0;
        for (int j = 0; j < n; j++)
        {
            objective += c[j] * x[j];
        }

        return new LpResult(LpStatus.Optimal, objective, x);
    }

    // Runs the pivot loop until either no entering column remains (basis is optimal) or
    // no pivot row exists for the chosen column (problem unbounded). Bland's rule: the
    // entering column is the lowest index with a negative reduced cost; a tie in the
    // minimum ratio is broken by the lowest basic-variable index. `columnLimit` is the
    // (exclusive) upper bound on entering candidates (Phase 2 excludes artificials).
    private static bool Optimise(double[][] tableau, int[] basis, double[] cost,
        int numConstraints, int columnLimit, int maxPivots,
        CancellationToken ct, out double outValue)
    {
        // Every tableau row has the same length, so row 0 gives the RHS index. This assumes at
        // least one constraint row; with none, tableau[0] throws.
        int rhsIdx = tableau[0].Length - 1;

        for (int pivot = 0; pivot < maxPivots; pivot++)
        {
            ct.ThrowIfCancellationRequested();

            int enter = -1;
            for (int j = 0; j < columnLimit; j++)
            {
                double reduced = cost[j];
                for (int r = 0; r < numConstraints; r++)
                {
                    // The reduced cost is c_j minus c_B times column j. The full price is
                    // recomputed on each pass instead of keeping an objective row in the tableau.
                    reduced -= cost[basis[r]] * tableau[r][j];
                }

                // The first improving column is taken, not the steepest one (Bland's rule). This
                // is what prevents cycling under degeneracy.
                if (reduced < -Tol)
                {
                    enter = j;
                    break;
                }
            }

            if (enter < 0)
            {
                outValue = ObjectiveValue(tableau, basis, cost, numConstraints, rhsIdx);
                return true;
            }

            int leave = -1;
            double best = double.PositiveInfinity;
            for (int r = 0; r < numConstraints; r++)
            {
                double a = tableau[r][enter];
                // Rows with a non-positive entry in the entering column put no bound on its
                // increase and are left out of the ratio test.
                if (a > Tol)
                {
                    double ratio = tableau[r][rhsIdx] / a;
                    // Ratios within Tol of each other count as ties, and the tie goes to the row
                    // whose basic variable has the lower index, which keeps Bland's rule in force.
                    if (ratio < best - Tol || (Math.Abs(ratio - best) <= Tol && (leave < 0 || basis[r] < basis[leave])))
                    {
                        best = ratio;
                        leave = r;
                    }
                }
            }

            // No row limits the entering variable, so the objective decreases without bound.
            if (leave < 0)
            {
                outValue = double.NegativeInfinity;
                return false;
            }

            Pivot(tableau, basis, numConstraints, rhsIdx, leave, enter);
        }

        // Pivot budget exhausted: report failure with an undefined value.
        outValue = double.NaN;
        return false;
    }

    // Computes the current objective value: cost of basic variables weighted by RHS.
    private static double ObjectiveValue(double[][] tableau, int[] basis, double[] cost,
        int numConstraints, int rhsIdx)
    {
        double objective = 0.0;
        for (int r = 0; r < numConstraints; r++)
        {
            objective += cost[basis[r]] * tableau[r][rhsIdx];
        }

        return objective;
    }

    // Performs a single pivot: normalises the pivot row, eliminates the pivot column
    // from every other row, and records the entering column as the new basis for the
    // pivot row.
    private static void Pivot(double[][] tableau, int[] basis, int numConstraints,
        int totalCols, int pivotRow, int pivotCol)
    {
        // The caller guarantees the pivot magnitude exceeds Tol, so the division is never by a
        // near-zero value.
        double pivot = tableau[pivotRow][pivotCol];
        double[] prow = tableau[pivotRow];
        // The bound is inclusive so that the RHS column is updated along with the coefficients.
        for (int j = 0; j <= totalCols; j++)
        {
            prow[j] /= pivot;
        }

        for (int r = 0; r < numConstraints; r++)
        {
            if (r == pivotRow)
            {
                continue;
            }

            double factor = tableau[r][pivotCol];
            // Rows with a near-zero factor are skipped. This saves work and also leaves tiny
            // residues in the pivot column un-eliminated.
            if (Math.Abs(factor) <= Tol)
            {
                continue;
            }

            double[] row = tableau[r];
            for (int j = 0; j <= totalCols; j++)
            {
                row[j] -= factor * prow[j];
            }
        }

        basis[pivotRow] = pivotCol;
    }
}
