/*
 * Keeps a scene of geometric objects as a dependency graph: each object is produced by a generator
 * from parent objects plus parameters, and its figure and validity are recomputed whenever an
 * ancestor changes. Every creation path goes through AddCore, which checks the parents, assigns
 * the next id, links the object into the id map, the creation-order list and the parent-to-child
 * edges, then evaluates it once. Edits such as Drag, SetPathParameter and Redefine change one
 * object, re-evaluate it and its descendants in dependency order, and then let registered
 * constraints correct the scene over a bounded number of passes. Loci and function graphs are
 * evaluated here by sampling rather than by the generator table.
 */
namespace Meldero.Engine.Leibniz.Geometry;

public sealed class GeoScene
{
    /// <summary>
    /// Upper bound on settling passes, so constraints that keep correcting each other still end;
    /// the scene is left as the last pass made it.
    /// </summary>
    private const int MaxConstraintPasses = 16;
    /// <summary>
    /// Sample count used by both loci and function graphs whenever the stored LocusSamples is zero
    /// or negative.
    /// </summary>
    private const int LocusDefaultSamples = 100;

    /// <summary>
    /// Minimum half-width of the parameter window for a locus driven along a line. With the ray
    /// floor below, it keeps a short or zero-length defining segment from giving a tiny sweep.
    /// </summary>
    private const decimal LocusLineWindowFloor = 5m;
    private const decimal LocusRayWindowFloor = 10m;
    private const decimal LocusRayWindowFactor = 2m;

    /// <summary>
    /// Lookup by id. It holds exactly the objects in _order; AddCore, AttachLoaded and Remove
    /// update both together.
    /// </summary>
    private readonly Dictionary<int, GeoObject> _byId = new();
    /// <summary>
    /// Objects in creation order. It seeds TopologicalOrder, so ties in dependency order are broken
    /// by creation order.
    /// </summary>
    private readonly List<GeoObject> _order = new();
    /// <summary>
    /// Forward edges from parent id to child ids. Every live object has an entry, possibly empty,
    /// and an id appears once per occurrence in the child's ParentIds. Duplicates therefore stay
    /// consistent with the indegree counts in TopologicalOrder and with the one-at-a-time removals
    /// in Redefine and Remove.
    /// </summary>
    private readonly Dictionary<int, List<int>> _children = new();
    private readonly List<IGeoConstraint> _constraints = new();
    /// <summary>
    /// Ids only increase and are never reused, even after Remove, so a stale id can fail lookup but
    /// never points to a newer object.
    /// </summary>
    private int _nextId = 1;

    /// <summary>
    /// Both arguments are optional: a null tolerance falls back to GeoTolerance.Default and a null
    /// evaluator to the shared null evaluator, so the properties are never null after construction.
    /// </summary>
    public GeoScene(GeoTolerance? tolerance = null,
                    IGeoExpressionEvaluator? expressionEvaluator = null)
    {
        Tolerance = tolerance ?? GeoTolerance.Default;
        ExpressionEvaluator = expressionEvaluator ?? NullGeoExpressionEvaluator.Instance;
    }

    public GeoTolerance Tolerance { get; }

    /// <summary>
    /// Swapping the evaluator re-evaluates nothing by itself; expression-based objects keep their
    /// old figures until something recomputes them.
    /// </summary>
    public IGeoExpressionEvaluator ExpressionEvaluator { get; set; }

    public IReadOnlyList<GeoObject> Objects => _order;
    public IReadOnlyList<IGeoConstraint> Constraints => _constraints;

    /// <summary>
    /// The id the next successful add will receive. Failed adds do not advance it.
    /// </summary>
    public int NextId => _nextId;

    /// <summary>
    /// Returns null rather than failing for unknown or removed ids, so callers must check the
    /// result.
    /// </summary>
    public GeoObject? Find(int id) => _byId.TryGetValue(id, out var o) ? o : null;

    public EngineResult<GeoObject> AddFreePoint(GeoVec2 coords, GeoStyle? style = null)
        => AddCore(GeoGenerator.FreePoint, Array.Empty<int>(), new GeoParams { Coords = coords }, style);

    /// <summary>
    /// The parameter is stored as PathT, the same field SetPathParameter replaces and EvaluateLocus
    /// sweeps.
    /// </summary>
    public EngineResult<GeoObject> AddPointOnObject(int pathId, decimal parameter, GeoStyle? style = null)
        => AddCore(GeoGenerator.PointOnObject, new[] { pathId }, new GeoParams { PathT = parameter }, style);

    public EngineResult<GeoObject> AddSegment(int aId, int bId, GeoStyle? style = null)
        => AddCore(GeoGenerator.Segment, new[] { aId, bId }, GeoParams.Empty, style);

    public EngineResult<GeoObject> AddRay(int aId, int bId, GeoStyle? style = null)
        => AddCore(GeoGenerator.Ray, new[] { aId, bId }, GeoParams.Empty, style);

    public EngineResult<GeoObject> AddLine(int aId, int bId, GeoStyle? style = null)
        => AddCore(GeoGenerator.Line, new[] { aId, bId }, GeoParams.Empty, style);

    public EngineResult<GeoObject> AddVector(int aId, int bId, GeoStyle? style = null)
        => AddCore(GeoGenerator.Vector, new[] { aId, bId }, GeoParams.Empty, style);

    public EngineResult<GeoObject> AddCircleCenterPoint(int centerId, int rimId, GeoStyle? style = null)
        => AddCore(GeoGenerator.CircleCenterPoint, new[] { centerId, rimId }, GeoParams.Empty, style);

    public EngineResult<GeoObject> AddCircleCenterRadius(int centerId, decimal radius, GeoStyle? style = null)
        => AddCore(GeoGenerator.CircleCenterRadius, new[] { centerId }, new GeoParams { Radius = radius }, style);

