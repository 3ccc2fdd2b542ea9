/*
 * Converts a geometry scene to and from an indented JSON document built from plain DTO classes.
 * Serialize flattens each object's params and style into optional members that are left out when
 * null. It maps each known constraint type onto one shared constraint record whose anchor, movable
 * and aux slots hold different ids per kind. Deserialize parses the text and rebuilds objects,
 * then constraints, into a fresh scene, stopping at the first unknown generator, pin mode or
 * constraint kind with a failed result instead of throwing. It then raises the id watermark above
 * every loaded id and recomputes the scene, so the persisted validity text is never read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Meldero.Build;

using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>JSON persistence for a geometry scene.</summary>
/// <remarks>
/// <para>Every document carries a schema version. Deserialization rebuilds
/// objects in document order directly into an empty scene via AttachLoaded,
/// attaches the persisted constraints, restores the id watermark and then
/// recomputes the whole scene.</para>
/// </remarks>
public static class GeoSerialization
{
    /// <summary>Current schema version written into every document.</summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// Shared by both directions. Ignoring nulls drops every unset optional member from the output,
    /// and on input an explicit JSON null leaves the DTO initializer default in place, so
    /// "objects": null still yields an empty list.
    /// </summary>
    private static readonly JsonSerializerSettings Settings
        = new()
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
        };

    /// <summary>Serializes a scene to a versioned JSON document.</summary>
    public static string Serialize(GeoScene scene)
    {
        // A null scene throws rather than producing a failed result; only load problems are
        // reported through EngineResult.
        ArgumentNullException.ThrowIfNull(scene);

        // NextId is copied as is, so a reloaded scene keeps allocating from the same watermark
        // rather than reusing ids of deleted objects.
        var dto = new GeoSceneDto
        {
            SchemaVersion = SchemaVersion,
            NextId = scene.NextId,
        };

        // Objects are written in the scene's enumeration order, and Deserialize attaches them back
        // in exactly this order.
        foreach (var obj in scene.Objects)
        {
            dto.Objects.Add(ToDto(obj));
        }

        // Constraints go after all objects; on load they are attached only once every object in
        // the document exists.
        foreach (var constraint in scene.Constraints)
        {
            // Each lock type fills a different subset of the shared DTO. AngleLock stores its
            // vertex in Anchor, its second arm in Movable and its first arm in Aux1.
            // CongruenceLock stores its reference pair in Aux1 and Aux2. Deserialize reads these
            // slots back in the matching positions.
            var constraintDto = constraint switch
            {
                DistanceLock d => new GeoConstraintDto
                {
                    Kind = d.Kind,
                    Anchor = d.AnchorId,
                    Movable = d.MovableId,
                    Target = d.Target,
                },
                AngleLock a => new GeoConstraintDto
                {
                    Kind = a.Kind,
                    Anchor = a.VertexId,
                    Movable = a.MovableArm2Id,
                    Target = a.TargetRadians,
                    Aux1 = a.Arm1Id,
                },
                SlopeLock s => new GeoConstraintDto
                {
                    Kind = s.Kind,
                    Anchor = s.AnchorId,
                    Movable = s.MovableId,
                    Target = s.TargetSlope,
                },
                CoordinateLock c => new GeoConstraintDto
                {
                    Kind = c.Kind,
                    Movable = c.PointId,
                    TargetX = c.TargetX,
                    TargetY = c.TargetY,
                },
                CongruenceLock cg => new GeoConstraintDto
                {
                    Kind = cg.Kind,
                    Anchor = cg.AnchorId,
                    Movable = cg.MovableId,
                    Aux1 = cg.RefAnchorId,
                    Aux2 = cg.RefMovableId,
                },
                _ => null,
            };

            // Constraint types not listed above map to null and are left out of the document.
            if (constraintDto is not null)
            {
                dto.Constraints.Add(constraintDto);
            }
        }

        // Kind is written from the constraint's own property, while loading accepts only the five
        // literal strings in Deserialize, so the two must match for a round trip to succeed.
        return JsonConvert.SerializeObject(dto, Settings);
    }

    /// <summary>Deserializes a scene from a JSON document.</summary>
    public static EngineResult<GeoScene> Deserialize(
        string json,
        IGeoExpressionEvaluator expressionEvaluator = null,
        GeoTolerance tolerance = null)
    {
        // As in Serialize, a null argument throws; an empty or malformed string becomes a failed
        // result instead.
        ArgumentNullException.ThrowIfNull(json);

        GeoSceneDto dto;
        try
        {
            // Only JsonException is caught, so syntax errors and type mismatches in the text
            // become a domain failure carrying the parser message.
            dto = JsonConvert.DeserializeObject<GeoSceneDto>(json, Settings);
        }
        catch (JsonException ex)
        {
            return EngineResult<GeoScene>.Fail(
                GeoErrors.Domain("deserialize", "malformed JSON: " + ex.Message));
        }

        // Parsing succeeds with a null result when the document is the JSON literal null, which
        // leaves nothing to build.
        if (dto is null)
        {
            return EngineResult<GeoScene>.Fail(
                GeoErrors.Domain("deserialize", "empty document"));
        }

        // Tolerance and evaluator may be null here; they are passed straight to the scene
        // constructor.
        var scene = new GeoScene(tolerance, expressionEvaluator);
        // Tracks the largest id seen so the watermark can be raised past it even if nextId is
        // missing or stale.
        var maxId = 0;

        foreach (var dto0 in dto.Objects)
        {
            // Generator names are matched case-sensitively against the enum names that ToDto
            // writes with ToString.
            if (!Enum.TryParse(dto0.Generator, ignoreCase: false, out GeoGenerator generator))
            {
                return EngineResult<GeoScene>.Fail(
                    GeoErrors.Domain(
                        "deserialize",
                        $"unknown generator '{dto0.Generator}'"));
            }

            // Any failure returns at once; the partly filled scene is discarded and nothing is
            // handed back.
            var paramsResult = ToParams(dto0.Params);
            if (!paramsResult.IsSuccess)
            {
                return EngineResult<GeoScene>.Fail(paramsResult.Error);
            }

            var style = ToStyle(dto0.Style);
            // The result kind is derived from the generator rather than stored, and a missing
            // parents list becomes empty.
            var obj = new GeoObject(
                dto0.Id,
                GeoGenerators.ResultKind(generator),
                generator,
                dto0.Parents ?? [],
                paramsResult.Value,
                style);
            // Objects go in directly in document order rather than through normal creation,
            // keeping their persisted ids.
            scene.AttachLoaded(obj);
            if (dto0.Id > maxId)
            {
                maxId = dto0.Id;
            }
        }

        // Runs only after every object is attached, so each id a constraint names is already in
        // the scene.
        foreach (var dto0 in dto.Constraints)
        {
            // Kind strings are compared exactly; an unknown kind fails the whole load even though
            // the objects were already attached.
            switch (dto0.Kind)
            {
                case "distance":
                    scene.AttachLoadedConstraint(
                        new DistanceLock(dto0.Anchor, dto0.Movable, dto0.Target));
                    break;
                // Argument order is arm1, vertex, arm2, target. When aux1 is absent, arm1 falls
                // back to the vertex id stored in Anchor.
                case "angle":
                    scene.AttachLoadedConstraint(new AngleLock(
                        dto0.Aux1 ?? dto0.Anchor,
                        dto0.Anchor,
                        dto0.Movable,
                        dto0.Target));
                    break;
                case "slope":
                    scene.AttachLoadedConstraint(
                        new SlopeLock(dto0.Anchor, dto0.Movable, dto0.Target));
                    break;
                // Only Movable and the two target coordinates are read for this kind; Anchor and
                // Target are ignored.
                case "coordinate":
                    scene.AttachLoadedConstraint(
                        new CoordinateLock(dto0.Movable, dto0.TargetX, dto0.TargetY));
                    break;
                // Argument order is reference anchor, reference movable, anchor, movable. A
                // missing aux slot falls back to the corresponding anchor or movable id.
                case "congruence":
                    scene.AttachLoadedConstraint(new CongruenceLock(
                        dto0.Aux1 ?? dto0.Anchor,
                        dto0.Aux2 ?? dto0.Movable,
                        dto0.Anchor,
                        dto0.Movable));
                    break;
                // Returns without touching the watermark or recomputing, so no scene is produced.
                default:
                    return EngineResult<GeoScene>.Fail(
                        GeoErrors.Domain(
                            "deserialize",
                            $"unknown constraint kind '{dto0.Kind}'"));
            }
        }

        // The watermark must be set before anything allocates new ids. For example, nextId 5 with
        // ids up to 7 gives max(5, 8) = 8; an empty document without nextId gives max(0, 1) = 1.
        scene.SetNextId(Math.Max(dto.NextId, maxId + 1));
        // Recomputing last lets every object and constraint be present before derived geometry is
        // evaluated.
        scene.RecomputeAll();
        return EngineResult<GeoScene>.Ok(scene);
    }

    private static GeoObjectDto ToDto(GeoObject obj)
    {
        // Each optional vector is split into two nullable halves, so an unset vector writes
        // neither member.
        var p = obj.Params;
        // PinMode Continuity and LocusSamples 0 are written as null and so omitted; ToParams
        // restores exactly these defaults when the members are absent. BranchIndex is a plain int
        // and is always written, even when it is 0.
        return new GeoObjectDto
        {
            Id = obj.Id,
            Generator = obj.Generator.ToString(),
            Parents = obj.ParentIds.ToList(),
            Params = new GeoParamsDto
            {
                X = p.Coords?.X,
                Y = p.Coords?.Y,
                PathT = p.PathT,
                Radius = p.Radius,
                BranchIndex = p.BranchIndex,
                PinMode = p.PinMode == BranchPinMode.Continuity
                    ? null
                    : p.PinMode.ToString(),
                NearX = p.NearPoint?.X,
                NearY = p.NearPoint?.Y,
                DeltaX = p.Delta?.X,
                DeltaY = p.Delta?.Y,
                Angle = p.Angle,
                Scale = p.Scale,
                NGon = p.NGon,
                LocusSamples = p.LocusSamples == 0 ? null : p.LocusSamples,
                ExprKey = p.ExpressionKey,
                XMin = p.XRange?.X,
                XMax = p.XRange?.Y,
            },
            Style = new GeoStyleDto
            {
                Label = obj.Style.Label,
                Visible = obj.Style.Visible,
                Color = obj.Style.Color,
                NumberFormat = obj.Style.NumberFormat,
            },
            Validity = obj.Validity.ToString(),
        };
    }

    /// <summary>
    /// Mirror of ToDto. It rebuilds vectors from paired members and restores the defaults that
    /// ToDto leaves out.
    /// </summary>
    private static EngineResult<GeoParams> ToParams(GeoParamsDto dto)
    {
        // A params object missing from the document yields GeoParams.Empty rather than a failure.
        if (dto is null)
        {
            return EngineResult<GeoParams>.Ok(GeoParams.Empty);
        }

        // Continuity is the default, matching ToDto, which omits the pin mode when it equals
        // Continuity.
        var pinMode = BranchPinMode.Continuity;
        // The short-circuit means TryParse runs only when a name is present, so an absent pin mode
        // keeps Continuity instead of being overwritten.
        if (dto.PinMode is not null
            && !Enum.TryParse(dto.PinMode, ignoreCase: false, out pinMode))
        {
            return EngineResult<GeoParams>.Fail(
                GeoErrors.Domain(nameof(ToParams), $"unknown pin mode '{dto.PinMode}'"));
        }

        // A vector is rebuilt only when both of its halves are present. For example, x = 2 with no
        // y gives Coords = null rather than (2, 0). XRange carries xMin in X and xMax in Y.
        return EngineResult<GeoParams>.Ok(new GeoParams
        {
            Coords = dto.X.HasValue && dto.Y.HasValue
                ? new GeoVec2(dto.X.Value, dto.Y.Value)
                : null,
            PathT = dto.PathT,
            Radius = dto.Radius,
            BranchIndex = dto.BranchIndex,
            PinMode = pinMode,
            NearPoint = dto.NearX.HasValue && dto.NearY.HasValue
                ? new GeoVec2(dto.NearX.Value, dto.NearY.Value)
                : null,
            Delta = dto.DeltaX.HasValue && dto.DeltaY.HasValue
                ? new GeoVec2(dto.DeltaX.Value, dto.DeltaY.Value)
                : null,
            Angle = dto.Angle,
            Scale = dto.Scale,
            NGon = dto.NGon,
            LocusSamples = dto.LocusSamples ?? 0,
            ExpressionKey = dto.ExprKey,
            XRange = dto.XMin.HasValue && dto.XMax.HasValue
                ? new GeoVec2(dto.XMin.Value, dto.XMax.Value)
                : null,
        });
    }

    /// <summary>
    /// A missing style object falls back to GeoStyle.Default. A style object without "visible"
    /// still yields a visible style, because the DTO initializer defaults Visible to true.
    /// </summary>
    private static GeoStyle ToStyle(GeoStyleDto dto)
        => dto is null
            ? GeoStyle.Default
            : new GeoStyle
            {
                Label = dto.Label,
                Visible = dto.Visible,
                Color = dto.Color,
                NumberFormat = dto.NumberFormat,
            };
}

/// <summary>DTO discovery root for Newtonsoft.Json reflection.</summary>
[ReactorObfuscation(Exclude = true)]
public sealed class GeoSceneDto
{
    /// <summary>JSON schema version.</summary>
    [JsonProperty("schemaVersion")]
    public int SchemaVersion { get; set; } = GeoSerialization.SchemaVersion;

    /// <summary>Id allocation watermark.</summary>
    [JsonProperty("nextId")]
    public int NextId { get; set; }

    /// <summary>Objects in id order (parents before children).</summary>
    [JsonProperty("objects")]
    public List<GeoObjectDto> Objects { get; set; } = [];

    /// <summary>Persistent constraints.</summary>
    [JsonProperty("constraints")]
    public List<GeoConstraintDto> Constraints { get; set; } = [];
}

/// <summary>Object DTO.</summary>
[ReactorObfuscation(Exclude = true)]
public sealed class GeoObjectDto
{
    /// <summary>Object id.</summary>
    [JsonProperty("id")]
    public int Id { get; set; }

    /// <summary>Generator wire name.</summary>
    [JsonProperty("generator")]
    public string Generator { get; set; } = string.Empty;

    /// <summary>Ordered parent ids.</summary>
    [JsonProperty("parents")]
    public List<int> Parents { get; set; }

    /// <summary>Typed parameters (null members ignored).</summary>
    [JsonProperty("params")]
    public GeoParamsDto Params { get; set; }

    /// <summary>Presentation style.</summary>
    [JsonProperty("style")]
    public GeoStyleDto Style { get; set; }

    /// <summary>Persisted validity (recomputed on load).</summary>
    [JsonProperty("validity")]
    public string Validity { get; set; }
}

/// <summary>Params DTO (only populated members are written).</summary>
[ReactorObfuscation(Exclude = true)]
public sealed class GeoParamsDto
{
    /// <summary>Coords X.</summary>
    [JsonProperty("x", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? X { get; set; }

    /// <summary>Coords Y.</summary>
    [JsonProperty("y", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? Y { get; set; }

    /// <summary>Path parameter t.</summary>
    [JsonProperty("t", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? PathT { get; set; }

    /// <summary>Circle radius.</summary>
    [JsonProperty("radius", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? Radius { get; set; }

    /// <summary>Root selection.</summary>
    [JsonProperty("branchIndex", NullValueHandling = NullValueHandling.Ignore)]
    public int BranchIndex { get; set; }

    /// <summary>Root pin mode name.</summary>
    [JsonProperty("pinMode", NullValueHandling = NullValueHandling.Ignore)]
    public string PinMode { get; set; }

    /// <summary>Near point X.</summary>
    [JsonProperty("nearX", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? NearX { get; set; }

    /// <summary>Near point Y.</summary>
    [JsonProperty("nearY", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? NearY { get; set; }

    /// <summary>Delta X.</summary>
    [JsonProperty("deltaX", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? DeltaX { get; set; }

    /// <summary>Delta Y.</summary>
    [JsonProperty("deltaY", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? DeltaY { get; set; }

    /// <summary>Angle in radians.</summary>
    [JsonProperty("angle", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? Angle { get; set; }

    /// <summary>Scale factor.</summary>
    [JsonProperty("scale", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? Scale { get; set; }

    /// <summary>N-gon sides.</summary>
    [JsonProperty("ngon", NullValueHandling = NullValueHandling.Ignore)]
    public int? NGon { get; set; }

    /// <summary>Locus samples per polyline.</summary>
    [JsonProperty("locusSamples", NullValueHandling = NullValueHandling.Ignore)]
    public int? LocusSamples { get; set; }

    /// <summary>Expression key.</summary>
    [JsonProperty("exprKey", NullValueHandling = NullValueHandling.Ignore)]
    public string ExprKey { get; set; }

    /// <summary>Explicit x-range low.</summary>
    [JsonProperty("xMin", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? XMin { get; set; }

    /// <summary>Explicit x-range high.</summary>
    [JsonProperty("xMax", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? XMax { get; set; }
}

/// <summary>Style DTO.</summary>
[ReactorObfuscation(Exclude = true)]
public sealed class GeoStyleDto
{
    /// <summary>User label.</summary>
    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    public string Label { get; set; }

    /// <summary>Visibility flag.</summary>
    [JsonProperty("visible")]
    public bool Visible { get; set; } = true;

    /// <summary>Optional color.</summary>
    [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)]
    public string Color { get; set; }

    /// <summary>Optional number format.</summary>
    [JsonProperty("numberFormat", NullValueHandling = NullValueHandling.Ignore)]
    public string NumberFormat { get; set; }
}

/// <summary>Constraint DTO (fields used per kind).</summary>
[ReactorObfuscation(Exclude = true)]
public sealed class GeoConstraintDto
{
    /// <summary>Wire kind name.</summary>
    [JsonProperty("kind")]
    public string Kind { get; set; } = string.Empty;

    /// <summary>Anchor id (distance/slope/congruence anchor, angle vertex).</summary>
    [JsonProperty("anchor")]
    public int Anchor { get; set; }

    /// <summary>Movable id.</summary>
    [JsonProperty("movable")]
    public int Movable { get; set; }

    /// <summary>Target value (distance/slope/angle).</summary>
    [JsonProperty("target")]
    public decimal Target { get; set; }

    /// <summary>Angle arm1 / congruence refAnchor.</summary>
    [JsonProperty("aux1", NullValueHandling = NullValueHandling.Ignore)]
    public int? Aux1 { get; set; }

    /// <summary>Congruence refMovable.</summary>
    [JsonProperty("aux2", NullValueHandling = NullValueHandling.Ignore)]
    public int? Aux2 { get; set; }

    /// <summary>Coordinate target X.</summary>
    [JsonProperty("targetX", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? TargetX { get; set; }

    /// <summary>Coordinate target Y.</summary>
    [JsonProperty("targetY", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? TargetY { get; set; }
}
