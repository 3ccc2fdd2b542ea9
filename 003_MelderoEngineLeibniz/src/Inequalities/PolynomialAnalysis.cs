/*
 * Finds a polynomial's distinct real roots with their multiplicities and reports exact signs of p.
 * Create converts the decimal coefficients to exact rationals and splits the polynomial into
 * square-free factors with Yun's steps. It divides each factor's rational roots out exactly, then
 * passes what remains to a floating-point complex solver. A solver candidate is kept only if the
 * exact sign flips across a small bracket around it, and that bracket is then bisected. The
 * helpers treat a polynomial as an ascending BigRational list with trailing zeros trimmed, so zero
 * is the single entry [0].
 */
using System.Numerics;
using Meldero.Engine.Leibniz.Cas.Operations;
using Meldero.Engine.Leibniz.Equations;
using Meldero.Engine.Leibniz.NumericalMethods;

namespace Meldero.Engine.Leibniz.Inequalities;

/// <summary>
/// Real roots of a polynomial with their multiplicities. Yun's square-free split runs on exact
/// rationals; rational roots are found exactly, the others from the companion matrix and then
/// bisected on the exact sign.
/// </summary>
internal sealed class PolynomialAnalysis
{
    /// <summary>
    /// Upper limit on halvings of the bracket; the loop also stops earlier once decimal precision
    /// leaves no new midpoint.
    /// </summary>
    private const int BisectionSteps = 100;

    private readonly UnivariatePolynomial _poly;

    private PolynomialAnalysis(UnivariatePolynomial poly, IReadOnlyList<RealRoot> roots, bool approximate)
    {
        _poly = poly;
        RealRoots = roots;
        IsApproximate = approximate;
    }

    /// <summary>One distinct real root.</summary>
    internal sealed record RealRoot(SolvedNumber Value, decimal Probe, int Multiplicity);

    /// <summary>Distinct real roots in ascending order.</summary>
    public IReadOnlyList<RealRoot> RealRoots { get; }

    /// <summary>True when some root is only a decimal approximation.</summary>
    public bool IsApproximate { get; }

    /// <summary>The exact sign of p(x).</summary>
    public int SignAt(decimal x) => _poly.Evaluate(ToRational(x)).Sign;

    /// <summary>Coefficients run from the highest power down; null when p is identically zero.</summary>
    public static PolynomialAnalysis? Create(IReadOnlyList<decimal> descending, CancellationToken ct)
    {
        // Reverses into ascending order, converting each decimal exactly, because the factoring
        // helpers read index i as the x^i coefficient.
        var ascending = new List<BigRational>(descending.Count);
        for (var i = descending.Count - 1; i >= 0; i--)
            ascending.Add(ToRational(descending[i]));
        var poly = UnivariatePolynomial.Create("x", ascending);
        // The zero polynomial has no finite set of roots, so no analysis is built for it.
        if (poly.IsZero) return null;

        var roots = new List<RealRoot>();
        var approximate = false;
        // Yun's factors share no roots, and a root of the factor tagged m is a root of p of order
        // m, so each distinct root is added once with the right multiplicity.
        foreach (var (factor, multiplicity) in SquareFreeFactors(poly.Coefficients.ToList()))
        {
            var rest = UnivariatePolynomial.Create("x", factor);
            // Peels off rational roots exactly, one division per root, until none is found or the
            // rest is constant.
            while (rest.Degree >= 1 && rest.TryFindRationalRoot(ct, out var r))
            {
                var exact = SolvedNumber.FromExact(r);
                roots.Add(new RealRoot(exact, exact.Decimal, multiplicity));
                rest = rest.DivideByLinear(r);
            }
            if (rest.Degree < 1) continue;
            foreach (var x in IrrationalRoots(rest, ct))
            {
                roots.Add(new RealRoot(SolvedNumber.FromDecimal(x), x, multiplicity));
                approximate = true;
            }
        }
        roots.Sort((a, b) => a.Probe.CompareTo(b.Probe));
        return new PolynomialAnalysis(poly, roots, approximate);
    }

    /// <summary>Simple real roots of a square-free polynomial with no rational root.</summary>
    private static List<decimal> IrrationalRoots(UnivariatePolynomial p, CancellationToken ct)
    {
        // The solver takes doubles in descending order, so the coefficients are reversed and
        // rounded here; exactness comes back through the sign checks below.
        var descending = new double[p.Degree + 1];
        for (var i = 0; i <= p.Degree; i++)
            descending[i] = (double)p.Coefficients[p.Degree - i];
        var found = new List<decimal>();
        foreach (var z in PolynomialRoots.Solve(descending, ct))
        {
            var scale = Math.Max(1.0, z.Magnitude);
            // The tolerance grows with the root's size: for z = 1000 + 0.0005i the scale is 1000
            // and the limit is 0.001, so z counts as real. Roots beyond 1e27 are dropped so that x
            // ± h stays inside decimal's range of about 7.9e28.
            if (Math.Abs(z.Imaginary) > 1e-6 * scale || Math.Abs(z.Real) > 1e27) continue;
            // A real root changes sign across a small bracket; a complex pair near the axis does not.
            var x = (decimal)z.Real;
            var h = (decimal)(1e-6 * scale);
            decimal lo = x - h, hi = x + h;
            var sLo = Sign(p, lo);
            // Without an exact sign change across [x − h, x + h], which includes an exact zero at
            // either end, the candidate is skipped. For x^2 − 2 near 1.41421 the signs are −1 and
            // +1, so it proceeds.
            if (sLo * Sign(p, hi) >= 0) continue;
            for (var step = 0; step < BisectionSteps; step++)
            {
                var mid = lo + (hi - lo) / 2m;
                if (mid == lo || mid == hi) break;
                // Invariant: lo keeps the sign of p(lo) and hi keeps the opposite sign, so a root
                // always stays between them.
                if (Sign(p, mid) == sLo) lo = mid;
                else hi = mid;
            }
            var root = lo + (hi - lo) / 2m;
            if (!found.Contains(root)) found.Add(root);
        }
        return found;
    }

