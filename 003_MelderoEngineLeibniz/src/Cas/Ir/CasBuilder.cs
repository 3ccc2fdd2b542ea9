using System.Numerics;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Cas.Ir;

/// <summary>
/// Convenience constructor front-end for the IR. The factories canonicalise
/// as they build, so the same mathematical value yields the same tree shape.
/// </summary>
public static class CasBuilder {

    // ----------------------------------------------------------------- atoms

    /// <summary>A rational constant.</summary>
    public static CasRational Rational(BigRational value) => new(value);

    /// <summary>An integer constant.</summary>
    public static CasRational Integer(long value) => new(new BigRational(value));

    /// <summary>A (possibly multi-character) symbol such as <c>x</c> or <c>c</c>.</summary>
    public static CasSymbol Symbol(string name) => new(name);

    // ------------------------------------------------------ canonical algebra

    /// <summary>Negation. Routes through <see cref="Scale"/>.</summary>
    public static CasExpression Negate(CasExpression e) => Scale(BigRational.MinusOne, e);

    /// <summary>Difference. Delegates to <see cref="Sum(CasExpression[])"/> with a negated second
    /// term so like-term cancellation applies uniformly.</summary>
    public static CasExpression Subtract(CasExpression a, CasExpression b) => Sum(a, Negate(b));

    /// <summary>n-ary sum; flattens nested sums, folds constants, collects like
    /// terms (and numeric coefficients of like terms) and drops zeros. An empty
    /// argument list collapses to a rational zero.</summary>
    public static CasExpression Sum(params CasExpression[] terms) => Sum((IEnumerable<CasExpression>)terms);

    /// <summary>n-ary sum over an enumerable; identical behaviour to
    /// <see cref="Sum(CasExpression[])"/> otherwise.</summary>
    public static CasExpression Sum(IEnumerable<CasExpression> terms) {
        ArgumentNullException.ThrowIfNull(terms);

        BigRational constant = BigRational.Zero;
        var dict = new Dictionary<CasExpression, BigRational>();

        foreach (CasExpression t in terms)
            AddTerm(ref constant, dict, t, BigRational.One);

        // Built from the dictionary, which has no fixed order; CasSum's own handling decides
        // whether term order affects the result.
        return MakeSum(constant, dict);
    }

    // AddTerm flattens nested sums and pulls constant factors out of products,
    // accumulating into the shared dictionary. MakeSum re-emits as a single
    // canonical node — collapsing to a lone term when only one base appears and
    // the constant is zero, or returning the constant alone when the dictionary is empty.
    private static void AddTerm(ref BigRational constant,
                                Dictionary<CasExpression, BigRational> dict,
                                CasExpression term,
                                BigRational coef) {
        switch (term) {
            case CasRational r:
                constant += coef * r.Value;
                return;
            case CasSum s:
                constant += coef * s.Constant;
                foreach (var kv in s.Terms)
                    AddTerm(ref constant, dict, kv.Key, coef * kv.Value);
                return;
            case CasProduct p: {
                // The numeric coefficient is moved into the dictionary weight so 2·x·y and 3·x·y
                // share the key x·y and merge to 5·x·y.
                CasExpression core = StripCoefficient(p, out BigRational k);
                AddToDict(dict, core, coef * k);
                return;
            }
            default:
                AddToDict(dict, term, coef);
                return;
        }
    }

    private static void AddToDict(Dictionary<CasExpression, BigRational> dict,
                                  CasExpression key, BigRational coef) {
        if (coef.Sign == 0) return;
        if (dict.TryGetValue(key, out var existing)) {
            BigRational combined = existing + coef;
            // Terms that cancel are removed so a fully cancelled sum collapses to its constant in
            // MakeSum.
            if (combined.Sign == 0) dict.Remove(key);
            else dict[key] = combined;
        }
        else {
            dict[key] = coef;
        }
    }

    private static CasExpression StripCoefficient(CasProduct p, out BigRational coefficient) {
        coefficient = p.Coefficient;
        // A product whose coefficient is already one is its own key; the rebuild runs only when
        // there is a coefficient to strip.
        if (p.Coefficient == BigRational.One) return p;
        // MakeProduct with coefficient one may collapse a single-factor product to its base or a
        // power, matching the key a bare term would use.
        return MakeProduct(BigRational.One, new Dictionary<CasExpression, CasExpression>(p.Factors));
    }