    public EngineResult<GeoObject> AddArc3(int centerId, int startId, int endId, GeoStyle? style = null)
        => AddCore(GeoGenerator.Arc3, new[] { centerId, startId, endId }, GeoParams.Empty, style);

    public EngineResult<GeoObject> AddSemicircle(int aId, int bId, GeoStyle? style = null)
        => AddCore(GeoGenerator.Semicircle, new[] { aId, bId }, GeoParams.Empty, style);

    public EngineResult<GeoObject> AddMidpoint(int aId, int bId, GeoStyle? style = null)
        => AddCore(GeoGenerator.Midpoint, new[] { aId, bId }, GeoParams.Empty, style);

    public EngineResult<GeoObject> AddPerpendicularLine(int pointId, int lineId, GeoStyle? style = null)
        => AddCore(GeoGenerator.PerpendicularLine, new[] { pointId, lineId }, GeoParams.Empty, style);

    public EngineResult<GeoObject> AddParallelLine(int pointId, int lineId, GeoStyle? style = null)
        => AddCore(GeoGenerator.ParallelLine, new[] { pointId, lineId }, GeoParams.Empty, style);

    public EngineResult<GeoObject> AddPerpendicularBisector(int aId, int bId, GeoStyle? style = null)
        => AddCore(GeoGenerator.PerpendicularBisector, new[] { aId, bId }, GeoParams.Empty, style);

    public EngineResult<GeoObject> AddFootOfPerpendicular(int pointId, int lineId, GeoStyle? style = null)
        => AddCore(GeoGenerator.FootOfPerpendicular, new[] { pointId, lineId }, GeoParams.Empty, style);

    public EngineResult<GeoObject> AddLineLineIntersection(int line1Id, int line2Id, GeoStyle? style = null)
        => AddCore(GeoGenerator.LineLineIntersection, new[] { line1Id, line2Id }, GeoParams.Empty, style);

    /// <summary>
    /// Branch index, pin mode and near point go into the params unchanged; choosing among the
    /// intersection branches happens at evaluation, not here.
    /// </summary>
    public EngineResult<GeoObject> AddLineCircleIntersection(
        int lineId, int circleId, int branchIndex,
        BranchPinMode pinMode = BranchPinMode.Continuity, GeoVec2? nearPoint = null,
        GeoStyle? style = null)
        => AddCore(GeoGenerator.LineCircleIntersection, new[] { lineId, circleId },
            new GeoParams { BranchIndex = branchIndex, PinMode = pinMode, NearPoint = nearPoint }, style);

    public EngineResult<GeoObject> AddCircleCircleIntersection(
        int circle1Id, int circle2Id, int branchIndex,
        BranchPinMode pinMode = BranchPinMode.Continuity, GeoVec2? nearPoint = null,
        GeoStyle? style = null)
        => AddCore(GeoGenerator.CircleCircleIntersection, new[] { circle1Id, circle2Id },
            new GeoParams { BranchIndex = branchIndex, PinMode = pinMode, NearPoint = nearPoint }, style);

    /// <summary>
    /// Only free points can be dragged, because only their position lives in their own params
    /// rather than coming from parents.
    /// </summary>
    public EngineResult<bool> Drag(int id, GeoVec2 coords)
    {
        var obj = Find(id);
        if (obj is null)
            return EngineResult<bool>.Fail(GeoErrors.Domain("drag", $"unknown object id {id}"));
        if (!obj.IsFree)
            return EngineResult<bool>.Fail(GeoErrors.Domain("drag", $"object {id} is not a free point"));
        // The params record is replaced via a with-expression, so only Coords changes and every
        // other parameter is kept.
        obj.Params = obj.Params with { Coords = coords };
        RecomputeFrom(new[] { id });
        // Settling runs after the recompute, so constraints see the dragged point's descendants
        // already updated; a constraint may then move objects again, including the dragged one.
        SettleConstraints();
        return EngineResult<bool>.Ok(true);
    }

    public EngineResult<bool> SetPathParameter(int id, decimal parameter)
    {
        var obj = Find(id);
        if (obj is null)
            return EngineResult<bool>.Fail(GeoErrors.Domain("set-parameter", $"unknown object id {id}"));
        // Only a point-on-object reads PathT as its position along the path, so other generators
        // are rejected here.
        if (obj.Generator != GeoGenerator.PointOnObject)
            return EngineResult<bool>.Fail(GeoErrors.Domain("set-parameter", $"object {id} is not a point-on-object"));
        obj.Params = obj.Params with { PathT = parameter };
        RecomputeFrom(new[] { id });
        SettleConstraints();
        return EngineResult<bool>.Ok(true);
    }

    /// <summary>
    /// Re-parents an existing object in place, keeping its id, children and constraints. Every
    /// check runs before any edge is touched, so a rejected redefine leaves the graph as it was.
    /// </summary>
    public EngineResult<bool> Redefine(int id, GeoGenerator generator, IReadOnlyList<int> parentIds)
    {
        ArgumentNullException.ThrowIfNull(parentIds);
        var obj = Find(id);
        if (obj is null)
            return EngineResult<bool>.Fail(GeoErrors.Domain("redefine", $"unknown object id {id}"));
        // The result kind must stay the same, because existing children were validated against
        // this object's kind when they were added and are not re-checked here.
        if (GeoGenerators.ResultKind(generator) != obj.Kind)
            return EngineResult<bool>.Fail(GeoErrors.Domain("redefine",
                $"generator {generator} produces a {GeoGenerators.ResultKind(generator)}, but object {id} is a {obj.Kind}"));

        var resolveErr = ResolveParents(parentIds, "redefine", out var parents, out var kinds);
        if (resolveErr is not null)
            return EngineResult<bool>.Fail(resolveErr);
        var shapeErr = GeoGenerators.ValidateParents(generator, kinds);
        if (shapeErr is not null)
            return EngineResult<bool>.Fail(GeoErrors.Domain(generator.ToString(), shapeErr));

        // Cycle check: a new parent may be neither the object itself nor any of its descendants.
        // Example: if B is built from A, redefining A onto B is rejected because B is in A's
        // descendant set.
        var descendants = CollectDescendants(new[] { id });
        foreach (var p in parentIds)
            if (p == id || descendants.Contains(p))
                return EngineResult<bool>.Fail(GeoErrors.Domain("redefine",
                    $"making object {id} depend on {p} would create a cycle"));

        // Old edges are dropped one occurrence at a time, then new edges added per parent
        // occurrence, keeping _children in step with the new ParentIds.
        foreach (var old in obj.ParentIds)
            _children[old].Remove(id);
        obj.Rebind(generator, parentIds.ToArray());
        foreach (var p in parentIds)
            _children[p].Add(id);
        RecomputeFrom(new[] { id });
        SettleConstraints();
        return EngineResult<bool>.Ok(true);
    }

