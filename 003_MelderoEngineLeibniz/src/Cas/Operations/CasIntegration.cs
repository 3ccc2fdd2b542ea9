using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Meldero.Engine.Leibniz.Cas.Ir;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Cas.Operations;

/// <summary>
/// Symbolic integration over the canonical CAS IR.
///
/// <para>
/// This engine is deliberately <em>not</em> a general-purpose Risch integrator.
/// It is a deterministic table + decomposition integrator: it returns an
/// antiderivative only when one can be produced through a finite sequence of
/// rewrites. Anything else (for instance a rational function whose denominator
/// does not factor into distinct rational linear factors) yields the
/// unevaluated form <c>Integral(f, x[, a, b])</c> instead.
/// </para>
///
/// <para>
/// The supported fragment is a table of elementary antiderivatives over
/// <c>{sin, cos, tan, cot, exp, log, sinh, cosh}</c> with a linear argument
/// (u-substitution), <c>x^p</c> and <c>(a x + b)^p</c>, <c>c^x</c>, linearity
/// of the integral, and polynomial long division plus partial fractions for
/// rational functions with distinct rational linear denominator factors.
/// </para>
///
/// <para>
/// <b>Error taxonomy.</b>
/// <list type="bullet">
/// <item><description>Non-elementarity within the supported fragment returns
/// the unevaluated marker <c>Integral</c>; it never throws for that case.</description></item>
/// <item><description>A cancelled token, a <c>null</c> argument or a
/// <c>null</c>/empty variable name throws.</description></item>
/// </list>
/// </para>
/// </summary>
public static class CasIntegration
{
    /// <summary>
    /// Head name of the unevaluated integral marker:
    /// <c>Integral(f, x)</c> or <c>Integral(f, x, a, b)</c>.
    /// </summary>
    public const string IntegralHead = "Integral";

    /// <summary>
    /// Indefinite integral <c>∫ expr d{variable}</c>. Returns the
    /// antiderivative on success; otherwise returns the unevaluated
    /// <c>Integral(expr, variable)</c> marker.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="expr"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="variable"/> is null or empty.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="ct"/> is cancelled.</exception>
    public static CasExpression Integrate(CasExpression expr, string variable, System.Threading.CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(expr);
        ArgumentException.ThrowIfNullOrEmpty(variable);
        ct.ThrowIfCancellationRequested();

        CasExpression? result = TryAntiderivative(expr, variable, ct);
        // A null result means no rule applied, so the unevaluated marker is returned instead of
        // throwing.
        return result is not null ? result : Unevaluated(expr, variable);
    }

    /// <summary>
    /// Definite integral <c>∫_{lower}^{upper} expr d{variable}</c> via the
    /// Fundamental Theorem of Calculus, evaluated as
    /// <c>F(upper) - F(lower)</c>. Returns the unevaluated
    /// <c>Integral(expr, variable, lower, upper)</c> marker when no
    /// antiderivative is found within the supported fragment.
    /// </summary>
    /// <exception cref="ArgumentNullException">An argument is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="variable"/> is null or empty.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="ct"/> is cancelled.</exception>
    public static CasExpression IntegrateDefinite(
        CasExpression expr,
        string variable,
        CasExpression lower,
        CasExpression upper,
        System.Threading.CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(expr);
        ArgumentException.ThrowIfNullOrEmpty(variable);
        ArgumentNullException.ThrowIfNull(lower);
        ArgumentNullException.ThrowIfNull(upper);
        ct.ThrowIfCancellationRequested();

        CasExpression? F = TryAntiderivative(expr, variable, ct);
        if (F is null)
        {
            // Without an antiderivative, the bounds are kept in the marker as Integral(f, x, a,
            // b).
            return new CasFunction(IntegralHead, [expr, CasBuilder.Symbol(variable), lower, upper]);
        }

        // Any constant added to F cancels in F(upper) - F(lower), so the antiderivative is used as
        // is.
        CasExpression atUpper = CasSeries.Substitute(F, variable, upper);
        CasExpression atLower = CasSeries.Substitute(F, variable, lower);
        return CasBuilder.Subtract(atUpper, atLower);
    }

    /// <summary>
    /// This is the 1/2 factor in ∫ x dx = x^2/2.
    /// </summary>
    private static readonly BigRational Half = new(BigInteger.One, new BigInteger(2));

