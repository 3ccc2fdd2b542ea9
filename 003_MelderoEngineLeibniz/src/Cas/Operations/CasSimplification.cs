using Meldero.Engine.Leibniz.Cas.Ir;
using System.Numerics;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Cas.Operations;

/// <summary>
/// <para>Deterministic rational-function simplification (S2 P5): expand, factor, and select the
/// <b>shorter</b> exact form, with explicit Pythagorean trig-square contraction. The mathematics
/// is unchanged, only the <em>representation</em> chosen — <c>AlgebraSimplify</c> emits the
/// selected form, so nothing about floating evaluation or the AC balance constraints moves.</para>
/// <para>Selection is purely structural and deterministic (no time or machine dependence):
/// strictly shorter leaf-count wins; ties keep the canonical expanded form (the stable default),
/// so factored output only appears when it is genuinely more compact (e.g. <c>x² − 1</c> →
/// <c>(x − 1)·(x + 1)</c>).</para>
/// </summary>
public static class CasSimplification
{
    /// <summary>
    /// Simplifies an expression to its shortest exact representation among the canonical
    /// expanded form, its factored form, and explicit trig-square contraction.
    /// </summary>
    /// <param name="expr">A canonical expression (e.g. a parse/derivative result).</param>
    /// <param name="ct">Cancellation observed cooperatively across both passes.</param>
    /// <returns>The shorter exact equivalent; the canonical form on ties.</returns>
    public static CasExpression Simplify(CasExpression expr, CancellationToken ct = default)
    {
        // Both passes observe the same token, so cancellation can surface between the trig
        // rewrite, expansion and factoring steps as well as inside them.
        ArgumentNullException.ThrowIfNull(expr);
        ct.ThrowIfCancellationRequested();

        // Normalize trig contraction before expansion candidates. Without this
        // front-end rewrite, expansion can create sin²+cos² terms before the
        // square-only Pythagorean detector runs, and the symbolic evaluator can
        // then float-evaluate sin(x) or cos(x) differently for structurally
        // equal arguments.
        CasExpression normalized = ApplyTrigPythagorean(expr, ct);
        // The trig-normalised input is the baseline. A candidate replaces it only when strictly
        // smaller, so on equal size the normalised form is kept.
        CasExpression best = normalized;
        int bestSize = LeafCount(best);

        ct.ThrowIfCancellationRequested();
        // Expansion can bring sin² and cos² terms of the same argument into one sum, so the
        // contraction runs again on the expanded result before it is measured.
        Consider(ApplyTrigPythagorean(CasExpansion.Expand(normalized, ct), ct), ref best, ref bestSize);

        ct.ThrowIfCancellationRequested();
        // Factoring starts from the normalised form, not the expanded one, so factoring never sees
        // terms that expansion introduced.
        Consider(CasFactorization.Factor(normalized, ct), ref best, ref bestSize);

        return best;
    }

    /// <summary>Adopts <paramref name="candidate"/> only when it is strictly smaller.</summary>
    private static void Consider(CasExpression candidate, ref CasExpression best, ref int bestSize)
    {
        int size = LeafCount(candidate);
        // A strict comparison makes the first-seen form win ties. With sizes 5, 5 and 4 for
        // normalised, expanded and factored, the factored form is chosen; with 5, 5 and 5 the
        // normalised form is kept.
        if (size < bestSize)
        {
            best = candidate;
            bestSize = size;
        }
    }

    /// <summary>
    /// Rewrites bottom-up through sums, products, powers and function arguments. Symbols, rationals
    /// and any other node kinds are returned as they are.
    /// </summary>
    private static CasExpression ApplyTrigPythagorean(CasExpression expr, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        return expr switch
        {
            CasSum sum => RewriteSumTrig(sum, ct),
            CasProduct product => RewriteProductChildren(product, ct),
            CasPower power => CasBuilder.Power(ApplyTrigPythagorean(power.Base, ct), ApplyTrigPythagorean(power.Exponent, ct)),
            CasFunction function => new CasFunction(
                function.Name,
                function.Args.Select(arg => ApplyTrigPythagorean(arg, ct)).ToArray()),
            _ => expr,
        };
    }