    /// <summary>
    /// Cascading delete: the object and everything built on it go together. This leaves no survivor
    /// with a missing parent, so nothing needs recomputing afterwards.
    /// </summary>
    public EngineResult<bool> Remove(int id)
    {
        if (!_byId.ContainsKey(id))
            return EngineResult<bool>.Fail(GeoErrors.Domain("remove", $"unknown object id {id}"));

        // CollectDescendants excludes the root, so the id itself is added to the doomed set.
        var doomed = CollectDescendants(new[] { id });
        doomed.Add(id);

        foreach (var d in doomed)
        {
            // TryGetValue is needed because a parent may also be doomed and already deleted
            // earlier in this loop.
            foreach (var pid in _byId[d].ParentIds)
            {
                if (_children.TryGetValue(pid, out var list))
                    list.Remove(d);
            }
            _children.Remove(d);
            _byId.Remove(d);
        }
        _order.RemoveAll(o => doomed.Contains(o.Id));

        // Any constraint touching a removed object is dropped as well, so SettleConstraints never
        // asks a constraint about a missing id.
        _constraints.RemoveAll(c => c.InvolvedIds.Any(doomed.Contains));

        return EngineResult<bool>.Ok(true);
    }

    /// <summary>
    /// Every involved id must exist before the constraint is registered; on an unknown id nothing
    /// is added.
    /// </summary>
    public EngineResult<bool> AddConstraint(IGeoConstraint constraint)
    {
        ArgumentNullException.ThrowIfNull(constraint);
        foreach (var id in constraint.InvolvedIds)
            if (!_byId.ContainsKey(id))
                return EngineResult<bool>.Fail(GeoErrors.Domain("add-constraint", $"unknown object id {id}"));
        _constraints.Add(constraint);
        // The new constraint is settled at once, so the scene may move as soon as it is added.
        // Plain adds never settle, since no constraint can involve an id that did not yet exist.
        SettleConstraints();
        return EngineResult<bool>.Ok(true);
    }

    public EngineResult<GeoObject> AddCentroid(int aId, int bId, int cId, GeoStyle? style = null)
        => AddCore(GeoGenerator.Centroid, new[] { aId, bId, cId }, GeoParams.Empty, style);
    public EngineResult<GeoObject> AddCircumcenter(int aId, int bId, int cId, GeoStyle? style = null)
        => AddCore(GeoGenerator.Circumcenter, new[] { aId, bId, cId }, GeoParams.Empty, style);
    public EngineResult<GeoObject> AddIncenter(int aId, int bId, int cId, GeoStyle? style = null)
        => AddCore(GeoGenerator.Incenter, new[] { aId, bId, cId }, GeoParams.Empty, style);
    public EngineResult<GeoObject> AddOrthocenter(int aId, int bId, int cId, GeoStyle? style = null)
        => AddCore(GeoGenerator.Orthocenter, new[] { aId, bId, cId }, GeoParams.Empty, style);
    public EngineResult<GeoObject> AddCircleThrough3(int aId, int bId, int cId, GeoStyle? style = null)
        => AddCore(GeoGenerator.CircleThrough3, new[] { aId, bId, cId }, GeoParams.Empty, style);
    public EngineResult<GeoObject> AddTangentFromPoint(
        int pointId, int circleId, int branchIndex,
        BranchPinMode pinMode = BranchPinMode.Continuity, GeoVec2? nearPoint = null,
        GeoStyle? style = null)
        => AddCore(GeoGenerator.TangentFromPoint, new[] { pointId, circleId },
            new GeoParams { BranchIndex = branchIndex, PinMode = pinMode, NearPoint = nearPoint }, style);

    public EngineResult<GeoObject> AddAngleBisector3(int arm1Id, int vertexId, int arm2Id, GeoStyle? style = null)
        => AddCore(GeoGenerator.AngleBisector3, new[] { arm1Id, vertexId, arm2Id }, GeoParams.Empty, style);
    public EngineResult<GeoObject> AddAngleBisector2Lines(int line1Id, int line2Id, int branchIndex,
        BranchPinMode pinMode = BranchPinMode.Continuity, GeoVec2? nearPoint = null, GeoStyle? style = null)
        => AddCore(GeoGenerator.AngleBisector2Lines, new[] { line1Id, line2Id },
            new GeoParams { BranchIndex = branchIndex, PinMode = pinMode, NearPoint = nearPoint }, style);

    public EngineResult<GeoObject> AddPolygon(IReadOnlyList<int> vertexIds, GeoStyle? style = null)
        => AddCore(GeoGenerator.Polygon, vertexIds, GeoParams.Empty, style);

    /// <summary>
    /// Fewer than three vertices is rejected before AddCore, so no id is consumed; n travels to
    /// evaluation as NGon.
    /// </summary>
    public EngineResult<GeoObject> AddRegularNGon(int centerId, int vertexId, int n, GeoStyle? style = null)
    {
        if (n < 3) return EngineResult<GeoObject>.Fail(GeoErrors.Domain("AddRegularNGon", $"n must be >= 3, got {n}"));
        return AddCore(GeoGenerator.RegularNGon, new[] { centerId, vertexId }, new GeoParams { NGon = n }, style);
    }

