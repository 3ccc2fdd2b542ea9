namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>
/// Pins a point to exact coordinates (§12.2, §25.2).
///
/// The lock reports <c>null</c> when its point is missing, not free, or
/// already in place. At least one of the two axes must be locked.
/// </summary>
public sealed class CoordinateLock : IGeoConstraint
{
    /// <param name="pointId">The point to pin; must be free.</param>
    /// <param name="targetX">The required abscissa, or <c>null</c> to leave it.</param>
    /// <param name="targetY">The required ordinate, or <c>null</c> to leave it.</param>
    public CoordinateLock(int pointId, decimal? targetX, decimal? targetY)
    {
        // A lock with neither axis set could never move anything, so it is refused at
        // construction.
        if (targetX is null && targetY is null)
        {
            throw new System.ArgumentException("at least one axis must be locked", nameof(targetX));
        }
        PointId = pointId;
        TargetX = targetX;
        TargetY = targetY;
        InvolvedIds = new[] { pointId };
    }

    /// <summary>The id of the pinned point.</summary>
    public int PointId { get; }

    /// <summary>The required abscissa, or <c>null</c> to leave it.</summary>
    public decimal? TargetX { get; }

    /// <summary>The required ordinate, or <c>null</c> to leave it.</summary>
    public decimal? TargetY { get; }

    /// <inheritdoc />
    public string Kind => "coordinate";

    /// <inheritdoc />
    public System.Collections.Generic.IReadOnlyList<int> InvolvedIds { get; }

    /// <inheritdoc />
    public int? Solve(GeoScene scene)
    {
        System.ArgumentNullException.ThrowIfNull(scene);
        var point = scene.Find(PointId);
        if (point is null || !point.IsFree)
        {
            return null;
        }

        // A point with no coordinates and no figure is treated as the origin, so pinning only x
        // leaves y at 0.
        var cur = point.Params.Coords ?? point.Figure?.Anchor ?? GeoVec2.Origin;
        // A null target leaves that axis at its current value; for example, TargetX 3 on (1, 5)
        // gives (3, 5).
        var placed = new GeoVec2(TargetX ?? cur.X, TargetY ?? cur.Y);
        if (placed == cur)
        {
            return null;
        }

        point.Params = point.Params with { Coords = placed };
        return PointId;
    }
}
