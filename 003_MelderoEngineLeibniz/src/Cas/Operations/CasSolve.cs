using System.Numerics;
using Meldero.Engine.Leibniz.Cas.Ir;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Cas.Operations;

/// <summary>
/// <para>Deterministic equation solving (S2 P5), within the documented v1
/// surface: exact rational roots of univariate polynomials (via the rational root theorem,
/// deflated) and exact Gaussian elimination for linear systems.</para>
/// <para>Transcendental and radical roots — the irrational roots of e.g. <c>x² − 2 = 0</c> — are
/// deliberately outside v1 (they would need root isolation or a radical closed form); such
/// equations are reported as <see cref="UnsolvableException"/> rather than approximated, in line
/// with the exactness-first stance.</para>
/// </summary>
public static class CasSolve
{
    /// <summary>
    /// The reserved external function head under which solving is exposed
    /// (<c>solve(&lt;expression&gt;; &lt;variable&gt;)</c>, N-ary with two operands). An
    /// expression carrying it is an equation solve rather than an arithmetic expression.
    /// </summary>
    public const string SolveHead = "solve";

    /// <summary>
    /// Solves <paramref name="expr"/> = 0 for <paramref name="variable"/>, returning the exact
    /// rational roots found, ascending, each distinct root once (a root that repeats as a
    /// multiple root of a deflation appears once).
    /// </summary>
    /// <exception cref="NoSolutionException">A non-zero constant equals zero.</exception>
    /// <exception cref="UnsolvableException">The equation is not a solvable finite polynomial in
    /// the variable within this release.</exception>
    public static IReadOnlyList<CasExpression> Solve(CasExpression expr, string variable, CancellationToken ct = default)
    {
        // An empty or null variable name is rejected before any expansion work is done.
        ArgumentNullException.ThrowIfNull(expr);
        ArgumentException.ThrowIfNullOrEmpty(variable);
        ct.ThrowIfCancellationRequested();

        // The expression is expanded first, so a constant-only equation (for example x − x) is
        // detected as variable-free below.
        CasExpression expanded = CasExpansion.Expand(expr, ct);

        if (!CasSeries.ContainsVariable(expanded, variable))
        {
            // A variable-free zero means every value is a solution. It returns an empty list, the
            // same shape as finding no roots, so callers cannot tell the two apart from the result
            // alone.
            if (expanded is CasRational { IsZero: true })
            {
                // e.g. solve(0; x) — everything is a solution: no isolated roots to report.
                return Array.Empty<CasExpression>();
            }

            throw new NoSolutionException("The equation is inconsistent: a non-zero constant equals zero.");
        }

        // The polynomial must be in exactly the requested variable, compared ordinally. A
        // polynomial in another symbol is rejected even if it converts.
        if (!UnivariatePolynomial.TryFromCas(expanded, out UnivariatePolynomial? poly)
            || !string.Equals(poly!.Variable, variable, StringComparison.Ordinal))
        {
            throw new UnsolvableException("The equation is not a univariate polynomial in the variable.");
        }

        // Rational root theorem loop: peel one root at a time, deflating, until no rational
        // root remains (the degree strictly decreases each successful step, so the loop is finite).
        var roots = new List<BigRational>();
        UnivariatePolynomial remaining = poly;
        // Each deflation lowers the degree by one, so at most Degree iterations run. A repeated
        // root is found again on a later pass and added again.
        while (remaining.Degree >= 1)
        {
            ct.ThrowIfCancellationRequested();
            if (!remaining.TryFindRationalRoot(ct, out BigRational root))
            {
                break;
            }

            roots.Add(root);
            remaining = remaining.DivideByLinear(root);
        }

        // If any non-linear factor remains without a rational root, the whole solve fails.
        // Rational roots already peeled off are discarded rather than returned partially.
        if (remaining.Degree >= 1)
        {
            throw new UnsolvableException("The equation has irrational or complex roots outside the v1 rational-root subset.");
        }

        // The SortedSet both orders the roots ascending and collapses repeated roots. (x − 1)²(x +
        // 2) yields [−2, 1].
        var ordered = new SortedSet<BigRational>();
        foreach (BigRational r in roots)
        {
            ordered.Add(r);
        }

        return ordered.Select(r => (CasExpression)new CasRational(r)).ToList();
    }

