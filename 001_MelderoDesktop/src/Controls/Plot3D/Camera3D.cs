using Avalonia;

namespace Meldero.Desktop.Controls.Plot3D;

/// <summary>
/// An orbit camera round the scene's centre: azimuth turns about the z axis (0 looks along +y, from
/// the front), elevation lifts above the xy plane (90 looks straight down), distance in scene units.
/// Projects onto a canvas of <see cref="Width"/> × <see cref="Height"/> pixels.
/// </summary>
public sealed record Camera3D(double Azimuth, double Elevation, double Distance, double Width, double Height, bool Perspective)
{
    public static Camera3D ForDesignerOrientation(double azimuth, double elevation, double distance, double width, double height, bool perspective) =>
        new(azimuth, Math.Clamp(elevation, -90, 90), Math.Max(distance, 1), width, height, perspective);

    private (Vec3 Eye, Vec3 Right, Vec3 Up) Basis()
    {
        var (az, el) = (Azimuth * Math.PI / 180, Elevation * Math.PI / 180);
        var eye = new Vec3(Math.Sin(az) * Math.Cos(el), -Math.Cos(az) * Math.Cos(el), Math.Sin(el));
        var right = new Vec3(Math.Cos(az), Math.Sin(az), 0);
        return (eye, right, eye.Cross(right));
    }

    /// <summary>The screen point of a scene point and its depth (larger is farther).</summary>
    public (Point Screen, double Depth) Project(Vec3 p)
    {
        var (eye, right, up) = Basis();
        var depth = Distance - p.Dot(eye);
        // The scene fits a cube of side 4; distance 10 shows it whole, nearer zooms in.
        var scale = Math.Min(Width, Height) / 6 * (10 / Distance);
        if (Perspective)
            scale *= Distance / Math.Max(depth, 0.1);
        return (new Point(Width / 2 + p.Dot(right) * scale, Height / 2 - p.Dot(up) * scale), depth);
    }

    /// <summary>The direction from the scene towards the camera.</summary>
    public Vec3 Eye => Basis().Eye;
}
