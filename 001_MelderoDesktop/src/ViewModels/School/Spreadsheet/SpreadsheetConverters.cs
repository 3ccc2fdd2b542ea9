/*
 * Provides one-way Avalonia value converters for XAML bindings. They turn a formula run kind into
 * true/false flags, a threshold comparison into its symbol, and a chart type into a small icon
 * geometry.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using Meldero.Engine.Spreadsheet.Charts;

namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

/// <summary>Which formula runs show as text, and which classes they take.</summary>
public static class FormulaRunKindConverters
{
    public static readonly IValueConverter IsCaret = new FuncValueConverter<FormulaRunKind, bool>(k => k == FormulaRunKind.Caret);
    /// <summary>
    /// The exact complement of IsCaret, so exactly one of the two is true for any run kind.
    /// </summary>
    public static readonly IValueConverter IsNotCaret = new FuncValueConverter<FormulaRunKind, bool>(k => k != FormulaRunKind.Caret);
    public static readonly IValueConverter IsEquals = new FuncValueConverter<FormulaRunKind, bool>(k => k == FormulaRunKind.Equals);
    public static readonly IValueConverter IsReference = new FuncValueConverter<FormulaRunKind, bool>(k => k == FormulaRunKind.Reference);
}

/// <summary>A threshold rule's comparison as its symbol.</summary>
public static class ThresholdComparisonConverters
{
    /// <summary>
    /// Any comparison not matched above falls through to the not-equal symbol.
    /// </summary>
    public static readonly IValueConverter Symbol = new FuncValueConverter<Engine.Spreadsheet.Conditional.ThresholdComparison, string>(c => c switch
    {
        Engine.Spreadsheet.Conditional.ThresholdComparison.GreaterThan => ">",
        Engine.Spreadsheet.Conditional.ThresholdComparison.LessThan => "<",
        Engine.Spreadsheet.Conditional.ThresholdComparison.GreaterThanOrEqual => "≥",
        Engine.Spreadsheet.Conditional.ThresholdComparison.LessThanOrEqual => "≤",
        Engine.Spreadsheet.Conditional.ThresholdComparison.Equal => "=",
        _ => "≠",
    });
}

/// <summary>The small icon of a chart-type chip.</summary>
public sealed class ChartChipIconConverter : IValueConverter
{
    public static readonly ChartChipIconConverter Instance = new();

    /// <summary>
    /// Each icon is parsed once when the type loads, and the same geometry instance is returned to
    /// every binding.
    /// </summary>
    private static readonly Avalonia.Media.Geometry Histogram = Avalonia.Media.Geometry.Parse("M1,12 V6 H4 V12 M5,12 V2 H8 V12 M9,12 V8 H12 V12");
    private static readonly Avalonia.Media.Geometry Scatter = Avalonia.Media.Geometry.Parse("M2,10 h1.5 v1.5 h-1.5 Z M5,7 h1.5 v1.5 h-1.5 Z M8,5 h1.5 v1.5 h-1.5 Z M10,2 h1.5 v1.5 h-1.5 Z");
    private static readonly Avalonia.Media.Geometry Other = Avalonia.Media.Geometry.Parse("M1,11 L5,6 L8,8 L12,2");

    /// <summary>
    /// Histogram and Bar share the bar icon. Any other value, including null or a value that is not
    /// a ChartType, gets the line icon.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => value switch
    {
        ChartType.Histogram or ChartType.Bar => Histogram,
        ChartType.Scatter => Scatter,
        _ => Other,
    };

    /// <summary>
    /// The converter is one-way only, so a binding that tries to write back throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
