using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Meldero.Desktop.Resources;

namespace Meldero.Desktop.ViewModels.School;

/// <summary>Value converters for the Graph mode's bound brushes.</summary>
public static class GraphConverters
{
    /// <summary>Maps a 1-based series index to its colour Brush, cycling plot series 1/2/3.</summary>
    public static readonly IValueConverter SeriesBrush = new FuncValueConverter<int, IBrush>(index =>
    {
        // For index 1 and up: 1→1, 3→3, 4→1, 7→1. Index 0 and below give a remainder of zero or
        // less, which falls to the default arm, series 3.
        var cyclic = ((index - 1) % 3) + 1;
        var key = cyclic switch
        {
            1 => DesignTokenLoader.BrushKey("color.plot.series.1"),
            2 => DesignTokenLoader.BrushKey("color.plot.series.2"),
            _ => DesignTokenLoader.BrushKey("color.plot.series.3"),
        };
        // Falls back to OrangeRed outside a running application, or when the resource is missing
        // or is not a brush.
        return Application.Current is { } app
            && app.Resources.TryGetResource(key, app.ActualThemeVariant, out var resource)
            && resource is IBrush brush
            ? brush
            : Brushes.OrangeRed;
    });

    /// <summary>Maps IsEnabled to opacity: an enabled row renders fully opaque, a disabled (toggled-off) row dims.</summary>
    public static readonly IValueConverter EnabledOpacity = new FuncValueConverter<bool, double>(enabled => enabled ? 1.0 : 0.4);
}
