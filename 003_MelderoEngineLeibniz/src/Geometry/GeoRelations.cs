namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>Exact predicates. Each one returns a hard verdict; the prover never falls back to a numeric guess here.</summary>
public static class GeoRelations
{
    /// <summary>Collinear points.</summary>
    public static bool AreCollinear(GeoFigure a, GeoFigure b, GeoFigure c, GeoTolerance tol)
    {
        ArgumentNullException.ThrowIfNull(a); ArgumentNullException.ThrowIfNull(b); ArgumentNullException.ThrowIfNull(c); ArgumentNullException.ThrowIfNull(tol);
        // Only the A point of each figure takes part, so the three figures are treated as points.
        return tol.Collinear(a.A, b.A, c.A);
    }

    /// <summary>Parallel (lines share a direction).</summary>
    public static bool AreParallel(GeoFigure l1, GeoFigure l2, GeoTolerance tol)
    {
        ArgumentNullException.ThrowIfNull(l1); ArgumentNullException.ThrowIfNull(l2); ArgumentNullException.ThrowIfNull(tol);
        GeoVec2 d1 = l1.Direction, d2 = l2.Direction;
        decimal cross = d1.Cross(d2);
        decimal scale = GeoTolerance.Magnitude([l1.A, l1.B, l2.A, l2.B]);
        // The cross product of the two directions scales with length squared, so it is tested
        // against the squared scale of all four points.
        return tol.Sign(cross, scale * scale) == 0;
    }

    /// <summary>Perpendicular.</summary>
    public static bool ArePerpendicular(GeoFigure l1, GeoFigure l2, GeoTolerance tol)
    {
        ArgumentNullException.ThrowIfNull(l1); ArgumentNullException.ThrowIfNull(l2); ArgumentNullException.ThrowIfNull(tol);
        GeoVec2 d1 = l1.Direction, d2 = l2.Direction;
        decimal dot = d1.Dot(d2);
        decimal scale = GeoTolerance.Magnitude([l1.A, l1.B, l2.A, l2.B]);
        // Like the parallel test, this dot product is compared against the squared scale.
        return tol.Sign(dot, scale * scale) == 0;
    }

    /// <summary>Concurrent lines through the same point, defined-but-unsatisfied otherwise (caller tracks satisfiability).</summary>
    public static bool AreConcurrent(GeoFigure l1, GeoFigure l2, GeoFigure l3, GeoTolerance tol)
    {
        ArgumentNullException.ThrowIfNull(l1); ArgumentNullException.ThrowIfNull(l2); ArgumentNullException.ThrowIfNull(l3); ArgumentNullException.ThrowIfNull(tol);
        // l1 ∩ l2 at P, then P incident on line 3.
        LineLineResult hit = GeoOps.IntersectLines(l1.A, l1.B, l2.A, l2.B, tol);
        // Parallel or degenerate first lines have no common point, so the lines are reported as
        // not concurrent.
        if (hit.Validity != GeoValidity.Defined) return false;
        return GeoOps.IncidentOnLine(hit.Point, l3.A, l3.B, tol);
    }

    /// <summary>Equal length (segment<->segment). Zero-length pair is "defined" as long as both endpoints line up — callers wanting uniqueness check and ignore the degenerate case.</summary>
    public static bool AreEqualLength(GeoFigure s1, GeoFigure s2, GeoTolerance tol)
    {
        ArgumentNullException.ThrowIfNull(s1); ArgumentNullException.ThrowIfNull(s2); ArgumentNullException.ThrowIfNull(tol);
        decimal l1 = s1.A.DistanceTo(s1.B), l2 = s2.A.DistanceTo(s2.B);
        // The tolerance is relative to the longer segment, so equal lengths are judged in
        // proportion to the segments' size.
        decimal scale = Math.Max(l1, l2);
        // With both lengths at zero a scale of 1 keeps the comparison defined, and the result is
        // true.
        if (scale == 0m) scale = 1m; // both degenerate single points
        return tol.Sign(l1 - l2, scale) == 0;
    }

    /// <summary>A point lies on a linear — alias of <see cref="GeoOps.IncidentOnLine"/> for premise wiring.</summary>
    public static bool IsOnLinear(GeoFigure point, GeoFigure linear, GeoTolerance tol)
    {
        ArgumentNullException.ThrowIfNull(point); ArgumentNullException.ThrowIfNull(linear); ArgumentNullException.ThrowIfNull(tol);
        return GeoOps.IncidentOnLine(point.A, linear.A, linear.B, tol);
    }

    /// <summary>A point lies on a circle boundary.</summary>
    public static bool IsOnCircle(GeoFigure point, GeoFigure circle, GeoTolerance tol)
    {
        ArgumentNullException.ThrowIfNull(point); ArgumentNullException.ThrowIfNull(circle); ArgumentNullException.ThrowIfNull(tol);
        // The circle's A point is taken as the centre.
        return GeoOps.IncidentOnCircle(point.A, circle.A, circle.Radius, tol);
    }
}
