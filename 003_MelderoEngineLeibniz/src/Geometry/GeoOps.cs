namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>Constructions and measurements over the exact foundation.
/// Nothing here is allowed to divide by a decimal that has not been sign-tested against <see cref="GeoTolerance"/>.</summary>
public static class GeoOps
{
    /// <summary>Normalised line equation through two distinct points (any line is representable; no near-vertical/horizontal special cases anywhere below).</summary>
    public static GeoLineEquation LineEquation(GeoVec2 a, GeoVec2 b, GeoTolerance tol)
    {
        // The normal is (dy, -dx) with c chosen so that nx*x + ny*y + c = 0 at a; for a=(0,0),
        // b=(2,0) it gives (0,-2,0) before normalising.
        decimal nx = b.Y - a.Y, ny = a.X - b.X, c = -(nx * a.X + ny * a.Y);
        decimal len = GeoMath.Sqrt(nx * nx + ny * ny);
        decimal scale = GeoTolerance.Magnitude([a, b]);
        // An all-zero triple marks a coincident pair, and returning it here keeps the division
        // below from running with len near zero.
        if (tol.Sign(len, scale) == 0) return new(0m, 0m, 0m); // degenerate (coincident) pair; callers check validity separately
        nx /= len; ny /= len; c /= len;
        // canonicalise sign so the printed equation doesn't flip between runs on equal inputs
        int signDir = tol.Sign(nx, 1m);
        // Normalisation leaves two sign choices; this picks nx > 0, or ny > 0 when nx is zero, so
        // (0,-1,0) from the example above becomes (0,1,0).
        if (signDir < 0 || (signDir == 0 && tol.Sign(ny, 1m) < 0)) { nx = -nx; ny = -ny; c = -c; }
        return new(nx, ny, c);
    }

    /// <summary>Slope of the line through two points, or "undefined" for a vertical line (cannot be represented as a decimal without losing Euclid-level exactness).</summary>
    public static GeoSlope Slope(GeoVec2 a, GeoVec2 b, GeoTolerance tol)
    {
        decimal dx = b.X - a.X;
        decimal scale = GeoTolerance.Magnitude([a, b]);
        // The flag marks a vertical line, and its value of 0 is only a placeholder; the division
        // runs only when dx is clearly non-zero at the points' scale.
        return tol.Sign(dx, scale) == 0 ? new GeoSlope(true, 0m) : new GeoSlope(false, (b.Y - a.Y) / dx);
    }

    public static GeoVec2 Midpoint(GeoVec2 a, GeoVec2 b) => (a + b) * 0.5m;

    // --- constructions ---

    /// <summary>Line through <paramref name="point"/> perpendicular to the line defined by <paramref name="direction"/>.</summary>
    public static bool TryPerpendicularLine(GeoVec2 point, GeoVec2 direction, out GeoFigure line)
    {
        // A zero direction cannot be normalised, so the method reports failure instead of building
        // a line through two equal points.
        if (!direction.TryNormalize(out var n)) { line = null!; return false; }
        line = GeoFigure.Line(point, point + n.Perp);
        return true;
    }

    /// <summary>Line through <paramref name="point"/> parallel to direction.</summary>
    public static bool TryParallelLine(GeoVec2 point, GeoVec2 direction, out GeoFigure line)
    {
        if (!direction.TryNormalize(out var d)) { line = null!; return false; }
        line = GeoFigure.Line(point, point + d);
        return true;
    }

    /// <summary>Perpendicular bisector of segment <paramref name="a"/>-<paramref name="b"/>.</summary>
    public static bool TryPerpendicularBisector(GeoVec2 a, GeoVec2 b, out GeoFigure line)
    {
        GeoVec2 d = b - a;
        // Coincident endpoints have no bisector; the check runs before the midpoint is used.
        if (!d.TryNormalize(out var n)) { line = null!; return false; }
        GeoVec2 mid = Midpoint(a, b);
        line = GeoFigure.Line(mid, mid + n.Perp);
        return true;
    }

