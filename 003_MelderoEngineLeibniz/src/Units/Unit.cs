using System.Collections.Immutable;
using System.Numerics;
using System.Text;
using Meldero.Build;
using Meldero.Engine.Leibniz.Numeric;
namespace Meldero.Engine.Leibniz.Units;

/// <summary>
/// An immutable dimension-with-scale unit: an exponent vector (base unit -> rational exponent)
/// plus a decimal scale factor. Exponents produced by unit arithmetic carry no zero entries, so
/// Exponents.Count == 0 means dimensionless. Excluded from obfuscation.
/// Scale factor participates in equality and hash codes.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed class Unit : IEquatable<Unit>
{
    public Unit(ImmutableDictionary<UnitToken, BigRational> exponents, decimal scaleFactor, string displayString)
    {
        Exponents = exponents ?? throw new ArgumentNullException(nameof(exponents));
        ScaleFactor = scaleFactor;
        DisplayString = displayString ?? throw new ArgumentNullException(nameof(displayString));
    }

    /// <summary>The dimensionless unit (exponents empty, scale one).</summary>
    public static Unit Dimensionless { get; } = new(ImmutableDictionary<UnitToken, BigRational>.Empty, 1m, string.Empty);

    /// <summary>Maps base unit tokens to their rational exponents. Key absence means exponent zero.</summary>
    public ImmutableDictionary<UnitToken, BigRational> Exponents { get; }

    /// <summary>Canonical decimal scale factor for this unit.</summary>
    public decimal ScaleFactor { get; }

    /// <summary>Canonical display string (e.g. <c>kg·m^2/s^2</c> for joule).</summary>
    public string DisplayString { get; }

    /// <summary>True when <see cref="Exponents" /> is empty.</summary>
    public bool IsDimensionless => Exponents.Count == 0;

    /// <inheritdoc />
    public bool Equals(Unit? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // Scale takes part in equality, so centimetre and metre differ here even though
        // HasSameDimensionAs treats them as matching.
        return ScaleFactor == other.ScaleFactor
            && ExponentsEqual(Exponents, other.Exponents);
    }

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as Unit);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        var hash = 17;
        // XOR makes the hash independent of enumeration order, which matters because
        // ExponentsEqual ignores order. Equal units therefore hash alike.
        foreach (var (token, exponent) in this.Exponents)
            hash ^= HashCode.Combine(token, exponent);
        return HashCode.Combine(hash, this.ScaleFactor);
    }

    /// <summary>Component-wise comparison of attached exponent vectors alone (tokens and
    /// exponents); equal dimensions are those whose exponent vectors match exactly. Scale factors are
    /// excluded, so metres and centimetres share a dimension.</summary>
    public bool HasSameDimensionAs(Unit other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return ExponentsEqual(this.Exponents, other.Exponents);
    }

    /// <summary>Product of two units: exponent vectors add; scale factors multiply.</summary>
    public Unit Multiply(Unit other)
    {
        ArgumentNullException.ThrowIfNull(other);
        var exponents = CombineExponents(this.Exponents, other.Exponents, subtract: false);
        var scale = this.ScaleFactor * other.ScaleFactor;
        // The display is rebuilt from exponents alone, so the scale factor never shows in the
        // text.
        return new Unit(exponents, scale, ComposeDisplay(exponents));
    }

    /// <summary>Quotient of two units: exponent vectors subtract; scale factors divide.</summary>
    public Unit Divide(Unit other)
    {
        ArgumentNullException.ThrowIfNull(other);
        if (other.ScaleFactor == 0m) throw new DivideByZeroException("Unit scale factor is zero.");
        var exponents = CombineExponents(this.Exponents, other.Exponents, subtract: true);
        var scale = this.ScaleFactor / other.ScaleFactor;
        return new Unit(exponents, scale, ComposeDisplay(exponents));
    }

    /// <summary>Raises this unit to a rational power: scales each exponent by <paramref name="power"/>
    /// and raises the scale factor. <see cref="BigRational.Zero"/> yields <see cref="Dimensionless" />.
    /// Integer powers are computed in <see cref="decimal"/>; other powers go through <see cref="double"/>.</summary>
    public Unit Power(BigRational power)
    {
        // Returning early also resets scale to 1 and the display to empty.
        if (power == BigRational.Zero) return Dimensionless;
        var builder = ImmutableDictionary.CreateBuilder<UnitToken, BigRational>();
        foreach (var (token, exponent) in this.Exponents)
        {
            var scaled = exponent * power;
            if (scaled != BigRational.Zero) builder[token] = scaled;
        }

        var exponents = builder.ToImmutable();
        var scale = DecimalPow(this.ScaleFactor, power);
        return new Unit(exponents, scale, ComposeDisplay(exponents));
    }

    /// <summary>Multiplicative factor converting a quantity expressed in <c>this</c> unit to the same
    /// quantity expressed in <paramref name="target" />. Dimensions must match.</summary>
    public decimal ConversionFactorTo(Unit target)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (!this.HasSameDimensionAs(target))
            throw new EngineException(NumericErrors.Dimension(
                $"Cannot convert '{this.DisplayString}' to '{target.DisplayString}': dimensions differ."));

        if (target.ScaleFactor == 0m) throw new DivideByZeroException("Target unit scale factor is zero.");
        // For a centimetre scale of 0.01 and a metre target scale of 1, the factor is 0.01. In the
        // other direction it is 100.
        return this.ScaleFactor / target.ScaleFactor;
    }

    /// <summary>Returns <see cref="DisplayString" />.</summary>
    public override string ToString() => this.DisplayString;

    private static bool ExponentsEqual(
        ImmutableDictionary<UnitToken, BigRational> a,
        ImmutableDictionary<UnitToken, BigRational> b)
    {
        // A matching count plus per-key lookup is enough only because zero exponents are kept out
        // of the dictionaries. A stored zero would make counts differ for units that are otherwise
        // equal.
        if (a.Count != b.Count) return false;
        foreach (var (token, exponent) in a)
        {
            if (!b.TryGetValue(token, out var other) || other != exponent) return false;
        }

        return true;
    }

    private static ImmutableDictionary<UnitToken, BigRational> CombineExponents(
        ImmutableDictionary<UnitToken, BigRational> left,
        ImmutableDictionary<UnitToken, BigRational> right,
        bool subtract)
    {
        var builder = left.ToBuilder();
        foreach (var (token, rightExponent) in right)
        {
            var signed = subtract ? -rightExponent : rightExponent;
            if (builder.TryGetValue(token, out var existing))
            {
                var sum = existing + signed;
                // Dropping zero sums keeps the no-zero rule, so m·m^-1 ends up with Count 0 and
                // reads as dimensionless.
                if (sum == BigRational.Zero) builder.Remove(token);
                else builder[token] = sum;
            }
            else
            {
                builder[token] = signed;
            }
        }

        return builder.ToImmutable();
    }

    private static string ComposeDisplay(ImmutableDictionary<UnitToken, BigRational> exponents)
    {
        if (exponents.Count == 0) return string.Empty;

        // The ordinal sort makes the text independent of dictionary order. For example, {s:-2,
        // kg:1, m:2} gives kg·m^2/s^2.
        var sorted = exponents.OrderBy(static kv => kv.Key.Symbol, StringComparer.Ordinal).ToArray();
        var positives = new StringBuilder();
        var negatives = new StringBuilder();
        foreach (var (token, exponent) in sorted)
        {
            // Negative exponents are written with their sign flipped, on the right of the slash.
            if (exponent.Sign > 0) AppendFactor(positives, token.Symbol, exponent);
            else AppendFactor(negatives, token.Symbol, -exponent);
        }

        if (negatives.Length == 0) return positives.ToString();
        // With no positive factors the text still has a numerator, giving 1/s.
        if (positives.Length == 0) positives.Append('1');
        return positives.Append('/').Append(negatives).ToString();
    }

    private static void AppendFactor(StringBuilder sb, string symbol, BigRational exponent)
    {
        if (sb.Length > 0) sb.Append('·');
        sb.Append(symbol);
        if (exponent == BigRational.One) return;
        // Integer exponents print as plain invariant-culture digits, while fractional ones are
        // wrapped in parentheses.
        if (exponent.Denominator == BigInteger.One) sb.Append('^').Append(exponent.Numerator.ToString(System.Globalization.CultureInfo.InvariantCulture));
        else sb.Append("^(").Append(exponent.ToString()).Append(')');
    }

    private static decimal DecimalPow(decimal value, BigRational power)
    {
        if (power.Denominator == BigInteger.One)
        {
            // The explicit BigInteger-to-int cast throws OverflowException when the numerator is
            // outside int range.
            var n = (int)power.Numerator;
            if (n == 0) return 1m;
            var mag = Math.Abs(n);
            var pos = 1m;
            // This multiplies once per unit of magnitude, and decimal throws OverflowException if
            // the product exceeds its range.
            for (var i = 0; i < mag; i++) pos *= value;
            // A negative power takes the reciprocal, so 0.01 with n = -2 becomes 1 / 0.0001 =
            // 10000.
            return n > 0 ? pos : 1m / pos;
        }

        // Non-integer powers lose precision through double. A NaN or infinite result makes the
        // decimal cast throw OverflowException.
        return (decimal)Math.Pow((double)value, (double)power);
    }
}