    private static CasExpression? TryAntiderivative(CasExpression expr, string x, System.Threading.CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // A constant integrand integrates to expr·x. This check runs before the switch, so
        // constant functions and powers never reach the table or power rules.
        if (!CasSeries.ContainsVariable(expr, x))
        {
            return CasBuilder.Product(expr, CasBuilder.Symbol(x));
        }

        switch (expr)
        {
            // This is the bare variable case: x integrates to (1/2)·x^2.
            case CasSymbol s when s.Name == x:
                return CasBuilder.Scale(Half, CasBuilder.Power(s, CasBuilder.Integer(2)));

            case CasSum sum:
                return IntegrateSum(sum, x, ct);

            case CasProduct p:
                return IntegrateProduct(p, x, ct);

            case CasPower pow:
                return IntegratePower(pow, x, ct);

            case CasFunction f:
                return IntegrateFunction(f, x, ct);

            default:
                return null;
        }
    }

    private static CasExpression? IntegrateSum(CasSum sum, string x, System.Threading.CancellationToken ct)
    {
        List<CasExpression> parts = new(sum.Terms.Count + 1);
        if (sum.Constant.Sign != 0)
        {
            // The numeric constant c of the sum integrates to c·x. It is skipped when zero, so no
            // 0·x term is built.
            parts.Add(CasBuilder.Scale(sum.Constant, CasBuilder.Symbol(x)));
        }

        foreach (KeyValuePair<CasExpression, BigRational> kv in sum.Terms)
        {
            ct.ThrowIfCancellationRequested();
            CasExpression? piece = TryAntiderivative(kv.Key, x, ct);
            if (piece is null)
            {
                // The sum is all or nothing. If one term has no antiderivative, the whole sum
                // stays unevaluated rather than being partly integrated.
                return null;
            }

            // The term's rational multiplier is applied after the term itself is integrated, using
            // linearity.
            parts.Add(CasBuilder.Scale(kv.Value, piece));
        }

        return CasBuilder.Sum(parts);
    }

    private static CasExpression? IntegrateProduct(CasProduct p, string x, System.Threading.CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // The product coefficient starts the constant part, so it multiplies whatever
        // antiderivative is found.
        List<CasExpression> constantFactors = [new CasRational(p.Coefficient)];
        List<KeyValuePair<CasExpression, CasExpression>> varyingFactors = [];

        foreach (KeyValuePair<CasExpression, CasExpression> f in p.Factors)
        {
            // A factor counts as varying if either its base or its exponent contains the variable.
            // So 2^x is varying even though its base is constant.
            if (CasSeries.ContainsVariable(f.Key, x) || CasSeries.ContainsVariable(f.Value, x))
            {
                varyingFactors.Add(f);
            }
            else
            {
                constantFactors.Add(CasBuilder.Power(f.Key, f.Value));
            }
        }

        CasExpression constantPart = CasBuilder.Product(constantFactors);

        // With exactly one varying factor, the power rules are tried first. Any other count, or a
        // failed power rule, falls through to the rational-function path.
        if (varyingFactors.Count == 1)
        {
            KeyValuePair<CasExpression, CasExpression> single = varyingFactors[0];
            CasExpression? piece = SinglePowerAntiderivative(single.Key, single.Value, x, ct);
            if (piece is not null)
            {
                return CasBuilder.Product(constantPart, piece);
            }
        }

        // Try to view the varying product as a single rational function.
        CasExpression? rational = TryIntegrateRational(
            CasBuilder.Product(varyingFactors.Select(kv => (CasExpression)CasBuilder.Power(kv.Key, kv.Value))),
            x,
            ct);
        if (rational is not null)
        {
            return CasBuilder.Product(constantPart, rational);
        }

        return null;
    }