    private static CasExpression MakeSum(BigRational constant, Dictionary<CasExpression, BigRational> dict) {
        if (dict.Count == 0) return new CasRational(constant);
        if (dict.Count == 1 && constant.Sign == 0) {
            var pair = dict.First();
            // A single term with weight one is returned bare instead of wrapped in a sum node.
            if (pair.Value == BigRational.One) return pair.Key;
            return Scale(pair.Value, pair.Key);
        }
        return new CasSum(constant, dict);
    }

    /// <summary>n-ary product; flattens nested products, folds numeric factors,
    /// merges bases (summing exponents with rational accumulation), drops
    /// identity factors, returns <see cref="CasRational.Zero"/> when any factor
    /// is zero, and collapses to a lone factor when only one base survives.</summary>
    public static CasExpression Product(params CasExpression[] factors) => Product((IEnumerable<CasExpression>)factors);

    /// <summary>n-ary product over an enumerable; same behaviour as
    /// <see cref="Product(CasExpression[])"/>.</summary>
    public static CasExpression Product(IEnumerable<CasExpression> factors) {
        ArgumentNullException.ThrowIfNull(factors);

        BigRational coef = BigRational.One;
        var dict = new Dictionary<CasExpression, CasExpression>();

        foreach (CasExpression f in factors)
            if (!MultiplyFactor(ref coef, dict, f))
                return CasRational.Zero;

        return MakeProduct(coef, dict);
    }

    private static bool MultiplyFactor(ref BigRational coef,
                                       Dictionary<CasExpression, CasExpression> dict,
                                       CasExpression factor) {
        switch (factor) {
            case CasRational r:
                if (r.IsZero) return false;
                coef *= r.Value;
                return true;
            case CasProduct p:
                coef *= p.Coefficient;
                foreach (var kv in p.Factors)
                    AddPower(dict, kv.Key, kv.Value);
                return true;
            case CasPower pw:
                AddPower(dict, pw.Base, pw.Exponent);
                return true;
            default:
                AddPower(dict, factor, CasRational.One);
                return true;
        }
    }

    private static void AddPower(Dictionary<CasExpression, CasExpression> dict,
                                 CasExpression baseExpr, CasExpression exponent) {
        if (dict.TryGetValue(baseExpr, out var existing)) {
            // Exponents on a shared base combine through Sum, so x^2 · x^-2 gives exponent 0 and
            // the base is dropped.
            CasExpression sum = Sum(existing, exponent);
            if (sum is CasRational r && r.Value.Sign == 0) dict.Remove(baseExpr);
            else dict[baseExpr] = sum;
        }
        else if (!(exponent is CasRational z && z.Value.Sign == 0)) {
            dict[baseExpr] = exponent;
        }
    }

    private static CasExpression MakeProduct(BigRational coef,
                                             Dictionary<CasExpression, CasExpression> dict) {
        // Guards against a zero coefficient reaching CasProduct, such as a scaled zero.
        if (coef.Sign == 0) return CasRational.Zero;
        if (dict.Count == 0) return new CasRational(coef);
        if (dict.Count == 1 && coef == BigRational.One) {
            var pair = dict.First();
            if (pair.Value is CasRational one && one.Value == BigRational.One) return pair.Key;
            // A lone base with coefficient one becomes a plain power instead of a one-factor
            // product.
            return MakePower(pair.Key, pair.Value);
        }
        return new CasProduct(coef, dict);
    }

    // ----------------------------------------------------------- coefficient

    /// <summary>Scalar multiply <paramref name="coefficient"/> · <paramref name="e"/>
    /// without a full Sum/Product allocation.</summary>
    public static CasExpression Scale(BigRational coefficient, CasExpression e) {
        if (coefficient.Sign == 0) return CasRational.Zero;
        // Returns the same instance unchanged when multiplying by one.
        if (coefficient == BigRational.One) return e;

        return e switch {
            CasRational r   => new CasRational(coefficient * r.Value),
            CasProduct p    => MakeProduct(coefficient * p.Coefficient,
                                           new Dictionary<CasExpression, CasExpression>(p.Factors)),
            CasSum s        => ScaleSum(coefficient, s),
            CasUndefined    => e,           // A scaled undefined stays undefined.
            CasPower pw     => MakeProduct(coefficient,
                                           new Dictionary<CasExpression, CasExpression> { [pw.Base] = pw.Exponent }),
            _               => new CasProduct(coefficient,
                                              new Dictionary<CasExpression, CasExpression> { [e] = CasRational.One })
        };
    }

