namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>
/// Cosmetic descriptors. Kept on the entity but not load-bearing for geometry.
/// </summary>
public sealed record GeoStyle
{
    /// <summary>
    /// Human-readable label drawn alongside the point.
    /// </summary>
    public string? Label { get; init; }

    /// <summary>
    /// Whether the label is shown.
    /// </summary>
    public bool Visible { get; init; } = true;

    /// <summary>
    /// Drawing colour hint (named or hex; not semantically interpreted by geometry).
    /// </summary>
    public string? Color { get; init; }

    /// <summary>
    /// Optional format for displaying numeric values (e.g. "0.2f").
    /// </summary>
    public string? NumberFormat { get; init; }
    /// <summary>
    /// Shared default style. Visible starts true, unlike every other field, so an untouched style
    /// still shows its label; hide it through a with expression.
    /// </summary>
    public static GeoStyle Default { get; } = new();
}
