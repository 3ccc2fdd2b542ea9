using Avalonia;

namespace Meldero.Desktop.Controls.Plot;

/// <summary>The pointer tools of a plot: read a curve, draw a zoom box, or solve inside the window.</summary>
public enum PlotTool { Trace, Zoom, GSolve }

/// <summary>
/// A plot's world window (x and y ranges) and its mapping to a canvas of a given pixel size.
/// </summary>
public sealed class PlotViewport
{
    public PlotViewport(double xMin = -10, double xMax = 10, double yMin = -6, double yMax = 6)
    {
        SetWindow(xMin, xMax, yMin, yMax);
    }

    public double XMin { get; private set; }
    public double XMax { get; private set; }
    public double YMin { get; private set; }
    public double YMax { get; private set; }

    /// <summary>Raised when the window moves.</summary>
    public event EventHandler? Changed;

    /// <summary>Sets the window; bounds given the wrong way round are swapped, and an empty range is refused.</summary>
    public void SetWindow(double xMin, double xMax, double yMin, double yMax)
    {
        if (xMin > xMax) (xMin, xMax) = (xMax, xMin);
        if (yMin > yMax) (yMin, yMax) = (yMax, yMin);
        if (!(xMax - xMin > 1e-12) || !(yMax - yMin > 1e-12) || !double.IsFinite(xMin + xMax + yMin + yMax))
            return;
        (XMin, XMax, YMin, YMax) = (xMin, xMax, yMin, yMax);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public Point ToScreen(double x, double y, Size size) =>
        new((x - XMin) / (XMax - XMin) * size.Width, (YMax - y) / (YMax - YMin) * size.Height);

    public (double X, double Y) ToWorld(Point p, Size size) =>
        (XMin + p.X / size.Width * (XMax - XMin), YMax - p.Y / size.Height * (YMax - YMin));

    /// <summary>The window becomes the world rectangle between two canvas points (a zoom box).</summary>
    public void ZoomTo(Point a, Point b, Size size)
    {
        var (x1, y1) = ToWorld(a, size);
        var (x2, y2) = ToWorld(b, size);
        SetWindow(x1, x2, y1, y2);
    }

    /// <summary>Zooms about the window's centre: a factor below 1 zooms in, above 1 out.</summary>
    public void ZoomBy(double factor)
    {
        var (cx, cy) = ((XMin + XMax) / 2, (YMin + YMax) / 2);
        var (hx, hy) = ((XMax - XMin) / 2 * factor, (YMax - YMin) / 2 * factor);
        SetWindow(cx - hx, cx + hx, cy - hy, cy + hy);
    }

    /// <summary>A step between grid lines of about a tenth of the range: 1, 2 or 5 times a power of ten.</summary>
    public static double GridStep(double range)
    {
        var raw = range / 10;
        var power = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var m = raw / power;
        return (m < 1.5 ? 1 : m < 3.5 ? 2 : m < 7.5 ? 5 : 10) * power;
    }
}
