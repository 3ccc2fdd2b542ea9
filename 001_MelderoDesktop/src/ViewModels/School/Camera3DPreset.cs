namespace Meldero.Desktop.ViewModels.School;

/// <summary>
/// Top is member zero, so an unset preset reads as Top.
/// </summary>
public enum Camera3DPreset
{
    Top, Front, Side, Iso,
}

/// <summary>Icon geometry for the 3D graph surface, drawn to the 24x24/1.8 stroke language
/// of the calculator's own icons.</summary>
internal static class Graph3DIcons
{
    // Two endpoints joined by a segment.
    public const string Line = "M4,18 A2,2 0 1 1 8,18 A2,2 0 1 1 4,18 Z M16,6 A2,2 0 1 1 20,6 A2,2 0 1 1 16,6 Z M7.5,16.5 L16.5,7.5";

    // A flat parallelogram with a small normal arrow.
    public const string Plane = "M3,9 L11,5 L21,10 L13,14 Z M16,12 V18 M16,18 L13,16.5 M16,18 L19,16.5";

    // A circle with an equator ellipse and a vertical meridian - a wireframe sphere.
    public const string Sphere = "M3.5,12 A8.5,8.5 0 1 1 20.5,12 A8.5,8.5 0 1 1 3.5,12 Z M3.5,12 A8.5,3.4 0 1 1 20.5,12 A8.5,3.4 0 1 1 3.5,12 Z M12,3.5 V20.5";

    // A tube with a visible top rim.
    public const string Cylinder = "M5.5,6 A6.5,2.6 0 1 1 18.5,6 A6.5,2.6 0 1 1 5.5,6 Z M5.5,6 V18 M18.5,6 V18 M5.5,18 A6.5,2.6 0 1 1 18.5,18 A6.5,2.6 0 1 1 5.5,18 Z";

    // Centered crosshair-in-circle, for sweeping the cursor along the plotted function.
    public const string Trace = "M9,12 A3,3 0 1 1 15,12 A3,3 0 1 1 9,12 Z M12,2 V7 M12,17 V22 M2,12 H7 M17,12 H22";

    // A free rotation - two circular arrows.
    public const string Rotate = "M4,12 A8,8 0 0 1 17.5,6.2 L20,8 M20,4 V8 H16 M20,12 A8,8 0 0 1 6.5,17.8 L4,16 M4,20 V16 H8";
    /// <summary>
    /// A magnifier of radius 7 with a plus inside, for zooming in. The circle is two half arcs,
    /// because one arc that starts and ends at the same point draws nothing.
    /// </summary>
    public const string Zoom = "M4,11 A7,7 0 1 1 18,11 A7,7 0 1 1 4,11 Z M21,21 L16.7,16.7 M11,8 V14 M8,11 H14";

    // View reset: a curved return arrow.
    public const string Reset = "M4,4 V10 H10 M4,10 A8,8 0 1 1 2.5,16";

    // Wireframe toggle: a 3x3 grid, distinct from the 2x2 grid the style picker's Axis
    // Style button opens.
    public const string Wireframe = "M5,3 H19 A2,2 0 0 1 21,5 V19 A2,2 0 0 1 19,21 H5 A2,2 0 0 1 3,19 V5 A2,2 0 0 1 5,3 Z M3,9 H21 M3,15 H21 M9,3 V21 M15,3 V21";

    // Axis Box toggle: a cube.
    public const string AxisBox = "M12,3 L20,7.5 V16.5 L12,21 L4,16.5 V7.5 Z M12,12 V21 M4,7.5 L12,12 L20,7.5";

    // Drag handle: the pointing index finger outlined with the palm and thumb.
    public const string Hand = "M8,13 V5.5 A1.5,1.5 0 0 1 11,5.5 V11 M11,11 V4.5 A1.5,1.5 0 0 1 14,4.5 V11 M14,11 V6 A1.5,1.5 0 0 1 17,6 V13 A6,6 0 0 1 11,19 H9.5 A5,5 0 0 1 5.9,17.5 L4,14.5 A1.6,1.6 0 0 1 6.3,12.3 L8,14";

    // Table-of-values row controls: the calculator's own two-stroke plus and cross.
    public const string Plus = "M12,5 V19 M5,12 H19";
    /// <summary>
    /// Same path as LibraryIcons.X, so both crosses match exactly.
    /// </summary>
    public const string Remove = "M6,6 L18,18 M18,6 L6,18";
}
