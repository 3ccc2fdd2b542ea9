/*
 * Defines the CAS node types for products, powers, sums, function calls, order terms and the
 * undefined value, each with value equality, hashing and a total ordering. CompareTo first
 * compares kinds by KindRank (product 2, sum 3, power 4, function 5, order 6, undefined 7), and
 * only same-kind nodes are compared structurally. Sums and products keep their parts in
 * dictionaries keyed by subexpression, so lookups rely on Equals and GetHashCode of the keys. Each
 * also keeps a sorted snapshot of those parts, which gives a deterministic traversal order for
 * CompareTo and for conversion back to IR.
 */
using System.Numerics;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Cas.Ir;

/// <summary>
/// A rational coefficient times base→exponent factors, e.g. 3·x·y² is coefficient 3 with x→1 and
/// y→2. Construction is internal.
/// </summary>
public sealed class CasProduct : CasExpression
{
    private readonly List<KeyValuePair<CasExpression, CasExpression>> _orderedFactors;

    public BigRational Coefficient { get; }
    public IReadOnlyDictionary<CasExpression, CasExpression> Factors { get; }

    internal CasProduct(BigRational coefficient, IReadOnlyDictionary<CasExpression, CasExpression> factors)
    {
        Coefficient = coefficient;
        Factors = factors;
        // The sorted list is taken once at construction and sorted ascending by base. Equal bases
        // cannot occur, because they are dictionary keys.
        _orderedFactors = Factors.ToList();
        _orderedFactors.Sort((a, b) => a.Key.CompareTo(b.Key));
    }

    public IReadOnlyList<KeyValuePair<CasExpression, CasExpression>> OrderedFactors => _orderedFactors;

    internal override int KindRank => 2;

    public override bool Equals(CasExpression? other)
    {
        if (other is not CasProduct p) return false;
        // Factor lookup goes by key, so dictionary insertion order never affects equality.
        if (Coefficient != p.Coefficient || Factors.Count != p.Factors.Count) return false;
        foreach (var kvp in Factors)
        {
            if (!p.Factors.TryGetValue(kvp.Key, out var exp) || !kvp.Value.Equals(exp)) return false;
        }
        return true;
    }

    public override int GetHashCode()
    {
        // XOR over the pairs does not depend on iteration order, which keeps equal products with
        // differently ordered dictionaries on the same hash.
        int h = Coefficient.GetHashCode();
        foreach (var kvp in Factors)
        {
            h ^= HashCode.Combine(kvp.Key.GetHashCode(), kvp.Value.GetHashCode());
        }
        return h;
    }

    public override int CompareTo(CasExpression? other)
    {
        // Products with fewer factors sort first; then bases and exponents are compared pairwise
        // in sorted order.
        if (other is not CasProduct p) return KindRank.CompareTo(other.KindRank);
        int c = _orderedFactors.Count.CompareTo(p._orderedFactors.Count);
        if (c != 0) return c;
        for (int i = 0; i < _orderedFactors.Count; i++)
        {
            c = _orderedFactors[i].Key.CompareTo(p._orderedFactors[i].Key);
            if (c != 0) return c;
            c = _orderedFactors[i].Value.CompareTo(p._orderedFactors[i].Value);
            if (c != 0) return c;
        }
        // The coefficient is the last tie-breaker, so 2·x and 5·x are adjacent and ordered by 2
        // versus 5.
        return Coefficient.CompareTo(p.Coefficient);
    }
}

/// <summary>
/// A base raised to an exponent, both arbitrary expressions. Ordering compares the base first and
/// the exponent only on a tie.
/// </summary>
public sealed class CasPower : CasExpression
{
    public CasExpression Base { get; }
    public CasExpression Exponent { get; }

    internal CasPower(CasExpression baseExpr, CasExpression exponent)
    {
        Base = baseExpr;
        Exponent = exponent;
    }

    internal override int KindRank => 4;

    public override bool Equals(CasExpression? other)
    {
        if (other is not CasPower p) return false;
        return Base.Equals(p.Base) && Exponent.Equals(p.Exponent);
    }

    public override int GetHashCode() => HashCode.Combine(Base, Exponent);

    public override int CompareTo(CasExpression? other)
    {
        if (other is not CasPower p) return KindRank.CompareTo(other.KindRank);
        int c = Base.CompareTo(p.Base);
        return c != 0 ? c : Exponent.CompareTo(p.Exponent);
    }
}

/// <summary>
/// A rational constant plus expression→coefficient terms, e.g. 2x + y + 3 is constant 3 with x→2
/// and y→1.
/// </summary>
public sealed class CasSum : CasExpression
{
    private readonly List<KeyValuePair<CasExpression, BigRational>> _orderedTerms;

    public BigRational Constant { get; }
    public IReadOnlyDictionary<CasExpression, BigRational> Terms { get; }

    internal CasSum(BigRational constant, IReadOnlyDictionary<CasExpression, BigRational> terms)
    {
        Constant = constant;
        Terms = terms;
        // The snapshot is sorted in the opposite direction to products, and that order is the
        // order SumToIr emits terms in.
        _orderedTerms = Terms.ToList();
        // Sort deterministically, descending by CompareTo
        _orderedTerms.Sort((a, b) => b.Key.CompareTo(a.Key));
    }

    public IReadOnlyList<KeyValuePair<CasExpression, BigRational>> OrderedTerms => _orderedTerms;

    internal override int KindRank => 3;

    public override bool Equals(CasExpression? other)
    {
        if (other is not CasSum s) return false;
        if (Constant != s.Constant || Terms.Count != s.Terms.Count) return false;
        foreach (var kvp in Terms)
        {
            if (!s.Terms.TryGetValue(kvp.Key, out var coeff) || kvp.Value != coeff) return false;
        }
        return true;
    }

