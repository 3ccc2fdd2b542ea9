/*
 * Produces the worked steps behind the equation solvers, using exact BigRational arithmetic
 * wherever it can. RowReduce reduces a copy of an augmented matrix to reduced row echelon form,
 * logging every row operation with a snapshot of the matrix. Check substitutes candidate values
 * into the original rows. SolvePolynomial repeatedly finds exact rational roots through
 * TryRationalRoot and removes each with Deflate. Whatever degree is left goes to
 * PolynomialRoots.Solve in doubles.
 */
using System.Numerics;
using Meldero.Engine.Leibniz.NumericalMethods;

namespace Meldero.Engine.Leibniz.Equations;

/// <summary>
/// The worked forms of the equation solvers: the row operations that reduce an augmented matrix, the
/// back-substitution checks of a solution, and the roots of a polynomial (exact where rational,
/// decimal otherwise, with multiplicities).
/// </summary>
public static class EquationSolver
{
    /// <summary>
    /// Gauss-Jordan on the augmented matrix (rows × unknowns + 1), one step per row operation with
    /// the matrix after it, and the class of the system the reduced form shows.
    /// </summary>
    public static (LinearSystemClass Class, IReadOnlyList<RowOperationStep> Steps) RowReduce(BigRational[,] augmented, CancellationToken ct = default)
    {
        // The clone means the caller's array is never modified.
        var m = (BigRational[,])augmented.Clone();
        int rows = m.GetLength(0), width = m.GetLength(1), unknowns = width - 1;
        var steps = new List<RowOperationStep>();
        var pivotRow = 0;
        // pivotRow counts pivots found so far, so when the loop ends it equals the rank of the
        // coefficient part.
        for (var col = 0; col < unknowns && pivotRow < rows; col++)
        {
            ct.ThrowIfCancellationRequested();
            var found = -1;
            for (var r = pivotRow; r < rows; r++)
                if (m[r, col].Sign != 0) { found = r; break; }
            // If a column has no nonzero entry at or below pivotRow, it belongs to a free unknown
            // and gets no pivot.
            if (found < 0)
                continue;
            if (found != pivotRow)
            {
                for (var c = 0; c < width; c++)
                    (m[pivotRow, c], m[found, c]) = (m[found, c], m[pivotRow, c]);
                steps.Add(new(RowOperationKind.Swap, $"R{pivotRow + 1} ↔ R{found + 1}", Snapshot(m)));
            }
            var pivot = m[pivotRow, col];
            if (pivot != BigRational.One)
            {
                for (var c = 0; c < width; c++)
                    m[pivotRow, c] /= pivot;
                steps.Add(new(RowOperationKind.Scale, $"R{pivotRow + 1} ← {Render(BigRational.Invert(pivot))}·R{pivotRow + 1}", Snapshot(m)));
            }
            // Elimination runs over the rows above the pivot as well as below, which gives reduced
            // form rather than plain echelon form.
            for (var r = 0; r < rows; r++)
            {
                var factor = m[r, col];
                if (r == pivotRow || factor.Sign == 0)
                    continue;
                for (var c = 0; c < width; c++)
                    m[r, c] -= factor * m[pivotRow, c];
                // The label shows the subtraction. A factor of 3 renders as "R2 ← R2 − 3·R1", and
                // a factor of −1 as "R2 ← R2 + R1".
                var sign = factor.Sign > 0 ? "−" : "+";
                var k = BigRational.Abs(factor);
                steps.Add(new(RowOperationKind.Eliminate,
                    $"R{r + 1} ← R{r + 1} {sign} {(k == BigRational.One ? "" : Render(k) + "·")}R{pivotRow + 1}", Snapshot(m)));
            }
            pivotRow++;
        }

        // Rows from pivotRow down are zero in every unknown column. A nonzero right side there
        // reads 0 = c, which has no solution.
        for (var r = pivotRow; r < rows; r++)
            if (m[r, unknowns].Sign != 0)
                return (LinearSystemClass.NoSolution, steps);
        return (pivotRow < unknowns ? LinearSystemClass.InfinitelyMany : LinearSystemClass.Unique, steps);
    }

    /// <summary>Puts a solution back into each original equation: left side, right side, and whether they agree.</summary>
    public static IReadOnlyList<BackSubstitutionCheck> Check(BigRational[,] augmented, IReadOnlyList<BigRational> values)
    {
        var checks = new List<BackSubstitutionCheck>();
        int rows = augmented.GetLength(0), unknowns = augmented.GetLength(1) - 1;
        // Each row is checked against the original matrix. values must hold at least one entry per
        // unknown, and agreement is exact equality.
        for (var r = 0; r < rows; r++)
        {
            var lhs = BigRational.Zero;
            for (var c = 0; c < unknowns; c++)
                lhs += augmented[r, c] * values[c];
            var rhs = augmented[r, unknowns];
            checks.Add(new(r + 1, SolvedNumber.FromExact(lhs), SolvedNumber.FromExact(rhs), lhs == rhs));
        }
        return checks;
    }