    private static CasExpression? SinglePowerAntiderivative(CasExpression baseExpr, CasExpression exponent, string x, System.Threading.CancellationToken ct)
    {
        // ∫ x^p dx for p ≠ -1, or ∫ x^-1 dx = log(x).
        if (baseExpr is CasSymbol s && s.Name == x)
        {
            if (exponent is CasRational er)
            {
                if (er.Value == BigRational.MinusOne)
                {
                    return CasBuilder.Log(s);
                }

                // The power rule uses q = p + 1. For example, x^2 gives q = 3 and (1/3)·x^3. The
                // case p = -1 is handled above, so q is never zero here.
                BigRational q = er.Value + BigRational.One;
                return CasBuilder.Scale(BigRational.Invert(q), CasBuilder.Power(s, new CasRational(q)));
            }
        }

        // ∫ (a x + b)^p dx for p ≠ -1, or ∫ (a x + b)^-1 dx = log|a x + b|/a.
        if (exponent is CasRational er2 && TryLinearArgument(baseExpr, x, out BigRational a, out BigRational b))
        {
            if (er2.Value == BigRational.MinusOne)
            {
                // The case p = -1 gives log(a x + b)/a. For example, (2x+1)^-1 becomes
                // (1/2)·log(2x+1).
                return CasBuilder.Scale(BigRational.Invert(a), CasBuilder.Log(baseExpr));
            }

            BigRational q = er2.Value + BigRational.One;
            // Linear substitution divides by a·q. For example, (2x+1)^3 gives a = 2 and q = 4, so
            // the result is (1/8)·(2x+1)^4.
            return CasBuilder.Scale(BigRational.Invert(a * q), CasBuilder.Power(baseExpr, new CasRational(q)));
        }

        return null;
    }

    private static CasExpression? IntegratePower(CasPower pow, string x, System.Threading.CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        if (!CasSeries.ContainsVariable(pow.Base, x))
        {
            // a^x  →  a^x / log(a)   (non-constant exponent in the variable)
            if (pow.Exponent is CasSymbol s && s.Name == x)
            {
                // a^x is integrated as a^x·log(a)^-1. This applies only when the exponent is
                // exactly the variable; 2^(3x) is not matched here.
                return CasBuilder.Product(pow, CasBuilder.Power(CasBuilder.Log(pow.Base), CasRational.MinusOne));
            }
        }

        return null;
    }

    private static CasExpression? IntegrateFunction(CasFunction f, string x, System.Threading.CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Only single-argument table functions with a linear argument are
        // integrated, through the u-substitution rule.
        if (f.Args.Count != 1)
        {
            return null;
        }

        CasExpression arg = f.Args[0];
        // The argument must be a·x + b with a ≠ 0. Only a is needed, because the table result is
        // built on the whole argument u.
        if (!TryLinearArgument(arg, x, out BigRational a, out _))
        {
            return null;
        }

        CasExpression? table = TableAntiderivative(f.Name, arg);
        if (table is null)
        {
            return null;
        }

        // ∫ F(a x + b) dx = F(a x + b) / a.
        return a == BigRational.One ? table : CasBuilder.Scale(BigRational.Invert(a), table);
    }

    private static CasExpression? TableAntiderivative(string name, CasExpression u) => name switch
    {
        "sin" => CasBuilder.Negate(new CasFunction("cos", u)),
        "cos" => new CasFunction("sin", u),
        "exp" => new CasFunction("exp", u),
        "sinh" => new CasFunction("cosh", u),
        "cosh" => new CasFunction("sinh", u),

        // ∫ tan u du = -log(cos u)
        "tan" => CasBuilder.Negate(CasBuilder.Log(new CasFunction("cos", u))),

        // ∫ cot u du = log(sin u)
        "cot" => CasBuilder.Log(new CasFunction("sin", u)),

        // ∫ log u du = u·log u − u
        "log" => CasBuilder.Subtract(
            CasBuilder.Product(u, CasBuilder.Log(u)),
            u),

        _ => null,
    };

    private static CasExpression? TryIntegrateRational(CasExpression expr, string x, System.Threading.CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!TrySplitRational(expr, x, out UnivariatePolynomial? numer, out UnivariatePolynomial? denom))
        {
            return null;
        }

        // A constant denominator c only scales the numerator by 1/c. No division or partial
        // fractions are needed.
        if (denom!.Degree == 0)
        {
            UnivariatePolynomial scaled = ScalePolynomial(numer!, BigRational.Invert(denom.Coefficients[0]));
            return IntegratePolynomial(scaled, x);
        }

        (UnivariatePolynomial quotient, UnivariatePolynomial remainder) = DividePolynomials(numer!, denom);
        CasExpression polyPart = IntegratePolynomial(quotient, x);

        if (remainder.IsZero)
        {
            return polyPart;
        }