    private static int Sign(UnivariatePolynomial p, decimal x) => p.Evaluate(ToRational(x)).Sign;

    /// <summary>Yun's algorithm: factors a_i (ascending coefficients) whose roots have multiplicity i.</summary>
    private static IEnumerable<(List<BigRational> Factor, int Multiplicity)> SquareFreeFactors(List<BigRational> p)
    {
        // Setup: b = gcd(p, p'), c = p / b holds each distinct root once, and d = p'/b − c'. For p
        // = x^2 this gives b = x, c = x and d = 2 − 1 = 1.
        var dp = Derivative(p);
        var b = Gcd(p, dp);
        var c = DivRem(p, b).Quotient;
        var d = Subtract(DivRem(dp, b).Quotient, Derivative(c));
        // Step i takes a = gcd(c, d), which holds the roots of multiplicity exactly i, and removes
        // them from c. For x^2, step 1 gives a = 1, skipped as constant, and step 2 gives a = x,
        // yielded with multiplicity 2.
        for (var i = 1; c.Count > 1; i++)
        {
            var a = Gcd(c, d);
            if (a.Count > 1) yield return (a, i);
            c = DivRem(c, a).Quotient;
            d = Subtract(DivRem(d, a).Quotient, Derivative(c));
        }
    }

    /// <summary>
    /// Coefficient i times i moves to slot i − 1; a constant yields [0].
    /// </summary>
    private static List<BigRational> Derivative(List<BigRational> a)
    {
        var r = new List<BigRational>();
        for (var i = 1; i < a.Count; i++)
            r.Add(a[i] * i);
        return Trim(r);
    }

    private static List<BigRational> Subtract(List<BigRational> a, List<BigRational> b)
    {
        var r = new List<BigRational>();
        for (var i = 0; i < Math.Max(a.Count, b.Count); i++)
            r.Add((i < a.Count ? a[i] : BigRational.Zero) - (i < b.Count ? b[i] : BigRational.Zero));
        return Trim(r);
    }

    /// <summary>
    /// Long division from the top term down; b must be trimmed so its leading coefficient is
    /// nonzero. When a is shorter than b, the quotient is [0] and the remainder is a.
    /// </summary>
    private static (List<BigRational> Quotient, List<BigRational> Remainder) DivRem(List<BigRational> a, List<BigRational> b)
    {
        var rem = new List<BigRational>(a);
        var q = new BigRational[Math.Max(1, a.Count - b.Count + 1)];
        for (var k = 0; k < q.Length; k++) q[k] = BigRational.Zero;
        for (var shift = a.Count - b.Count; shift >= 0; shift--)
        {
            var f = rem[shift + b.Count - 1] / b[^1];
            q[shift] = f;
            for (var j = 0; j < b.Count; j++)
                rem[shift + j] -= f * b[j];
        }
        return (Trim(q.ToList()), Trim(rem));
    }

    /// <summary>Monic greatest common divisor by Euclid's algorithm.</summary>
    private static List<BigRational> Gcd(List<BigRational> a, List<BigRational> b)
    {
        // Euclid on remainders; the last nonzero remainder is then divided by its leading
        // coefficient, so coprime inputs give [1].
        while (!IsZero(b))
            (a, b) = (b, DivRem(a, b).Remainder);
        var lead = a[^1];
        return a.Select(x => x / lead).ToList();
    }

    private static bool IsZero(List<BigRational> a) => a.Count == 1 && a[0].Sign == 0;

    /// <summary>
    /// Drops zero high-order terms in place while keeping at least one entry, so degree is Count −
    /// 1.
    /// </summary>
    private static List<BigRational> Trim(List<BigRational> a)
    {
        while (a.Count > 1 && a[^1].Sign == 0)
            a.RemoveAt(a.Count - 1);
        if (a.Count == 0) a.Add(BigRational.Zero);
        return a;
    }

    private static BigRational ToRational(decimal x)
    {
        // Scales by 10^Scale so the product is an integer: 1.25 has scale 2 and becomes 125/100.
        var denominator = BigInteger.Pow(10, x.Scale);
        return new BigRational(new BigInteger(x * (decimal)denominator), denominator);
    }
}
