using System.Globalization;
using Avalonia.Data.Converters;

namespace Meldero.Desktop.ViewModels.Settings;

/// <summary>True when the bound value's name equals the converter parameter (ignoring case): the
/// "on" class of a segment button.</summary>
public sealed class EnumEqualsConverter : IValueConverter
{
    public static EnumEqualsConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not null && parameter is not null
            && string.Equals(value.ToString(), parameter.ToString(), StringComparison.OrdinalIgnoreCase);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