    /// <summary>
    /// Sums are where contraction happens: c·sin²(a) + c·cos²(a) becomes the constant c. Each term
    /// is rewritten first, so nested sums inside the term are already contracted.
    /// </summary>
    private static CasExpression RewriteSumTrig(CasSum sum, CancellationToken ct)
    {
        var terms = new List<CasExpression>(sum.Terms.Count + 1);
        BigRational constant = sum.Constant;
        if (constant.Sign != 0)
        {
            // The sum's own constant goes first, and any contracted constant is appended last.
            // CasBuilder.Sum receives both as separate rational terms.
            terms.Add(new CasRational(sum.Constant));
        }

        // Both maps are keyed by the trig argument, so sin²(a) and cos²(a) pair up only when their
        // arguments compare equal as dictionary keys. Repeated squares of the same argument add
        // their coefficients.
        var sinTerms = new Dictionary<CasExpression, BigRational>();
        var cosTerms = new Dictionary<CasExpression, BigRational>();
        var residual = new List<CasExpression>();

        foreach (var pair in sum.Terms)
        {
            CasExpression rewritten = ApplyTrigPythagorean(pair.Key, ct);
            // The sum's coefficient is held in pair.Value, so the matcher sees only the bare sin²
            // or cos² factor.
            if (TryMatchTrigSquare(rewritten, "sin", out CasExpression sinArg))
            {
                Accumulate(sinTerms, sinArg, pair.Value);
            }
            else if (TryMatchTrigSquare(rewritten, "cos", out CasExpression cosArg))
            {
                Accumulate(cosTerms, cosArg, pair.Value);
            }
            else
            {
                // Anything that is not a bare sin² or cos² keeps its coefficient and is carried
                // through unchanged.
                residual.Add(CasBuilder.Scale(pair.Value, rewritten));
            }
        }

        BigRational contractedConstant = BigRational.Zero;
        // The loop iterates a snapshot, so removing matched arguments from sinTerms does not
        // disturb the enumeration.
        foreach (var item in sinTerms.ToList())
        {
            (CasExpression arg, BigRational coeff) = (item.Key, item.Value);
            // Contraction needs exactly equal coefficients. 3·sin²(x) + 3·cos²(x) gives 3, but
            // 2·sin²(x) + 3·cos²(x) is left as two terms, with no partial split into 2 + cos²(x).
            if (cosTerms.TryGetValue(arg, out BigRational cosCoeff) && cosCoeff == coeff)
            {
                contractedConstant += coeff;
                sinTerms.Remove(arg);
                cosTerms.Remove(arg);
            }
        }

        // Unmatched squares are rebuilt in their canonical power form, each with its accumulated
        // coefficient.
        foreach (var item in sinTerms)
        {
            (CasExpression arg, BigRational coeff) = (item.Key, item.Value);
            residual.Add(CasBuilder.Scale(
                coeff,
                CasBuilder.Power(new CasFunction("sin", arg), CasBuilder.Integer(2))));
        }

        foreach (var item in cosTerms)
        {
            (CasExpression arg, BigRational coeff) = (item.Key, item.Value);
            residual.Add(CasBuilder.Scale(
                coeff,
                CasBuilder.Power(new CasFunction("cos", arg), CasBuilder.Integer(2))));
        }

        terms.AddRange(residual);
        if (contractedConstant.Sign != 0)
        {
            terms.Add(new CasRational(contractedConstant));
        }

        return CasBuilder.Sum(terms);
    }

    /// <summary>
    /// Product coefficients are not contracted themselves. Only the bases and exponents are
    /// recursed into, and the product is rebuilt with the original coefficient as its leading
    /// factor.
    /// </summary>
    private static CasExpression RewriteProductChildren(CasProduct p, CancellationToken ct)
    {
        var factors = new List<CasExpression> { new CasRational(p.Coefficient) };
        foreach (var factor in p.Factors)
        {
            factors.Add(CasBuilder.Power(ApplyTrigPythagorean(factor.Key, ct), ApplyTrigPythagorean(factor.Value, ct)));
        }

        return CasBuilder.Product(factors);
    }

    private static void Accumulate(Dictionary<CasExpression, BigRational> map, CasExpression key, BigRational coef)
    {
        map[key] = map.TryGetValue(key, out BigRational existing) ? existing + coef : coef;
    }

    /// <summary>
    /// This matches only a product with coefficient 1 and a single factor f(arg)^2, where the
    /// exponent is exactly the rational 2. Multi-argument functions, other powers and scaled
    /// products all fail.
    /// </summary>
    private static bool TryMatchTrigSquare(CasExpression term, string fn, out CasExpression arg)
    {
        arg = null!;
        if (term is not CasProduct product || product.Coefficient != BigRational.One || product.Factors.Count != 1)
        {
            return false;
        }

        KeyValuePair<CasExpression, CasExpression> only = product.Factors.First();
        if (only.Key is not CasFunction { Args.Count: 1 } func || func.Name != fn)
        {
            return false;
        }

        if (only.Value is not CasRational { Value: { } exp } || exp != new BigRational(2))
        {
            return false;
        }

        arg = func.Args[0];
        return true;
    }

    /// <summary>
    /// Canonical leaf-count complexity measure: structural nodes (each term/factor pairing and
    /// each operator node) plus constants and symbols. Deterministic and exact.
    /// </summary>
    internal static int LeafCount(CasExpression expr) => expr switch
    {
        CasRational or CasSymbol => 1,
        CasSum s => (s.Constant.Sign != 0 ? 1 : 0)
                  + s.Terms.Sum(kv => 1 + LeafCount(kv.Key)),
        CasProduct p => ((p.Coefficient != BigRational.One) ? 1 : 0)
                      + p.Factors.Sum(kv => LeafCount(kv.Key) + LeafCount(kv.Value)) is var c and > 0 ? c : 1,
        CasPower pow => LeafCount(pow.Base) + LeafCount(pow.Exponent),
        CasFunction f => f.Args.Sum(LeafCount),
        CasOrder => 1,
        _ => 1,
    };
}