    /// <summary>
    /// Adds segments AB, BC and CA in that order and returns them in that order. On the first
    /// failure its error is returned; segments already added stay in the scene.
    /// </summary>
    public EngineResult<IReadOnlyList<GeoObject>> AddTriangleQuickShape(int aId, int bId, int cId, GeoStyle? style = null)
    {
        var r1 = AddSegment(aId, bId, style);
        if (!r1.IsSuccess) return EngineResult<IReadOnlyList<GeoObject>>.Fail(r1.Error!);
        var r2 = AddSegment(bId, cId, style);
        if (!r2.IsSuccess) return EngineResult<IReadOnlyList<GeoObject>>.Fail(r2.Error!);
        var r3 = AddSegment(cId, aId, style);
        if (!r3.IsSuccess) return EngineResult<IReadOnlyList<GeoObject>>.Fail(r3.Error!);
        return EngineResult<IReadOnlyList<GeoObject>>.Ok(new[] { r1.Value!, r2.Value!, r3.Value! });
    }

    /// <summary>
    /// Builds the plain triangle first and only adds the constraint if all three segments
    /// succeeded.
    /// </summary>
    public EngineResult<IReadOnlyList<GeoObject>> AddIsoscelesTriangleQuickShape(int apexId, int bId, int cId, GeoStyle? style = null)
    {
        var r = AddTriangleQuickShape(apexId, bId, cId, style);
        if (!r.IsSuccess) return r;
        // The CongruenceLock is given the pairs apex–B and apex–C, and AddConstraint settles it
        // immediately.
        AddConstraint(new CongruenceLock(apexId, bId, apexId, cId));
        return r;
    }

    /// <summary>
    /// Builds the square from two live rotations, so C and D stay tied to A and B as they move.
    /// </summary>
    public EngineResult<IReadOnlyList<GeoObject>> AddSquareQuickShape(int aId, int bId, GeoStyle? style = null)
    {
        // Two point-rotations: A about B by -90° (gives C), B about A by +90° (gives D).
        var rc = AddCore(GeoGenerator.RotatePoint, new[] { bId, aId }, new GeoParams { Angle = -1.5707963267948966192313216916m }, style);
        if (!rc.IsSuccess) return EngineResult<IReadOnlyList<GeoObject>>.Fail(rc.Error!);
        var rd = AddCore(GeoGenerator.RotatePoint, new[] { aId, bId }, new GeoParams { Angle = +1.5707963267948966192313216916m }, style);
        if (!rd.IsSuccess) return EngineResult<IReadOnlyList<GeoObject>>.Fail(rd.Error!);
        // The rotated points must exist before the four sides, because the segments reference
        // their ids. The result lists C, D, then sides AB, BC, CD and DA.
        var cId = rc.Value!.Id;
        var dId = rd.Value!.Id;
        var r1 = AddSegment(aId, bId, style);
        if (!r1.IsSuccess) return EngineResult<IReadOnlyList<GeoObject>>.Fail(r1.Error!);
        var r2 = AddSegment(bId, cId, style);
        if (!r2.IsSuccess) return EngineResult<IReadOnlyList<GeoObject>>.Fail(r2.Error!);
        var r3 = AddSegment(cId, dId, style);
        if (!r3.IsSuccess) return EngineResult<IReadOnlyList<GeoObject>>.Fail(r3.Error!);
        var r4 = AddSegment(dId, aId, style);
        if (!r4.IsSuccess) return EngineResult<IReadOnlyList<GeoObject>>.Fail(r4.Error!);
        return EngineResult<IReadOnlyList<GeoObject>>.Ok(new[] { rc.Value!, rd.Value!, r1.Value!, r2.Value!, r3.Value!, r4.Value! });
    }

    /// <summary>
    /// Builds a rectangle on AB whose other two corners are A and B shifted by one offset of length
    /// height.
    /// </summary>
    public EngineResult<IReadOnlyList<GeoObject>> AddRectangleQuickShape(int aId, int bId, decimal height, GeoStyle? style = null)
    {
        var aObj = Find(aId);
        var bObj = Find(bId);
        if (aObj is null) return EngineResult<IReadOnlyList<GeoObject>>.Fail(GeoErrors.Domain("AddRectangleQuickShape", $"unknown id {aId}"));
        if (bObj is null) return EngineResult<IReadOnlyList<GeoObject>>.Fail(GeoErrors.Domain("AddRectangleQuickShape", $"unknown id {bId}"));
        // Both anchors are read directly below, so both points must currently be Defined with a
        // figure.
        if (aObj.Validity != GeoValidity.Defined || aObj.Figure is null || bObj.Validity != GeoValidity.Defined || bObj.Figure is null)
            return EngineResult<IReadOnlyList<GeoObject>>.Fail(GeoErrors.Domain("AddRectangleQuickShape", "defining points must be Defined"));
        var a = aObj.Figure.Anchor;
        var b = bObj.Figure.Anchor;
        var abDir = b - a;
        GeoVec2 delta;
        // If A and B coincide, AB has no direction and the offset falls back to straight along +y.
        // Otherwise it is the unit direction's Perp scaled by height; for example A=(0,0), B=(4,0)
        // gives dir=(1,0) and delta=(1,0).Perp·height.
        if (!abDir.TryNormalize(out var dir))
            delta = new GeoVec2(0m, height);
        else
            delta = dir.Perp * height;
        // The offset is computed once from the current anchors and passed as a fixed Delta
        // parameter. D is B+delta and E is A+delta.
        var dr = AddTranslateByDelta(bId, delta, style);
        if (!dr.IsSuccess) return EngineResult<IReadOnlyList<GeoObject>>.Fail(dr.Error!);
        var er = AddTranslateByDelta(aId, delta, style);
        if (!er.IsSuccess) return EngineResult<IReadOnlyList<GeoObject>>.Fail(er.Error!);
        var dId = dr.Value!.Id;
        var eId = er.Value!.Id;
        var r1 = AddSegment(aId, bId, style);
        if (!r1.IsSuccess) return EngineResult<IReadOnlyList<GeoObject>>.Fail(r1.Error!);
        var r2 = AddSegment(bId, dId, style);
        if (!r2.IsSuccess) return EngineResult<IReadOnlyList<GeoObject>>.Fail(r2.Error!);
        var r3 = AddSegment(dId, eId, style);
        if (!r3.IsSuccess) return EngineResult<IReadOnlyList<GeoObject>>.Fail(r3.Error!);
        var r4 = AddSegment(eId, aId, style);
        if (!r4.IsSuccess) return EngineResult<IReadOnlyList<GeoObject>>.Fail(r4.Error!);
        // The result lists D, E, then sides AB, BD, DE and EA.
        return EngineResult<IReadOnlyList<GeoObject>>.Ok(new[] { dr.Value!, er.Value!, r1.Value!, r2.Value!, r3.Value!, r4.Value! });
    }

