using System;
using System.Collections.Generic;
using System.Numerics;

namespace Meldero.Engine.Leibniz.Numeric;

/// <summary>
/// A measurement uncertainty value per Reference/Leibniz.md &#167;3.4 — the
/// measurement noise (sigma) <b>paired with its distribution family</b>. Sigma
/// without a declared distribution is meaningless (normal? uniform? Cauchy?),
/// so the two travel together as one readonly value. Call
/// <see cref="None"/> for a deterministic measurement carrying zero sigma.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public readonly partial struct MeasurementUncertainty<T> : IEquatable<MeasurementUncertainty<T>>
    where T : INumber<T>
{
    /// <summary>The measurement noise (standard deviation, or the sigma
    /// equivalent for non-normal families).</summary>
    public T Sigma { get; }

    /// <summary>The uncertainty distribution attached to this measurement.
    /// </summary>
    public Distribution Distribution { get; }

    /// <inheritdoc/>
    public bool Equals(MeasurementUncertainty<T> other)
        => EqualityComparer<T>.Default.Equals(Sigma, other.Sigma) && Distribution == other.Distribution;

    /// <inheritdoc/>
    public override bool Equals(object? obj)
        => obj is MeasurementUncertainty<T> other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(Sigma, Distribution);

    /// <param name="left">Left operand.</param>
    /// <param name="right">Right operand.</param>
    public static bool operator ==(MeasurementUncertainty<T> left, MeasurementUncertainty<T> right)
        => left.Equals(right);

    /// <inheritdoc cref="op_Equality(MeasurementUncertainty{T}, MeasurementUncertainty{T})"/>
    public static bool operator !=(MeasurementUncertainty<T> left, MeasurementUncertainty<T> right)
        => !left.Equals(right);

    /// <inheritdoc/>
    public override string ToString() => $"±{Sigma} ({Distribution})";
}