        CasExpression? fractionPart = IntegrateProperFraction(remainder, denom, x, ct);
        return fractionPart is null ? null : CasBuilder.Sum(polyPart, fractionPart);
    }

    private static CasExpression IntegratePolynomial(UnivariatePolynomial poly, string x)
    {
        CasSymbol xs = CasBuilder.Symbol(x);
        List<CasExpression> terms = new(poly.Coefficients.Count);

        for (int degree = 0; degree < poly.Coefficients.Count; degree++)
        {
            if (poly.Coefficients[degree].Sign == 0)
            {
                continue;
            }

            // A degree-d coefficient c becomes c/(d+1)·x^(d+1). For example, 6x^2 becomes 2x^3.
            BigRational coeff = poly.Coefficients[degree] / new BigRational(degree + 1);
            terms.Add(CasBuilder.Scale(coeff, CasBuilder.Power(xs, CasBuilder.Integer(degree + 1))));
        }

        return terms.Count == 0 ? CasRational.Zero : CasBuilder.Sum(terms);
    }

    private static CasExpression? IntegrateProperFraction(
        UnivariatePolynomial numer,
        UnivariatePolynomial denom,
        string x,
        System.Threading.CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // This succeeds only when the denominator splits into distinct rational linear factors.
        // Otherwise the caller leaves the integral unevaluated.
        if (!TryFactorIntoDistinctLinear(denom, ct, out List<BigRational>? roots))
        {
            return null;
        }

        CasSymbol xs = CasBuilder.Symbol(x);
        UnivariatePolynomial denomPrime = DerivativePolynomial(denom);
        List<CasExpression> terms = new(roots!.Count);

        foreach (BigRational a in roots!)
        {
            ct.ThrowIfCancellationRequested();

            // At a simple root a, the partial-fraction coefficient is N(a)/D'(a). For example,
            // 1/(x^2-1) has D' = 2x, giving 1/2 at x = 1 and -1/2 at x = -1. The result is
            // (log(x-1) - log(x+1))/2. D'(a) = 0 would mean a repeated root, so the method gives
            // up.
            BigRational withoutPole = denomPrime.Evaluate(a);
            if (withoutPole.Sign == 0)
            {
                return null;
            }

            BigRational residue = numer.Evaluate(a) / withoutPole;
            // A zero residue contributes no log term, so it is skipped.
            if (residue.Sign == 0)
            {
                continue;
            }

            CasExpression inside = CasBuilder.Subtract(xs, new CasRational(a));
            terms.Add(CasBuilder.Scale(residue, CasBuilder.Log(inside)));
        }

        return terms.Count == 0 ? CasRational.Zero : CasBuilder.Sum(terms);
    }

    private static bool TrySplitRational(CasExpression expr, string x, out UnivariatePolynomial? numer, out UnivariatePolynomial? denom)
    {
        numer = null;
        denom = null;

        List<CasExpression> numerFactors = [];
        List<CasExpression> denomFactors = [];

        void Distribute(CasExpression e)
        {
            if (e is CasProduct p)
            {
                // A coefficient of 1 is not added, which avoids a redundant factor.
                if (p.Coefficient != BigRational.One)
                {
                    numerFactors.Add(new CasRational(p.Coefficient));
                }

                foreach (KeyValuePair<CasExpression, CasExpression> f in p.Factors)
                {
                    AddFactor(f.Key, f.Value);
                }
            }
            else
            {
                // A non-product expression is taken whole as the numerator.
                numerFactors.Add(e);
            }
        }

        void AddFactor(CasExpression baseExpr, CasExpression exponent)
        {
            // Only negative integer exponents move to the denominator, as base^|p|. A fractional
            // exponent such as x^(-1/2) stays in the numerator and then fails the polynomial
            // conversion.
            if (exponent is CasRational er && er.Value.Denominator.IsOne && er.Value.Sign < 0)
            {
                BigRational negPow = BigRational.Negate(er.Value);
                denomFactors.Add(CasBuilder.Power(baseExpr, new CasRational(negPow)));
                return;
            }

            numerFactors.Add(CasBuilder.Power(baseExpr, exponent));
        }

        Distribute(expr);

        CasExpression numerExpr = CasExpansion.Expand(CasBuilder.Product(numerFactors), System.Threading.CancellationToken.None);
        CasExpression denomExpr = denomFactors.Count == 0
            ? CasRational.One
            : CasExpansion.Expand(CasBuilder.Product(denomFactors), System.Threading.CancellationToken.None);

        // Both sides must be polynomials in x after expansion, or the expression is not treated as
        // rational.
        if (!TryAsPolynomial(numerExpr, x, out numer) || !TryAsPolynomial(denomExpr, x, out denom))
        {
            return false;
        }

        return true;
    }

    private static bool TryAsPolynomial(CasExpression expr, string x, out UnivariatePolynomial? poly)
    {
        poly = null;
        // A bare rational is accepted directly as a degree-0 polynomial in x.
        if (expr is CasRational cr)
        {
            poly = UnivariatePolynomial.Create(x, [cr.Value]);
            return true;
        }

        if (!UnivariatePolynomial.TryFromCas(expr, out poly))
        {
            return false;
        }

        // Only accept polynomials in the integration variable. A multivariate
        // numerator would require a multivariate technique outside this fragment.
        return string.Equals(poly!.Variable, x, StringComparison.Ordinal);
    }

    private static UnivariatePolynomial ScalePolynomial(UnivariatePolynomial poly, BigRational factor)
        => UnivariatePolynomial.Create(poly.Variable, poly.Coefficients.Select(c => c * factor).ToList());

    private static (UnivariatePolynomial Quotient, UnivariatePolynomial Remainder) DividePolynomials(UnivariatePolynomial numer, UnivariatePolynomial denom)
    {
        List<BigRational> remainder = numer.Coefficients.ToList();
        int denomDegree = denom.Degree;
        BigRational denomLeading = denom.Leading;

        // The quotient has at least one coefficient. When the numerator degree is below the
        // denominator degree, the quotient is the zero polynomial.
        List<BigRational> quotient = new(new BigRational[Math.Max(1, numer.Degree - denomDegree + 1)]);
        for (int i = 0; i < quotient.Count; i++)
        {
            quotient[i] = BigRational.Zero;
        }

        // Division runs from the highest remaining degree downward. Each step cancels
        // remainder[index], so only degrees below denomDegree can be left nonzero.
        for (int index = remainder.Count - 1; index >= denomDegree; index--)
        {
            if (remainder[index].Sign == 0)
            {
                continue;
            }

            BigRational qCoeff = remainder[index] / denomLeading;
            int qIndex = index - denomDegree;
            quotient[qIndex] = qCoeff;

            for (int k = 0; k <= denomDegree; k++)
            {
                remainder[qIndex + k] = remainder[qIndex + k] - qCoeff * denom.Coefficients[k];
            }
        }

        return (UnivariatePolynomial.Create(numer.Variable, quotient), UnivariatePolynomial.Create(numer.Variable, remainder));
    }

    private static UnivariatePolynomial DerivativePolynomial(UnivariatePolynomial poly)
    {
        // The derivative of a constant polynomial is the zero polynomial.
        if (poly.Degree == 0)
        {
            return UnivariatePolynomial.Create(poly.Variable, [BigRational.Zero]);
        }

        List<BigRational> result = new(poly.Degree);
        for (int i = 1; i < poly.Coefficients.Count; i++)
        {
            result.Add(poly.Coefficients[i] * new BigRational(i));
        }

        return UnivariatePolynomial.Create(poly.Variable, result);
    }

    private static bool TryFactorIntoDistinctLinear(UnivariatePolynomial poly, System.Threading.CancellationToken ct, out List<BigRational>? roots)
    {
        roots = [];
        UnivariatePolynomial current = poly;
        HashSet<BigRational> seen = [];

        while (current.Degree >= 1)
        {
            ct.ThrowIfCancellationRequested();
            if (!current.TryFindRationalRoot(ct, out BigRational root))
            {
                return false;
            }

            // A root found twice means a repeated linear factor. Repeated factors are outside the
            // distinct-factor rule used for partial fractions.
            if (!seen.Add(root))
            {
                return false;
            }

            roots.Add(root);
            // The polynomial is deflated by (x - root) so that the loop ends once the degree
            // reaches 0.
            current = current.DivideByLinear(root);
        }

        return true;
    }

    private static bool TryLinearArgument(CasExpression arg, string x, out BigRational a, out BigRational b)
    {
        a = BigRational.Zero;
        b = BigRational.Zero;

        if (!TryAsPolynomial(arg, x, out UnivariatePolynomial? poly))
        {
            return false;
        }

        if (poly!.Degree > 1)
        {
            return false;
        }

        b = poly.Coefficients[0];
        a = poly.Degree == 1 ? poly.Coefficients[1] : BigRational.Zero;
        // a = 0 means the argument does not depend on x, so it is not treated as linear.
        return a.Sign != 0;
    }

    private static CasExpression Unevaluated(CasExpression expr, string variable)
        => new CasFunction(IntegralHead, [expr, CasBuilder.Symbol(variable)]);
}
