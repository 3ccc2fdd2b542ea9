using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Meldero.Desktop.ViewModels.School.Percents;

/// <summary>One piece of a printed line and what it stands for.</summary>
public sealed record PercentRun(string Text, PercentRunKind Kind = PercentRunKind.Plain);

/// <summary>A two-part figure: <c>Digits[0]</c> says what, <c>Digits[1]</c> the number, each with its brush.</summary>
public sealed record PercentGroup(IReadOnlyList<PercentDigit> Digits);

public sealed record PercentDigit(string D, IBrush C);

/// <summary>The 100-grid: the whole (<see cref="Note"/>), each value's squares, the legend and a caption.</summary>
public sealed record PercentGrid(string Note, IReadOnlyList<PercentLegend> Legend, string Caption, IReadOnlyList<int> Squares, IReadOnlyList<string> Names);

public sealed record PercentLegend(IBrush Brush, string Label);

public sealed record PercentCell(string Tip, IBrush Brush);

public sealed record PercentSegment(string Label, double Pct, int HueIndex);

public sealed record PercentBarItem(double Value, double Band, double Lo, double Hi);

public sealed record PercentStat(string Lab, string Val, bool Accent = false);

public sealed record PercentBenchmark(IReadOnlyList<PercentRun> Runs);

/// <summary>The converters of the Percents view: the value hues and the 100-grid's cells.</summary>
public static class PercentConverters
{
    private static readonly IBrush[] Hues =
    [
        new SolidColorBrush(Color.Parse("#C8552B")), new SolidColorBrush(Color.Parse("#2F7F8A")),
        new SolidColorBrush(Color.Parse("#7A5BB5")), new SolidColorBrush(Color.Parse("#C29A1F")),
    ];

    private static readonly IBrush Empty = new SolidColorBrush(Color.Parse("#33888888"));

    /// <summary>The brush of a value's hue; the four hues repeat.</summary>
    public static IBrush HueBrush(int index) => Hues[((index % Hues.Length) + Hues.Length) % Hues.Length];

    public static readonly IValueConverter Hue0 = HueIs(0);
    public static readonly IValueConverter Hue1 = HueIs(1);
    public static readonly IValueConverter Hue2 = HueIs(2);
    public static readonly IValueConverter Hue3 = HueIs(3);

    private static IValueConverter HueIs(int hue) =>
        new FuncValueConverter<int, bool>(i => i >= 0 && i % Hues.Length == hue);

    /// <summary>The grid's 100 cells in reading order: each value's squares in its hue, the rest empty.</summary>
    public static readonly IValueConverter GridCells = new FuncValueConverter<PercentGrid?, IReadOnlyList<PercentCell>>(grid =>
    {
        var cells = new List<PercentCell>(100);
        if (grid is null) return cells;
        for (var v = 0; v < grid.Squares.Count; v++)
            for (var k = 0; k < grid.Squares[v] && cells.Count < 100; k++)
                cells.Add(new PercentCell(string.Format(CultureInfo.InvariantCulture, "{0}: {1} %", grid.Names[v], grid.Squares[v]), HueBrush(v)));
        while (cells.Count < 100) cells.Add(new PercentCell(string.Empty, Empty));
        return cells;
    });
}
