using System.Globalization;
using Avalonia.Data.Converters;

namespace Meldero.Desktop.ViewModels.School.Equation;

/// <summary>The Equation surface's converters.</summary>
public static class EquationConverters
{
    /// <summary>The augmented grid's column count: the unknowns plus the right-hand side.</summary>
    public static readonly IValueConverter AugmentColumns =
        new FuncValueConverter<int, int>(unknowns => unknowns + 1);

    /// <summary>A step still waiting for its turn is dimmed, not hidden.</summary>
    public static readonly IValueConverter PendingOpacity =
        new FuncValueConverter<bool, double>(pending => pending ? 0.45 : 1.0);
}
