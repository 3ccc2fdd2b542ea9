using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Controls.Plot;
using Meldero.Desktop.Input;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Leibniz.NumericalMethods;

namespace Meldero.Desktop.ViewModels.School;

/// <summary>One function's column of the table of values.</summary>
public sealed record GraphTableColumn(string Label, int Index, IReadOnlyList<GraphTableRow> Rows);

/// <summary>
/// Graph &amp; Table: the rows y1, y2, … (each on or off), the curves drawn in the window, and the
/// tools: trace a curve, zoom, G-Solve (roots of a row at a y level, or where two rows meet, through
/// Leibniz's Brent root finding) and the table of x and y for each drawn row.
/// </summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class SchoolGraphViewModel : SchoolToolViewModel
{
    private const int Samples = 600;
    private readonly GraphFunctionCompiler _compiler;
    private IGraphCanvasBridge? _canvas;

    public SchoolGraphViewModel(GraphFunctionCompiler compiler) : base(SchoolSurfaceKind.GraphTable)
    {
        _compiler = compiler ?? throw new ArgumentNullException(nameof(compiler));
        for (var i = 0; i < 4; i++)
            AddFunction();
        Viewport.Changed += (_, _) => Resample();
        Resample();
        RebuildTable();
    }

    public ObservableCollection<GraphFunctionEntry> Functions { get; } = new();

    /// <summary>The window; the canvas draws this same viewport.</summary>
    public PlotViewport Viewport { get; } = new();

    [ObservableProperty]
    private IReadOnlyList<PlotSeries> _series = Array.Empty<PlotSeries>();

    [ObservableProperty]
    private IReadOnlyList<Point> _marks = Array.Empty<Point>();

    [ObservableProperty]
    private GraphToolMode _toolMode = GraphToolMode.Trace;

    /// <summary>The traced row.</summary>
    [ObservableProperty]
    private GraphFunctionEntry? _traceFunction;

    [ObservableProperty]
    private string _traceText = string.Empty;

    [ObservableProperty]
    private GraphFunctionEntry? _solveFirst;

    [ObservableProperty]
    private GraphFunctionEntry? _solveSecond;

    /// <summary>The y level the roots are solved at: f(x) = level.</summary>
    [ObservableProperty]
    private double _solveLevel;

    [ObservableProperty]
    private string _solveText = string.Empty;

    [ObservableProperty]
    private double _tableStart = -3;

    [ObservableProperty]
    private double _tableStep = 1;

    [ObservableProperty]
    private int _tableCount = 7;

    [ObservableProperty]
    private IReadOnlyList<GraphTableColumn> _tables = Array.Empty<GraphTableColumn>();

    private bool _intersect;

    public bool IsTrace => ToolMode == GraphToolMode.Trace;
    public bool IsZoom => ToolMode == GraphToolMode.Zoom;
    public bool IsGSolve => ToolMode == GraphToolMode.GSolve;
    public bool IsTable => ToolMode == GraphToolMode.Table;

    public string WindowText => string.Create(CultureInfo.InvariantCulture,
        $"x ∈ [{Format(Viewport.XMin)}, {Format(Viewport.XMax)}]   y ∈ [{Format(Viewport.YMin)}, {Format(Viewport.YMax)}]");

    /// <summary>The canvas, once the view shows it; it takes the active tool at once.</summary>
    public void AttachCanvas(IGraphCanvasBridge canvas)
    {
        _canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
        _canvas.SetTool(ToPlotTool(ToolMode));
    }

    /// <summary>The table is read with the pointer tracing; the other modes share the plot's names.</summary>
    public static PlotTool ToPlotTool(GraphToolMode mode) => mode switch
    {
        GraphToolMode.Zoom => PlotTool.Zoom,
        GraphToolMode.GSolve => PlotTool.GSolve,
        _ => PlotTool.Trace,
    };

    [RelayCommand]
    private void AddFunction()
    {
        Functions.Add(new GraphFunctionEntry(Functions.Count + 1, string.Empty, OnFunctionChanged));
    }

    [RelayCommand]
    private void SetTool(GraphToolMode mode) => ToolMode = mode;

    [RelayCommand]
    private void ZoomIn() => Viewport.ZoomBy(0.5);

    [RelayCommand]
    private void ZoomOut() => Viewport.ZoomBy(2);

    [RelayCommand]
    private void ResetWindow() => Viewport.SetWindow(-10, 10, -6, 6);

    /// <summary>The trace moves to the next drawn row.</summary>
    [RelayCommand]
    private void NextCurve()
    {
        var drawn = Functions.Where(f => f.IsPlottable).ToList();
        if (drawn.Count == 0)
            return;
        TraceFunction = drawn[(drawn.IndexOf(TraceFunction!) + 1) % drawn.Count];
        TraceAt((Viewport.XMin + Viewport.XMax) / 2);
    }

    /// <summary>The roots of the first G-Solve row (at the y level) in the window.</summary>
    [RelayCommand]
    private void SolveRoots()
    {
        _intersect = false;
        Solve(Viewport.XMin, Viewport.XMax);
    }

    /// <summary>Where the two G-Solve rows meet in the window.</summary>
    [RelayCommand]
    private void SolveIntersections()
    {
        _intersect = true;
        Solve(Viewport.XMin, Viewport.XMax);
    }

    partial void OnToolModeChanged(GraphToolMode value)
    {
        OnPropertyChanged(nameof(IsTrace));
        OnPropertyChanged(nameof(IsZoom));
        OnPropertyChanged(nameof(IsGSolve));
        OnPropertyChanged(nameof(IsTable));
        _canvas?.SetTool(ToPlotTool(value));
    }

    partial void OnTableStartChanged(double value) => RebuildTable();
    partial void OnTableStepChanged(double value) => RebuildTable();
    partial void OnTableCountChanged(int value) => RebuildTable();

    private void OnFunctionChanged(GraphFunctionEntry entry)
    {
        entry.Recompile(_compiler.TryCompile(entry.Expression));
        var drawn = Functions.Where(f => f.IsPlottable).ToList();
        if (TraceFunction is null || !TraceFunction.IsPlottable)
        {
            // The trace leaves a row that no longer draws.
            TraceFunction = drawn.FirstOrDefault();
            TraceText = string.Empty;
            _canvas?.SetTrace(-1, 0);
        }
        if (SolveFirst is null || !SolveFirst.IsPlottable)
            SolveFirst = drawn.FirstOrDefault();
        if (SolveSecond is null || !SolveSecond.IsPlottable || ReferenceEquals(SolveSecond, SolveFirst))
            SolveSecond = drawn.FirstOrDefault(f => !ReferenceEquals(f, SolveFirst));
        Marks = Array.Empty<Point>();
        SolveText = string.Empty;
        Resample();
        RebuildTable();
    }

    private void Resample()
    {
        var series = new List<PlotSeries>();
        foreach (var entry in Functions.Where(f => f.IsPlottable))
        {
            var f = entry.Compiled!.Evaluate;
            var points = new Point[Samples + 1];
            for (var k = 0; k <= Samples; k++)
            {
                var x = Viewport.XMin + (Viewport.XMax - Viewport.XMin) * k / Samples;
                points[k] = new Point(x, f(x));
            }
            series.Add(new PlotSeries(points, Brush(entry.Index)));
        }
        Series = series;
        OnPropertyChanged(nameof(WindowText));
    }

    private static IBrush Brush(int index) =>
        GraphConverters.SeriesBrush.Convert(index, typeof(IBrush), null, CultureInfo.InvariantCulture) as IBrush ?? Brushes.OrangeRed;

    /// <summary>The trace at a world x: the traced row's point there.</summary>
    public void TraceAt(double x)
    {
        if (TraceFunction is not { IsPlottable: true } entry)
            return;
        var y = entry.Compiled!.Evaluate(x);
        TraceText = $"{entry.Label}:  x = {Format(x)}   y = {Format(y)}";
        var drawnIndex = Functions.Where(f => f.IsPlottable).ToList().IndexOf(entry);
        _canvas?.SetTrace(drawnIndex, x);
    }

    /// <summary>
    /// G-Solve between two x: each sign change of the sampled difference (the row minus the level,
    /// or the first row minus the second) brackets a root for Brent's method. The canvas's box
    /// solves again the last kind asked for.
    /// </summary>
    public void Solve(double from, double to)
    {
        if (SolveFirst is not { IsPlottable: true } first)
        {
            SolveText = StringTranslate.Tr("Pick a drawn row to solve.");
            return;
        }
        var f = first.Compiled!.Evaluate;
        Func<double, double> g;
        if (_intersect)
        {
            if (SolveSecond is not { IsPlottable: true } second || ReferenceEquals(second, first))
            {
                SolveText = StringTranslate.Tr("Pick a second drawn row to intersect.");
                return;
            }
            var h = second.Compiled!.Evaluate;
            g = x => f(x) - h(x);
        }
        else
        {
            var level = SolveLevel;
            g = x => f(x) - level;
        }

        var xs = new List<double>();
        const int steps = 400;
        var a = from;
        var ga = g(a);
        for (var k = 1; k <= steps && xs.Count < 12; k++)
        {
            var b = from + (to - from) * k / steps;
            var gb = g(b);
            if (ga == 0)
                xs.Add(a);
            else if (double.IsFinite(ga) && double.IsFinite(gb) && gb != 0 && Math.Sign(ga) != Math.Sign(gb))
            {
                var root = RootFinding.Brent(g, a, b, 1e-12, 1e-12, 200, CancellationToken.None);
                // A sign change across a pole is no root.
                if (root.Converged && Math.Abs(g(root.Root)) < 1e-6)
                    xs.Add(root.Root);
            }
            (a, ga) = (b, gb);
        }
        Marks = xs.Select(x => new Point(x, f(x))).ToList();
        var what = _intersect
            ? $"{first.Label} = {SolveSecond!.Label}"
            : $"{first.Label} = {Format(SolveLevel)}";
        SolveText = xs.Count == 0
            ? $"{what}: " + StringTranslate.Tr("no solution in the range.")
            : $"{what}:   " + string.Join("   ", xs.Select(x => $"x = {Format(x)}, y = {Format(f(x))}"));
    }

    private void RebuildTable()
    {
        var count = Math.Clamp(TableCount, 1, 200);
        var tables = new List<GraphTableColumn>();
        foreach (var entry in Functions.Where(f => f.IsPlottable))
        {
            var rows = new List<GraphTableRow>(count);
            for (var i = 0; i < count; i++)
            {
                var x = TableStart + i * TableStep;
                rows.Add(new GraphTableRow(Format(x), Format(entry.Compiled!.Evaluate(x))));
            }
            tables.Add(new GraphTableColumn(entry.Label, entry.Index, rows));
        }
        Tables = tables;
    }

    /// <summary>Whole numbers without decimals, others to 6 significant figures, with a true minus; no value is "—".</summary>
    public static string Format(double value)
    {
        if (!double.IsFinite(value))
            return "—";
        var text = Math.Abs(value - Math.Round(value)) < 1e-9
            ? (Math.Round(value) + 0.0).ToString("0", CultureInfo.InvariantCulture)
            : value.ToString("G6", CultureInfo.InvariantCulture);
        return text.Replace('-', '−');
    }
}
