namespace Meldero.Desktop.ViewModels.School.Recursion;

using System.Globalization;
using Avalonia.Data.Converters;
using Meldero.Desktop.Localisation;

/// <summary>
/// Small typed converters for the recursion timeline composition.
/// </summary>
public static class RecursionConverters
{
    /// <summary>Dims the leading edge while a step waits for its reveal beat.</summary>
    public static readonly IValueConverter PendingOpacity = new PendingOpacityConverter();

    /// <summary>Mode-dependent heading for the timeline panel.</summary>
    public static readonly IValueConverter TrainingTitle = new TrainingTitleConverter();

    /// <summary>
    /// These converters are one-way: ConvertBack throws NotSupportedException, so bindings must not
    /// write back.
    /// </summary>
    private sealed class PendingOpacityConverter : IValueConverter
    {
        /// <summary>
        /// Only a boxed true dims to 0.5. False, null or a non-bool value gives full opacity.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is bool pending && pending ? 0.5 : 1.0;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    private sealed class TrainingTitleConverter : IValueConverter
    {
        /// <summary>
        /// Only a boxed true picks the worked-substitutions heading; null or anything else shows
        /// Table. Both strings are translated on every conversion.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is true ? StringTranslate.Tr("Worked substitutions") : StringTranslate.Tr("Table");

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