    /// <summary>
    /// The roots of a polynomial given highest power first: the rational ones exact (rational root
    /// theorem, deflated, so a repeated root counts its multiplicity), the rest from the companion
    /// matrix in decimals, complex ones with their imaginary part.
    /// </summary>
    public static IReadOnlyList<PolynomialRootEntry> SolvePolynomial(IReadOnlyList<BigRational> descending, CancellationToken ct = default)
    {
        // Leading zeros are dropped so that poly[0] is the true leading coefficient. A constant is
        // left with fewer than 2 entries and throws.
        var poly = descending.SkipWhile(c => c.Sign == 0).ToList();
        if (poly.Count < 2)
            throw new ArgumentException("The polynomial has no variable term.", nameof(descending));
        var exact = new List<BigRational>();
        // Each exact root is divided out before the next search, so a double root is found twice
        // and is counted later by GroupBy.
        while (poly.Count > 1 && TryRationalRoot(poly, out var root))
        {
            ct.ThrowIfCancellationRequested();
            exact.Add(root);
            poly = Deflate(poly, root);
        }

        var entries = exact.GroupBy(r => r)
            .Select(g => new PolynomialRootEntry(true, SolvedNumber.FromExact(g.Key), (decimal)g.Key, 0m, g.Count()))
            .ToList();
        if (poly.Count > 1)
        {
            // The remaining roots are approximate. Those closer than 1e-6 are merged into one
            // entry whose count is its multiplicity.
            var rest = PolynomialRoots.Solve(poly.Select(c => (double)c).ToArray(), ct);
            var used = new bool[rest.Length];
            for (var i = 0; i < rest.Length; i++)
            {
                if (used[i])
                    continue;
                var count = 1;
                for (var j = i + 1; j < rest.Length; j++)
                    if (!used[j] && Complex.Abs(rest[i] - rest[j]) < 1e-6) { used[j] = true; count++; }
                var z = rest[i];
                // An imaginary part below 1e-9 is treated as rounding noise, so the root is
                // reported as real.
                var real = Math.Abs(z.Imaginary) < 1e-9;
                var re = (decimal)Math.Round(z.Real, 12);
                entries.Add(new PolynomialRootEntry(real, real ? SolvedNumber.FromDecimal(re) : null, re,
                    real ? 0m : (decimal)Math.Round(z.Imaginary, 12), count));
            }
        }
        // Real roots come first, ordered by value, and complex roots follow.
        return entries.OrderBy(e => e.IsReal ? 0 : 1).ThenBy(e => e.RealPart).ThenBy(e => e.ImaginaryPart).ToList();
    }

    private static bool TryRationalRoot(List<BigRational> poly, out BigRational root)
    {
        root = BigRational.Zero;
        // A zero constant term means x divides the polynomial, so 0 is returned as a root without
        // any search.
        if (poly[^1].Sign == 0)
            return true;
        // The fold builds the LCM of the denominators, and multiplying by it scales every
        // coefficient to an integer.
        var lcm = poly.Aggregate(BigInteger.One, (acc, c) => acc / BigInteger.GreatestCommonDivisor(acc, c.Denominator) * c.Denominator);
        var ints = poly.Select(c => c.Numerator * (lcm / c.Denominator)).ToList();
        // Candidates are ±p/q. For 2x² − 3x + 1 they are ±1 and ±1/2, and 1 gives 2 − 3 + 1 = 0.
        foreach (var p in Divisors(BigInteger.Abs(ints[^1])))
            foreach (var q in Divisors(BigInteger.Abs(ints[0])))
                foreach (var candidate in new[] { new BigRational(p, q), new BigRational(-p, q) })
                    if (Evaluate(poly, candidate).Sign == 0) { root = candidate; return true; }
        return false;
    }

    /// <summary>
    /// Above the limit nothing is yielded, so TryRationalRoot finds no candidate.
    /// </summary>
    private static IEnumerable<BigInteger> Divisors(BigInteger n)
    {
        // Past a million the search would take long; such a polynomial keeps its decimal roots.
        if (n > 1_000_000)
            yield break;
        for (BigInteger d = 1; d <= n; d++)
            if (n % d == 0)
                yield return d;
    }

    /// <summary>
    /// Horner's rule, with coefficients highest power first.
    /// </summary>
    private static BigRational Evaluate(List<BigRational> poly, BigRational x)
        => poly.Aggregate(BigRational.Zero, (acc, c) => acc * x + c);

    /// <summary>
    /// Synthetic division. [2, −3, 1] divided by the root 1 carries 2, then 2·1 − 3 = −1, giving
    /// [2, −1].
    /// </summary>
    private static List<BigRational> Deflate(List<BigRational> poly, BigRational root)
    {
        var quotient = new List<BigRational>();
        var carry = BigRational.Zero;
        for (var i = 0; i < poly.Count - 1; i++)
        {
            carry = carry * root + poly[i];
            quotient.Add(carry);
        }
        return quotient;
    }

    /// <summary>
    /// Each step gets its own copy, because later operations keep mutating m.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<SolvedNumber>> Snapshot(BigRational[,] m)
        => Enumerable.Range(0, m.GetLength(0))
            .Select(r => (IReadOnlyList<SolvedNumber>)Enumerable.Range(0, m.GetLength(1)).Select(c => SolvedNumber.FromExact(m[r, c])).ToList())
            .ToList();

    private static string Render(BigRational value) => SolvedNumber.FromExact(value).ExactDisplay;
}