    /// <summary>
    /// Solves the linear system <paramref name="equations"/> = 0 (each taken as an expression
    /// equal to zero) for the ordered <paramref name="variables"/>, by exact Gaussian
    /// elimination. Reports a unique solution, or raises for inconsistent or underdetermined
    /// systems and for non-linear terms.
    /// </summary>
    public static SystemSolution SolveLinearSystem(
        IReadOnlyList<CasExpression> equations,
        IReadOnlyList<string> variables,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(equations);
        ArgumentNullException.ThrowIfNull(variables);
        ct.ThrowIfCancellationRequested();

        // The matrix has one row per equation and one column per variable, plus the right-hand
        // side column. The row and column counts need not match.
        int n = variables.Count;
        int equationCount = equations.Count;

        // Build the augmented coefficient matrix, collecting one row at a time off each
        // equation. Linearity is enforced by normalising each equation to a + Σ cᵢ·vᵢ = 0 and
        // rejecting any term that is not a constant or a bare candidate variable.
        var matrix = new BigRational[equationCount, n + 1];
        for (int row = 0; row < equationCount; row++)
        {
            ct.ThrowIfCancellationRequested();
            // Each equation is expanded independently inside TryLinearCoefficients, so
            // non-linearity is judged after expansion. (x+1)² − x² is accepted as linear.
            if (!TryLinearCoefficients(equations[row], variables, out BigRational[] coefficients, out BigRational constant))
            {
                throw new UnsolvableException("The system contains a non-linear equation; the v1 system solver handles linear systems only.");
            }

            for (int column = 0; column < n; column++)
            {
                matrix[row, column] = coefficients[column];
            }

            // Move the constant to the right-hand side: -const = Σ cᵢ·vᵢ.
            matrix[row, n] = BigRational.Negate(constant);
        }

        // Arguments are passed as (rows, variables), which GaussianEliminate names n and m.
        return GaussianEliminate(matrix, equationCount, n, variables, ct);
    }

    /// <exception cref="NoSolutionException">The elimination shows the system has no solution.</exception>
    /// <exception cref="UnsolvableException">More than one solution exists (underdetermined).</exception>
    private static SystemSolution GaussianEliminate(
        BigRational[,] matrix,
        int n,
        int m,
        IReadOnlyList<string> variables,
        CancellationToken ct)
    {
        int pivotColumn = 0;
        // pivotColumn doubles as the next pivot row index. It counts the pivots placed so far, so
        // after the loop, rows below pivots.Count hold only zero coefficients.
        var pivots = new List<int>(); // pivots[i] = the column eliminated at row i

        // The loop stops once every row holds a pivot. Remaining columns then stay unpivoted and
        // are reported as underdetermined below.
        for (int column = 0; column < m && pivotColumn < n; column++)
        {
            ct.ThrowIfCancellationRequested();

            // Find a non-zero pivot at or below pivotColumn in this column.
            int pivotRow = -1;
            for (int r = pivotColumn; r < n; r++)
            {
                if (matrix[r, column].Sign != 0)
                {
                    pivotRow = r;
                    break;
                }
            }

            if (pivotRow < 0)
            {
                continue; // no pivot in this column: move on to the next column
            }

            SwapRows(matrix, pivotColumn, pivotRow, m + 1);

            // Eliminate this column from every other row (Gauss-Jordan, fully reduced).
            for (int r = 0; r < n; r++)
            {
                ct.ThrowIfCancellationRequested();
                if (r == pivotColumn || matrix[r, column].Sign == 0)
                {
                    continue;
                }

                // Rows above the pivot are cleared as well as rows below. Row i then has a single
                // non-zero coefficient at pivots[i] among the pivot columns, which the read-off
                // below relies on.
                BigRational factor = matrix[r, column] / matrix[pivotColumn, column];
                // Columns left of `column` are already zero in the pivot row, so elimination can
                // start at `column`.
                for (int c = column; c <= m; c++)
                {
                    matrix[r, c] -= factor * matrix[pivotColumn, c];
                }
            }

            pivots.Add(column);
            pivotColumn += 1;
        }

        // Consistency: any row with all-zero coefficients and a non-zero RHS is contradictory.
        for (int r = 0; r < n; r++)
        {
            bool coefficientsZero = true;
            for (int c = 0; c < m; c++)
            {
                if (matrix[r, c].Sign != 0)
                {
                    coefficientsZero = false;
                    break;
                }
            }

            if (coefficientsZero && matrix[r, m].Sign != 0)
            {
                throw new NoSolutionException("The linear system is inconsistent (no solution).");
            }
        }

        // Unique only when every variable is determined: a pivot in every column.
        if (pivots.Count < m)
        {
            throw new UnsolvableException("The linear system is underdetermined; parametric solutions are outside the v1 unique-solution surface.");
        }

        // Read off the unique solution for each pivot column directly off its row (Gauss-Jordan
        // is fully reduced, so v_p = R[i,m] / R[i,p]).
        var assignments = new Dictionary<string, CasExpression>(m, StringComparer.Ordinal);
        for (int i = 0; i < pivots.Count; i++)
        {
            int p = pivots[i];
            // Row i is not normalised to a leading 1, so the value divides by the pivot. The pivot
            // is non-zero by construction.
            BigRational value = matrix[i, m] / matrix[i, p];
            assignments[variables[p]] = new CasRational(value);
        }

        return new SystemSolution(assignments);
    }

