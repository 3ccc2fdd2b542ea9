namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>
/// Immutable decimal 2-vector over R^2. All math stays in decimal;
/// Sqrt is the decimal square root in GeoMath.
/// </summary>
public readonly record struct GeoVec2(decimal X, decimal Y)
{
    /// <summary>The origin (0, 0).</summary>
    public static GeoVec2 Origin { get; } = new(0m, 0m);

    /// <summary>Component-wise sum.</summary>
    public static GeoVec2 operator +(GeoVec2 a, GeoVec2 b)
        => new(a.X + b.X, a.Y + b.Y);

    /// <summary>Component-wise difference.</summary>
    public static GeoVec2 operator -(GeoVec2 a, GeoVec2 b)
        => new(a.X - b.X, a.Y - b.Y);

    /// <summary>Additive inverse.</summary>
    public static GeoVec2 operator -(GeoVec2 a)
        => new(-a.X, -a.Y);

    /// <summary>Scalar multiple.</summary>
    public static GeoVec2 operator *(GeoVec2 a, decimal scalar)
        => new(a.X * scalar, a.Y * scalar);

    /// <summary>Scalar multiple (scalar on the left).</summary>
    public static GeoVec2 operator *(decimal scalar, GeoVec2 a)
        => new(a.X * scalar, a.Y * scalar);

    /// <summary>Component-wise sum (named method; interop with op_Addition).</summary>
    public static GeoVec2 Add(GeoVec2 a, GeoVec2 b) => a + b;

    /// <summary>Component-wise difference (named method; interop with op_Subtraction).</summary>
    public static GeoVec2 Subtract(GeoVec2 a, GeoVec2 b) => a - b;

    /// <summary>Additive inverse (named method; interop with op_UnaryNegation).</summary>
    public static GeoVec2 Negate(GeoVec2 a) => -a;

    /// <summary>Scalar multiple (named method; interop with op_Multiply).</summary>
    public static GeoVec2 Multiply(GeoVec2 a, decimal scalar) => a * scalar;

    /// <summary>Dot product.</summary>
    public decimal Dot(GeoVec2 other) => X * other.X + Y * other.Y;

    /// <summary>2D cross product (z component of the 3D cross).</summary>
    public decimal Cross(GeoVec2 other) => X * other.Y - Y * other.X;

    /// <summary>Squared Euclidean length (exact, no sqrt).</summary>
    public decimal LengthSquared => X * X + Y * Y;

    /// <summary>Euclidean length (decimal sqrt).</summary>
    public decimal Length => GeoMath.Sqrt(LengthSquared);

    /// <summary>Squared distance to another point (exact).</summary>
    public decimal DistanceSquaredTo(GeoVec2 other)
        => (this - other).LengthSquared;

    /// <summary>Distance to another point (decimal sqrt).</summary>
    public decimal DistanceTo(GeoVec2 other) => (this - other).Length;

    /// <summary>Perpendicular: (-Y, X).</summary>
    public GeoVec2 Perp => new(-Y, X);

    /// <summary>
    /// Returns the unit vector with the same direction, false if this vector
    /// has zero length (direction undefined). Callers must guard the
    /// undefined-direction case explicitly.
    /// </summary>
    public bool TryNormalize(out GeoVec2 unit)
    {
        // Length squares each component in decimal. Components above about 2.8e14 in magnitude
        // overflow and throw OverflowException, and components below about 1e-14 square to zero.
        var length = Length;
        // Because of that rounding, a very short nonzero vector can also report zero length and
        // return false.
        if (length == 0m)
        {
            // The default is the origin, not a direction, so it must not be used when false is
            // returned.
            unit = default;
            return false;
        }

        // For example, (3, 4) has length 5 and gives (0.6, 0.8) exactly. When the square root is
        // not exact, the result's length is only close to 1.
        unit = new GeoVec2(X / length, Y / length);
        return true;
    }

    /// <summary>Human-readable "(x, y)" formatted via GeoMath.</summary>
    public override string ToString() => $"({GeoMath.Format(X)}, {GeoMath.Format(Y)})";
}
