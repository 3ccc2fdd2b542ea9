using System;
using System.Collections.Generic;
using System.Numerics;

namespace Meldero.Engine.Leibniz.Numeric;

/// <summary>
/// A measured quantity per Reference/Leibniz.md &#167;3.4 — a <c>value</c>
/// paired with the <c>uncertainty</c> describing its measurement noise. The
/// generic <c>&lt;T: INumber&lt;T&gt;&gt;</c> lets Leibniz wrap exact
/// measurements as well as ordinary floating measurements.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public readonly struct Measured<T> : IEquatable<Measured<T>> 
    where T : INumber<T>
{
    /// <summary>The measured value (best estimate).</summary>
    public T Value { get; }

    /// <summary>The uncertainty attached to this measurement (sigma +
    /// distribution family, Leibniz.md &#167;3.4). Bundled — construction
    /// takes exactly this, making a sigma without its distribution
    /// unrepresentable.</summary>
    public MeasurementUncertainty<T> Uncertainty { get; }

    /// <summary>Constructs a measurement from its value and uncertainty.</summary>
    public Measured(T value, MeasurementUncertainty<T> uncertainty)
    {
        Value = value;
        Uncertainty = uncertainty;
    }

    /// <summary>Convenience constructor when you have the sigma and need to
    /// choose a distribution (the common path: measured value + its noise).
    /// </summary>
    public Measured(T value, T sigma, Distribution distribution = Distribution.Normal) :
        this(value, new MeasurementUncertainty<T>(sigma, distribution))
    {
    }

    /// <summary>Convenience constructor when the measurement is exact
    /// (<see cref="MeasurementUncertainty{T}.None"/>).</summary>
    public Measured(T value) : this(value, MeasurementUncertainty<T>.None)
    {
    }

    /// <summary>The sigma of this measurement.</summary>
    public T Sigma => Uncertainty.Sigma;

    /// <summary>The distribution family, convenience accessor.</summary>
    public Distribution Distribution => Uncertainty.Distribution;

    /// <summary>Relative sigma (sigma/|value|), the scale-free noise level;
    /// zero when the value is zero.</summary>
    private static double RelativeSigma(Measured<T> m)
    {
        // CreateChecked throws when T cannot be represented as a double.
        var v = double.CreateChecked(m.Value);
        var s = double.CreateChecked(m.Uncertainty.Sigma);
        // A zero value returns 0 rather than dividing by zero, even when sigma is nonzero.
        return v != 0.0 ? s / Math.Abs(v) : 0.0;
    }

    public bool Equals(Measured<T> other)
        => EqualityComparer<T>.Default.Equals(Value, other.Value) && 
            Uncertainty.Equals(other.Uncertainty);

    public override bool Equals(object? obj)
        => obj is Measured<T> other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Value, Uncertainty);

    public static bool operator ==(Measured<T> left, Measured<T> right) => left.Equals(right);

    public static bool operator !=(Measured<T> left, Measured<T> right) => !left.Equals(right);

    /// <summary>
    /// The output shows only sigma, so measurements with different distributions can print the same
    /// text.
    /// </summary>
    public override string ToString() => $"{Value} ± {Uncertainty.Sigma}";
}