    private static void SwapRows(BigRational[,] matrix, int a, int b, int width)
    {
        if (a == b)
        {
            return;
        }

        for (int c = 0; c < width; c++)
        {
            (matrix[a, c], matrix[b, c]) = (matrix[b, c], matrix[a, c]);
        }
    }

    /// <summary>
    /// Linearises one equation into its coefficient row and constant term. Only a constant and
    /// bare variables from the ordered list are accepted; any product of terms, or a reference
    /// to a non-candidate symbol, makes the equation non-linear and is rejected.
    /// </summary>
    private static bool TryLinearCoefficients(
        CasExpression expr,
        IReadOnlyList<string> variables,
        out BigRational[] coefficients,
        out BigRational constant)
    {
        // Every variable starts at zero, so variables absent from the equation get a zero
        // coefficient rather than a default BigRational.
        coefficients = new BigRational[variables.Count];
        constant = BigRational.Zero;
        for (int i = 0; i < coefficients.Length; i++)
        {
            coefficients[i] = BigRational.Zero;
        }

        // A duplicated variable name maps to its last position, so its coefficients land only in
        // that column.
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < variables.Count; i++)
        {
            index[variables[i]] = i;
        }

        // Expansion here ignores the caller's token. Only the per-row check in SolveLinearSystem
        // observes cancellation.
        CasExpression flat = CasExpansion.Expand(expr, CancellationToken.None);
        if (flat is CasRational rc)
        {
            constant = rc.Value;
            return true;
        }

        if (flat is CasSymbol sym)
        {
            if (!index.TryGetValue(sym.Name, out int location))
            {
                return false;
            }

            coefficients[location] += BigRational.One;
            return true;
        }

        if (flat is CasSum s)
        {
            // The sum's constant becomes the row constant and is later negated onto the right-hand
            // side. For 2x + 3y − 6, that gives coefficients (2, 3) and right-hand side 6.
            constant = s.Constant;
            foreach (var pair in s.Terms)
            {
                if (pair.Key is CasSymbol ts && index.TryGetValue(ts.Name, out int loc))
                {
                    coefficients[loc] += pair.Value;
                }
                else
                {
                    return false; // a product/power/function term is non-linear
                }
            }

            return true;
        }

        // A single scaled variable such as 5·x is accepted only as a one-factor product with
        // exponent exactly 1. Any other product shape falls through to rejection.
        if (flat is CasProduct p && p.Factors.Count == 1)
        {
            KeyValuePair<CasExpression, CasExpression> pair = p.Factors.First();
            if (pair.Key is CasSymbol ps
                && pair.Value is CasRational one
                && one.Value == BigRational.One
                && index.TryGetValue(ps.Name, out int loc))
            {
                coefficients[loc] += p.Coefficient;
                return true;
            }
        }

        return false;
    }

    /// <summary>The result of a unique linear solve, keyed by the ordered variable names.</summary>
    public sealed class SystemSolution
    {
        public IReadOnlyDictionary<string, CasExpression> Assignments { get; }

        public SystemSolution(IReadOnlyDictionary<string, CasExpression> assignments)
        {
            Assignments = assignments;
        }
    }

    /// <summary>Contradictory constraints: a non-zero constant equals zero, or a linear system is inconsistent.</summary>
    public sealed class NoSolutionException : Exception
    {
        public NoSolutionException(string message)
            : base(message)
        {
        }
    }

    /// <summary>The equation falls outside the documented v1 polynomial/linear surface.</summary>
    public sealed class UnsolvableException : Exception
    {
        public UnsolvableException(string message)
            : base(message)
        {
        }
    }
}
