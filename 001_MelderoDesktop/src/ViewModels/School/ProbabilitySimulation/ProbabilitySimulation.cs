using System.Globalization;
using Avalonia.Media;
using Meldero.Build;
using Meldero.Desktop.Resources;
using Meldero.Desktop.Simulation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static Meldero.Desktop.Localisation.StringTranslate;

namespace Meldero.Desktop.ViewModels.School.ProbabilitySimulation;

/// <summary>
/// A single sector on the interactive spinner — one bias parameter. The swatch
/// colour is derived from <see cref="HueIndex"/>.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed partial class ProbSectorVm : ObservableObject
{
    public ProbSectorVm(string name, decimal weight, int hueIndex)
    {
        _name = name;
        _weight = weight;
        HueIndex = hueIndex;
    }

    public int HueIndex { get; }

    /// <summary>
    /// The brush is looked up from HueIndex on each read. HueIndex never changes after
    /// construction.
    /// </summary>
    public IBrush Swatch => ProbabilityPalette.Brush(HueIndex);

    [ObservableProperty] private string _name;
    [ObservableProperty] private decimal _weight;
    [ObservableProperty] private decimal _probability;
}

/// <summary>
/// A colour/name/count row inside a simulation bag.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed partial class ProbBagItemVm : ObservableObject
{
    public ProbBagItemVm(string name, int count, int hueIndex)
    {
        _name = name;
        _count = count;
        HueIndex = hueIndex;
    }

    public int HueIndex { get; }

    public IBrush Swatch => ProbabilityPalette.Brush(HueIndex);

    /// <summary>Adds a ball of this type to the bag.</summary>
    [RelayCommand]
    private void IncrementCount() => Count = Math.Min(999, Count + 1);

    /// <summary>Removes one ball of this type from the bag.</summary>
    [RelayCommand]
    private void DecrementCount() => Count = Math.Max(0, Count - 1);

    [ObservableProperty] private string _name;
    [ObservableProperty] private int _count;
}

/// <summary>
/// One row of the comparison table: empirical frequency vs. theory. Built from a
/// computed <see cref="ComparisonRow"/>.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed class ProbComparisonRowVm
{
    public ProbComparisonRowVm(ComparisonRow row)
    {
        Label = row.Label;
        Count = row.Count;
        CountText = row.Count.ToString(CultureInfo.InvariantCulture);

        RelativeFrequencyText = Fmt4(row.RelativeFrequency);

        // Numerator and denominator are kept as separate strings so the view can lay out the
        // fraction itself.
        FractionNumerator = (row.FractionNumerator).ToString(CultureInfo.InvariantCulture);
        FractionDenominator = (row.FractionDenominator).ToString(CultureInfo.InvariantCulture);

        IsSimOnly = row.TheorySimOnly;
        // The "sim only" text also appears when Theoretical is null without the flag. IsSimOnly
        // reflects only the flag.
        TheoreticalText = row.TheorySimOnly || row.Theoretical is null
            ? "— sim only".Tr()
            : Fmt4(row.Theoretical.Value);

        // The sign is taken from the unrounded delta, so -0.00003 shows as "−0.0000" with
        // DeltaNegative true. A zero delta shows "+0.0000".
        if (row.Delta is { } delta)
        {
            var abs = System.Math.Abs(delta);
            var sign = delta < 0 ? "−" : "+";
            DeltaText = sign + Fmt4(abs);
            DeltaIsNull = false;
            DeltaNegative = delta < 0;
        }
        else
        {
            DeltaText = "—";
            DeltaIsNull = true;
            DeltaNegative = false;
        }

        HueIndex = row.HueIndex;
        Color = row.Color;
        Swatch = ProbabilityPalette.Brush(row.HueIndex);
    }

    public string Label { get; }
    public long Count { get; }
    public string CountText { get; }
    public string RelativeFrequencyText { get; }
    public string FractionNumerator { get; }
    public string FractionDenominator { get; }
    public bool IsSimOnly { get; }
    public string TheoreticalText { get; }
    public bool DeltaIsNull { get; }
    public bool DeltaNegative { get; }
    public string DeltaText { get; }
    public int HueIndex { get; }
    public OklchColor Color { get; }
    public IBrush Swatch { get; }

    private static string Fmt4(decimal v) =>
        v.ToString("0.0000", CultureInfo.InvariantCulture).Replace('-', '−');
}

/// <summary>
/// One row of the working trail. Purely presentational record type.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed record ProbWorkingVm(string Op, string Value);

/// <summary>One variable in the "Tracked Variables" card.
/// Purely presentational record type.</summary>
[ReactorObfuscation(Exclude = true)]
public sealed record ProbVariableVm(string Name, string Sub, string Value);
