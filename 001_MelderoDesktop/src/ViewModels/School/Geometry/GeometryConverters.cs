using System.Collections;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Meldero.Desktop.Controls.Geometry;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Resources;

namespace Meldero.Desktop.ViewModels.School.Geometry;

/// <summary>
/// Value conversions the properties panel binds to directly.
/// </summary>
public static class GeometryConverters
{
    /// <summary>The same Blue, Green, and accent brushes the canvas draws a row in.</summary>
    public static readonly IValueConverter HueRoleBrush = new HueRoleBrushConverter();

    /// <summary>
    /// True for any entry kind except None, which marks a tool driven only by its numeric dialog.
    /// </summary>
    public static readonly IValueConverter HasPendingEntry =
        new FuncValueConverter<GeoEntryKind, bool>(k => k != GeoEntryKind.None);

    public static readonly IValueConverter IsNotNullOrEmpty =
        new FuncValueConverter<string, bool>(s => !string.IsNullOrEmpty(s));

    /// <summary>
    /// Three states: a null result gives an empty badge, and true or false give the translated Yes
    /// or No.
    /// </summary>
    public static readonly IValueConverter RelationBadgeLabel =
        new FuncValueConverter<bool?, string>(r => r == null ? "" : r == true ? StringTranslate.Tr("Yes") : StringTranslate.Tr("No"));

    /// <summary>
    /// Filled circle while visible, hollow while hidden.
    /// </summary>
    public static readonly IValueConverter EyeIcon =
        new FuncValueConverter<bool, string>(v => v ? "●" : "○");
    /// <summary>
    /// A null result makes both RelationTrue and RelationFalse false, so neither styled state shows
    /// for an unevaluated relation.
    /// </summary>
    public static readonly IValueConverter RelationTrue = new FuncValueConverter<bool?, bool>(r => r == true);
    public static readonly IValueConverter RelationFalse = new FuncValueConverter<bool?, bool>(r => r == false);

    /// <summary>A row's snap point, for the readout beside it. An empty string collapses the readout.</summary>
    public static readonly IValueConverter BranchCoord =
        new FuncValueConverter<GeoBranchTarget?, string>(t => t == null ? "" : GeoPresentation.FormatCoordinates(t.WorldPoint, 2));

    /// <summary>
    /// True while a collection holds anything; the one converter just finds whether anything is there.
    /// </summary>
    public static readonly IValueConverter HasItems =
        new FuncValueConverter<System.Collections.IEnumerable?, bool>(e => e != null && e.GetEnumerator().MoveNext());

    private sealed class HueRoleBrushConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // A value that is not a GeoHueRole falls back to the enum's default rather than
            // failing.
            var role = value is GeoHueRole r ? r : default;
            // The brushes are theme resources, read from the theme rather than restated here.
            var key = role switch
            {
                GeoHueRole.Blue => DesignTokenLoader.BrushKey("color.geo.blue"),
                GeoHueRole.Green => DesignTokenLoader.BrushKey("color.geo.green"),
                _ => DesignTokenLoader.BrushKey("color.accent"),
            };

            var app = Avalonia.Application.Current;
            // Application.Current can be null when no application is running, so the palette below
            // is used instead. The lookup passes the active theme variant so that variant's brush
            // wins, and a resource under the key that is not a brush also falls through.
            if (app != null && app.Resources!.TryGetResource(key, app.ActualThemeVariant, out var res)
                && res is IBrush brush)
            {
                return brush;
            }
            // The palette itself, for when the theme resource is not available.
            return role switch
            {
                GeoHueRole.Blue => new ImmutableSolidColorBrush(new Resources.OklchColor(0.55, 0.130, 245).ToColor()),
                GeoHueRole.Green => new ImmutableSolidColorBrush(new Resources.OklchColor(0.56, 0.120, 158).ToColor()),
                _ => new ImmutableSolidColorBrush(new Resources.OklchColor(0.70, 0.140, 55).ToColor()),
            };
        }

        /// <summary>
        /// One-way only, so a two-way binding throws here.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
