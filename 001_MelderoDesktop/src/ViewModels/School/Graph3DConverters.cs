/*
 * Provides static value converters that the 3D graph view's XAML bindings use to pick brushes and
 * glyph geometry. A hue index maps onto a four-step cycle: three theme-resolved plot series
 * brushes, then a fixed violet brush. The violet brush is also returned when no resource lookup
 * succeeds. Primitive kinds map to fixed per-kind brushes and path geometries, and unlisted kinds
 * fall back to the sphere's brush and glyph. An enum-name matcher compares a bound enum with a
 * string parameter and works in one direction only.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Meldero.Desktop.Resources;

namespace Meldero.Desktop.ViewModels.School;

/// <summary>XAML converters for the 3D graph view.</summary>
public static class Graph3DConverters
{
    // Fixed fallback and per-kind glyph brushes.
    private static readonly IBrush VioletSwatch = new ImmutableSolidColorBrush(new OklchColor(0.6, 0.14, 300).ToColor());
    /// <summary>
    /// Built once when the type initialises and shared by every binding; immutable brushes keep
    /// these shared instances from being changed through one binding.
    /// </summary>
    private static readonly IBrush LineIcon = new ImmutableSolidColorBrush(new OklchColor(0.55, 0.18, 28).ToColor());
    private static readonly IBrush PlaneIcon = new ImmutableSolidColorBrush(new OklchColor(0.55, 0.12, 200).ToColor());
    private static readonly IBrush SphereIcon = new ImmutableSolidColorBrush(new OklchColor(0.55, 0.16, 300).ToColor());
    private static readonly IBrush CylinderIcon = new ImmutableSolidColorBrush(new OklchColor(0.52, 0.12, 152).ToColor());

    /// <summary>Maps a 3D plot hue index (1..N) to a swatch brush, cycling series 1, 2, 3, then violet.</summary>
    public static readonly IValueConverter HueBrush = new FuncValueConverter<int, IBrush>(hueIndex =>
    {
        // Clamps zero and negatives to 1 and folds the index into 1..4, e.g. 5 gives (4 % 4) + 1 =
        // 1, and 8 gives (7 % 4) + 1 = 4.
        var position = (Math.Max(1, hueIndex) - 1) % 4 + 1;
        // The fourth step of the cycle needs no resource lookup because violet is a fixed colour.
        if (position == 4) return VioletSwatch;
        var key = position switch
        {
            1 => DesignTokenLoader.BrushKey("color.plot.series.1"),
            2 => DesignTokenLoader.BrushKey("color.plot.series.2"),
            _ => DesignTokenLoader.BrushKey("color.plot.series.3"),
        };
        // Resolves against the current theme variant, so the brush follows theme changes. Returns
        // violet when there is no application, the key is missing, or the resource is not a brush.
        return Avalonia.Application.Current is { } app
               && app.Resources.TryGetResource(key, app.ActualThemeVariant, out var resource)
               && resource is IBrush brush
            ? brush
            : VioletSwatch;
    });

    /// <summary>Maps a primitive kind to its editor glyph brush, tinted per kind.</summary>
    public static readonly IValueConverter PrimitiveKindBrush = new FuncValueConverter<Graph3DPrimitiveKind, IBrush>(kind => kind switch
    {
        Graph3DPrimitiveKind.Line => LineIcon,
        Graph3DPrimitiveKind.Plane => PlaneIcon,
        Graph3DPrimitiveKind.Sphere => SphereIcon,
        Graph3DPrimitiveKind.Cylinder => CylinderIcon,
        _ => SphereIcon,
    });

    /// <summary>Maps a primitive kind to its editor glyph geometry; one path per kind.</summary>
    public static readonly IValueConverter PrimitiveKindIcon = new FuncValueConverter<Graph3DPrimitiveKind, Avalonia.Media.Geometry?>(kind => Avalonia.Media.Geometry.Parse(kind switch
    {
        Graph3DPrimitiveKind.Line => "M4,18 A2,2 0 1 1 8,18 A2,2 0 1 1 4,18 Z M16,6 A2,2 0 1 1 20,6 A2,2 0 1 1 16,6 Z M7.5,16.5 L16.5,7.5",
        Graph3DPrimitiveKind.Plane => "M3,9 L11,5 L21,10 L13,14 Z M16,12 V18 M16,18 L13,16.5 M16,18 L19,16.5",
        Graph3DPrimitiveKind.Sphere => "M3.5,12 A8.5,8.5 0 1 1 20.5,12 A8.5,8.5 0 1 1 3.5,12 Z M3.5,12 A8.5,3.4 0 1 1 20.5,12 A8.5,3.4 0 1 1 3.5,12 Z M12,3.5 V20.5",
        Graph3DPrimitiveKind.Cylinder => "M5.5,6 A6.5,2.6 0 1 1 18.5,6 A6.5,2.6 0 1 1 5.5,6 Z M5.5,6 V18 M18.5,6 V18 M5.5,18 A6.5,2.6 0 1 1 18.5,18 A6.5,2.6 0 1 1 5.5,18 Z",
        _ => "M3.5,12 A8.5,8.5 0 1 1 20.5,12 A8.5,8.5 0 1 1 3.5,12 Z M3.5,12 A8.5,3.4 0 1 1 20.5,12 A8.5,3.4 0 1 1 3.5,12 Z M12,3.5 V20.5",
    }));

    /// <summary>One-way enum/string match: true when the bound enum's ToString() equals the parameter (case-insensitive).</summary>
    public static readonly IValueConverter EnumEquals = new EnumEqualsConverter();

    /// <summary>
    /// Private, and reached only through the single shared EnumEquals instance.
    /// </summary>
    private sealed class EnumEqualsConverter : IValueConverter
    {
        /// <summary>
        /// Yields false for a null or non-enum value, or when the parameter is not a string.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is Enum enumValue && parameter is string name
               && string.Equals(enumValue.ToString(), name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Throws on any write-back, so bindings using this converter must stay one-way.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
