using Avalonia.Media;

namespace Meldero.Desktop.ViewModels.Settings;

/// <summary>The accent colours the Appearance pane and onboarding offer; index 0 is the default.</summary>
public static class AccentPalette
{
    public sealed record Accent(string Name, Color Light, Color Dark);

    public static IReadOnlyList<Accent> Accents { get; } =
    [
        new("Terracotta", Color.Parse("#C8552B"), Color.Parse("#E07A4F")),
        new("Ocean", Color.Parse("#2F6FB0"), Color.Parse("#7FAEE0")),
        new("Forest", Color.Parse("#2E8B57"), Color.Parse("#6FC495")),
        new("Plum", Color.Parse("#7D4E9E"), Color.Parse("#B48BD6")),
        new("Graphite", Color.Parse("#4A4A4A"), Color.Parse("#B8B8B8")),
    ];

    /// <summary>A valid index: an unknown stored index falls back to the default accent.</summary>
    public static int Clamp(int index) => index >= 0 && index < Accents.Count ? index : 0;

    /// <summary>One swatch per accent, the <paramref name="selected"/> one marked.</summary>
    public static IReadOnlyList<AccentSwatch> Swatches(int selected)
        => Accents.Select((a, i) => new AccentSwatch(i, a.Name, a.Light) { IsSelected = i == Clamp(selected) }).ToList();
}
