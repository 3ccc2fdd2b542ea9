namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>
/// Keeps the movable anchor a fixed distance from a fixed anchor, at the
/// distance the reference anchor keeps from the reference movable (§12.2,
/// §25.2).
///
/// In practice this is segment-length congruence: two segments show the same
/// length. The pairs need not share a direction.
/// </summary>
public sealed class CongruenceLock : IGeoConstraint
{
    /// <param name="refAnchorId">The fixed anchor of the reference pair.</param>
    /// <param name="refMovableId">The value-defining point of the reference pair.</param>
    /// <param name="anchorId">The fixed anchor of the locked pair; never moved.</param>
    /// <param name="movableId">The point the lock moves; must be free.</param>
    public CongruenceLock(int refAnchorId, int refMovableId, int anchorId, int movableId)
    {
        RefAnchorId = refAnchorId;
        RefMovableId = refMovableId;
        AnchorId = anchorId;
        MovableId = movableId;
        InvolvedIds = new[] { refAnchorId, refMovableId, anchorId, movableId };
    }

    /// <summary>The fixed anchor of the reference pair.</summary>
    public int RefAnchorId { get; }

    /// <summary>The value-defining point of the reference pair.</summary>
    public int RefMovableId { get; }

    /// <summary>The fixed anchor of the locked pair.</summary>
    public int AnchorId { get; }

    /// <summary>The point the lock moves.</summary>
    public int MovableId { get; }

    /// <inheritdoc />
    public string Kind => "congruence";

    /// <inheritdoc />
    public System.Collections.Generic.IReadOnlyList<int> InvolvedIds { get; }

    /// <inheritdoc />
    public int? Solve(GeoScene scene)
    {
        System.ArgumentNullException.ThrowIfNull(scene);
        var refAnchor = scene.Find(RefAnchorId);
        var refMovable = scene.Find(RefMovableId);
        var anchor = scene.Find(AnchorId);
        var movable = scene.Find(MovableId);
        if (refAnchor is null || refMovable is null || anchor is null || movable is null)
        {
            return null;
        }
        if (!movable.IsFree)
        {
            return null;
        }
        if (refAnchor.Validity != GeoValidity.Defined || refAnchor.Figure is null)
        {
            return null;
        }
        if (refMovable.Validity != GeoValidity.Defined || refMovable.Figure is null)
        {
            return null;
        }
        if (anchor.Validity != GeoValidity.Defined || anchor.Figure is null)
        {
            return null;
        }

        // The length is taken from the reference points' figure anchors each time, so it follows
        // the reference segment as it changes.
        var target = refAnchor.Figure.Anchor.DistanceTo(refMovable.Figure.Anchor);
        var a = anchor.Figure.Anchor;
        // Unlike the reference pair, the movable point prefers its Params coordinates over its
        // figure.
        var m = movable.Params.Coords ?? movable.Figure?.Anchor ?? a;

        var dir = m - a;
        if (!dir.TryNormalize(out var unit))
        {
            // A movable point on the anchor has no direction, so +x is used, as in DistanceLock.
            unit = new GeoVec2(decimal.One, decimal.Zero);
        }

        var placed = a + target * unit;
        if (placed == m)
        {
            return null;
        }

        movable.Params = movable.Params with { Coords = placed };
        return MovableId;
    }
}