    public EngineResult<GeoObject> AddTranslateByVector(int pointId, int vectorId, GeoStyle? style = null)
        => AddCore(GeoGenerator.TranslateByVector, new[] { pointId, vectorId }, GeoParams.Empty, style);

    public EngineResult<GeoObject> AddTranslateByDelta(int pointId, GeoVec2 delta, GeoStyle? style = null)
        => AddCore(GeoGenerator.TranslateByDelta, new[] { pointId }, new GeoParams { Delta = delta }, style);

    public EngineResult<GeoObject> AddRotatePoint(int centerId, int pointId, decimal angle, GeoStyle? style = null)
        => AddCore(GeoGenerator.RotatePoint, new[] { centerId, pointId }, new GeoParams { Angle = angle }, style);

    public EngineResult<GeoObject> AddReflectAcrossLine(int pointId, int lineId, GeoStyle? style = null)
        => AddCore(GeoGenerator.ReflectAcrossLine, new[] { pointId, lineId }, GeoParams.Empty, style);

    public EngineResult<GeoObject> AddReflectAcrossPoint(int pointId, int centerId, GeoStyle? style = null)
        => AddCore(GeoGenerator.ReflectAcrossPoint, new[] { pointId, centerId }, GeoParams.Empty, style);

    public EngineResult<GeoObject> AddDilatePoint(int centerId, int pointId, decimal scale, GeoStyle? style = null)
        => AddCore(GeoGenerator.DilatePoint, new[] { centerId, pointId }, new GeoParams { Scale = scale }, style);

    public EngineResult<GeoObject> AddCreateRotationTransform(int centerId, decimal angle, GeoStyle? style = null)
        => AddCore(GeoGenerator.CreateRotationTransform, new[] { centerId }, new GeoParams { Angle = angle }, style);

    public EngineResult<GeoObject> AddCreateTranslationTransform(GeoVec2 delta, GeoStyle? style = null)
        => AddCore(GeoGenerator.CreateTranslationTransform, Array.Empty<int>(), new GeoParams { Delta = delta }, style);

    public EngineResult<GeoObject> AddCreateReflectionTransform(int lineId, GeoStyle? style = null)
        => AddCore(GeoGenerator.CreateReflectionTransform, new[] { lineId }, GeoParams.Empty, style);

    public EngineResult<GeoObject> AddCreateDilationTransform(int centerId, decimal scale, GeoStyle? style = null)
        => AddCore(GeoGenerator.CreateDilationTransform, new[] { centerId }, new GeoParams { Scale = scale }, style);

    public EngineResult<GeoObject> AddComposeTransforms(int innerTransformId, int outerTransformId, GeoStyle? style = null)
        => AddCore(GeoGenerator.ComposeTransforms, new[] { innerTransformId, outerTransformId }, GeoParams.Empty, style);

    public EngineResult<GeoObject> AddApplyTransform(int pointId, int transformId, GeoStyle? style = null)
        => AddCore(GeoGenerator.ApplyTransform, new[] { pointId, transformId }, GeoParams.Empty, style);

    /// <summary>
    /// A locus needs a point-on-object driver and a traced point that is a strict descendant of it;
    /// otherwise moving the driver could never move the traced point.
    /// </summary>
    public EngineResult<GeoObject> AddLocus(int driverId, int tracedId, int samples = 0, GeoStyle? style = null)
    {
        var driver = Find(driverId);
        if (driver is null)
            return EngineResult<GeoObject>.Fail(GeoErrors.Domain("AddLocus", $"unknown driver id {driverId}"));
        if (driver.Generator != GeoGenerator.PointOnObject)
            return EngineResult<GeoObject>.Fail(GeoErrors.Domain("AddLocus", $"driver {driverId} must be a PointOnObject"));
        // A descendant check walks the whole forward graph from the driver; the traced point
        // itself must be reachable, not merely related.
        var desc = CollectDescendants(new[] { driverId });
        if (!desc.Contains(tracedId))
            return EngineResult<GeoObject>.Fail(GeoErrors.Domain("AddLocus", $"traced point {tracedId} does not depend on driver {driverId}"));
        // Passing zero samples stores 0, which evaluation turns into LocusDefaultSamples.
        return AddCore(GeoGenerator.Locus, new[] { driverId, tracedId }, new GeoParams { LocusSamples = samples }, style);
    }

    // An explicit function graph y = f(x) sampled over [xMin, xMax]. The expression is named by
    // expressionKey and evaluated by ExpressionEvaluator; the graph has no parent objects.
    public EngineResult<GeoObject> AddFunctionGraph(string expressionKey, decimal xMin = -10m, decimal xMax = 10m,
        int samples = 0, GeoStyle? style = null)
        => AddCore(GeoGenerator.FunctionGraph, Array.Empty<int>(),
            new GeoParams { ExpressionKey = expressionKey, XRange = new GeoVec2(xMin, xMax), LocusSamples = samples },
            style);

