namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

using Meldero.Engine.Leibniz;
using Meldero.Desktop.Input;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Meldero.Desktop.ViewModels;

/// <summary>
/// One rendered cell — its grid position (so the view can bind it into the grid)
/// plus the flat render fields: display text, a negativity flag, the typeset parts
/// of a fraction and the optional conditional formatting.
/// </summary>
public sealed class SheetCellVisual
{
    /// <summary>
    /// Column and row are the grid position the view binds to. The fraction parts and the
    /// conditional format default to null when the cell has none.
    /// </summary>
    public SheetCellVisual(
        int column,
        int row,
        SheetCellKind kind,
        string text,
        bool isNegative = false,
        string? fractionNumerator = null,
        string? fractionDenominator = null,
        ConditionalCellFormat? conditionalFormat = null)
    {
        Column = column;
        Row = row;
        Kind = kind;
        Text = text;
        IsNegative = isNegative;
        FractionNumerator = fractionNumerator;
        FractionDenominator = fractionDenominator;
        ConditionalFormat = conditionalFormat;
    }

    public int Column { get; }

    public int Row { get; }

    public SheetCellKind Kind { get; }

    public string Text { get; }

    /// <summary>
    /// A separate flag, so the view can tint a negative value without parsing Text.
    /// </summary>
    public bool IsNegative { get; }

    public string? FractionNumerator { get; }

    public string? FractionDenominator { get; }

    public ConditionalCellFormat? ConditionalFormat { get; }
}

/// <summary>
/// A cell's rendered conditional-formatting layers: bounded presentation data
/// (containment fractions for data bars, a colour-scale bucket and threshold cues).
/// </summary>
public sealed class ConditionalCellFormat
{
    /// <summary>Opt-in data-bar length as a 0..1 containment fraction, null when absent.</summary>
    public double? BarFraction { get; init; }
    /// <summary>Whether the opt-in data bar represents a negative numeric value.</summary>
    public bool BarNegative { get; init; }
    /// <summary>Color-scale bucket in the bounded 0..4 range, null when absent.</summary>
    public int? ScaleIndex { get; init; }
    /// <summary>Whether an opt-in threshold rule matched this value.</summary>
    public bool ThresholdHighlight { get; init; }
    /// <summary>Bounded threshold cue text ("≥", "≤", "="), empty when no threshold matched.</summary>
    public string Cue { get; init; } = string.Empty;
}

/// <summary>
/// The relationship layer for one formula cell: the cells it evaluates
/// (precedents — <see cref="PrecedentCells"/> for direct references,
/// <see cref="PrecedentRanges"/> for ranges drawn as regions) and the cells that
/// evaluate it (dependents).
/// </summary>
public sealed class SheetDependencyOverlay
{
    /// <summary>Creates an overlay value from already-resolved geometry.</summary>
    public SheetDependencyOverlay(
        IReadOnlyList<(int Column, int Row)> precedentCells,
        IReadOnlyList<SheetOverlayRange> precedentRanges,
        IReadOnlyList<(int Column, int Row)> dependentCells)
    {
        // The three lists are kept by reference, not copied, so later changes to a caller's list
        // show through this overlay.
        PrecedentCells = precedentCells;
        PrecedentRanges = precedentRanges;
        DependentCells = dependentCells;
    }

    /// <summary>Cells the selected formula evaluates.</summary>
    public IReadOnlyList<(int Column, int Row)> PrecedentCells { get; }

    /// <summary>Ranges the selected formula reads.</summary>
    public IReadOnlyList<SheetOverlayRange> PrecedentRanges { get; }

    /// <summary>Formula cells that evaluate the selected cell.</summary>
    public IReadOnlyList<(int Column, int Row)> DependentCells { get; }

    /// <summary>Whether there is anything to draw.</summary>
    public bool HasAny => PrecedentCells.Count > 0 || DependentCells.Count > 0
        || PrecedentRanges.Count > 0;
}

/// <summary>One wired range in the overlay — column/row bounds.</summary>
public readonly record struct SheetOverlayRange(int StartCol, int StartRow, int EndCol, int EndRow);

/// <summary>Converters for the training on/off switch.</summary>
public static class TrainingSwitchConverters
{
    /// <summary>Places the knob on the right when on, on the left when off.</summary>
    public static readonly IValueConverter KnobAlignment =
        new FuncValueConverter<bool, HorizontalAlignment>(on => on ? HorizontalAlignment.Right : HorizontalAlignment.Left);
}
