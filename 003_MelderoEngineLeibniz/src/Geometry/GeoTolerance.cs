/*
 * Decides whether decimal geometry quantities count as zero, using a threshold that grows with the
 * size of the coordinates involved. Epsilon takes the larger of a relative and an absolute bound,
 * and Sign classifies a value against it. The point tests pass Sign a scale taken from Magnitude.
 */
namespace Meldero.Engine.Leibniz.Geometry;

public sealed class GeoTolerance
{
    public const decimal DefaultRelativeEpsilon = 0.000000000001m;
    public const decimal DefaultAbsoluteEpsilon = 0.0000000000000001m;

    public static GeoTolerance Default { get; } = new(DefaultRelativeEpsilon, DefaultAbsoluteEpsilon);

    public GeoTolerance(decimal relativeEpsilon = DefaultRelativeEpsilon, decimal absoluteEpsilon = DefaultAbsoluteEpsilon)
    {
        if (relativeEpsilon < 0m) throw new ArgumentOutOfRangeException(nameof(relativeEpsilon));
        if (absoluteEpsilon < 0m) throw new ArgumentOutOfRangeException(nameof(absoluteEpsilon));
        RelativeEpsilon = relativeEpsilon;
        AbsoluteEpsilon = absoluteEpsilon;
    }

    public decimal RelativeEpsilon { get; }
    public decimal AbsoluteEpsilon { get; }

    public decimal Epsilon(decimal scale)
    {
        var relative = RelativeEpsilon * Math.Abs(scale);
        // For scale 1000 the relative bound 0.000000001 exceeds the absolute one, so it is used;
        // for scale 0 only the absolute bound remains.
        return relative > AbsoluteEpsilon ? relative : AbsoluteEpsilon;
    }

    public int Sign(decimal value, decimal scale)
    {
        var epsilon = Epsilon(scale);
        if (value > epsilon) return 1;
        if (value < -epsilon) return -1;
        return 0;
    }

    public bool IsZero(decimal value, decimal scale) => Sign(value, scale) == 0;
    public bool Coincident(GeoVec2 a, GeoVec2 b) => Sign(a.DistanceTo(b), Magnitude(a, b)) == 0;

    public bool Collinear(GeoVec2 a, GeoVec2 b, GeoVec2 c)
    {
        var area = (b - a).Cross(c - a);
        var scale = Magnitude(a, b, c);
        // The cross product grows with the square of the coordinates, so the scale is squared to
        // match.
        var areaScale = scale * scale;
        return Sign(area, areaScale) == 0;
    }

    public static decimal Magnitude(params GeoVec2[] points)
    {
        // Starting at 1 keeps the scale at 1 or above for small coordinates.
        decimal max = 1m;
        foreach (var p in points)
        {
            var x = Math.Abs(p.X);
            var y = Math.Abs(p.Y);
            if (x > max) max = x;
            if (y > max) max = y;
        }
        return max;
    }
}
