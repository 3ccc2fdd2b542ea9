/*
 * Computes symbolic derivatives of CAS expression trees by recursing through the node types and
 * applying the sum, product, power and chain rules. Products are decomposed into base–exponent
 * factors, and every factor goes through the same power rule used for standalone powers.
 * Single-argument functions combine an outer derivative from a name table with the inner
 * derivative. Results are reassembled through CasBuilder rather than built as raw nodes.
 * Derivatives the code cannot resolve come back as unevaluated "Derivative" function nodes instead
 * of throwing.
 */
using System.Numerics;

using Meldero.Engine.Leibniz.Cas.Ir;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Cas.Operations;

/// <summary>
/// Symbolic differentiation on the canonical CAS graph. Every rule operates
/// on the structured <see cref="CasSum"/> / <see cref="CasProduct"/> /
/// <see cref="CasPower"/> records directly; the derivative is materialized
/// by routing every reconstructed sum / product / power through
/// <see cref="CasBuilder"/> so the output is re-canonicalized at every node.
/// </summary>
public static class CasDifferentiation
{
    /// <summary>Differentiates an expression with respect to a single variable.</summary>
    public static CasExpression Differentiate(CasExpression expr, string x, CancellationToken ct = default)
    {
        // Validation and the cancellation check run on every recursive call, so a long traversal
        // can be cancelled at any node.
        ArgumentNullException.ThrowIfNull(expr);
        ArgumentException.ThrowIfNullOrEmpty(x);
        ct.ThrowIfCancellationRequested();

        switch (expr)
        {
            // Any rational constant, including zero, differentiates to zero regardless of the
            // variable.
            case CasRational:
                return CasRational.Zero;

            case CasSymbol sym:
                return sym.Name == x ? CasRational.One : CasRational.Zero;

            case CasSum sum:
                return DiffSum(sum, x, ct);

            case CasProduct prod:
                return DiffProduct(prod, x, ct);

            case CasPower pw:
                return DiffPower(pw.Base, pw.Exponent, x, ct);

            case CasFunction f:
                return DiffFunction(f, x, ct);

            case CasOrder o:
                return DiffOrder(o, x);

            // An undefined value stays undefined rather than becoming zero.
            case CasUndefined:
                return CasUndefined.Instance;

            default:
                throw new InvalidOperationException(
                    $"Cannot differentiate CasExpression '{expr.GetType().Name}'.");
        }
    }

    /// <summary>Differentiates an expression with respect to a single variable, multiple times.</summary>
    public static CasExpression Differentiate(CasExpression expr, string x, int order, CancellationToken ct = default)
    {
        // Order 0 is rejected rather than returning the input unchanged.
        if (order < 1) throw new ArgumentOutOfRangeException(nameof(order), "Derivative order must be >= 1.");

        CasExpression current = expr;
        // Higher orders repeat the first derivative, so order 3 of x^4 goes 4x^3, then 12x^2, then
        // 24x.
        for (int i = 0; i < order; i++)
            current = Differentiate(current, x, ct);
        return current;
    }

    /// <summary>Linearity: (Σ c·term)' = Σ c·∂term.</summary>
    private static CasExpression DiffSum(CasSum sum, string x, CancellationToken ct)
    {
        // The sum's constant is not visited because its derivative is zero; only the weighted
        // terms contribute.
        List<CasExpression> parts = new(sum.Terms.Count);
        foreach (KeyValuePair<CasExpression, BigRational> kv in sum.Terms)
        {
            CasExpression da = Differentiate(kv.Key, x, ct);
            // Each term's rational weight is re-applied to its derivative, for example 5·x^2 gives
            // 5·2x.
            parts.Add(CasBuilder.Scale(kv.Value, da));
        }
        return CasBuilder.Sum(parts);
    }

    /// <summary>(u·v·…)' = Σ_i (∏_{j≠i} u_j) · u_i'.</summary>
    private static CasExpression DiffProduct(CasProduct p, string x, CancellationToken ct)
    {
        IReadOnlyList<KeyValuePair<CasExpression, CasExpression>> factors = p.OrderedFactors;
        List<CasExpression> terms = new(factors.Count);

        for (int i = 0; i < factors.Count; i++)
        {
            // Each factor is a base raised to an exponent, so its derivative comes from the power
            // rule.
            CasExpression du = DiffPower(factors[i].Key, factors[i].Value, x, ct);
            // Constant factors contribute no term, which avoids building products that would only
            // collapse to zero.
            if (du is CasRational rz && rz.IsZero) continue;

            // The differentiated factor is multiplied by every other factor restored to its power,
            // for example x^2·sin(x) gives 2x·sin(x) + cos(x)·x^2.
            List<CasExpression> bits = new(factors.Count) { du };
            for (int j = 0; j < factors.Count; j++)
            {
                if (j == i) continue;
                bits.Add(CasBuilder.Power(factors[j].Key, factors[j].Value));
            }
            terms.Add(CasBuilder.Product(bits));
        }

        CasExpression summed = CasBuilder.Sum(terms);
        // The product's rational coefficient is factored out of all terms and applied once at the
        // end.
        return CasBuilder.Scale(p.Coefficient, summed);
    }