    private static CasExpression ScaleSum(BigRational coefficient, CasSum s) {
        var newDict = new Dictionary<CasExpression, BigRational>(s.Terms.Count);
        foreach (var kv in s.Terms)
            newDict[kv.Key] = kv.Value * coefficient;
        return MakeSum(s.Constant * coefficient, newDict);
    }

    // ----------------------------------------------------------------- power

    /// <summary>Exponentiation <paramref name="baseExpr"/>^<paramref name="exponent"/>.
    /// Collapses e^0 = 1 and e^1 = e, folds a rational base with an integer
    /// exponent into the corresponding <see cref="CasRational"/> (zero to a
    /// negative power stays a <see cref="CasPower"/>), distributes an integer
    /// power over a product, and keeps any other rational power inside a unit
    /// <see cref="CasProduct"/>.</summary>
    public static CasExpression Power(CasExpression baseExpr, CasExpression exponent) {
        ArgumentNullException.ThrowIfNull(baseExpr);
        ArgumentNullException.ThrowIfNull(exponent);

        if (exponent is CasRational en) {
            if (en.Value.Sign == 0)             return CasRational.One;
            if (en.Value == BigRational.One)    return baseExpr;

            if (baseExpr is CasRational br) {
                if (en.Value.Denominator.IsOne) {
                    BigInteger n = en.Value.Numerator;
                    // 0 to a negative integer power is not folded, which keeps BigRational.Pow
                    // from ever dividing by zero.
                    if (br.IsZero && n.Sign < 0)
                        return new CasPower(baseExpr, exponent);   // 0^-n stays symbolic for limits
                    return new CasRational(BigRational.Pow(br.Value, n));
                }
            }

            if (baseExpr is CasProduct p) {
                // Only integer powers distribute; (2x)^(1/2) stays a lifted power of the whole
                // product.
                if (en.Value.Denominator.IsOne)
                    return DistributeProductPower(p, en.Value.Numerator);
            }

            return MakePowerWithRationalExponent(baseExpr, en.Value);
        }

        return MakePower(baseExpr, exponent);
    }

    private static CasExpression DistributeProductPower(CasProduct p, BigInteger n) {
        BigRational newCoef = BigRational.Pow(p.Coefficient, n);
        var newDict = new Dictionary<CasExpression, CasExpression>(p.Factors.Count);
        foreach (var kv in p.Factors) {
            // Each factor's exponent is multiplied by n, so (2·x^3)^2 gives 4·x^6.
            CasExpression newExp = Scale(new BigRational(n), kv.Value);
            if (newExp is CasRational r && r.Value.Sign == 0) continue;
            newDict[kv.Key] = newExp;
        }
        return MakeProduct(newCoef, newDict);
    }

    // base^r for a rational exponent r — kept lifted inside a unit CasProduct.
    private static CasExpression MakePowerWithRationalExponent(CasExpression baseExpr, BigRational exponent) =>
        new CasProduct(
            BigRational.One,
            new Dictionary<CasExpression, CasExpression> {
                [baseExpr] = new CasRational(exponent)
            });

    private static CasExpression MakePower(CasExpression baseExpr, CasExpression exponent) {
        if (exponent is CasRational r)
            return Power(baseExpr, r);
        return new CasPower(baseExpr, exponent);
    }

    // ------------------------------------------------------ function calls

    /// <summary>Generic function call with a nominal name.</summary>
    public static CasFunction Function(string name, params CasExpression[] args) =>
        new(name, args);

    /// <summary>Natural-logarithm base exponential of <paramref name="arg"/>.</summary>
    public static CasExpression Exp(CasExpression arg) => new CasFunction("exp", arg);

    /// <summary>Natural logarithm of <paramref name="arg"/>.</summary>
    public static CasExpression Log(CasExpression arg) => new CasFunction("log", arg);
}
