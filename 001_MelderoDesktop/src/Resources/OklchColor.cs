using Avalonia.Media;

namespace Meldero.Desktop.Resources;

/// <summary>A colour in OKLCH: lightness 0..1, chroma, hue in degrees; <see cref="ToColor"/> gives its sRGB colour.</summary>
public readonly record struct OklchColor(double L, double C, double H)
{
    public Color ToColor()
    {
        var h = H * Math.PI / 180;
        double a = C * Math.Cos(h), b = C * Math.Sin(h);
        var l = Math.Pow(L + 0.3963377774 * a + 0.2158037573 * b, 3);
        var m = Math.Pow(L - 0.1055613458 * a - 0.0638541728 * b, 3);
        var s = Math.Pow(L - 0.0894841775 * a - 1.2914855480 * b, 3);
        return Color.FromRgb(
            Gamma(4.0767416621 * l - 3.3077115913 * m + 0.2309699292 * s),
            Gamma(-1.2684380046 * l + 2.6097574011 * m - 0.3413193965 * s),
            Gamma(-0.0041960863 * l - 0.7034186147 * m + 1.7076147010 * s));
    }

    private static byte Gamma(double linear)
    {
        var v = linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;
        return (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
    }
}
