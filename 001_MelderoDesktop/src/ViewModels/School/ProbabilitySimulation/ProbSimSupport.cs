using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Meldero.Desktop.Resources;

namespace Meldero.Desktop.ViewModels.School.ProbabilitySimulation;

/// <summary>The outcome hues of the Probability surface: evenly spaced OKLCH hues of one lightness.</summary>
public static class ProbabilityPalette
{
    private static readonly double[] Hues = [28, 245, 150, 300, 75, 200, 340, 110];

    public static OklchColor Color(int index) => new(0.62, 0.14, Hues[((index % Hues.Length) + Hues.Length) % Hues.Length]);

    public static IBrush Brush(int index) => new SolidColorBrush(Color(index).ToColor());
}

/// <summary>One outcome's observed count and relative frequency beside its theory (null when only simulated).</summary>
public sealed record ComparisonRow(
    string Label,
    long Count,
    decimal RelativeFrequency,
    long FractionNumerator,
    long FractionDenominator,
    bool TheorySimOnly,
    decimal? Theoretical,
    decimal? Delta,
    int HueIndex,
    OklchColor Color);

/// <summary>One step of the surface's guide: State 0 done, 1 active, 2 to do.</summary>
public sealed record ProbStep(int State, int Number, string Text, string Detail);

/// <summary>A notice card: an engine refusal (warning) or a note on the run.</summary>
public sealed record ProbNotice(string Title, string Body, bool IsWarning);

/// <summary>A milestone tile: the relative frequency's gap to theory after <c>Label</c> trials.</summary>
public sealed record ProbStatRow(string Label, string Gap, bool IsNegative);

public static class ProbSimConverters
{
    /// <summary>True when the int value equals the converter parameter.</summary>
    public static readonly IValueConverter IntMatch = new FuncValueConverter<int, object?, bool>(
        (v, p) => p is not null && int.TryParse(p.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var want) && v == want);

    private static readonly IBrush Dim = new SolidColorBrush(Avalonia.Media.Color.Parse("#8A8F8C"));
    private static readonly IBrush Neg = new SolidColorBrush(Avalonia.Media.Color.Parse("#B2432B"));
    private static readonly IBrush Pos = new SolidColorBrush(Avalonia.Media.Color.Parse("#2F7F5A"));
    private static readonly IBrush Ink = new SolidColorBrush(Avalonia.Media.Color.Parse("#2B2E2C"));

    /// <summary>The theory column dims for an outcome that only the simulation has.</summary>
    public static readonly IValueConverter SimOnlyForeground = new FuncValueConverter<bool, IBrush?>(simOnly => simOnly ? Dim : Ink);

    /// <summary>The delta column: dim without theory, red below it, green above.</summary>
    public static readonly IValueConverter DeltaForeground = new FuncValueConverter<ProbComparisonRowVm?, IBrush?>(row =>
        row is null || row.DeltaIsNull ? Dim : row.DeltaNegative ? Neg : Pos);
}
