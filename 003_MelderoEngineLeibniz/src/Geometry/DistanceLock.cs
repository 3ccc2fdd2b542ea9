namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>
/// Keeps a movable point at a fixed distance from an anchor point (§12.2,
/// §25.2). The two coincide when the distance is zero.
/// </summary>
public sealed class DistanceLock : IGeoConstraint
{
    /// <param name="anchorId">The point the lock is measured from; never moved.</param>
    /// <param name="movableId">The point the lock moves; must be free.</param>
    /// <param name="target">The required distance; non-negative.</param>
    public DistanceLock(int anchorId, int movableId, decimal target)
    {
        // A zero target is allowed and places the movable point on the anchor.
        if (target < decimal.Zero)
        {
            throw new System.ArgumentOutOfRangeException(nameof(target), target, "a distance lock target must be non-negative");
        }
        AnchorId = anchorId;
        MovableId = movableId;
        Target = target;
        InvolvedIds = new[] { anchorId, movableId };
    }

    /// <summary>The id of the fixed anchor point.</summary>
    public int AnchorId { get; }

    /// <summary>The id of the point the lock moves.</summary>
    public int MovableId { get; }

    /// <summary>The required distance; non-negative.</summary>
    public decimal Target { get; }

    /// <inheritdoc />
    public string Kind => "distance";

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
        // With no coordinates and no figure, the movable point falls back to the anchor, so it is
        // placed along +x.
        var m = movable.Params.Coords ?? movable.Figure?.Anchor ?? a;

        // Keep the movable point on its current ray from the anchor. A point
        // on top of the anchor has no ray, so pick any direction.
        var delta = m - a;
        if (!delta.TryNormalize(out var dir))
        {
            // Any unit vector works for a point on the anchor; +x keeps the result deterministic.
            dir = new GeoVec2(decimal.One, decimal.Zero);
        }
        var placed = a + Target * dir;
        // Returning null when nothing moves lets the caller tell a no-op from a change.
        if (placed == m)
        {
            return null;
        }

        movable.Params = movable.Params with { Coords = placed };
        return MovableId;
    }
}
