using System.Numerics;

using Meldero.Engine.Leibniz.Cas.Ir;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Cas.Operations;

/// <summary>
/// Polynomial expansion on the canonical CAS graph. Walks the IR, distributes
/// products over the structured sum representation, expands positive-integer
/// powers of sums by repeated multiplication, and re-canonicalizes via
/// <see cref="CasBuilder"/> at every assembly.
/// </summary>
public static class CasExpansion
{
    public static CasExpression Expand(CasExpression expr, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(expr);
        ct.ThrowIfCancellationRequested();

        switch (expr)
        {
            case CasRational:
            case CasSymbol:
                // Rationals and symbols are already fully expanded.
                return expr;

            case CasSum sum:
                return ExpandSum(sum, ct);

            case CasProduct prod:
                return ExpandProduct(prod, ct);

            case CasPower pw:
                // The base is expanded first, so (x(x+1))^2 is treated as a power of the sum x^2 +
                // x.
                return ExpandPower(Expand(pw.Base, ct), pw.Exponent, ct);

            case CasFunction f:
                return ExpandFunction(f, ct);

            case CasOrder:
                return expr;

            default:
                // Unrecognized node kinds are returned unchanged rather than rejected.
                return expr;
        }
    }

    private static CasExpression ExpandSum(CasSum sum, CancellationToken ct)
    {
        List<CasExpression> parts = new(sum.Terms.Count + 1);
        // A zero constant is skipped so it adds no summand. Terms are then expanded one by one and
        // scaled back by their coefficients.
        if (sum.Constant.Sign != 0) parts.Add(new CasRational(sum.Constant));
        foreach (KeyValuePair<CasExpression, BigRational> kv in sum.Terms)
        {
            ct.ThrowIfCancellationRequested();
            CasExpression expanded = Expand(kv.Key, ct);
            parts.Add(CasBuilder.Scale(kv.Value, expanded));
        }
        return CasBuilder.Sum(parts);
    }

    /// <summary>
    /// Expands a product whose factors may include sums or powers of sums.
    /// Algorithm: build the expanded form of each factor independently
    /// (already done by <see cref="ExpandPower"/> on factors), then fold
    /// pairwise with the FOIL-style distribution <see cref="Multiply"/>.
    /// </summary>
    private static CasExpression ExpandProduct(CasProduct p, CancellationToken ct)
    {
        // The fold starts from the coefficient, so 2·(x+1)·(x−1) builds 2x+2 first and then
        // 2x^2−2.
        CasExpression acc = new CasRational(p.Coefficient);
        foreach (KeyValuePair<CasExpression, CasExpression> f in p.OrderedFactors)
        {
            ct.ThrowIfCancellationRequested();
            // Each factor is expanded with its exponent before it is multiplied in.
            CasExpression factor = ExpandPower(Expand(f.Key, ct), f.Value, ct);
            acc = Multiply(acc, factor, ct);
        }
        return acc;
    }

    /// <summary>
    /// Expands <c>baseExpr^n</c> by iterated multiplication when the exponent is
    /// a positive integer and the base is a sum; otherwise reconstructs the
    /// power node via the canonical builder.
    /// </summary>
    private static CasExpression ExpandPower(CasExpression baseExpr, CasExpression exponent, CancellationToken ct)
    {
        if (exponent is CasRational er)
        {
            BigRational v = er.Value;
            // Only integer exponents of 1 or more are multiplied out. Zero, negative and
            // fractional powers stay as power nodes.
            if (v.Denominator.IsOne && v.Numerator >= BigInteger.One)
            {
                // A power of a non-sum, like x^3, has nothing to distribute.
                if (baseExpr is CasSum)
                {
                    BigInteger n = v.Numerator;
                    CasExpression acc = CasRational.One;
                    // This takes n multiplications, so (a+b)^3 is built as 1·(a+b), then ·(a+b)
                    // twice. The cost grows with n and with the size of the intermediate sums.
                    for (BigInteger i = BigInteger.Zero; i < n; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        acc = Multiply(acc, baseExpr, ct);
                    }
                    return acc;
                }
            }
        }
        return CasBuilder.Power(baseExpr, exponent);
    }

    private static CasExpression ExpandFunction(CasFunction f, CancellationToken ct)
    {
        CasExpression[] newArgs = new CasExpression[f.Args.Count];
        for (int i = 0; i < f.Args.Count; i++)
            newArgs[i] = Expand(f.Args[i], ct);
        // Arguments are expanded, but the function itself is never rewritten.
        return new CasFunction(f.Name, newArgs);
    }

    /// <summary>
    /// Multiplies two expanded expressions by distributing each summand
    /// against the other side. Routes through <see cref="CasBuilder.Product"/>
    /// so each result is fully canonical.
    /// </summary>
    internal static CasExpression Multiply(CasExpression a, CasExpression b, CancellationToken ct)
    {
        List<CasExpression> aParts = AsSummandList(a);
        List<CasExpression> bParts = AsSummandList(b);

        // The output has |a|·|b| summands before the builder merges like terms, for example
        // (a+b)(c+d+1) gives 6.
        List<CasExpression> terms = new(aParts.Count * bParts.Count);
        foreach (CasExpression x in aParts)
        {
            ct.ThrowIfCancellationRequested();
            foreach (CasExpression y in bParts)
            {
                // Each pair goes through the builder, so like factors combine, for example x·x
                // becomes x^2.
                terms.Add(CasBuilder.Product(x, y));
            }
        }
        return CasBuilder.Sum(terms);
    }

    private static List<CasExpression> AsSummandList(CasExpression e)
    {
        // A non-sum is a single summand.
        if (e is not CasSum sum) return new List<CasExpression> { e };
        List<CasExpression> parts = new(sum.Terms.Count + 1);
        // The constant becomes its own summand only when it is nonzero, so it still takes part in
        // distribution.
        if (sum.Constant.Sign != 0) parts.Add(new CasRational(sum.Constant));
        // Ordered terms make the summand order fixed from one call to the next.
        foreach (KeyValuePair<CasExpression, BigRational> kv in sum.OrderedTerms)
            parts.Add(CasBuilder.Scale(kv.Value, kv.Key));
        return parts;
    }
}