    /// <summary>Foot of perpendicular from <paramref name="point"/> onto the infinite line through <paramref name="lineA"/>, <paramref name="lineB"/>.</summary>
    public static bool TryFootOfPerpendicular(GeoVec2 point, GeoVec2 lineA, GeoVec2 lineB, GeoTolerance tol, out GeoVec2 foot)
    {
        ArgumentNullException.ThrowIfNull(tol);
        GeoVec2 dir = lineB - lineA;
        decimal dirLen2 = dir.LengthSquared;
        decimal scale = GeoTolerance.Magnitude([point, lineA, lineB]);
        // Squared lengths are compared against scale squared so the test stays dimensionally
        // consistent with the quantity being tested.
        if (tol.Sign(dirLen2, scale * scale) == 0) { foot = default; return false; }
        // t is the projection parameter along dir; for point (1,1) and the line from (0,0) to
        // (2,0), t = 2/4 = 0.5 and the foot is (1,0).
        decimal t = (point - lineA).Dot(dir) / dirLen2;
        foot = lineA + t * dir;
        return true;
    }

    public static bool TryPointLineDistance(GeoVec2 point, GeoVec2 lineA, GeoVec2 lineB, GeoTolerance tol, out decimal distance)
    {
        // A degenerate line has no foot, so the distance is reported as unavailable instead of 0.
        if (!TryFootOfPerpendicular(point, lineA, lineB, tol, out var foot)) { distance = 0m; return false; }
        distance = point.DistanceTo(foot);
        return true;
    }

    /// <summary>Angle at <paramref name="vertex"/> formed by <paramref name="a"/>-<paramref name="vertex"/>-<paramref name="b"/>, in radians, [0, π].</summary>
    public static bool TryAngleAtVertex(GeoVec2 a, GeoVec2 vertex, GeoVec2 b, GeoTolerance tol, out decimal radians)
    {
        GeoVec2 u = a - vertex, w = b - vertex;
        decimal scale = GeoTolerance.Magnitude([a, vertex, b]);
        // Either arm having zero length leaves the angle undefined.
        if (tol.Sign(u.Length, scale) == 0 || tol.Sign(w.Length, scale) == 0) { radians = 0m; return false; }
        decimal cross = u.Cross(w), dot = u.Dot(w);
        // Taking |cross| keeps the result in [0, π] whatever the order of a and b; the dot product
        // alone would lose precision near 0 and π.
        radians = GeoMath.Atan2(decimal.Abs(cross), dot); // [0, π]
        return true;
    }

    /// <summary>π − θ in radians, the supplement of <paramref name="radians"/>.</summary>
    public static decimal Supplementary(decimal radians) => 3.1415926535897932384626433833m - radians;

    /// <summary>True when <paramref name="point"/> lies on the infinite line through <paramref name="lineA"/>, <paramref name="lineB"/> (defined vs undefined between incidence theorems).</summary>
    public static bool IncidentOnLine(GeoVec2 point, GeoVec2 lineA, GeoVec2 lineB, GeoTolerance tol) =>
        tol.Collinear(lineA, lineB, point);

    /// <summary>True when <paramref name="point"/> lies on the circle boundary through <paramref name="center"/> with radius <paramref name="radius"/> (incidence with a curve).</summary>
    public static bool IncidentOnCircle(GeoVec2 point, GeoVec2 center, decimal radius, GeoTolerance tol)
    {
        // The radius joins the scale so that a large circle around points near the origin still
        // gets a proportional tolerance.
        decimal scale = Math.Max(decimal.Abs(radius), GeoTolerance.Magnitude([point, center]));
        return tol.Sign(point.DistanceTo(center) - radius, scale) == 0;
    }