    public override int GetHashCode()
    {
        int h = Constant.GetHashCode();
        foreach (var kvp in Terms)
        {
            h ^= HashCode.Combine(kvp.Key.GetHashCode(), kvp.Value.GetHashCode());
        }
        return h;
    }

    public override int CompareTo(CasExpression? other)
    {
        // The comparison goes by term count, then key and coefficient pairwise in the descending
        // order, and then by the constant.
        if (other is not CasSum s) return KindRank.CompareTo(other.KindRank);
        int c = _orderedTerms.Count.CompareTo(s._orderedTerms.Count);
        if (c != 0) return c;
        BigRational orderedCoeff;
        for (int i = 0; i < _orderedTerms.Count; i++)
        {
            c = _orderedTerms[i].Key.CompareTo(s._orderedTerms[i].Key);
            if (c != 0) return c;
            orderedCoeff = _orderedTerms[i].Value;
            c = orderedCoeff.CompareTo(s._orderedTerms[i].Value);
            if (c != 0) return c;
        }
        // The constant is compared last, so x + 1 and x + 4 differ only here.
        orderedCoeff = Constant;
        return orderedCoeff.CompareTo(s.Constant);
    }
}

/// <summary>
/// A named function applied to an ordered argument list. The name must be non-empty, but arity is
/// not checked.
/// </summary>
public sealed class CasFunction : CasExpression
{
    public string Name { get; }
    public IReadOnlyList<CasExpression> Args { get; }

    public CasFunction(string name, IReadOnlyList<CasExpression> args)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(args);
        Name = name;
        Args = args;
    }

    /// <summary>
    /// Convenience form that wraps one argument in a one-element array.
    /// </summary>
    public CasFunction(string name, CasExpression arg)
        : this(name, new CasExpression[] { arg }) { }

    internal override int KindRank => 5;

    public override bool Equals(CasExpression? other)
    {
        if (other is not CasFunction f) return false;
        if (!string.Equals(Name, f.Name, StringComparison.Ordinal) || Args.Count != f.Args.Count) return false;
        for (int i = 0; i < Args.Count; i++)
        {
            if (!Args[i].Equals(f.Args[i])) return false;
        }
        return true;
    }

    public override int GetHashCode()
    {
        var h = new HashCode();
        // The name is hashed ordinally to match the ordinal comparison in Equals.
        h.Add(Name, StringComparer.Ordinal);
        foreach (var arg in Args) h.Add(arg);
        return h.ToHashCode();
    }

    public override int CompareTo(CasExpression? other)
    {
        // Ordering is by ordinal name first, then arity, then the arguments left to right.
        if (other is not CasFunction f) return KindRank.CompareTo(other.KindRank);
        int c = string.CompareOrdinal(Name, f.Name);
        if (c != 0) return c;
        c = Args.Count.CompareTo(f.Args.Count);
        if (c != 0) return c;
        for (int i = 0; i < Args.Count; i++)
        {
            c = Args[i].CompareTo(f.Args[i]);
            if (c != 0) return c;
        }
        return 0;
    }
}

/// <summary>
/// Landau order term O((Variable − Center)^Order) with a non-negative int exponent.
/// </summary>
public sealed class CasOrder : CasExpression
{
    public string Variable { get; }
    public CasExpression Center { get; }
    public int Order { get; }

    public CasOrder(string variable, CasExpression center, int order)
    {
        ArgumentException.ThrowIfNullOrEmpty(variable);
        ArgumentNullException.ThrowIfNull(center);
        // Order 0 is accepted, so O(1) can be represented.
        if (order < 0) throw new ArgumentOutOfRangeException(nameof(order), "Order term exponent must be non-negative.");
        Variable = variable;
        Center = center;
        Order = order;
    }

    internal override int KindRank => 6;

    public override bool Equals(CasExpression? other)
    {
        if (other is not CasOrder o) return false;
        return string.Equals(Variable, o.Variable, StringComparison.Ordinal) && Center.Equals(o.Center) && Order == o.Order;
    }

    public override int GetHashCode() => HashCode.Combine(Variable, Center, Order);

    public override int CompareTo(CasExpression? other)
    {
        // Comparison checks the variable, then the exponent, and only then the center, so O(x^2)
        // sorts before O(x^3) whatever their centers.
        if (other is not CasOrder o) return KindRank.CompareTo(other.KindRank);
        int c = string.CompareOrdinal(Variable, o.Variable);
        if (c != 0) return c;
        c = Order.CompareTo(o.Order);
        if (c != 0) return c;
        return Center.CompareTo(o.Center);
    }

    /// <summary>
    /// Widens the int order for BigRational construction in the bridge.
    /// </summary>
    public static BigInteger AsBigInteger(int value) => value;
}

/// <summary>
/// Singleton undefined value. The private constructor leaves Instance as the only object.
/// </summary>
public sealed class CasUndefined : CasExpression
{
    public static readonly CasUndefined Instance = new CasUndefined();

    private CasUndefined() { }

    internal override int KindRank => 7;

    public override bool Equals(CasExpression? other) => other is CasUndefined;

    /// <summary>
    /// Every instance is equal, so a constant hash built from the kind rank is enough.
    /// </summary>
    public override int GetHashCode() => KindRank;

    public override int CompareTo(CasExpression? other)
    {
        if (other is not CasUndefined) return KindRank.CompareTo(other.KindRank);
        return 0;
    }

    public override string ToString() => "undefined";
}
