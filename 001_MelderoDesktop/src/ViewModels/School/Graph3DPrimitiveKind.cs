namespace Meldero.Desktop.ViewModels.School;

/// <summary>
/// The four reachable-from-plottable3d object kinds
/// (Graph3D.PRIMITIVE_KEY graph.js:400): sphere is the one dependency=graph3d
/// member; line/plane/cylinder are shell callables the same object constructor
/// dispatches to without being gated behind it.
/// </summary>
public enum Graph3DPrimitiveKind
{
    Line,
    Plane,
    /// <summary>
    /// Sphere is the one member gated on graph3d; Line, Plane and Cylinder are not.
    /// </summary>
    Sphere,
    Cylinder,
}
