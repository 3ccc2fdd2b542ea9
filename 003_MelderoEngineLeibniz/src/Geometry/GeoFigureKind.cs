namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>
/// Closed enumeration of geometric object kinds in the canvas.
/// </summary>
public enum GeoFigureKind
{
    Point,
    Segment,
    Ray,
    Line,
    Vector,
    Circle,
    Arc,
    Polygon,
    Locus,
    Transform,
}
