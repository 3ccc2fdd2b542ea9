using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Meldero.Engine.Leibniz.Geometry;

namespace Meldero.Desktop.Controls.Geometry;

/// <summary>The tools of the Geometry palette.</summary>
public enum GeoToolKind { Move, Point, Segment, Line, Circle, CircleRadius, Midpoint, Perpendicular, Parallel, Intersection, Reflect }

/// <summary>The palette's groups.</summary>
public enum GeoToolGroupKind { Edit, Points, Lines, Circles, Transforms }

/// <summary>What one step of a tool asks to be picked.</summary>
public enum GeoPickKind { Point, Linear, Circle, Path }

/// <summary>What a tool asks to be typed: nothing, a point's coordinates or a radius.</summary>
public enum GeoEntryKind { None, Coordinates, Radius }

/// <summary>The colour role of an object: points in the accent, lines in blue, circles in green.</summary>
public enum GeoHueRole { Accent, Blue, Green }

/// <summary>One measurement of the inspector.</summary>
public enum GeoMeasureField { X, Y, Length, Slope, Radius, Circumference, Area }

/// <summary>The relations training mode checks.</summary>
public enum GeoRelationKind { Collinear, Parallel, Perpendicular, Concurrent, EqualLength, PointOnObject }

/// <summary>A point offered where a pick has several answers (such as the two meets of a line and a circle).</summary>
public sealed record GeoBranchTarget(int Index, GeoVec2 WorldPoint);

/// <summary>A pinned measurement drawn beside its object.</summary>
public sealed record GeoChip(GeoVec2 WorldPoint, string Text);

/// <summary>What the canvas hands on to its view model: the view and the pointer, in world coordinates.</summary>
public interface IGeoCanvasHost
{
    /// <summary>Pixels per world unit.</summary>
    double PixelsPerUnit { get; }

    /// <summary>The world point at the canvas's centre.</summary>
    GeoVec2 ViewCentre { get; }

    void PointerPressed(GeoVec2 world);

    void PointerMoved(GeoVec2 world);

    void PointerReleased(GeoVec2 world);
}

/// <summary>How the surface prints numbers and points.</summary>
public static class GeoPresentation
{
    public static string FormatNumber(decimal value, int decimals) =>
        Math.Round(value, decimals).ToString("0." + new string('#', Math.Max(1, decimals)), CultureInfo.InvariantCulture).Replace('-', '−');

    public static string FormatCoordinates(GeoVec2 point, int decimals) =>
        $"({FormatNumber(point.X, decimals)}, {FormatNumber(point.Y, decimals)})";
}

/// <summary>A tool's or group's small line drawing, by its icon key, stroked in <see cref="Stroke"/>.</summary>
public class GeoGlyph : Control
{
    private static readonly Dictionary<string, string> Icons = new()
    {
        ["move"] = "M8,3 V13 M3,8 H13 M8,3 L6,5 M8,3 L10,5 M8,13 L6,11 M8,13 L10,11",
        ["point"] = "M7,8 A1,1 0 1 0 9,8 A1,1 0 1 0 7,8",
        ["segment"] = "M3,12 L13,4 M2,12 H4 M12,4 H14",
        ["line"] = "M1,14 L15,2",
        ["circle"] = "M2,8 A6,6 0 1 0 14,8 A6,6 0 1 0 2,8 M8,8 L14,8",
        ["midpoint"] = "M2,12 L14,4 M7,9 L9,7",
        ["perpendicular"] = "M2,13 H14 M8,13 V2 M8,10 H11 V13",
        ["parallel"] = "M2,11 L10,3 M6,13 L14,5",
        ["intersection"] = "M2,2 L14,14 M2,14 L14,2 M7,8 A1,1 0 1 0 9,8",
        ["reflect"] = "M8,1 V15 M3,5 L6,8 L3,11 M13,5 L10,8 L13,11",
    };

    public static readonly StyledProperty<string?> IconKeyProperty = AvaloniaProperty.Register<GeoGlyph, string?>(nameof(IconKey));
    public static readonly StyledProperty<IBrush?> StrokeProperty = AvaloniaProperty.Register<GeoGlyph, IBrush?>(nameof(Stroke));
    public static readonly StyledProperty<double> StrokeThicknessProperty = AvaloniaProperty.Register<GeoGlyph, double>(nameof(StrokeThickness), 1.4);

    static GeoGlyph() => AffectsRender<GeoGlyph>(IconKeyProperty, StrokeProperty, StrokeThicknessProperty);

    public string? IconKey { get => GetValue(IconKeyProperty); set => SetValue(IconKeyProperty, value); }
    public IBrush? Stroke { get => GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get => GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }

    public override void Render(DrawingContext context)
    {
        if (IconKey is null || !Icons.TryGetValue(IconKey, out var data)) return;
        var scale = Math.Min(Bounds.Width, Bounds.Height) / 16;
        using (context.PushTransform(Matrix.CreateScale(scale, scale)))
            context.DrawGeometry(null, new Pen(Stroke ?? Brushes.Gray, StrokeThickness / Math.Max(scale, 0.01)), StreamGeometry.Parse(data));
    }
}
