using System.Numerics;
using Meldero.Engine.Leibniz.Cas.Ir;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Cas.Operations;

/// <summary>
/// Dense univariate polynomial <c>c0 + c1·x + … + cn·xⁿ</c> with exact ℚ
/// coefficients — the engine's canonical view of a polynomial for factoring.
/// </summary>
internal sealed class UnivariatePolynomial {

    /// <summary>Ascending-power coefficients; never empty, never trailing-zero
    /// (trailing zeros are trimmed by <see cref="Create"/>, and the zero polynomial is
    /// the single coefficient <c>[0]</c>).</summary>
    private UnivariatePolynomial(string variable, List<BigRational> coefficients) {
        Variable = variable;
        Coefficients = coefficients;
    }

    public string Variable { get; }
    public IReadOnlyList<BigRational> Coefficients { get; }

    /// <summary>Polynomial degree; <c>-1</c>-style meaning is avoided — the zero
    /// polynomial reports degree 0 with leading coefficient 0.</summary>
    public int Degree => Coefficients.Count - 1;
    public BigRational Leading => Coefficients[^1];

    /// <summary>Whether this is the zero polynomial.</summary>
    public bool IsZero => Coefficients.Count == 1 && Coefficients[0].Sign == 0;

    /// <summary>
    /// Attempts to read <paramref name="expr"/> as an exact-rational polynomial
    /// in a single variable. Accepts constants and non-negative integer powers of
    /// that variable combined by sum and product; everything else — a second
    /// symbol, a function, or a negative or non-integer exponent — yields
    /// <c>false</c>.
    /// </summary>
    public static bool TryFromCas(CasExpression expr, out UnivariatePolynomial? poly) {
        poly = null;
        var symbols = new HashSet<string>(StringComparer.Ordinal);
        CollectSymbols(expr, symbols);
        // Exactly one distinct symbol is required, so a bare constant (no symbol) is rejected here
        // even though it is a valid polynomial.
        if (symbols.Count != 1) return false;
        string var = symbols.First();

        var coeffs = new Dictionary<int, BigRational>();
        // Starting scale is one; every nested sum or product multiplies its own coefficient into
        // it, so each monomial lands with its fully distributed coefficient.
        if (!AccumulateMonomials(expr, var, BigRational.One, coeffs)) return false;

        // Add drops zero contributions, so the map can be empty when every term cancels; that case
        // becomes the zero polynomial [0].
        int maxDegree = coeffs.Count == 0 ? 0 : coeffs.Keys.Max();
        var list = new List<BigRational>(maxDegree + 1);
        for (int d = 0; d <= maxDegree; d++)
            list.Add(coeffs.TryGetValue(d, out var c) ? c : BigRational.Zero);
        poly = Create(var, list);
        return true;
    }

    private static void CollectSymbols(CasExpression expr, HashSet<string> into) {
        switch (expr) {
            case CasSymbol s: into.Add(s.Name); break;
            case CasSum s: foreach (var term in s.Terms) CollectSymbols(term.Key, into); break;
            case CasProduct p: foreach (var f in p.Factors) { CollectSymbols(f.Key, into); CollectSymbols(f.Value, into); } break;
            case CasPower pw: CollectSymbols(pw.Base, into); CollectSymbols(pw.Exponent, into); break;
            case CasFunction f: foreach (var a in f.Args) CollectSymbols(a, into); break;
        }
    }

    /// <summary>Adds <paramref name="scale"/>·<paramref name="expr"/> into
    /// <paramref name="coeffs"/> (degree → coefficient), returning false on
    /// anything non-polynomial.</summary>
    private static bool AccumulateMonomials(CasExpression expr, string var,
                                            BigRational scale,
                                            Dictionary<int, BigRational> coeffs) {
        switch (expr) {
            case CasRational r:
                Add(coeffs, 0, scale * r.Value);
                return true;
            case CasSymbol s:
                if (s.Name != var) return false;
                Add(coeffs, 1, scale);
                return true;
            case CasSum s:
                // The sum's constant goes to degree 0 before the terms, scaled by the same outer
                // factor; e.g. scale 2 over 3 + x adds 6 at degree 0 and 2 at degree 1.
                Add(coeffs, 0, scale * s.Constant);
                foreach (var term in s.Terms)
                    if (!AccumulateMonomials(term.Key, var, scale * term.Value, coeffs))
                        return false;
                return true;
            case CasProduct p:
                return AccumulateProduct(p, var, scale, coeffs);
            default:
                // Function / Power / anything else.
                return false;
        }
    }

