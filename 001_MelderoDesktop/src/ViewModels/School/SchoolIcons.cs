namespace Meldero.Desktop.ViewModels.School;

/// <summary>
/// The School app's icon language — single-color vector PATH DATA with 24-unit
/// viewbox coordinates, in the existing <c>ShellHeader.TabBar</c> style. These
/// are the paths consumed by the shared <c>Components/Icon.axaml</c> template.
///
/// Concepts lifted from <c>docs/app_prototype_candidates.html</c> (the ten
/// accepted feature concepts) and the handoff's School icon language section —
/// geometry is rebuilt in this style, never copied raster art.
///
/// Exactly three glyphs keep a local two-tone/radial gradient (the 3D-graph cube
/// body, the Reciprocal cell ball, the Factorial cell ball); they render through
/// the shared <c>Icon.Gradient</c> layer and are not part of this path-only set.
/// </summary>
internal static class SchoolIcons
{
    // ------------------------------------ Tools (the Home Tools grid) ------

    public const string Home            = "M4,11 L12,4 L20,11 M6,9.5 V20 H18 V9.5 M10,20 V14 H14 V20"; // home house
    /// <summary>
    /// Each H x.01 is a 0.01-unit stroke, which shows as a dot only when stroked with a round line
    /// cap.
    /// </summary>
    public const string Calculate       = "M6,3 H18 V21 H6 Z M8.5,6 H15.5 V8.5 H8.5 Z M9,12 H9.01 M14.5,12 H14.51 M9,16.5 H9.01 M14.5,16.5 H14.51"; // calculator body + display + key pad
    public const string GraphTable      = "M5,4 V19 H20 M7,15 L11,10 L14,13 L19,6"; // axes + trace polyline
    public const string Statistics      = "M5,20 H20 M7,20 V13 M12,20 V8 M17,20 V11"; // baseline + three bars
    public const string Distribution    = "M12,5 L20,19 H4 Z"; // triangle — shaded area
    /// <summary>
    /// The lines at 9.3 and 14.6 split the 4..20 frame into thirds: 16/3 ≈ 5.33, giving 9.33 and
    /// 14.67, rounded to one decimal.
    /// </summary>
    public const string Spreadsheet     = "M4,4 H20 V20 H4 Z M4,9.3 H20 M4,14.6 H20 M9.3,4 V20 M14.6,4 V20"; // 3x3 grid
    public const string Equation        = "M6,7 H18 M6,12 H18 M6,17 H13"; // three equal lines
    public const string Inequality      = "M16,5 L7,12 L16,19 M6,21 H18"; // sign + underline
    public const string BaseN           = "M8,5 V19 M6,5 H8 M12,8 A3,3 0 0 1 18,8 V16 A3,3 0 0 1 12,16 Z"; // stem + b
    public const string Graph3D         = "M12,3 L20,7.5 V16.5 L12,21 L4,16.5 V7.5 Z M4,7.5 L12,12 L20,7.5 M12,12 V21"; // cube wireframe
    public const string Recursion       = "M6,9 A7,7 0 1 1 5,14 M6,9 H3 M6,9 V6"; // open arc + arrowhead
    public const string Geometry        = "M5,19 H21 L8,5 Z M8,5 L5,19"; // triangle + height
    public const string ProbSim         = "M5,5 H19 V19 H5 Z M9,9 H9.01 M15,9 H15.01 M9,15 H9.01 M15,15 H15.01 M12,12 H12.01"; // die face
    /// <summary>
    /// Each ring is two half-circle arcs of radius 2.6 around (7,7) and (17,17), because a single
    /// arc back to its own start point draws nothing.
    /// </summary>
    public const string Percents        = "M19,5 L5,19 M4.4,7 A2.6,2.6 0 1 1 9.6,7 A2.6,2.6 0 1 1 4.4,7 Z M14.4,17 A2.6,2.6 0 1 1 19.6,17 A2.6,2.6 0 1 1 14.4,17 Z"; // %
    /// <summary>
    /// Only the top ellipse is closed with Z; the side walls and the middle band at 11.9 stay open
    /// subpaths.
    /// </summary>
    public const string Database        = "M12,3 C16.4,3 19,4.3 19,5.8 C19,7.3 16.4,8.6 12,8.6 C7.6,8.6 5,7.3 5,5.8 C5,4.3 7.6,3 12,3 Z M5,5.8 V18 C5,19.5 7.6,21 12,21 C16.4,21 19,19.5 19,18 V5.8 M5,11.9 C5,13.4 7.6,14.7 12,14.7 C16.4,14.7 19,13.4 19,11.9"; // cylinder
    public const string Python          = "M9,7 L4,12 L9,17 M15,7 L20,12 L15,17"; // </> brackets
    public const string Financial       = "M6,3 H18 V21 H6 Z M9,8 H15 M9,12 H15 M9,16 H13"; // calculator + lines
    public const string More            = "M6,12 H6.01 M12,12 H12.01 M18,12 H18.01"; // three dots
    /// <summary>
    /// The diagonal rays run from about 7.1 to 9.1 units out (5·√2 and 6.4·√2), which matches the
    /// straight rays' 7 to 9.
    /// </summary>
    public const string Settings        = "M12,9 A3,3 0 1 0 12,15 A3,3 0 1 0 12,9 Z M12,3 V5 M12,19 V21 M3,12 H5 M19,12 H21 M5.6,5.6 L7,7 M17,17 L18.4,18.4 M18.4,5.6 L17,7 M7,17 L5.6,18.4"; // gear
}

