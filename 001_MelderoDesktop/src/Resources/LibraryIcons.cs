/*
 * SVG path data for the library's icons on a 24-unit square, each shape held as a string constant
 * a view can draw.
 */
namespace Meldero.Desktop.Resources;

/// <summary>
/// The connectors' SvgIcons.cs dictionary ported for the Library feature set (performative
/// §2.2 I1): same flat monochrome stroke geometry, stroke-width 1.8 at 24x24.
/// </summary>
internal static class LibraryIcons
{
    /// <summary>
    /// Two tall rectangles side by side, spanning 5 to 11 and 13 to 19 across.
    /// </summary>
    public const string Lib = "M5,5 H11 V19 H5 Z M13,5 H19 V19 H13 Z";
    public const string Code = "M9,7 L4,12 L9,17 M15,7 L20,12 L15,17";
    public const string Learn = "M3,9 L12,5 L21,9 L12,13 Z M7,11 V16 C7,16 9,18 12,18 C15,18 17,16 17,16 V11";
    /// <summary>
    /// A head arc over a rounded body with a centre seam, two legs drawn as short strokes on each
    /// side, and two antennae.
    /// </summary>
    public const string Debug = "M9,8 A3,3 0 0 1 15,8 M8,8 H16 V13 A4,4 0 0 1 8,13 Z M12,8 V17 M8,11 H5 M16,11 H19 M8,14 L5,16 M16,14 L19,16 M9,6 L7,4 M15,6 L17,4";
    /// <summary>
    /// A radius-3 ring at the centre with eight short spokes; the same path as
    /// EngineerIcons.Settings.
    /// </summary>
    public const string Gear = "M12,9 A3,3 0 1 0 12,15 A3,3 0 1 0 12,9 Z M12,3 V5 M12,19 V21 M3,12 H5 M19,12 H21 M5.6,5.6 L7,7 M17,17 L18.4,18.4 M18.4,5.6 L17,7 M7,17 L5.6,18.4";
    /// <summary>
    /// A radius-7 circle centred at 11,11, drawn as two half arcs, with a handle stroke from 16,16
    /// to 21,21.
    /// </summary>
    public const string Search = "M11,4 A7,7 0 1 0 11,18 A7,7 0 1 0 11,4 Z M16,16 L21,21";
    /// <summary>
    /// Unlock below is this path without the final V11, so the shackle's right leg stays open.
    /// </summary>
    public const string Lock = "M7,11 H17 V20 H7 Z M9,11 V8 A3,3 0 0 1 15,8 V11 M12,14.5 V16.5";
    public const string Unlock = "M7,11 H17 V20 H7 Z M9,11 V8 A3,3 0 0 1 15,8 M12,14.5 V16.5";
    public const string Open = "M9,5 L16,12 L9,19";
    /// <summary>
    /// Three dots, each a 0.01-unit stroke at x 6, 12 and 18 on the centre line.
    /// </summary>
    public const string More = "M6,12 H6.01 M12,12 H12.01 M18,12 H18.01";
    public const string Note = "M6,4 H15 L18,7 V20 H6 Z M15,4 V7 H18 M9,11 H15 M9,15 H13";
    /// <summary>A down arrow onto a tray: sequences pouring in.</summary>
    public const string Download = "M12,4 V14 M8,10 L12,14 L16,10 M5,18 H19 V20 H5 Z";
    /// <summary>An up arrow leaving a tray: export.</summary>
    public const string Upload = "M12,14 V4 M8,8 L12,4 L16,8 M5,18 H19 V20 H5 Z";
    public const string Save = "M5,4 H17 L20,7 V20 H4 V5 Z M7,4 V9 H15 V4 M8,14 H16 V20 H8 Z";
    public const string Folder = "M4,7 H10 L12,9 H20 V19 H4 Z";
    /// <summary>
    /// A radius-8 circle, an equator line, and a lens of two curves for the meridians.
    /// </summary>
    public const string Globe = "M12,4 A8,8 0 1 0 12,20 A8,8 0 1 0 12,4 Z M4,12 H20 M12,4 C8,8 8,16 12,20 C16,16 16,8 12,4";
    public const string Network = "M12,4 A2,2 0 1 0 12,8 A2,2 0 1 0 12,4 Z M6,16 A2,2 0 1 0 6,20 A2,2 0 1 0 6,16 Z M18,16 A2,2 0 1 0 18,20 A2,2 0 1 0 18,16 Z M11,8 L7,15 M13,8 L17,15 M8,18 H16";
    public const string Home = "M4,11 L12,4 L20,11 M6,9.5 V20 H18 V9.5 M10,20 V14 H14 V20";
    public const string Shield = "M12,3 L19,6 V11 C19,16 16,19 12,21 C8,19 5,16 5,11 V6 Z";
    public const string ShieldCheck = "M12,3 L19,6 V11 C19,16 16,19 12,21 C8,19 5,16 5,11 V6 Z M9,12 L11,14 L15,9.5";
    public const string Check = "M5,12.5 L10,17.5 L19,7";
    /// <summary>
    /// Same path as Graph3DIcons.Remove.
    /// </summary>
    public const string X = "M6,6 L18,18 M18,6 L6,18";
    /// <summary>
    /// A triangle with an exclamation mark whose dot is the 0.01 stroke at y 17; Warn repeats that
    /// mark inside a circle.
    /// </summary>
    public const string Alert = "M12,4 L21,20 H3 Z M12,10 V14.5 M12,17 V17.01";
    public const string Warn = "M12,4 A8,8 0 1 0 12,20 A8,8 0 1 0 12,4 Z M12,8 V13 M12,16 V16.01";
    /// <summary>
    /// An almost full arc of radius 7, with a corner from 19,4 to 15,8 as its arrowhead.
    /// </summary>
    public const string Refresh = "M19,12 A7,7 0 1 1 16.5,6.6 M19,4 V8 H15";
    public const string Grid = "M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H20 V20 H14 Z";
    public const string Rows = "M4,5 H20 M4,10 H20 M4,15 H20 M4,20 H20";
    public const string Sort = "M6,6 H18 M6,11 H14 M6,16 H10 M17,9 V18 M14,15 L17,18 L20,15";
    public const string Tag = "M4,4 H11 L20,13 L13,20 L4,11 Z M7.5,7.5 H7.51";
    public const string Layers = "M12,4 L20,8 L12,12 L4,8 Z M4,12 L12,16 L20,12 M4,16 L12,20 L20,16";
    public const string Run = "M8,5 L18,12 L8,19 Z";
    public const string Link = "M9,15 L15,9 M10,7 L12,5 A3,3 0 0 1 17,9 L15,11 M14,17 L12,19 A3,3 0 0 1 7,15 L9,13";
    public const string Clock = "M12,4 A8,8 0 1 0 12,20 A8,8 0 1 0 12,4 Z M12,8 V12 L15,14";
    /// <summary>
    /// Same path as Graph3DIcons.Plus.
    /// </summary>
    public const string Plus = "M12,5 V19 M5,12 H19";
    public const string Spark = "M12,4 C12,8 13,10 17,12 C13,14 12,16 12,20 C12,16 11,14 7,12 C11,10 12,8 12,4 Z";
}