    private static bool AccumulateProduct(CasProduct p, string var, BigRational scale,
                                          Dictionary<int, BigRational> coeffs) {
        // The product's own numeric coefficient is folded first; each remaining factor either
        // raises the degree or multiplies c.
        BigRational c = scale * p.Coefficient;
        int degree = 0;
        foreach (var f in p.Factors) {
            if (f.Key is CasSymbol s && s.Name == var) {
                // Only a non-negative integer exponent on the variable counts as polynomial;
                // x^(1/2) or x^-1 rejects the whole expression.
                if (f.Value is not CasRational e ||
                    !e.Value.Denominator.IsOne || e.Value.Sign < 0) return false;
                // The cast to int assumes the exponent fits; exponents add, so x^2 · x^3 gives
                // degree 5.
                degree += (int)e.Value.Numerator;
                continue;
            }
            // Anything else must be free of the variable so it can be constant.
            var symbols = new HashSet<string>(StringComparer.Ordinal);
            CollectSymbols(f.Key, symbols);
            // A factor holding the variable anywhere other than as a bare base, such as (x+1)^2,
            // rejects the expression rather than being expanded.
            if (symbols.Contains(var)) return false;
            // Only a rational base with an integer exponent folds into the coefficient; e.g. 2^3
            // multiplies c by 8, while another symbol fails.
            if (f.Key is CasRational b && f.Value is CasRational pe &&
                pe.Value.Denominator.IsOne)
                c *= BigRational.Pow(b.Value, pe.Value.Numerator);
            else
                return false;
        }
        Add(coeffs, degree, c);
        return true;
    }

    private static void Add(Dictionary<int, BigRational> coeffs, int degree, BigRational value) {
        // Zero contributions are never stored, but sums that cancel to zero remain as zero entries
        // and are removed later by Trim.
        if (value.Sign == 0) return;
        coeffs[degree] = coeffs.TryGetValue(degree, out var cur) ? cur + value : value;
    }

    // ---------------------------------------------------------------- analysis

    /// <summary>Horner evaluation at a rational point.</summary>
    public BigRational Evaluate(BigRational at) {
        BigRational acc = BigRational.Zero;
        // Runs from the highest coefficient down; for 1 + 2x + 3x² at x = 2 this gives ((3)·2 +
        // 2)·2 + 1 = 17.
        for (int i = Coefficients.Count - 1; i >= 0; i--)
            acc = acc * at + Coefficients[i];
        return acc;
    }

    /// <summary>
    /// Searches for a rational root of a degree ≥ 1 polynomial via the rational
    /// root theorem: every rational root is <c>±p/q</c> with <c>p | c₀</c> and
    /// <c>q | leading</c>. Returns false when none exists among the bounded
    /// candidates (or the candidate space is too large to enumerate).
    /// </summary>
    public bool TryFindRationalRoot(CancellationToken ct, out BigRational root) {
        root = default;
        BigRational constant = Coefficients[0];
        BigRational leading = Leading;
        // A zero constant means x is a factor, so 0 is returned without consulting the divisor
        // limit.
        if (constant.Sign == 0) {
            root = BigRational.Zero;           // x divides it: 0 is a root
            return true;
        }

        // Scaling by the LCM of all coefficient denominators turns the test into one on integer
        // coefficients; e.g. constant 3/2 with leading 5/4 (LCM 4) gives p = |3·2| = 6 and q = |5·1| = 5.
        BigInteger lcm = BigInteger.One;
        foreach (BigRational coef in Coefficients)
            lcm = lcm / BigInteger.GreatestCommonDivisor(lcm, coef.Denominator) * coef.Denominator;
        BigInteger p = BigInteger.Abs(constant.Numerator * (lcm / constant.Denominator));
        BigInteger q = BigInteger.Abs(leading.Numerator * (lcm / leading.Denominator));
        // The trial-division loop costs about sqrt(n) steps, so anything over 10^15 gives up and
        // returns false instead of running for a very long time.
        if (p > RationalRootSearchLimit || q > RationalRootSearchLimit) return false;

        var pDivs = Divisors(p, ct);
        var qDivs = Divisors(q, ct);
        foreach (BigInteger num in pDivs)
            foreach (BigInteger den in qDivs) {
                ct.ThrowIfCancellationRequested();
                var cand = new BigRational(num, den);
                // Each positive candidate num/den is tested with both signs, and the first one
                // found to evaluate to zero is returned.
                foreach (var cand2 in new[] { cand, BigRational.Negate(cand) })
                    if (Evaluate(cand2).Sign == 0) { root = cand2; return true; }
            }
        return false;
    }