/// <summary>
/// The Probability tool's own icon language — the accepted probability-family
/// concepts set in <c>app_prototype_candidates.html</c> (mode family,
/// simulation-control family, graph states, status/connection),
/// distilled into vector path data in the shared School style (<c>SchoolIcons</c>).
/// Kept unshared with the shell <c>SchoolIcons</c> on purpose: these glyphs belong
/// to the Probability surface and must not perturb the shell's glyph set.
/// </summary>
public static class SchoolProbIcons
{
    // the experiment kinds [K2, SCHOOL_PROBABILITY_SIMULATION_SPEC]
    public const string Coin    = "M3.5,12 A8.5,8.5 0 1 0 20.5,12 A8.5,8.5 0 1 0 3.5,12 M9.5,9.5 H12.7 A1.8,1.8 0 0 1 12.7,13.1 H10 M10,8.4 V15.6";
    /// <summary>
    /// Lowercase h.01 is relative, so each pip is a 0.01-unit stroke starting at its own point.
    /// </summary>
    public const string Die     = "M7.5,4 H16.5 A3.5,3.5 0 0 1 20,7.5 V16.5 A3.5,3.5 0 0 1 16.5,20 H7.5 A3.5,3.5 0 0 1 4,16.5 V7.5 A3.5,3.5 0 0 1 7.5,4 Z M9,9 h.01 M15,9 h.01 M9,15 h.01 M15,15 h.01 M12,12 h.01";
    /// <summary>
    /// The circle of radius 8.5 around (12,12) spans 3.5..20.5, and the three spokes start at the
    /// centre.
    /// </summary>
    public const string Spinner = "M3.5,12 A8.5,8.5 0 1 0 20.5,12 A8.5,8.5 0 1 0 3.5,12 M12,12 V3.5 M12,12 L18,18 M12,12 L5,16";
    public const string Bag     = "M7,8 H17 L18.6,17.5 A2,2 0 0 1 16.6,20 H7.4 A2,2 0 0 1 5.4,17.5 Z M9,8 A3,3 0 0 1 15,8";
    public const string Cards   = "M8,5 H15 A2,2 0 0 1 17,7 V17 A2,2 0 0 1 15,19 H8 A2,2 0 0 1 6,17 V7 A2,2 0 0 1 8,5 Z M10,3 H17 A2,2 0 0 1 19,5 V15";
    public const string Rand    = "M7,4 H17 A3,3 0 0 1 20,7 V17 A3,3 0 0 1 17,20 H7 A3,3 0 0 1 4,17 V7 A3,3 0 0 1 7,4 Z M8,8 h.01 M16,8 h.01 M8,16 h.01 M16,16 h.01 M12,12 h.01";
    public const string Galton  = "M12,3 V6 M8,8 h.01 M12,8 h.01 M16,8 h.01 M6,12 h.01 M10,12 h.01 M14,12 h.01 M18,12 h.01 M5,20 V16 M9,20 V14 M13,20 V17 M17,20 V15";
    /// <summary>
    /// The radius-9 circle spans 3..21, so the cross arms stop one unit inside it, at 4 and 20.
    /// </summary>
    public const string Custom  = "M12,4 V20 M4,12 H20 M3,12 A9,9 0 1 0 21,12 A9,9 0 1 0 3,12";

    // the three graph states [SPEC §5.4]
    public const string Bars    = "M5,19 v-7 M10,19 V6 M15,19 v-10 M20,19 v-5 M3,19 h18";
    /// <summary>
    /// s reuses the reflection of the previous c control point, so the curve stays smooth at the
    /// join.
    /// </summary>
    public const string Conv    = "M3,19 c3,-9 5,1 7,-4 s4,-6 11,-5 M3,5 h18 M3,19 h18";
    public const string Dots    = "M8,16 h.01 M12,16 h.01 M12,12 h.01 M16,16 h.01 M4,19 h16 M4,8 c3,0 4,4 8,4 s5,-4 8,-4";

    // status / connection
    public const string Reset   = "M4,4 v6 h6 M4,10 a8,8 0 1 1 -1,5";
    public const string Warn    = "M12,3 L2,20 H22 Z M12,10 v5 M12,18 h.01";
    public const string Send    = "M4,12 L20,5 L13,21 L11,14 Z";
    public const string Push    = "M12,20 V8 M6,12 L12,6 L18,12 M5,4 h14";
    public const string Grad    = "M12,4 L2,9 L12,14 L22,9 Z M6,11 v5 c0,1.5 3,2.5 6,2.5 s6,-1 6,-2.5 v-5";
    public const string Streak  = "M5,12 h3 l2,-5 l3,10 l2,-5 h4";
    public const string Shuffle = "M3,7 h4 l10,10 h4 M3,17 h4 l3,-3 M14,7 h7 M18,4 l3,3 l-3,3 M18,14 l3,3 l-3,3";
}
