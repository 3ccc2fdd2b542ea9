/*
 * Factors a one-variable polynomial expression over the rationals. The input is expanded first. A
 * polynomial of degree one or more is split into a rational content and a primitive integer
 * polynomial. Linear factors are then split off one rational root at a time, each root dividing
 * the working polynomial down. Any remainder is appended as a factor, either a polynomial with no
 * rational root found or a constant other than one. Input that is not such a polynomial is
 * returned expanded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using Meldero.Engine.Leibniz.Cas.Ir;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Cas.Operations;

public static class CasFactorization
{
    public static CasExpression Factor(CasExpression expr, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(expr);
        ct.ThrowIfCancellationRequested();
        var expanded = CasExpansion.Expand(expr, ct);

        if (!UnivariatePolynomial.TryFromCas(expanded, out var poly) || poly.Degree < 1)
        {
            return expanded;
        }

        // Content times the primitive polynomial equals the original; for 4/3 + (2/3)x, the lcm is
        // 3, values are [4, 2], the gcd is 2, the content is 2/3 and the coefficients are [2, 1].
        var (content, coeffs) = ToPrimitiveInteger(poly);
        var factors = new List<CasExpression>();
        if (content != BigRational.One)
        {
            factors.Add(new CasRational(content));
        }

        var symbol = CasBuilder.Symbol(poly.Variable);
        var working = UnivariatePolynomial.Create(poly.Variable, coeffs.Select(c => (BigRational)c).ToList());

        while (working.Degree >= 1)
        {
            ct.ThrowIfCancellationRequested();
            if (!working.TryFindRationalRoot(ct, out var root))
            {
                break;
            }

            var (factor, reduced) = ExtractLinearFactor(working, symbol, root);
            factors.Add(factor);
            working = reduced;
        }

        if (working.Degree >= 1)
        {
            factors.Add(working.ToCas());
        }
        else if (working.Coefficients[0] != BigRational.One)
        {
            factors.Add(new CasRational(working.Coefficients[0]));
        }

        return factors.Count == 0 ? expanded : CasBuilder.Product(factors);
    }

    private static (BigRational Content, List<BigInteger> Coefficients) ToPrimitiveInteger(UnivariatePolynomial poly)
    {
        var lcm = BigInteger.One;
        foreach (var c in poly.Coefficients) lcm = Lcm(lcm, c.Denominator);
        var values = poly.Coefficients.Select(c => c.Numerator * (lcm / c.Denominator)).ToList();
        var gcd = BigInteger.Zero;
        foreach (var v in values) gcd = BigInteger.GreatestCommonDivisor(gcd, v);
        // The gcd is zero only when every coefficient is zero; one is used instead to avoid
        // dividing by zero.
        if (gcd.IsZero) gcd = BigInteger.One;
        // The leading coefficient is made positive and its sign moves into the content.
        var sign = values[^1].Sign < 0 ? BigInteger.MinusOne : BigInteger.One;
        return (new BigRational(gcd * sign, lcm), values.Select(v => (v / gcd) * sign).ToList());
    }

    private static (CasExpression Factor, UnivariatePolynomial Reduced) ExtractLinearFactor(
        UnivariatePolynomial poly,
        CasSymbol symbol,
        BigRational root)
    {
        var reduced = poly.DivideByLinear(root);
        BigInteger den = root.Denominator, num = root.Numerator;
        var factor = den.IsOne
            ? CasBuilder.Subtract(symbol, new CasRational(new BigRational(num)))
            : CasBuilder.Subtract(CasBuilder.Scale(new BigRational(den), symbol), new CasRational(new BigRational(num)));

        // For root p/q the factor is qx - p, so the quotient by x - p/q is q times too large; for
        // 2x^2 + x - 1 and root 1/2, the quotient 2x + 2 becomes x + 1.
        if (!den.IsOne)
        {
            var inverseQ = new BigRational(BigInteger.One, den);
            var scaled = reduced.Coefficients.Select(c => c * inverseQ).ToList();
            reduced = UnivariatePolynomial.Create(reduced.Variable, scaled);
        }

        return (factor, reduced);
    }

    private static BigInteger Lcm(BigInteger a, BigInteger b) => (a.IsZero || b.IsZero) ? BigInteger.Zero : BigInteger.Abs(a / BigInteger.GreatestCommonDivisor(a, b) * b);
}
