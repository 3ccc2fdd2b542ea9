/*
 * Provides an attached property for Image: setting it to a name looks that name up in a small
 * table of path data and sets the Image's Source to that path, stroked in the brush.ink resource.
 * An unknown or null name clears the Source.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Meldero.Desktop;

/// <summary>
/// <c>Art.Press="name"</c> on an Image gives it the small line drawing of that name, in the ink colour.
/// </summary>
public static class Art
{
    private static readonly Dictionary<string, string> Drawings = new()
    {
        ["dice-mod"] = "M4,4 H20 V20 H4 Z M8.5,8.5 V8.6 M15.5,15.5 V15.6 M12,12 V12.1",
    };

    public static readonly AttachedProperty<string?> PressProperty =
        AvaloniaProperty.RegisterAttached<Image, string?>("Press", typeof(Art));

    /// <summary>
    /// The pen's brush is looked up each time the property changes, with gray as the fallback, so a
    /// later resource change does not restroke an image already drawn.
    /// </summary>
    static Art() => PressProperty.Changed.AddClassHandler<Image>((image, _) =>
    {
        var name = GetPress(image);
        image.Source = name is not null && Drawings.TryGetValue(name, out var data)
            ? new DrawingImage(new GeometryDrawing
            {
                Geometry = Geometry.Parse(data),
                Pen = new Pen(image.FindResource("brush.ink") as IBrush ?? Brushes.Gray, 1.6, lineCap: PenLineCap.Round),
            })
            : null;
    });

    public static string? GetPress(Image image) => image.GetValue(PressProperty);
    public static void SetPress(Image image, string? value) => image.SetValue(PressProperty, value);
}
