namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>
/// One node of a <see cref="GeoScene"/>: how it is built (generator, parents, params) and the
/// figure and validity from its last evaluation.
/// </summary>
public sealed class GeoObject
{
    public GeoObject(int id, GeoFigureKind kind, GeoGenerator generator, IReadOnlyList<int> parentIds,
        GeoParams parameters, GeoStyle style)
    {
        Id = id;
        Kind = kind;
        Generator = generator;
        ParentIds = parentIds;
        Params = parameters;
        Style = style;
    }

    public int Id { get; }

    public GeoFigureKind Kind { get; }

    public GeoGenerator Generator { get; private set; }

    public IReadOnlyList<int> ParentIds { get; private set; }

    public GeoParams Params { get; set; }

    public GeoStyle Style { get; }

    public GeoFigure? Figure { get; set; }

    public GeoValidity Validity { get; set; }

    /// <summary>Only free points can be dragged or moved by a constraint.</summary>
    public bool IsFree => Generator == GeoGenerator.FreePoint;

    internal void Rebind(GeoGenerator generator, IReadOnlyList<int> parentIds)
    {
        Generator = generator;
        ParentIds = parentIds;
    }
}
