namespace Meldero.Engine.Leibniz.Display;

/// <summary>
/// DISPLAY MODE (TI-68) — FIX/SCI/ENG/NORM formatting.
/// </summary>
public enum DisplayMode
{
    Fix,
    Sci,
    Eng,
    Norm,
}

/// <summary>
/// TI-68 running-display rounding mode.
/// </summary>
public enum RoundingMode
{
    HalfUp,
    HalfEven,
    HalfDown,
    Up,
    Down,
    Ceiling,
    Floor,
}