    // A raw expression hosted as a standalone figure.
    public EngineResult<GeoObject> AddExpr(string expressionKey, GeoStyle? style = null)
        => AddCore(GeoGenerator.Expr, Array.Empty<int>(), new GeoParams { ExpressionKey = expressionKey }, style);

    public EngineResult<GeoObject> AddCircleCompass(int centerId, int endpointAId, int endpointBId, GeoStyle? style = null)
        => AddCore(GeoGenerator.CircleCompass, new[] { centerId, endpointAId, endpointBId }, GeoParams.Empty, style);

    /// <summary>
    /// This evaluates in dependency order, so an object redefined onto a later one still comes
    /// after its parents.
    /// </summary>
    public void RecomputeAll()
    {
        // The id set covers every object, so this re-evaluates the whole scene once in dependency
        // order; constraints are not settled.
        foreach (var node in TopologicalOrder(_order.Select(o => o.Id).ToHashSet()))
            EvaluateNode(node);
    }

    /// <summary>
    /// Used during loading. It wires edges without checking parent kinds or cycles and without
    /// evaluating the node. Parents may be attached after their children, so a parent's child list
    /// is created on first mention.
    /// </summary>
    internal void AttachLoaded(GeoObject node)
    {
        _byId[node.Id] = node;
        _order.Add(node);
        // An existing entry may already have been made by an earlier child naming this node as
        // parent; it is kept rather than replaced.
        if (!_children.ContainsKey(node.Id))
            _children[node.Id] = new List<int>();
        foreach (var parent in node.ParentIds)
        {
            if (!_children.TryGetValue(parent, out var list))
            {
                list = new List<int>();
                _children[parent] = list;
            }
            list.Add(node.Id);
        }
    }

    internal void AttachLoadedConstraint(IGeoConstraint constraint) => _constraints.Add(constraint);

    /// <summary>
    /// AddCore takes ids from this counter and assigns into _byId by id, so after loading it must
    /// exceed every loaded id to avoid landing on an existing object.
    /// </summary>
    internal void SetNextId(int nextId) => _nextId = nextId;

    /// <summary>
    /// Single creation path for all objects. Parent resolution and parent-shape validation both
    /// happen before the id is taken, so a rejected add changes no state.
    /// </summary>
    private EngineResult<GeoObject> AddCore(GeoGenerator generator, IReadOnlyList<int> parentIds,
        GeoParams parameters, GeoStyle? style)
    {
        var resolveErr = ResolveParents(parentIds, "add", out var parents, out var kinds);
        if (resolveErr is not null)
            return EngineResult<GeoObject>.Fail(resolveErr);
        var shapeErr = GeoGenerators.ValidateParents(generator, kinds);
        if (shapeErr is not null)
            return EngineResult<GeoObject>.Fail(GeoErrors.Domain(generator.ToString(), shapeErr));

        // Post-increment: the object gets the current counter value and the counter moves on, for
        // example 7 is assigned and NextId becomes 8.
        var id = _nextId++;
        var obj = new GeoObject(id, GeoGenerators.ResultKind(generator), generator,
            parentIds.ToArray(), parameters, style ?? GeoStyle.Default);
        _byId[id] = obj;
        _order.Add(obj);
        // Every new object gets an empty child list at once, keeping the invariant that all live
        // ids have an entry in _children.
        _children[id] = new List<int>();
        foreach (var pid in parentIds)
            _children[pid].Add(id);

        // Only the new node is evaluated; it has no children yet, so no wider recompute is needed.
        EvaluateNode(obj);
        return EngineResult<GeoObject>.Ok(obj);
    }

    /// <summary>
    /// Looks up each parent in order and stops at the first unknown id with an error naming it. On
    /// success the kinds list lines up index by index with parentIds for shape validation.
    /// </summary>
    private EngineError? ResolveParents(IReadOnlyList<int> parentIds, string surface,
        out List<GeoObject> parents, out List<GeoFigureKind> kinds)
    {
        parents = new List<GeoObject>(parentIds.Count);
        kinds = new List<GeoFigureKind>(parentIds.Count);
        foreach (var pid in parentIds)
        {
            var p = Find(pid);
            if (p is null)
                return GeoErrors.Domain(surface, $"unknown parent id {pid}");
            parents.Add(p);
            kinds.Add(p.Kind);
        }
        return null;
    }

    /// <summary>
    /// The roots plus everything below them are evaluated once each in dependency order, so every
    /// object sees its parents' new figures.
    /// </summary>
    private void RecomputeFrom(IReadOnlyCollection<int> roots)
    {
        var affected = CollectDescendants(roots);
        foreach (var id in roots)
            affected.Add(id);
        foreach (var node in TopologicalOrder(affected))
            EvaluateNode(node);
    }

    /// <summary>
    /// Locus and function graph are handled here instead of by the generator table, because they
    /// need scene access: the locus re-evaluates other objects and the graph calls the scene's
    /// evaluator.
    /// </summary>
    private void EvaluateNode(GeoObject node)
    {
        if (node.Generator == GeoGenerator.Locus)
        {
            EvaluateLocus(node);
            return;
        }
        if (node.Generator == GeoGenerator.FunctionGraph)
        {
            EvaluateFunctionGraph(node);
            return;
        }

        var parents = new List<GeoObject>(node.ParentIds.Count);
        foreach (var pid in node.ParentIds)
            parents.Add(_byId[pid]);

        var eval = GeoGenerators.Evaluate(node, parents, Tolerance, ExpressionEvaluator);
        node.Validity = eval.Validity;
        // When evaluation yields no figure, the previous figure is kept, and Validity alone marks
        // that the object is currently not Defined.
        if (eval.Figure is not null)
            node.Figure = eval.Figure;
    }

