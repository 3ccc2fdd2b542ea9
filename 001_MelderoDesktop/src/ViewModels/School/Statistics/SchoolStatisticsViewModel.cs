/*
 * Keeps four numeric lists and recomputes the one- and two-variable summaries, a regression fit, a
 * plot, and the Test and Interval screens. This happens when a list's text, the chosen X or Y
 * list, or the regression model changes. StatListInput parses each list's text into its column and
 * then calls back Refresh, the single recompute path. Refresh runs ComputeRegression before
 * BuildPlot because the plot's fit line samples the fit stored in _fit. Changing the graph type
 * rebuilds only the plot; tab and section changes only raise the visibility flags.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Controls.Statistics;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Statistics;
using Meldero.Engine.Leibniz;

namespace Meldero.Desktop.ViewModels.School.Statistics;

/// <summary>
/// One list's entry box: the typed numbers (separated by commas, spaces or lines) fill the column's cells.
/// </summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class StatListInput : ObservableObject
{
    /// <summary>
    /// The owner's recompute callback, which is Refresh for every list, so an edit to any list
    /// recomputes everything.
    /// </summary>
    private readonly Action _onChanged;

    [ObservableProperty] private string _text = string.Empty;

    /// <summary>The first token that is not a number, or null.</summary>
    [ObservableProperty] private string? _error;

    public StatListInput(StatColumn column, Action onChanged)
    {
        Column = column;
        _onChanged = onChanged;
    }

    public StatColumn Column { get; }

    /// <summary>
    /// Example: "1, 2;3\n4" splits into 1, 2, 3, 4, and repeated separators produce no empty
    /// tokens. Text "1, x" stops at "x".
    /// </summary>
    partial void OnTextChanged(string value)
    {
        var values = new List<decimal>();
        foreach (var token in value.Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (!StatField.TryParse(token, out var number))
            {
                // The list keeps its last good values while the text has a slip.
                Error = StringTranslate.Tr("not a number: {0}", token);
                // Returning before the column is cleared keeps the previous numbers and skips the
                // recompute.
                return;
            }
            values.Add(number);
        }
        Error = null;
        // The same column object is refilled in place, so the X/Y choice and the Test and Interval
        // fields that hold it see the new values.
        Column.Cells.Clear();
        foreach (var v in values)
            Column.Cells.Add(v);
        // Empty text also reaches here, leaving the column empty and recomputing with no data.
        _onChanged();
    }
}

/// <summary>
/// The School Statistics surface: four lists, and over them the tabs List/Calc (1- and 2-variable
/// tables, regression), Graph (scatter, xy-line, box, histogram, normal probability), Test,
/// Interval and Dist. Every figure comes from Leibniz's statistics functions through
/// <see cref="StatisticsEngine"/>.
/// </summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class SchoolStatisticsViewModel : ObservableObject
{
    private readonly StatisticsEngine _engine;

    [ObservableProperty] private StatTab _tab = StatTab.List;
    [ObservableProperty] private CalcSection _section = CalcSection.OneVar;
    [ObservableProperty] private StatColumn _xColumn;
    [ObservableProperty] private StatColumn _yColumn;
    [ObservableProperty] private RegressionChip _selectedRegression;
    [ObservableProperty] private StatGraphTypeChip _selectedGraph;
    [ObservableProperty] private string _regressionFormula = string.Empty;
    [ObservableProperty] private string? _regressionError;
    [ObservableProperty] private StatPlotData? _plot;
    [ObservableProperty] private string? _graphNote;

    /// <summary>The last fit's result bag, which <c>predict</c> evaluates for the graph's fit line.</summary>
    private Value? _fit;

    public SchoolStatisticsViewModel(StatisticsEngine engine)
    {
        _engine = engine;
        // Four columns numbered 1 to 4. Each list input writes into the column at the same index
        // and calls Refresh.
        Columns = Enumerable.Range(1, 4).Select(i => new StatColumn("L{0}", i)).ToList();
        Lists = Columns.Select(c => new StatListInput(c, Refresh)).ToList();
        // Assigning the backing fields skips the generated change handlers, which would call
        // Refresh before Test and Interval exist.
        _xColumn = Columns[0];
        _yColumn = Columns[1];
        RegressionChips =
        [
            new(RegressionModel.LinearAbX, "Linear ax+b"), new(RegressionModel.MedMed, "Med-Med"),
            new(RegressionModel.Quadratic, "Quadratic"), new(RegressionModel.Cubic, "Cubic"),
            new(RegressionModel.Quartic, "Quartic"), new(RegressionModel.Logarithmic, "Logarithmic"),
            new(RegressionModel.ExpAbX, "Exponential a·bˣ"), new(RegressionModel.ExpAeBx, "Exponential a·eᵇˣ"),
            new(RegressionModel.Power, "Power"), new(RegressionModel.Sinusoidal, "Sinusoidal"),
            new(RegressionModel.Logistic, "Logistic"), new(RegressionModel.Inverse, "Inverse"),
        ];
        _selectedRegression = RegressionChips[0];
        // The chip is marked selected by hand because the selection handler does not run for a
        // field assignment.
        _selectedRegression.IsSelected = true;
        GraphTypes =
        [
            new(StatGraphType.Scatter, StringTranslate.Tr("Scatter")), new(StatGraphType.XyLine, StringTranslate.Tr("xy-Line")),
            new(StatGraphType.Box, StringTranslate.Tr("Box")), new(StatGraphType.Histogram, StringTranslate.Tr("Histogram")),
            new(StatGraphType.NormalProbability, StringTranslate.Tr("Normal probability")),
        ];
        _selectedGraph = GraphTypes[0];
        _selectedGraph.IsSelected = true;
        Test = new StatTestViewModel(engine, Columns);
        Interval = new StatIntervalViewModel(engine, Columns);
        Dist = new StatDistViewModel(engine);
        // Runs the first full computation only after Calc, Test, Interval and Dist are all built.
        Refresh();
    }

    public IReadOnlyList<StatColumn> Columns { get; }
    public IReadOnlyList<StatListInput> Lists { get; }
    public StatCalcViewModel Calc { get; } = new();
    public IReadOnlyList<RegressionChip> RegressionChips { get; }
    public ObservableCollection<StatCell> RegressionCells { get; } = new();
    public IReadOnlyList<StatGraphTypeChip> GraphTypes { get; }
    public StatTestViewModel Test { get; }
    public StatIntervalViewModel Interval { get; }
    public StatDistViewModel Dist { get; }

    public bool IsListTab => Tab == StatTab.List;
    public bool IsCalcTab => Tab == StatTab.Calc;
    public bool IsGraphTab => Tab == StatTab.Graph;
    public bool IsTestTab => Tab == StatTab.Test;
    public bool IsIntrTab => Tab == StatTab.Intr;
    public bool IsDistTab => Tab == StatTab.Dist;
    public bool IsOneVar => Section == CalcSection.OneVar;
    public bool IsTwoVar => Section == CalcSection.TwoVar;
    public bool IsRegression => Section == CalcSection.Regression;

    partial void OnTabChanged(StatTab value)
    {
        OnPropertyChanged(nameof(IsListTab));
        OnPropertyChanged(nameof(IsCalcTab));
        OnPropertyChanged(nameof(IsGraphTab));
        OnPropertyChanged(nameof(IsTestTab));
        OnPropertyChanged(nameof(IsIntrTab));
        OnPropertyChanged(nameof(IsDistTab));
    }

    partial void OnSectionChanged(CalcSection value)
    {
        OnPropertyChanged(nameof(IsOneVar));
        OnPropertyChanged(nameof(IsTwoVar));
        OnPropertyChanged(nameof(IsRegression));
    }

    partial void OnXColumnChanged(StatColumn value) => Refresh();
    partial void OnYColumnChanged(StatColumn value) => Refresh();

    /// <summary>
    /// Keeps exactly one chip highlighted, then refits, because the regression cells and the plot's
    /// fit line depend on the model.
    /// </summary>
    partial void OnSelectedRegressionChanged(RegressionChip? oldValue, RegressionChip newValue)
    {
        if (oldValue is not null)
            oldValue.IsSelected = false;
        newValue.IsSelected = true;
        Refresh();
    }

    /// <summary>
    /// Only the plot depends on the graph type, so the tables and fit are not recomputed.
    /// </summary>
    partial void OnSelectedGraphChanged(StatGraphTypeChip? oldValue, StatGraphTypeChip newValue)
    {
        if (oldValue is not null)
            oldValue.IsSelected = false;
        newValue.IsSelected = true;
        BuildPlot();
    }

    [RelayCommand]
    private void SelectTab(StatTab tab) => Tab = tab;

    [RelayCommand]
    private void SelectSection(CalcSection section) => Section = section;

    [RelayCommand]
    private void SelectRegression(RegressionChip chip) => SelectedRegression = chip;

    [RelayCommand]
    private void SelectGraphType(StatGraphTypeChip chip) => SelectedGraph = chip;

    /// <summary>Computes every table, the fit, the plot and the Test and Interval screens from the lists again.</summary>
    public void Refresh()
    {
        var x = XColumn.Data;
        var y = YColumn.Data;
        // When this yields null, the calc view falls back to one-variable mode and names only the
        // X list as its source.
        var two = TwoVarSummary.Of(_engine, x, y);
        Calc.Update(OneVarSummary.Of(_engine, x), two);
        Calc.IsTwoVar = two is not null;
        Calc.Source = two is null ? XColumn.Name : $"{XColumn.Name}, {YColumn.Name}";
        // Must precede BuildPlot, which samples the _fit this call stores.
        ComputeRegression(x, y);
        BuildPlot();
        Test.Refresh();
        Interval.Refresh();
    }

    private void ComputeRegression(IReadOnlyList<decimal> x, IReadOnlyList<decimal> y)
    {
        var model = SelectedRegression.Model;
        RegressionCells.Clear();
        RegressionFormula = model.Formula();
        // Clears every column's sub-label, so an RSQ note shown under an earlier Y list does not
        // linger.
        foreach (var column in Columns)
            column.Sub = string.Empty;
        // Reset before the call, so a failed fit leaves no stale curve on the scatter plot.
        _fit = null;
        var r = _engine.Invoke(model.Function(), [StatisticsEngine.List(x), StatisticsEngine.List(y)]);
        if (!r.Success || r.Value.Kind != ValueKind.Bag)
        {
            RegressionError = r.Error;
            return;
        }
        RegressionError = null;
        _fit = r.Value;
        var bag = r.Value.AsBag;
        var names = model.Figures();
        // Stops at the shorter of the figure names and the returned bag, so extra or missing
        // entries are ignored.
        for (var i = 0; i < names.Length && i < bag.Count; i++)
        {
            // A bag entry that is not a decimal shows as a dash and is never marked negative.
            var value = bag[i].Kind == ValueKind.Decimal ? bag[i].AsDecimal : (decimal?)null;
            RegressionCells.Add(new StatCell(names[i], value is null ? "—" : StatFormat.Number(value),
                Accent: names[i] == "RSQ", Negative: StatFormat.IsNegative(value)));
            if (names[i] == "RSQ")
                YColumn.Sub = "RSQ=" + StatFormat.Number(value);
        }
    }

    /// <summary>The selected graph of the X list (and Y list for the paired graphs).</summary>
    private void BuildPlot()
    {
        var x = XColumn.Data.Select(v => (double)v).ToList();
        var y = YColumn.Data.Select(v => (double)v).ToList();
        // Paired graphs need a non-empty X list and a Y list of the same length; otherwise they
        // fall to null and a note.
        var paired = x.Count > 0 && x.Count == y.Count;
        GraphNote = null;
        Plot = SelectedGraph.Type switch
        {
            StatGraphType.Scatter when paired => Scatter(x, y, joined: false),
            StatGraphType.XyLine when paired => Scatter(x, y, joined: true),
            StatGraphType.Box when x.Count > 0 => Box(),
            StatGraphType.Histogram when x.Count > 0 => Histogram(x),
            StatGraphType.NormalProbability when x.Count > 1 => NormalProbability(x),
            _ => null,
        };
        // A null plot leaves an empty graph, so the note says which lists need data.
        if (Plot is null)
            GraphNote = SelectedGraph.Type is StatGraphType.Scatter or StatGraphType.XyLine
                ? StringTranslate.Tr("Enter two lists of the same length in {0} and {1}.", XColumn.Name, YColumn.Name)
                : StringTranslate.Tr("Enter data in {0}.", XColumn.Name);
    }

    private StatPlotData Scatter(List<double> x, List<double> y, bool joined)
    {
        // Points are sorted by X so that the joined xy-line runs left to right.
        var points = x.Zip(y, (a, b) => new StatXY(a, b)).OrderBy(p => p.X).ToList();
        var (xMin, xMax) = Pad(x.Min(), x.Max());
        // The xy-line joins the data itself; the scatter instead overlays the fitted model, or no
        // line when there is no fit.
        var line = joined ? points : FitLine(xMin, xMax);
        // The y range covers both the data and the curve, so a fit that overshoots the data stays
        // on screen.
        var ys = y.Concat(line?.Select(p => p.Y) ?? []).ToList();
        var (yMin, yMax) = Pad(ys.Min(), ys.Max());
        return new StatPlotData { Points = points, Line = line, XMin = xMin, XMax = xMax, YMin = yMin, YMax = yMax };
    }

    /// <summary>The fitted model sampled with <c>predict</c> across the x range, or null without a fit.</summary>
    private List<StatXY>? FitLine(double xMin, double xMax)
    {
        if (_fit is not { } fit)
            return null;
        var line = new List<StatXY>();
        // 81 samples at equal steps of one eightieth of the padded x range, both ends included.
        for (var i = 0; i <= 80; i++)
        {
            var x = xMin + (xMax - xMin) * i / 80;
            var r = _engine.Invoke("predict", [fit, StatisticsEngine.Number((decimal)x)]);
            if (r.Success && r.Value.Kind == ValueKind.Decimal)
                line.Add(new StatXY(x, (double)r.Value.AsDecimal));
        }
        // A single surviving point cannot draw a line, so fewer than two gives no line at all.
        return line.Count > 1 ? line : null;
    }

    private StatPlotData? Box()
    {
        var s = OneVarSummary.Of(_engine, XColumn.Data);
        // A box needs all five figures; if the summary lacks any of them, no box is drawn.
        if (s is not { Min: { } min, Q1: { } q1, Median: { } median, Q3: { } q3, Max: { } max })
            return null;
        var (xMin, xMax) = Pad((double)min, (double)max);
        // The box has no vertical scale, so the y range is fixed to 0–1.
        return new StatPlotData
        {
            Box = new StatBox((double)min, (double)q1, (double)median, (double)q3, (double)max),
            XMin = xMin, XMax = xMax, YMin = 0, YMax = 1,
        };
    }

    private static StatPlotData Histogram(List<double> x)
    {
        // Sturges' rule: ⌈log₂ n⌉ + 1 bins of equal width over the data's range.
        var bins = (int)Math.Ceiling(Math.Log2(x.Count)) + 1;
        var min = x.Min();
        // When all values are equal, the width becomes 1 and every value lands in the first bin.
        var width = x.Max() > min ? (x.Max() - min) / bins : 1;
        var counts = new int[bins];
        foreach (var v in x)
            counts[Math.Min(bins - 1, (int)((v - min) / width))]++;
        var bars = counts.Select((c, i) => new StatBar(min + i * width, min + (i + 1) * width, c)).ToList();
        // Half a bin of margin on each side, and 15% headroom above the tallest bar.
        return new StatPlotData { Bars = bars, XMin = min - width / 2, XMax = min + (bins + 0.5) * width, YMin = 0, YMax = counts.Max() * 1.15 };
    }

    private StatPlotData? NormalProbability(List<double> x)
    {
        // Each sorted value against the normal quantile of its plotting position (i − 0.375)/(n + 0.25).
        var sorted = x.OrderBy(v => v).ToList();
        var points = new List<StatXY>();
        for (var i = 0; i < sorted.Count; i++)
        {
            // Example with 4 values: the first position is (1 − 0.375) / 4.25 ≈ 0.147, and the
            // last is 3.625 / 4.25 ≈ 0.853.
            var position = (decimal)((i + 1 - 0.375) / (sorted.Count + 0.25));
            var r = _engine.Invoke("std_normal_quantile", [StatisticsEngine.Number(position)]);
            if (r.Success && r.Value.Kind == ValueKind.Decimal)
                points.Add(new StatXY(sorted[i], (double)r.Value.AsDecimal));
        }
        // Points whose quantile call failed are skipped; if every call failed, there is no plot.
        if (points.Count == 0)
            return null;
        var (xMin, xMax) = Pad(sorted[0], sorted[^1]);
        var (yMin, yMax) = Pad(points.Min(p => p.Y), points.Max(p => p.Y));
        return new StatPlotData { Points = points, XMin = xMin, XMax = xMax, YMin = yMin, YMax = yMax };
    }

    /// <summary>Widens a range by a tenth each side (a single value by one each side).</summary>
    private static (double Min, double Max) Pad(double min, double max)
    {
        // Example: 2 to 12 pads by 1 to give 1 to 13, and a single value 5 gives 4 to 6.
        var pad = max > min ? (max - min) / 10 : 1;
        return (min - pad, max + pad);
    }
}
