/*
 * Lists the construction kinds a geometry object can come from: free points, intersections,
 * triangle centers, transforms and expression-driven graphs. Each member takes its implicit
 * integer value from its declared position, starting at zero.
 */
namespace Meldero.Engine.Leibniz.Geometry;

public enum GeoGenerator
{
    FreePoint,
    PointOnObject,
    Segment,
    Ray,
    Line,
    Vector,
    CircleCenterPoint,
    CircleCenterRadius,
    Arc3,
    Semicircle,
    Midpoint,
    PerpendicularLine,
    PerpendicularBisector,
    ParallelLine,
    FootOfPerpendicular,
    LineLineIntersection,
    LineCircleIntersection,
    CircleCircleIntersection,
    Centroid,
    Circumcenter,
    Incenter,
    Orthocenter,
    CircleThrough3,
    TangentFromPoint,
    AngleBisector3,
    AngleBisector2Lines,
    Polygon,
    RegularNGon,
    TranslateByVector,
    TranslateByDelta,
    RotatePoint,
    ReflectAcrossLine,
    ReflectAcrossPoint,
    DilatePoint,
    CreateRotationTransform,
    CreateTranslationTransform,
    CreateReflectionTransform,
    CreateDilationTransform,
    ComposeTransforms,
    ApplyTransform,
    Locus,
    FunctionGraph,
    Expr,
    /// <summary>
    /// Adding a member after this last one leaves every existing value unchanged, while inserting
    /// one earlier shifts every later value.
    /// </summary>
    CircleCompass
}
