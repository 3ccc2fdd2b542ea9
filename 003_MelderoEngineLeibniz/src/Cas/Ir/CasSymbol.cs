namespace Meldero.Engine.Leibniz.Cas.Ir;

/// <summary>
/// Nominal symbolic variable / constant. Names are arbitrary (no closed
/// alphabet). Equality is ordinal string equality — case-sensitive so
/// <c>x</c> ≠ <c>X</c>.
/// </summary>
public sealed class CasSymbol : CasExpression {
    public string Name { get; }

    public CasSymbol(string name) {
        // An empty or null name is rejected, so every symbol has a non-empty name to compare and
        // hash.
        ArgumentException.ThrowIfNullOrEmpty(name);
        Name = name;
    }

    internal override int KindRank => 1;

    public override bool Equals(CasExpression? other) =>
        other is CasSymbol s && string.Equals(Name, s.Name, StringComparison.Ordinal);

    public override int GetHashCode() => Name.GetHashCode(StringComparison.Ordinal);

    public override int CompareTo(CasExpression? other) {
        // Symbols sort after rationals (rank 0 vs 1) and among themselves ordinally, so "X" sorts
        // before "x".
        if (other is not CasSymbol s)
            return KindRank.CompareTo(other!.KindRank);
        return string.CompareOrdinal(Name, s.Name);
    }
}
