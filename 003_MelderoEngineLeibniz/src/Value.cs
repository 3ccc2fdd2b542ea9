/*
 * Wraps one datum of a given ValueKind with its Provenance in an immutable struct. Decimals sit in
 * their own field, every other payload sits in a single object slot, and Missing carries none.
 * Factories pair each payload with its kind, and typed accessors check the kind before casting,
 * throwing a Mismatch error otherwise. WithProvenance copies the payload under new provenance.
 */
using System.Numerics;
using Meldero.Build;
using Meldero.Engine.Leibniz.Numeric;
using MathNet.Numerics.LinearAlgebra;

namespace Meldero.Engine.Leibniz;

/// <summary>
/// The engine's universal value: an immutable, strongly-typed cell with explicit provenance.
/// Every flavour of datum the engine can hold is one of these kinds; reading a value as a kind
/// it is not is a <see cref="Mismatch"/> error, never a silent coercion.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public readonly struct Value
{
    /// <summary>
    /// Null for Decimal and Missing; value-type payloads such as Complex, TimeSpan and bool are
    /// boxed here and unboxed by the accessors according to Kind.
    /// </summary>
    private readonly object? _ref;      // BigInteger / Complex / BigRational / Matrix / Bag / DateTimeOffset / TimeSpan / string / bool
    /// <summary>
    /// Stays zero for every kind other than Decimal.
    /// </summary>
    private readonly decimal _decimal;  // kept unboxed for the common case

    /// <summary>
    /// Private, so outside code can pair a kind with a payload only through a factory; the defaults
    /// leave both slots empty, which is what Missing needs.
    /// </summary>
    private Value(ValueKind kind, Provenance provenance, object? @ref = null, decimal dec = 0m)
    {
        Kind = kind;
        Provenance = provenance;
        _ref = @ref;
        _decimal = dec;
    }

    public ValueKind Kind { get; }
    public Provenance Provenance { get; }

    /// <summary>
    /// Every accessor tests Kind first and attempts no conversion: Value.Decimal(1.5m).AsBigInteger
    /// throws "Value is a Decimal; cannot read it as BigInteger."
    /// </summary>
    public decimal AsDecimal => Kind is ValueKind.Decimal ? _decimal : throw Mismatch(ValueKind.Decimal);
    public BigInteger AsBigInteger => Kind is ValueKind.BigInteger ? (BigInteger)_ref! : throw Mismatch(ValueKind.BigInteger);
    public Complex AsComplex => Kind is ValueKind.Complex ? (Complex)_ref! : throw Mismatch(ValueKind.Complex);
    public BigRational AsRational => Kind is ValueKind.Rational ? (BigRational)_ref! : throw Mismatch(ValueKind.Rational);
    public Matrix<double> AsMatrix => Kind is ValueKind.Matrix ? (Matrix<double>)_ref! : throw Mismatch(ValueKind.Matrix);
    public IReadOnlyList<Value> AsBag => Kind is ValueKind.Bag ? (IReadOnlyList<Value>)_ref! : throw Mismatch(ValueKind.Bag);
    public DateTimeOffset AsDate => Kind is ValueKind.Date ? (DateTimeOffset)_ref! : throw Mismatch(ValueKind.Date);
    public TimeSpan AsDuration => Kind is ValueKind.Duration ? (TimeSpan)_ref! : throw Mismatch(ValueKind.Duration);
    public string AsText => Kind is ValueKind.Text ? (string)_ref! : throw Mismatch(ValueKind.Text);
    public bool AsBool => Kind is ValueKind.Bool ? (bool)_ref! : throw Mismatch(ValueKind.Bool);

    /// <summary>
    /// A null provenance argument becomes Provenance.None, so every factory-built value has a
    /// provenance.
    /// </summary>
    public static Value Decimal(decimal v, Provenance? provenance = null) => new(ValueKind.Decimal, provenance ?? Provenance.None, dec: v);
    public static Value BigInteger(BigInteger v, Provenance? provenance = null) => new(ValueKind.BigInteger, provenance ?? Provenance.None, @ref: v);
    public static Value Complex(Complex v, Provenance? provenance = null) => new(ValueKind.Complex, provenance ?? Provenance.None, @ref: v);
    public static Value Rational(BigRational v, Provenance? provenance = null) => new(ValueKind.Rational, provenance ?? Provenance.None, @ref: v);
    /// <summary>
    /// Null reference payloads are rejected here, so AsMatrix, AsBag and AsText never return null
    /// for a value of their kind; value-type payloads need no check.
    /// </summary>
    public static Value Matrix(Matrix<double> v, Provenance? provenance = null) => new(ValueKind.Matrix, provenance ?? Provenance.None, @ref: v ?? throw new ArgumentNullException(nameof(v)));
    public static Value Bag(IReadOnlyList<Value> v, Provenance? provenance = null) => new(ValueKind.Bag, provenance ?? Provenance.None, @ref: v ?? throw new ArgumentNullException(nameof(v)));
    public static Value Date(DateTimeOffset v, Provenance? provenance = null) => new(ValueKind.Date, provenance ?? Provenance.None, @ref: v);
    public static Value Duration(TimeSpan v, Provenance? provenance = null) => new(ValueKind.Duration, provenance ?? Provenance.None, @ref: v);
    public static Value Text(string v, Provenance? provenance = null) => new(ValueKind.Text, provenance ?? Provenance.None, @ref: v ?? throw new ArgumentNullException(nameof(v)));
    public static Value Bool(bool v, Provenance? provenance = null) => new(ValueKind.Bool, provenance ?? Provenance.None, @ref: v);
    /// <summary>
    /// Has no payload, so every typed accessor on it throws a Mismatch error.
    /// </summary>
    public static Value Missing(Provenance? provenance = null) => new(ValueKind.Missing, provenance ?? Provenance.None);

    /// <summary>
    /// Copies both slots unchanged, so a matrix or bag payload is shared with the original value
    /// rather than cloned.
    /// </summary>
    public Value WithProvenance(Provenance provenance) => new(Kind, provenance, _ref, _decimal);

    /// <summary>
    /// Returns the exception instead of throwing it, so the accessors can use it inside a throw
    /// expression.
    /// </summary>
    private System.InvalidOperationException Mismatch(ValueKind requested)
        => new($"Value is a {Kind}; cannot read it as {requested}.");
}
