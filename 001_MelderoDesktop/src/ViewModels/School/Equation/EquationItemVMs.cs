/*
 * Read-only display items for the Equation surface, covering the verdict, step cards, matrices,
 * roots, discriminant chips, numeric roots, iteration rows, checks, variables and working. Each is
 * filled once by its constructor, and computed flags such as HasDetail, HasExpression and
 * HasMatrix let the view show or hide optional parts. EquationRootVm is the one observable item.
 * Its Exact flag switches which of the exact and decimal texts leads and raises change notices for
 * every property derived from it. Its Rational and Text factories build a root either from an
 * exact BigRational or from ready text and a double.
 */
using System.Globalization;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.School.Equation;

/// <summary>The verdict card: one of three tones, a title and an optional detail.</summary>
public sealed class EquationVerdictVm(VerdictTone tone, string title, string detail)
{
    public VerdictTone Tone { get; } = tone;
    /// <summary>
    /// Each flag compares Tone with a single value, so the view can bind a bool per tone.
    /// </summary>
    public bool IsGood => Tone == VerdictTone.Good;
    public bool IsWarn => Tone == VerdictTone.Warn;
    public bool IsInfo => Tone == VerdictTone.Info;
    public string Title { get; } = title;
    public string Detail { get; } = detail;
    /// <summary>
    /// An empty detail hides the line. Detail must not be null, since Length is read.
    /// </summary>
    public bool HasDetail => Detail.Length > 0;
}

/// <summary>One step card: its number, what was done, the result line and the matrix after it.</summary>
public sealed class EquationStepVm(string index, string title, string expression, EquationMatrixVm? matrix, bool pending = false)
{
    public string Index { get; } = index;
    public string Title { get; } = title;
    public string Expression { get; } = expression;
    /// <summary>
    /// An empty expression hides the result line. The text must not be null.
    /// </summary>
    public bool HasExpression => Expression.Length > 0;
    public EquationMatrixVm? Matrix { get; } = matrix;
    public bool HasMatrix => Matrix is not null;
    /// <summary>
    /// Pending steps are dimmed through EquationConverters.PendingOpacity rather than hidden.
    /// </summary>
    public bool Pending { get; } = pending;
}

/// <summary>
/// Cells are one flat row-major list, and Columns gives the row width the view wraps on.
/// </summary>
public sealed class EquationMatrixVm(IReadOnlyList<MatrixCellVm> cells, int columns)
{
    public IReadOnlyList<MatrixCellVm> Cells { get; } = cells;
    public int Columns { get; } = columns;
}

public sealed class MatrixCellVm(string text, bool negative)
{
    public string Text { get; } = text;
    /// <summary>
    /// The sign is kept as a flag apart from the text.
    /// </summary>
    public bool Negative { get; } = negative;
}

/// <summary>
/// One root row: the exact form (a fraction shown stacked, a surd or whole number as text) and its
/// decimal; <see cref="Exact"/> picks which one leads.
/// </summary>
public sealed partial class EquationRootVm : ObservableObject
{
    public EquationRootVm(string label, string exactText, string decimalText, string? numerator, string? denominator, bool isNegative, string? multiplicityBadge)
    {
        Label = label;
        ExactText = exactText;
        DecimalText = decimalText;
        Numerator = numerator;
        Denominator = denominator;
        IsNegative = isNegative;
        MultiplicityBadge = multiplicityBadge;
    }

    public static EquationRootVm Rational(string label, BigRational value, int multiplicity)
    {
        // The stacked fraction is used only when the denominator is not 1. For 3/2 the numerator
        // is "3" and the denominator "2"; for 4 both are null and the text is shown instead.
        var fraction = !value.Denominator.IsOne;
        // The decimal form has 4 places, and a multiplicity above 1 adds a badge such as "×2".
        return new EquationRootVm(label, SchoolMathText.Format(value), SchoolMathText.Format((decimal)value, 4),
            fraction ? SchoolMathText.Format(value.Numerator) : null, fraction ? value.Denominator.ToString(CultureInfo.InvariantCulture) : null,
            value.Sign < 0, multiplicity > 1 ? $"×{multiplicity}" : null);
    }

    /// <summary>
    /// For roots with no rational form, such as surds or numeric roots. The decimal text comes from
    /// the double, and no fraction is ever stacked.
    /// </summary>
    public static EquationRootVm Text(string label, string exact, double value, int multiplicity = 1)
        => new(label, exact, SchoolMathText.Format((decimal)value, 4), null, null, value < 0, multiplicity > 1 ? $"×{multiplicity}" : null);

    public string Label { get; }
    public string ExactText { get; }
    public string DecimalText { get; }
    public string? Numerator { get; }
    public string? Denominator { get; }
    public bool IsNegative { get; }
    public string? MultiplicityBadge { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFraction), nameof(ShowPrimaryText), nameof(Primary), nameof(Secondary))]
    private bool _exact = true;

    /// <summary>
    /// A fraction is stacked only in exact mode and only when the root has one; otherwise the
    /// primary text is shown.
    /// </summary>
    public bool ShowFraction => Exact && Numerator is not null;
    public bool ShowPrimaryText => !ShowFraction;
    public string Primary => Exact ? ExactText : DecimalText;
    /// <summary>
    /// When the exact and decimal texts are identical there is no second line. Otherwise the line
    /// shows "≈ decimal" in exact mode and "= exact" in decimal mode.
    /// </summary>
    public string Secondary => ExactText == DecimalText ? string.Empty : Exact ? "≈ " + DecimalText : "= " + ExactText;
}

public sealed class DiscriminantChipVm(bool active, string symbol, string caption)
{
    public bool Active { get; } = active;
    public string Symbol { get; } = symbol;
    public string Caption { get; } = caption;
}

/// <summary>A numeric root card: x*, the residual f(x*) and the iterations it took.</summary>
public sealed class NumericRootVm(string ordinal, string x, string residual, string iterations)
{
    /// <summary>
    /// All values arrive already formatted, so the card does no number handling.
    /// </summary>
    public string Ordinal { get; } = ordinal;
    public string X { get; } = x;
    public string Residual { get; } = residual;
    public string Iterations { get; } = iterations;
}

public sealed class IterationRowVm(string index, string x, string fx)
{
    public string Index { get; } = index;
    public string X { get; } = x;
    public string Fx { get; } = fx;
}

/// <summary>One back-substitution check: the left side with the solution put in, and the right side.</summary>
public sealed class EquationCheckVm(string lhs, string rhs, bool satisfied)
{
    public string Lhs { get; } = lhs;
    public string Rhs { get; } = rhs;
    /// <summary>
    /// Taken from the solver's check of the row with the solution put in.
    /// </summary>
    public bool Satisfied { get; } = satisfied;
}

public sealed class EquationVariableVm(string name, string value, bool accent, bool negative)
{
    public string Name { get; } = name;
    public string Value { get; } = value;
    /// <summary>
    /// Accent marks the solved unknowns and the discriminant, not the read coefficients.
    /// </summary>
    public bool Accent { get; } = accent;
    public bool Negative { get; } = negative;
}

public sealed class EquationWorkingVm(string label, string value)
{
    public string Label { get; } = label;
    public string Value { get; } = value;
}
