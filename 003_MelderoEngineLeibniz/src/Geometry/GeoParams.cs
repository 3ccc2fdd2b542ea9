namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>
/// Generic, kind-agnostic parameter carrier for <see cref="GeometricEntity"/>.
/// Every field is optional; a kind reads the fields it needs and ignores the
/// rest.
/// </summary>
/// <remarks>
/// <para>
/// The fields here are intentionally a flat union: no per-kind subclasses
/// and no polymorphic dispatch.
/// </para>
/// <para>
/// Defaults: <c>BranchIndex = 0</c>; <c>PinMode</c> is the enum's default
/// value; <c>LocusSamples = 0</c>. All other fields default to <c>null</c>
/// (unset).
/// </para>
/// </remarks>
public sealed record GeoParams
{
    /// <summary>
    /// Explicit reference point. The kind's <c>Normalize</c> projects
    /// this onto its valid subspace as part of resolving the node.
    /// </summary>
    public GeoVec2? Coords { get; init; }

    /// <summary>
    /// Path parameter. When set, the point is placed at this parameter
    /// along its path instead of being projected from <c>Coords</c>.
    /// </summary>
    public decimal? PathT { get; init; }

    /// <summary>
    /// Radial distance. What the kind means by it is the kind's
    /// business.
    /// </summary>
    public decimal? Radius { get; init; }

    /// <summary>
    /// Branch selector for ambiguous cases. Branch 0 is the canonical /
    /// original branch.
    /// </summary>
    public int BranchIndex { get; init; }

    /// <summary>
    /// How a constrained point's radial parameter is coupled to the solved
    /// parameter. Distinct from <see cref="BranchIndex"/>, which selects
    /// between solution branches.
    /// </summary>
    public BranchPinMode PinMode { get; init; }

    /// <summary>
    /// Reference target for <see cref="GeometricKind.Distance"/>.
    /// </summary>
    public GeoVec2? NearPoint { get; init; }

    /// <summary>
    /// Translation vector.
    /// </summary>
    public GeoVec2? Delta { get; init; }

    /// <summary>
    /// Rotation angle, in degrees.
    /// </summary>
    public decimal? Angle { get; init; }

    /// <summary>
    /// Scale factor.
    /// </summary>
    public decimal? Scale { get; init; }

    /// <summary>
    /// Number of sides for <see cref="GeometricKind.RegularPolygon"/>.
    /// </summary>
    public int? NGon { get; init; }

    /// <summary>
    /// Sample-count hint for path-bearing kinds. <c>0</c> means "let
    /// the renderer pick its default".
    /// </summary>
    public int LocusSamples { get; init; }

    /// <summary>
    /// Optional reserved-key hint for kinds whose <c>Normalize</c> cannot
    /// recover from <see cref="Coords"/> alone.
    /// </summary>
    public string? ExpressionKey { get; init; }

    /// <summary>
    /// <see cref="GeoVec2"/> range the overlay expression is
    /// currently clamped to.
    /// </summary>
    public GeoVec2? XRange { get; init; }

    /// <summary>
    /// Shared instance with every field at its default: BranchIndex 0, PinMode at the enum's
    /// default, LocusSamples 0 so the renderer picks its sample count, and every other field null.
    /// Because all properties are init-only, one caller's settings cannot leak into another's
    /// through this shared instance. Derive variations with a with expression, which yields a new
    /// record. Record value equality means any freshly constructed GeoParams with nothing set
    /// compares equal to Empty.
    /// </summary>
    public static GeoParams Empty { get; } = new();
}
