using System;

namespace Meldero.Engine.Leibniz.Cas.Ir
{
    /// <summary>
    /// Immutable algebraic node with structural equality, hashing and a total order.
    /// </summary>
    public abstract class CasExpression : IEquatable<CasExpression>
    {
        public abstract bool Equals(CasExpression other);

        /// <summary>
        /// Abstract override makes every node supply a hash that agrees with its structural Equals.
        /// </summary>
        public abstract override int GetHashCode();

        /// <summary>Total deterministic order over the whole IR.</summary>
        public abstract int CompareTo(CasExpression other);

        /// <summary>Variant rank; orders kinds before any same-kind payload compare.</summary>
        internal abstract int KindRank { get; }

        /// <summary>
        /// True when this node is an exact rational.
        /// </summary>
        public virtual bool IsRational => false;

        /// <summary>
        /// Null or non-expression arguments fail the pattern and give false; every expression goes
        /// to the typed structural Equals.
        /// </summary>
        public override bool Equals(object obj) => obj is CasExpression e && Equals(e);
    }
}