    // Sweep the driver's path parameter over a window chosen by the path kind (circle: [0, 2π];
    // line: ±max(5, magnitude/|AB|); ray: [0, max(10, 2·magnitude/|AB|)]; otherwise [0, 1]),
    // re-evaluate the objects between driver and traced point at each step, collect the traced
    // point's anchor, then restore the original state and store the trail as a Locus figure.
    private void EvaluateLocus(GeoObject node)
    {
        // Parent layout is driver then traced; any other count is Degenerate. Missing ids or an
        // invalid driver path give Undefined.
        if (node.ParentIds.Count != 2)
        {
            node.Validity = GeoValidity.Degenerate;
            return;
        }
        if (!_byId.TryGetValue(node.ParentIds[0], out var driver)
            || !_byId.TryGetValue(node.ParentIds[1], out var traced))
        {
            node.Validity = GeoValidity.Undefined;
            return;
        }
        // The driver must still be a point-on-object with a path parent, since Redefine may have
        // changed it after the locus was added.
        if (driver.Generator != GeoGenerator.PointOnObject || driver.ParentIds.Count == 0)
        {
            node.Validity = GeoValidity.Degenerate;
            return;
        }
        // The window below depends on the path's figure, so an undefined path leaves nothing to
        // sweep.
        if (!_byId.TryGetValue(driver.ParentIds[0], out var driverPath)
            || driverPath.Validity != GeoValidity.Defined || driverPath.Figure is null)
        {
            node.Validity = GeoValidity.Undefined;
            return;
        }

        // Descendants of the driver, with the driver itself added so it is re-evaluated for each
        // new PathT.
        var descOfDriver = CollectDescendants(new[] { driver.Id });
        descOfDriver.Add(driver.Id);
        // Despite its name, this set is the traced point plus all of its ancestors, found by
        // walking parent edges breadth-first.
        var descOfPath = new HashSet<int>();
        var queue = new Queue<int>();
        queue.Enqueue(traced.Id);
        descOfPath.Add(traced.Id);
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            if (_byId.TryGetValue(cur, out var n))
                foreach (var p in n.ParentIds)
                    if (descOfPath.Add(p)) queue.Enqueue(p);
        }
        // The intersection keeps only objects on some path from driver to traced. Example: with M
        // the midpoint of driver D and a fixed point P, it is {D, M}; P and unrelated children of
        // D are not re-evaluated during the sweep.
        descOfDriver.IntersectWith(descOfPath);

        // The sweep re-evaluates in dependency order via TopologicalOrder, so each object here
        // is evaluated after its in-set parents.
        var order = TopologicalOrder(descOfDriver);
        // If Redefine cut the traced point off from the driver, there is nothing to trace.
        if (!descOfDriver.Contains(traced.Id))
        {
            node.Validity = GeoValidity.Undefined;
            return;
        }

        decimal tMin, tMax;
        switch (driverPath.Figure.Kind)
        {
            case GeoFigureKind.Circle:
                // The circle window is one full turn, from 0 to 2π.
                tMin = 0m; tMax = 6.2831853071795864769252867666m;
                break;
            case GeoFigureKind.Line:
            {
                var segLen = driverPath.Figure.A.DistanceTo(driverPath.Figure.B);
                var tol = GeoTolerance.Magnitude(new[] { driverPath.Figure.A, driverPath.Figure.B });
                // The line window is symmetric and scales with Magnitude over |AB|. Example:
                // |AB|=2 and a Magnitude of 20 give factor max(5, 10)=10, so t runs from -10 to
                // 10; a zero-length AB uses the floor 5.
                var factor = segLen > 0m ? Math.Max(LocusLineWindowFloor, tol / segLen) : LocusLineWindowFloor;
                tMin = -factor; tMax = factor;
                break;
            }
            case GeoFigureKind.Ray:
            {
                var segLen = driverPath.Figure.A.DistanceTo(driverPath.Figure.B);
                var tol = GeoTolerance.Magnitude(new[] { driverPath.Figure.A, driverPath.Figure.B });
                tMin = 0m;
                // The ray window starts at 0. Example: |AB|=2 and a Magnitude of 20 give tMax =
                // max(10, 2·20/2) = 20.
                tMax = segLen > 0m ? Math.Max(LocusRayWindowFloor, LocusRayWindowFactor * tol / segLen) : LocusRayWindowFloor;
                break;
            }
            default:
                tMin = 0m; tMax = 1m;
                break;
        }

        // Zero or negative stored samples fall back to LocusDefaultSamples.
        var samples = node.Params.LocusSamples > 0 ? node.Params.LocusSamples : LocusDefaultSamples;
        var originalDriverParams = driver.Params;
        // The sweep overwrites figures and validity of every object in order, so they are captured
        // first and restored in the finally block, even if an evaluation throws.
        var snapshot = order.Select(n => (n, n.Figure, n.Validity)).ToList();
        var trace = new List<GeoVec2>(samples);
        try
        {
            for (var i = 0; i < samples; i++)
            {
                // Evenly spaced values that include both ends. With 100 samples on a circle, t =
                // 2π·i/99 for i from 0 to 99. A single sample uses tMin and avoids dividing by
                // zero.
                var t = samples == 1 ? tMin : tMin + (tMax - tMin) * i / (samples - 1);
                driver.Params = originalDriverParams with { PathT = t };
                foreach (var n in order)
                {
                    // Locus nodes in the set are skipped and keep their stored figure, so no
                    // nested sweep starts from here.
                    if (n.Generator == GeoGenerator.Locus) continue;
                    var pl = new List<GeoObject>(n.ParentIds.Count);
                    foreach (var pid in n.ParentIds) pl.Add(_byId[pid]);
                    var eval = GeoGenerators.Evaluate(n, pl, Tolerance, ExpressionEvaluator);
                    n.Validity = eval.Validity;
                    if (eval.Figure is not null) n.Figure = eval.Figure;
                }
                // Samples where the traced point is not Defined add nothing, so the trail can have
                // fewer points than samples.
                if (traced.Validity == GeoValidity.Defined && traced.Figure is not null)
                    trace.Add(traced.Figure.Anchor);
            }
        }
        finally
        {
            // Restoring the driver's params and each snapshot entry leaves the scene as it was
            // before the sweep; only this node's figure changes.
            driver.Params = originalDriverParams;
            foreach (var (n, fig, val) in snapshot)
            {
                n.Figure = fig;
                n.Validity = val;
            }
        }

