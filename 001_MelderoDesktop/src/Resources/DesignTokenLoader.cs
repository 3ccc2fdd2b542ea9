namespace Meldero.Desktop.Resources;

/// <summary>The design tokens as the App's resources name them.</summary>
public static class DesignTokenLoader
{
    /// <summary>The brush resource of a colour token: <c>color.geo.blue</c> is <c>brush.geo.blue</c>.</summary>
    public static string BrushKey(string token) =>
        "brush." + (token.StartsWith("color.", StringComparison.Ordinal) ? token["color.".Length..] : token);
}
