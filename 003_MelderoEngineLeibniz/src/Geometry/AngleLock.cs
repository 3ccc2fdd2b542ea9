namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>
/// Keeps the movable arm of a <c>{A, V, P}</c> angle at a fixed angle from
/// the other arm (§12.2, §25.2).
///
/// The rotation is signed, so the orientation of the configuration decides
/// whether the arm turns clockwise or counter-clockwise.
/// </summary>
public sealed class AngleLock : IGeoConstraint
{
    /// <param name="arm1Id">The point defining the first arm; never moved.</param>
    /// <param name="vertexId">The vertex the angle is at; never moved.</param>
    /// <param name="movableArm2Id">The point defining the second arm; moved.</param>
    /// <param name="targetRadians">The required signed angle, in radians.</param>
    public AngleLock(int arm1Id, int vertexId, int movableArm2Id, decimal targetRadians)
    {
        Arm1Id = arm1Id;
        VertexId = vertexId;
        MovableArm2Id = movableArm2Id;
        TargetRadians = targetRadians;
        InvolvedIds = new[] { arm1Id, vertexId, movableArm2Id };
    }

    /// <summary>The id of the point defining the first arm.</summary>
    public int Arm1Id { get; }

    /// <summary>The id of the vertex.</summary>
    public int VertexId { get; }

    /// <summary>The id of the point defining the second arm; the one that moves.</summary>
    public int MovableArm2Id { get; }

    /// <summary>The required signed angle, in radians.</summary>
    public decimal TargetRadians { get; }

    /// <inheritdoc />
    public string Kind => "angle";

    /// <inheritdoc />
    public System.Collections.Generic.IReadOnlyList<int> InvolvedIds { get; }

    /// <inheritdoc />
    public int? Solve(GeoScene scene)
    {
        System.ArgumentNullException.ThrowIfNull(scene);
        var arm1 = scene.Find(Arm1Id);
        var vertex = scene.Find(VertexId);
        var arm2 = scene.Find(MovableArm2Id);
        if (arm1 is null || vertex is null || arm2 is null)
        {
            return null;
        }
        if (!arm2.IsFree)
        {
            return null;
        }
        if (arm1.Validity != GeoValidity.Defined || arm1.Figure is null)
        {
            return null;
        }
        if (vertex.Validity != GeoValidity.Defined || vertex.Figure is null)
        {
            return null;
        }

        var v = vertex.Figure.Anchor;
        var p1 = arm1.Figure.Anchor;

        // Arm 2 keeps its length and takes the reference direction (arm 1's
        // ray seen from the vertex) turned by the target angle. When arm 2
        // currently lies clockwise of arm 1 (negative cross product), the
        // rotation is turned the other way, so the arm is not reflected.
        var refDir = p1 - v;
        // A vertex that coincides with arm 1 gives no reference ray, so the lock gives up instead
        // of guessing.
        if (!refDir.TryNormalize(out var refUnit))
        {
            return null;
        }

        var pm = arm2.Params.Coords ?? arm2.Figure?.Anchor ?? v;
        var arm2Dir = pm - v;
        var length = arm2Dir.Length;
        // Arm 2 sitting on the vertex has no length to keep, so a unit length is used.
        if (length == decimal.Zero)
        {
            length = decimal.One;
        }

        var rotation = System.Math.Abs(TargetRadians);
        // Only arm 2's side decides the turn direction; at zero length TryNormalize fails and the
        // positive rotation is kept.
        if (arm2Dir.TryNormalize(out var currentUnit) && refUnit.Cross(currentUnit) < decimal.Zero)
        {
            rotation = -rotation;
        }

        var cos = GeoMath.Cos(rotation);
        var sin = GeoMath.Sin(rotation);
        // The standard 2D rotation of refUnit by the angle; for example, π/2 maps (1, 0) to (0,
        // 1).
        var turned = new GeoVec2(cos * refUnit.X - sin * refUnit.Y,
                                 sin * refUnit.X + cos * refUnit.Y);

        var placed = v + length * turned;
        // Exact decimal equality; a trig rounding difference counts as a move and still reports
        // the id.
        if (placed == pm)
        {
            return null;
        }

        arm2.Params = arm2.Params with { Coords = placed };
        return MovableArm2Id;
    }
}
