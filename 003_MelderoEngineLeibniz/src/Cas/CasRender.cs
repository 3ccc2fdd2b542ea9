/*
 * Turns a CAS expression tree back into source-like text for domain-error messages by recursing
 * over the node types. Sums and products are written from their ordered terms and factors, leaving
 * out unit coefficients and exponents, so the same tree always renders the same string.
 */
using Meldero.Engine.Leibniz.Cas.Ir;
using System.Numerics;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Cas;

/// <summary>
/// Renders CAS IR back to expression source text, for domain-error details that need to name the offending
/// expression.
/// </summary>
internal static class CasRender
{
    public static string ToDisplay(CasExpression expr)
    {
        ArgumentNullException.ThrowIfNull(expr);
        return Render(expr);
    }

    /// <summary>
    /// Powers add no parentheses of their own; a sum used as a base still shows its own brackets.
    /// Node types not listed fall back to the type name.
    /// </summary>
    private static string Render(CasExpression expr) => expr switch
    {
        CasRational r => RenderRational(r.Value),
        CasSymbol s => s.Name,
        CasSum s => RenderSum(s),
        CasProduct p => RenderProduct(p),
        CasPower pow => Render(pow.Base) + "^" + Render(pow.Exponent),
        CasFunction f => f.Name + "(" + string.Join(", ", f.Args.Select(Render)) + ")",
        CasOrder o => $"O(({o.Variable} - {Render(o.Center)})^{o.Order})",
        CasUndefined => "undefined",
        _ => expr.GetType().Name,
    };

    /// <summary>
    /// Whole numbers print without a denominator: 6/1 prints as "6", 3/4 as "3/4".
    /// </summary>
    private static string RenderRational(BigRational value) =>
        value.Denominator.IsOne ? value.Numerator.ToString() : $"{value.Numerator}/{value.Denominator}";

    private static string RenderSum(CasSum sum)
    {
        var parts = new List<string>(sum.Terms.Count + 1);
        // A coefficient of 1 is dropped, so 1·x prints "x" and 2·x prints "2*x".
        foreach ((CasExpression key, BigRational coefficient) in sum.OrderedTerms)
            parts.Add(coefficient == BigRational.One ? Render(key) : RenderRational(coefficient) + "*" + Render(key));
        // The constant goes last and appears only when nonzero, or when there are no terms, so an
        // empty zero sum still prints "(0)".
        if (sum.Constant.Sign != 0 || parts.Count == 0)
            parts.Add(RenderRational(sum.Constant));
        return "(" + string.Join(" + ", parts) + ")";
    }

    private static string RenderProduct(CasProduct p)
    {
        var parts = new List<string>(p.Factors.Count + 1);
        // Only a coefficient of exactly 1 is omitted; -1 still prints as a separate "-1" factor.
        if (p.Coefficient != BigRational.One)
            parts.Add(RenderRational(p.Coefficient));
        foreach ((CasExpression key, CasExpression exponent) in p.OrderedFactors)
            parts.Add(exponent is CasRational rational && rational.Value == BigRational.One ? Render(key) : Render(key) + "^" + Render(exponent));
        // A lone part, such as a single factor with coefficient 1, is returned without joining.
        return parts.Count == 1 ? parts[0] : string.Join("*", parts);
    }
}