        // With no defined sample, the locus is Undefined and keeps whatever figure it had.
        if (trace.Count == 0)
        {
            node.Validity = GeoValidity.Undefined;
            return;
        }
        node.Validity = GeoValidity.Defined;
        node.Figure = GeoFigure.Locus(trace);
    }

    // Sample y = f(x) at evenly spaced x across XRange (default [-10, 10]); x-values the evaluator
    // cannot evaluate are skipped. Defined if at least one point was produced, else Undefined.
    private void EvaluateFunctionGraph(GeoObject node)
    {
        var key = node.Params.ExpressionKey;
        if (key is null)
        {
            node.Validity = GeoValidity.Undefined;
            return;
        }
        // XRange packs the interval as X = min and Y = max. The ±10 defaults apply only when
        // XRange is null; AddFunctionGraph always sets it.
        var xMin = node.Params.XRange?.X ?? -10m;
        var xMax = node.Params.XRange?.Y ?? 10m;
        // An empty or reversed interval is Degenerate, not Undefined, and no sampling is
        // attempted.
        if (xMin >= xMax)
        {
            node.Validity = GeoValidity.Degenerate;
            return;
        }
        var samples = node.Params.LocusSamples > 0 ? node.Params.LocusSamples : LocusDefaultSamples;
        var trace = new List<GeoVec2>(samples);
        for (var i = 0; i < samples; i++)
        {
            // Same spacing as the locus sweep: with defaults, x = -10 + 20·i/99, so 100 points run
            // from -10 to 10 inclusive.
            var x = samples == 1 ? xMin : xMin + (xMax - xMin) * i / (samples - 1);
            // An x for which the evaluator fails is dropped rather than ending the sweep, so the
            // graph can have gaps where the function is undefined.
            if (ExpressionEvaluator.TryEvaluateFunction(key, x, out var y))
                trace.Add(new GeoVec2(x, y));
        }

        if (trace.Count == 0)
        {
            node.Validity = GeoValidity.Undefined;
            return;
        }
        node.Validity = GeoValidity.Defined;
        node.Figure = GeoFigure.Locus(trace);
    }

    // Strict descendants of the roots via the forward edges (no self).
    private HashSet<int> CollectDescendants(IReadOnlyCollection<int> roots)
    {
        // Iterative depth-first walk over _children. A root appears in the result only if it
        // descends from another root; ids without a child entry are skipped.
        var seen = new HashSet<int>();
        var stack = new Stack<int>(roots);
        while (stack.Count > 0)
        {
            var id = stack.Pop();
            if (!_children.TryGetValue(id, out var kids))
                continue;
            foreach (var child in kids)
                if (seen.Add(child))
                    stack.Push(child);
        }
        return seen;
    }

    // Kahn topological sort restricted to the given id set, seeded in object creation order.
    private List<GeoObject> TopologicalOrder(HashSet<int> ids)
    {
        // Indegree counts only parents inside the set. Parents outside it are treated as already
        // up to date, which lets RecomputeFrom and the locus sweep order a subgraph.
        var indegree = new Dictionary<int, int>(ids.Count);
        foreach (var id in ids)
        {
            var degree = 0;
            foreach (var pid in _byId[id].ParentIds)
                if (ids.Contains(pid))
                    degree++;
            indegree[id] = degree;
        }
        var ready = new Queue<int>();
        // Seeding in creation order makes the result deterministic: independent objects come out
        // in the order they were added.
        foreach (var obj in _order)
            if (ids.Contains(obj.Id) && indegree[obj.Id] == 0)
                ready.Enqueue(obj.Id);

        var ordered = new List<GeoObject>(ids.Count);
        while (ready.Count > 0)
        {
            var id = ready.Dequeue();
            ordered.Add(_byId[id]);
            if (!_children.TryGetValue(id, out var kids))
                continue;
            foreach (var child in kids)
                if (ids.Contains(child) && --indegree[child] == 0)
                    ready.Enqueue(child);
        }

        // Append, in creation order, any node the sort did not reach.
        if (ordered.Count != ids.Count)
        {
            // Nodes on a parent cycle never reach indegree zero, and AttachLoaded does not rule
            // cycles out; appending them keeps each id in the result exactly once.
            foreach (var obj in _order)
                if (ids.Contains(obj.Id) && !ordered.Contains(obj))
                    ordered.Add(obj);
        }
        return ordered;
    }

    // Let each constraint correct the scene, recomputing from the objects it moved, until a pass
    // makes no correction or MaxConstraintPasses is reached.
    private void SettleConstraints()
    {
        // With no constraints this returns at once, so scenes without constraints pay nothing
        // after each edit.
        if (_constraints.Count == 0)
            return;
        for (var pass = 0; pass < MaxConstraintPasses; pass++)
        {
            var corrected = new HashSet<int>();
            // Constraints run in insertion order within a pass, and each returns the id it
            // corrected or null. Several corrections of the same id collapse in the set.
            foreach (var c in _constraints)
                if (c.Solve(this) is { } id)
                    corrected.Add(id);
            // A pass with no corrections means the scene is settled, so looping stops early.
            if (corrected.Count == 0)
                break;
            // The recompute runs once per pass, after all constraints, not between them, so within
            // a pass later constraints see earlier corrections without their descendants updated.
            RecomputeFrom(corrected);
        }
    }
}