    private static List<BigInteger> Divisors(BigInteger n, CancellationToken ct) {
        var result = new List<BigInteger>();
        n = BigInteger.Abs(n);
        // Zero yields [1] so callers always get a non-empty list to iterate over.
        if (n.IsZero) { result.Add(BigInteger.One); return result; }
        long budget = 0;
        for (BigInteger d = BigInteger.One; d * d <= n; d++) {
            // Cancellation is polled once every 65536 iterations to keep the loop cheap.
            if ((++budget & 0xFFFF) == 0) ct.ThrowIfCancellationRequested();
            if ((n % d).IsZero) {
                result.Add(d);
                BigInteger cofactor = n / d;
                // Adding the cofactor with each divisor gives all divisors in unsorted order; the
                // check stops a perfect square root like 6 for 36 from being added twice.
                if (cofactor != d) result.Add(cofactor);
            }
        }
        return result;
    }

    /// <summary>Divides this polynomial by the linear factor <c>(x − root)</c>
    /// using synthetic division; any remainder is discarded.</summary>
    public UnivariatePolynomial DivideByLinear(BigRational root) {
        // Synthetic division: q_{n-1} = a_n, q_{i-1} = a_i + root·q_i.
        int n = Degree;
        // Degree must be at least 1; at degree 0 this array is empty and q[n - 1] is out of range.
        var q = new BigRational[n];
        BigRational carry = Coefficients[n];
        q[n - 1] = carry;
        for (int i = n - 1; i >= 1; i--) {
            // For x² − 3x + 2 divided by root 1: q1 = 1, then q0 = −3 + 1·1 = −2, giving x − 2;
            // the remainder term Coefficients[0] is never computed.
            carry = Coefficients[i] + root * carry;
            q[i - 1] = carry;
        }
        return Create(Variable, q.ToList());
    }

    /// <summary>Normalised ascending-coefficient list with trailing zeros
    /// trimmed, so <see cref="Degree"/> always names the true leading position.</summary>
    public static UnivariatePolynomial Create(string variable, List<BigRational> coefficients) {
        Trim(coefficients);
        return new UnivariatePolynomial(variable, coefficients);
    }

    private static void Trim(List<BigRational> coefficients) {
        // Count > 1 stops the loop before the list is emptied, so the zero polynomial keeps its
        // single [0].
        while (coefficients.Count > 1 && coefficients[^1].Sign == 0)
            coefficients.RemoveAt(coefficients.Count - 1);
        if (coefficients.Count == 0) coefficients.Add(BigRational.Zero);
    }

    // ----------------------------------------------------------------- render

    /// <summary>Renders back to a canonical CAS expression (constant term
    /// omitted when zero). Zero polynomial renders as rational zero.</summary>
    public CasExpression ToCas() {
        CasSymbol v = CasBuilder.Symbol(Variable);
        List<CasExpression> monomials = new(Coefficients.Count);
        for (int i = 0; i < Coefficients.Count; i++) {
            // Zero coefficients produce no monomial, so gaps in the degree sequence are absent
            // from the rendered sum.
            if (Coefficients[i].Sign == 0) continue;
            var monomial = i == 0
                ? (CasExpression)new CasRational(Coefficients[i])
                : CasBuilder.Scale(Coefficients[i],
                                   CasBuilder.Power(v, CasBuilder.Integer(i)));
            monomials.Add(monomial);
        }
        return monomials.Count == 0 ? CasRational.Zero : CasBuilder.Sum(monomials);
    }

    /// <summary>
    /// Bounds p and q in TryFindRationalRoot, which keeps divisor enumeration near 3·10^7 steps at
    /// most.
    /// </summary>
    private static readonly BigInteger RationalRootSearchLimit = BigInteger.Pow(10, 15);
}