    // --- intersections ---
    public static LineLineResult IntersectLines(GeoVec2 a1, GeoVec2 b1, GeoVec2 a2, GeoVec2 b2, GeoTolerance tol)
    {
        GeoVec2 d1 = b1 - a1, d2 = b2 - a2;
        decimal scale = GeoTolerance.Magnitude([a1, b1]);
        decimal scale2 = GeoTolerance.Magnitude([a2, b2]);
        // Each line is tested for degeneracy at its own scale, so a short line far from the other
        // line is not rejected.
        if (tol.Sign(d1.LengthSquared, scale * scale) == 0 || tol.Sign(d2.LengthSquared, scale2 * scale2) == 0)
            return new(GeoValidity.Degenerate, default);
        decimal cross = d1.Cross(d2);
        decimal allScale = GeoTolerance.Magnitude([a1, b1, a2, b2]);
        // The cross product is an area-like quantity, so it is compared against the squared scale
        // of all four points.
        if (tol.Sign(cross, allScale * allScale) == 0) return new(GeoValidity.Undefined, default); // parallel
        // t is taken along the first line; for a1=(0,0), d1=(2,0) and a second line x=1, t = 0.5
        // and the point is (1,0).
        decimal t = (a2 - a1).Cross(d2) / cross;
        return new(GeoValidity.Defined, a1 + t * d1);
    }

    public static TwoPointResult IntersectLineCircle(GeoVec2 a, GeoVec2 b, GeoVec2 center, decimal radius, GeoTolerance tol)
    {
        GeoVec2 d = b - a;
        decimal scale = GeoTolerance.Magnitude([a, b]);
        if (tol.Sign(d.LengthSquared, scale * scale) == 0) return TwoPointResult.Degenerate;
        // The return value is not checked because the degeneracy test above has already ruled out
        // a zero direction.
        d.TryNormalize(out var dir);
        decimal t = (center - a).Dot(dir);
        GeoVec2 closest = a + t * dir;
        decimal distToLine = center.DistanceTo(closest);
        decimal argScale = Math.Max(decimal.Abs(radius), GeoTolerance.Magnitude([a, b, center]));
        int cmp = tol.Sign(distToLine - radius, argScale);
        if (cmp > 0) return TwoPointResult.Undefined;
        // A tangent gives one point, repeated in both slots so callers can always read two points.
        if (cmp == 0) return new(GeoValidity.Defined, 1, closest, closest);

        // When cmp is below zero the radius is larger than the distance, so the radicand is
        // positive.
        decimal halfChord = GeoMath.Sqrt(radius * radius - distToLine * distToLine);
        GeoVec2 p1 = closest - halfChord * dir, p2 = closest + halfChord * dir;
        return new(GeoValidity.Defined, 2, p1, p2);
    }

    public static TwoPointResult IntersectCircles(GeoVec2 c1, decimal r1, GeoVec2 c2, decimal r2, GeoTolerance tol)
    {
        decimal d = c1.DistanceTo(c2);
        decimal scale = Math.Max(Math.Max(decimal.Abs(r1), decimal.Abs(r2)), GeoTolerance.Magnitude([c1, c2]));
        // Concentric circles are degenerate only when their radii are equal, which makes them the
        // same circle; otherwise they never meet.
        if (tol.Sign(d, scale) == 0)
            return tol.Sign(r1 - r2, scale) == 0 ? TwoPointResult.Degenerate : TwoPointResult.Undefined;
        decimal sum = r1 + r2, diff = decimal.Abs(r1 - r2);
        int cmpOut = tol.Sign(d - sum, scale), cmpIn = tol.Sign(d - diff, scale);
        // Circles that are too far apart or nested inside each other have no common point.
        if (cmpOut > 0 || cmpIn < 0) return TwoPointResult.Undefined;

        // a is the distance from c1 to the chord's foot; for d=4, r1=3, r2=3 it gives a=2.
        decimal a = (d * d + r1 * r1 - r2 * r2) / (2m * d);
        GeoVec2 unit = (c2 - c1) * (decimal.One / d);
        GeoVec2 foot = c1 + a * unit;
        if (cmpOut == 0 || cmpIn == 0) return new(GeoValidity.Defined, 1, foot, foot);

        decimal hSq = r1 * r1 - a * a;
        // A tiny negative value from rounding is clamped to zero before the square root.
        decimal h = GeoMath.Sqrt(hSq < 0m ? 0m : hSq);
        GeoVec2 perp = unit.Perp;
        GeoVec2 p1 = foot - h * perp, p2 = foot + h * perp;
        return new(GeoValidity.Defined, 2, p1, p2);
    }
}
