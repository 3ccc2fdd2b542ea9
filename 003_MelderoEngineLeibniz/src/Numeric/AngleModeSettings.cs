namespace Meldero.Engine.Leibniz.Numeric;

/// <summary>
/// The one converter between the active <see cref="AngleMode"/> and radians.
/// </summary>
internal static class AngleModeSettings
{
    public static double ToRadians(double angle, AngleMode mode) => mode switch
    {
        AngleMode.Degrees => angle * Math.PI / 180.0,
        AngleMode.Grads => angle * Math.PI / 200.0,
        _ => angle,
    };

    public static double FromRadians(double radians, AngleMode mode) => mode switch
    {
        AngleMode.Degrees => radians * 180.0 / Math.PI,
        AngleMode.Grads => radians * 200.0 / Math.PI,
        _ => radians,
    };
}
