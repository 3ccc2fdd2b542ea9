namespace Meldero.Desktop.ViewModels.Engineer;

public enum CasParameterKind { Variable, Order, Bounds, LimitTarget, Direction, Centre, Against }

/// <summary>
/// Path geometry for EngineerSurfaceCard.cs. Same 24x24 / 1.8-stroke language
/// as UtilityCardView's calculator neighbours
/// (reuse the design tokens, not a new surface).
/// </summary>
internal static class EngineerIcons
{
    /// <summary>
    /// A calculator body with a display bar and four keys drawn as 0.01-long strokes.
    /// </summary>
    public const string Calculate = "M6,3 H18 V21 H6 Z M8.5,6 H15.5 V8.5 H8.5 Z M9,12 H9.01 M14.5,12 H14.51 M9,16.5 H9.01 M14.5,16.5 H14.51";

    /// <summary>A summation sigma.</summary>
    public const string Cas = "M7,5 H16 L10,12 L16,19 H7";

    /// <summary>Matrix brackets around four entries, for the Matrix engine's matrix surfaces.</summary>
    public const string Matrix = "M7,4 H5 V20 H7 M17,4 H19 V20 H17 M10,9 H10.01 M14,9 H14.01 M10,15 H10.01 M14,15 H14.01";

    /// <summary>A vector: one arrow from origin to tip.</summary>
    public const string Vector = "M4,20 L20,6 M20,6 H14 M20,6 V12";

    /// <summary>A ruler with tick marks - the Units editor icon.</summary>
    public const string Units = "M3,9 H21 V15 H3 Z M7,9 V12 M11,9 V13 M15,9 V12 M19,9 V13";

    public const string Const = "M5,5 H19 V19 H5 Z M10,8 V16 M10,12 L14,8 M10,12 L14,16";
    /// <summary>
    /// The axes meet at (5,19); the curve rises from (6,16) to (18,7).
    /// </summary>
    public const string Plot = "M5,4 V19 H20 M6,16 C10,16 11,7 18,7";
    public const string Numeric = "M4,12 C7,7 9,7 12,12 C15,17 17,17 20,12 M4,18 H20";
    /// <summary>
    /// Same path as LibraryIcons.Gear; edit both together so the two gears stay identical.
    /// </summary>
    public const string Settings = "M12,9 A3,3 0 1 0 12,15 A3,3 0 1 0 12,9 Z M12,3 V5 M12,19 V21 M3,12 H5 M19,12 H21 M5.6,5.6 L7,7 M17,17 L18.4,18.4 M18.4,5.6 L17,7 M7,17 L5.6,18.4";
}
