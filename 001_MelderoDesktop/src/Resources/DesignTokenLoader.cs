namespace Meldero.Desktop.Resources;

/// <summary>The design tokens' names as the application's resource keys.</summary>
public static class DesignTokenLoader
{
    /// <summary>
    /// The brush resource of a colour token: "color.plot.series.1" is the brush
    /// "brush.plot.series.1" that App.axaml declares for each theme.
    /// </summary>
    public static string BrushKey(string token) =>
        "brush." + (token.StartsWith("color.", StringComparison.Ordinal) ? token["color.".Length..] : token);
}
