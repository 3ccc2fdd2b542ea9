namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>
/// Keeps the line through a fixed anchor point and a movable point at a
/// required slope (§12.2, §25.2).
///
/// Either point can serve as the anchor: pinning the other one is a single
/// constructor argument apart.
/// </summary>
public sealed class SlopeLock : IGeoConstraint
{
    /// <param name="anchorId">The point the lock's line starts at; never moved.</param>
    /// <param name="movableId">The point the lock moves; must be free.</param>
    /// <param name="targetSlope">The required signed slope.</param>
    public SlopeLock(int anchorId, int movableId, decimal targetSlope)
    {
        AnchorId = anchorId;
        MovableId = movableId;
        TargetSlope = targetSlope;
        InvolvedIds = new[] { anchorId, movableId };
    }

    /// <summary>The id of the point the line starts at.</summary>
    public int AnchorId { get; }

    /// <summary>The id of the point the lock moves.</summary>
    public int MovableId { get; }

    /// <summary>The required signed slope.</summary>
    public decimal TargetSlope { get; }

    /// <inheritdoc />
    public string Kind => "slope";

    /// <inheritdoc />
    public System.Collections.Generic.IReadOnlyList<int> InvolvedIds { get; }

    /// <inheritdoc />
    public int? Solve(GeoScene scene)
    {
        System.ArgumentNullException.ThrowIfNull(scene);
        var anchor = scene.Find(AnchorId);
        var movable = scene.Find(MovableId);
        if (anchor is null || movable is null)
        {
            return null;
        }
        if (!movable.IsFree)
        {
            return null;
        }
        if (anchor.Validity != GeoValidity.Defined || anchor.Figure is null)
        {
            return null;
        }

        var a = anchor.Figure.Anchor;
        var m = movable.Params.Coords ?? movable.Figure?.Anchor ?? a;

        // Keep x, move y so (m - a) has the required slope.
        var dx = m.X - a.X;
        // For example, anchor (1, 2), movable (4, 0) and slope 2 give (4, 8).
        var placed = new GeoVec2(m.X, a.Y + TargetSlope * dx);
        if (placed == m)
        {
            return null;
        }

        movable.Params = movable.Params with { Coords = placed };
        return MovableId;
    }
}