    /// <summary>
    /// u^v with constant exponent: <c>v·u^(v−1)·u'</c>. With variable exponent:
    /// <c>u^v · (v ln u)'</c>.
    /// </summary>
    private static CasExpression DiffPower(CasExpression baseExpr, CasExpression exponent, string x, CancellationToken ct)
    {
        if (exponent is CasRational er)
        {
            CasExpression du = Differentiate(baseExpr, x, ct);
            // A base that does not depend on x yields zero immediately, even with a negative or
            // fractional exponent.
            if (du is CasRational dz && dz.IsZero)
                return CasRational.Zero;

            // Example: x^(1/2) builds (1/2)·x^(−1/2)·1 from an exponent lowered by exactly one.
            CasRational newExp = new(er.Value - BigRational.One);
            CasExpression powNew = CasBuilder.Power(baseExpr, newExp);
            return CasBuilder.Product(new CasRational(er.Value), powNew, du);
        }
        else
        {
            // A non-rational exponent uses logarithmic differentiation: u^v times the derivative
            // of v·log(u), found by recursion.
            CasExpression dLog = Differentiate(CasBuilder.Product(exponent, CasBuilder.Log(baseExpr)), x, ct);
            CasExpression powExpr = CasBuilder.Power(baseExpr, exponent);
            return CasBuilder.Product(powExpr, dLog);
        }
    }

    /// <summary>Chain rule for elementary functions.</summary>
    private static CasExpression DiffFunction(CasFunction f, string x, CancellationToken ct)
    {
        // Functions with several arguments are not differentiated; an unevaluated Derivative(f, x)
        // node is returned instead.
        if (f.Args.Count != 1)
            return new CasFunction("Derivative", new CasExpression[] { f, CasBuilder.Symbol(x) });

        CasExpression u = f.Args[0];
        CasExpression du = Differentiate(u, x, ct);
        // When the argument does not depend on x, the whole call differentiates to zero, whatever
        // the function is.
        if (du is CasRational rz && rz.IsZero)
            return CasRational.Zero;

        CasExpression outer = OuterDerivative(f.Name, u);
        return CasBuilder.Product(outer, du);
    }

    /// <summary>
    /// Returns the derivative of the named function with respect to its argument u; the caller
    /// multiplies it by u′.
    /// </summary>
    private static CasExpression OuterDerivative(string name, CasExpression u)
    {
        switch (name)
        {
            case "sin":   return new CasFunction("cos", u);
            case "cos":   return CasBuilder.Negate(new CasFunction("sin", u));

            // tan′ is written as 1 + tan², and cot′ as −(1 + cot²), rather than in terms of sec or
            // csc.
            case "tan":   return CasBuilder.Sum(CasRational.One,
                                          CasBuilder.Power(new CasFunction("tan", u), CasBuilder.Integer(2)));
            case "cot":   return CasBuilder.Negate(CasBuilder.Sum(CasRational.One,
                                          CasBuilder.Power(new CasFunction("cot", u), CasBuilder.Integer(2))));
            case "sec":   return CasBuilder.Product(new CasFunction("tan", u), new CasFunction("sec", u));
            case "csc":   return CasBuilder.Negate(CasBuilder.Product(new CasFunction("cot", u), new CasFunction("csc", u)));

            case "asin":  return Reciprocal(Sqrt(OneMinusSquare(u)));
            case "acos":  return CasBuilder.Negate(Reciprocal(Sqrt(OneMinusSquare(u))));
            case "atan":  return Reciprocal(CasBuilder.Sum(CasRational.One, Square(u)));
            case "acot":  return CasBuilder.Negate(Reciprocal(
                                          CasBuilder.Sum(CasRational.One, Square(u))));

            case "exp":
                return new CasFunction("exp", u);
            case "log":
                return Reciprocal(u);
            case "sqrt":
                // sqrt(u)′ is 1 / (2·√u), built as a power −1 of twice the square root.
                return Reciprocal(CasBuilder.Scale(new BigRational(2), Sqrt(u)));

            case "sinh":  return new CasFunction("cosh", u);
            case "cosh":  return new CasFunction("sinh", u);
            case "tanh":  return CasBuilder.Subtract(CasRational.One,
                                          CasBuilder.Power(new CasFunction("tanh", u), CasBuilder.Integer(2)));

            // The derivative of abs is taken as sign(u).
            case "abs":
                return new CasFunction("sign", u);

            default:
                // Unknown names give a Derivative node wrapping only the function; the variable is
                // not recorded here.
                return new CasFunction("Derivative", new CasExpression[] { new CasFunction(name, u) });
        }
    }

    private static CasExpression DiffOrder(CasOrder o, string x)
    {
        // An order term in the same variable with order at least one keeps its variable and center
        // and drops its order by one, so order 3 becomes order 2; any other order term
        // differentiates to zero.
        if (o.Variable == x && o.Order >= 1)
            return new CasOrder(o.Variable, o.Center, o.Order - 1);
        return CasRational.Zero;
    }

    private static CasExpression Square(CasExpression u) =>
        CasBuilder.Power(u, CasBuilder.Integer(2));

    private static CasExpression OneMinusSquare(CasExpression u) =>
        CasBuilder.Subtract(CasRational.One, Square(u));

    /// <summary>
    /// Square roots are represented as powers with the rational exponent 1/2, not as a sqrt
    /// function.
    /// </summary>
    private static CasExpression Sqrt(CasExpression u) =>
        CasBuilder.Power(u, new CasRational(new BigRational(BigInteger.One, new BigInteger(2))));

    private static CasExpression Reciprocal(CasExpression u) =>
        CasBuilder.Power(u, CasRational.MinusOne);
}
