using System.Numerics;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Cas.Ir;

/// <summary>
/// Exact-rational numeric constant leaf, wrapping a
/// <see cref="BigRational"/>. Provides the canonical zero (<see cref="Zero"/>),
/// one (<see cref="One"/>), and minus-one (<see cref="MinusOne"/>) singletons.
/// </summary>
public sealed class CasRational : CasExpression {
    public BigRational Value { get; }

    public static readonly CasRational Zero     = new(BigRational.Zero);
    public static readonly CasRational One      = new(BigRational.One);
    public static readonly CasRational MinusOne = new(BigRational.MinusOne);

    public CasRational(BigRational value) { Value = value; }

    public bool IsZero => Value.Sign == 0;
    public override bool IsRational => true;

    // Numeric constants sort ahead of every symbolic kind.
    internal override int KindRank => 0;

    /// <summary>
    /// Equality is by value, so two separately built instances with the same value are equal and
    /// hash alike.
    /// </summary>
    public override bool Equals(CasExpression? other) =>
        other is CasRational r && Value == r.Value;

    public override int GetHashCode() => Value.GetHashCode();

    public override int CompareTo(CasExpression? other) {
        // A mixed-kind comparison orders by KindRank alone; other must be non-null or this throws.
        if (other is not CasRational r)
            return KindRank.CompareTo(other!.KindRank);
        return Value.CompareTo(r.Value);
    }
}
