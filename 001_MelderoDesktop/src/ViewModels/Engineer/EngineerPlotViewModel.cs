/*
 * Plots up to two curves, y₁ and y₂, each compiled from its text into an expression, its single
 * variable and a double function. Compile runs whenever either text changes and Resample whenever
 * the viewport changes, producing one sampled PlotSeries per compiled curve. The canvas tools
 * drive TraceAt, NextCurve and Solve; Solve scans a range for sign changes, hands each bracket to
 * the engine's solve_root and marks the roots it accepts. The canvas bridge is optional, and each
 * call to it is skipped until the view assigns it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Controls.Plot;
using Meldero.Desktop.Notebook;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Leibniz.NumericalMethods;
using Meldero.Engine.Leibniz.Units;
using Meldero.Engine.Tape.Session;

namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>
/// The Plot surface: y₁ and y₂ over x drawn in a <see cref="PlotViewport"/>; the tools trace a
/// curve, zoom to a drawn box, or solve inside a drawn x range (a root of y₁, or where y₁ and y₂
/// meet) with the engine's bracketed <c>solve_root</c>.
/// </summary>
public sealed partial class EngineerPlotViewModel : ObservableObject
{
    /// <summary>
    /// Each curve gets Samples + 1 points, both window edges included; over x ∈ [−10, 10] the step
    /// is 20/480 ≈ 0.042.
    /// </summary>
    private const int Samples = 480;
    /// <summary>
    /// One stroke per curve slot, indexed like _curves.
    /// </summary>
    private static readonly IBrush[] Strokes = [new SolidColorBrush(Color.Parse("#C8553D")), new SolidColorBrush(Color.Parse("#2E6F95"))];
    private readonly ChurchTapeInputParser _parser = new();
    private readonly CallableBridge _bridge;
    private readonly NumericalMethodsFunctionRegistry _solvers = new();
    /// <summary>
    /// Slot 0 is y₁ and slot 1 is y₂; null means the text is empty or did not compile.
    /// </summary>
    private readonly (IrExpression Expr, string Variable, Func<double, double> F)?[] _curves = new (IrExpression, string, Func<double, double>)?[2];

    public EngineerPlotViewModel()
    {
        _bridge = new CallableBridge(new ExpressionEvaluator(new FunctionDispatcher()), new RunContext(new NumericFunctionRegistry(), new UnitRegistry()));
        // The handler is subscribed before Compile, so the first sampling uses the viewport as it
        // stands; with empty texts it yields no series.
        Viewport.Changed += (_, _) => Resample();
        Compile();
    }

    /// <summary>The canvas, once the view shows it.</summary>
    public IEngineerPlotCanvasBridge? Canvas { get; set; }

    public PlotViewport Viewport { get; } = new();

    [ObservableProperty]
    private string _expression1 = string.Empty;

    [ObservableProperty]
    private string _expression2 = string.Empty;

    [ObservableProperty]
    private PlotToolMode _tool = PlotToolMode.Trace;

    [ObservableProperty]
    private IReadOnlyList<PlotSeries> _series = Array.Empty<PlotSeries>();

    [ObservableProperty]
    private Point? _tracePoint;

    [ObservableProperty]
    private int _traceSeries;

    [ObservableProperty]
    private string _traceText = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<Point> _marks = Array.Empty<Point>();

    [ObservableProperty]
    private string _solveText = string.Empty;

    [ObservableProperty]
    private string _status = string.Empty;

    public bool IsTrace => Tool == PlotToolMode.Trace;
    public bool IsZoom => Tool == PlotToolMode.Zoom;
    public bool IsGSolve => Tool == PlotToolMode.GSolve;

    public string WindowText => string.Create(CultureInfo.InvariantCulture,
        $"x ∈ [{Viewport.XMin:G4}, {Viewport.XMax:G4}]   y ∈ [{Viewport.YMin:G4}, {Viewport.YMax:G4}]");

    partial void OnExpression1Changed(string value) => Compile();
    partial void OnExpression2Changed(string value) => Compile();

    partial void OnToolChanged(PlotToolMode value)
    {
        // These flags are computed from Tool, so their changes must be raised here.
        OnPropertyChanged(nameof(IsTrace));
        OnPropertyChanged(nameof(IsZoom));
        OnPropertyChanged(nameof(IsGSolve));
        Canvas?.SetTool(ToPlotTool(value));
    }

    public static PlotTool ToPlotTool(PlotToolMode mode) => mode switch
    {
        PlotToolMode.Zoom => PlotTool.Zoom,
        PlotToolMode.GSolve => PlotTool.GSolve,
        _ => PlotTool.Trace,
    };

    [RelayCommand]
    private void SetTool(PlotToolMode mode) => Tool = mode;

    [RelayCommand]
    private void ResetWindow()
    {
        // Viewport and canvas get the same window so the drawn grid and the sampled series agree.
        Viewport.SetWindow(-10, 10, -6, 6);
        Canvas?.SetWorldWindow(-10, 10, -6, 6);
    }

    /// <summary>The trace moves to the other curve.</summary>
    [RelayCommand]
    private void NextCurve()
    {
        // Only compiled slots take part. If the traced slot is not among them, IndexOf gives −1
        // and the trace moves to the first drawn curve; with both drawn, 0 goes to 1 and 1 back to
        // 0.
        var drawn = Enumerable.Range(0, 2).Where(i => _curves[i] is not null).ToList();
        if (drawn.Count == 0)
            return;
        TraceSeries = drawn[(drawn.IndexOf(TraceSeries) + 1) % drawn.Count];
        // An existing trace point is recomputed at the same x on the new curve.
        if (TracePoint is { } p)
            TraceAt(p.X);
    }

    private void Compile()
    {
        var errors = new List<string>();
        for (var i = 0; i < 2; i++)
        {
            var text = i == 0 ? Expression1 : Expression2;
            // The slot is cleared first, so an empty or failing text removes its old curve.
            _curves[i] = null;
            if (string.IsNullOrWhiteSpace(text))
                continue;
            // Any "y =" or "y=" is stripped before the text is linearised and parsed.
            var parsed = _parser.Parse(CasNotebookEvaluator.Linear(text.Replace("y =", string.Empty).Replace("y=", string.Empty)));
            if (!parsed.Success)
            {
                errors.Add($"y{(i == 0 ? "₁" : "₂")}: {parsed.ErrorMessage}");
                continue;
            }
            var free = _bridge.FreeVariables(parsed.Expression);
            if (free.Count > 1)
            {
                errors.Add($"y{(i == 0 ? "₁" : "₂")}: {StringTranslateOne()}");
                continue;
            }
            // A curve with no free variable is a constant and is bound to x; more than one
            // variable was rejected above.
            var variable = free.Count == 1 ? free[0] : "x";
            _curves[i] = (parsed.Expression, variable, _bridge.BindScalar(parsed.Expression, variable));
        }
        Status = string.Join("   ", errors);
        // If the traced slot is now empty, tracing falls back to y₁, or to y₂ when y₁ is missing,
        // even if y₂ is missing too.
        if (_curves[TraceSeries] is null)
            TraceSeries = _curves[0] is null ? 1 : 0;
        Resample();
    }

    private static string StringTranslateOne() => Localisation.StringTranslate.Tr("a curve takes one variable, x");

    private void Resample()
    {
        var series = new List<PlotSeries>();
        for (var i = 0; i < 2; i++)
        {
            if (_curves[i] is not { } curve)
                continue;
            var points = new Point[Samples + 1];
            for (var k = 0; k <= Samples; k++)
            {
                // At k = 240 of 480 over [−10, 10], x = 0.
                var x = Viewport.XMin + (Viewport.XMax - Viewport.XMin) * k / Samples;
                points[k] = new Point(x, Safe(curve.F, x));
            }
            series.Add(new PlotSeries(points, Strokes[i]));
        }
        Series = series;
        OnPropertyChanged(nameof(WindowText));
    }

    private static double Safe(Func<double, double> f, double x)
    {
        // Only EngineException turns into NaN, which leaves a gap in the curve; other exceptions
        // pass through.
        try
        {
            return f(x);
        }
        catch (EngineException)
        {
            return double.NaN;
        }
    }

    /// <summary>The trace at a world x: the point of the traced curve there.</summary>
    public void TraceAt(double x)
    {
        // Nothing happens while the traced slot has no curve.
        if (_curves[TraceSeries] is not { } curve)
            return;
        var y = Safe(curve.F, x);
        TracePoint = new Point(x, y);
        TraceText = string.Create(CultureInfo.InvariantCulture, $"y{(TraceSeries == 0 ? "₁" : "₂")}:  x = {x:G6}   y = {y:G6}");
        Canvas?.SetTrace(TraceSeries, x);
    }

    /// <summary>
    /// The roots of y₁ (or the meeting points of y₁ and y₂) between two x: each sign change of the
    /// sampled difference is a bracket for the engine's Brent solve.
    /// </summary>
    public void Solve(double from, double to)
    {
        if (_curves[0] is not { } first)
            return;
        var second = _curves[1];
        // With y₂ present, the difference y₁ − y₂ is solved, both as a double function for the
        // scan and as a subtraction expression for the engine, so the roots found are
        // intersections.
        Func<double, double> g = second is { } s ? x => first.F(x) - s.F(x) : first.F;
        var expr = second is { } two
            ? new BinaryOperator { Op = "-", Left = first.Expr, Right = two.Expr }
            : first.Expr;
        var marks = new List<Point>();
        const int steps = 200;
        var a = from;
        var ga = Safe(g, a);
        // The range is cut into 200 steps, and g is evaluated once per step by carrying b and g(b)
        // over as the next a and g(a). The scan stops early once 12 marks are found; over [0, 4]
        // each bracket is 0.02 wide.
        for (var k = 1; k <= steps && marks.Count < 12; k++)
        {
            var b = from + (to - from) * k / steps;
            var gb = Safe(g, b);
            // Both ends must be finite and of different sign; Math.Sign(0) is 0, so a sample
            // landing exactly on a zero differs in sign from both neighbours.
            if (double.IsFinite(ga) && double.IsFinite(gb) && Math.Sign(ga) != Math.Sign(gb)
                && _solvers.TryInvokeCallable("solve_root", _bridge, expr, [Value.Decimal((decimal)a), Value.Decimal((decimal)b)],
                    InlineEngineDispatcher.Instance, CancellationToken.None, out var task)
                && task.GetAwaiter().GetResult() is { IsSuccess: true } root
                && MatrixRoot(root.Value) is { } x
                // A sign change across a pole (tan at 90°) is no root.
                && Math.Abs(Safe(g, x)) < 1e-6)
            {
                // The mark's y comes from y₁, on which an intersection also lies.
                marks.Add(new Point(x, Safe(first.F, x)));
            }
            (a, ga) = (b, gb);
        }
        Marks = marks;
        var what = second is null ? Localisation.StringTranslate.Tr("Root") : Localisation.StringTranslate.Tr("Intersection");
        // With no accepted root the text says so; otherwise each mark is listed with its x and y.
        SolveText = marks.Count == 0
            ? Localisation.StringTranslate.Tr("No root in the chosen range.")
            : string.Join("   ", marks.Select(m => string.Create(CultureInfo.InvariantCulture, $"{what}: x = {m.X:G8}, y = {EngineerValues.Number(m.Y)}")));
    }

    /// <summary>
    /// Only Decimal and BigInteger answers give an x; any other kind makes the bracket count as no
    /// root.
    /// </summary>
    private static double? MatrixRoot(Value value) => value.Kind switch
    {
        ValueKind.Decimal => (double)value.AsDecimal,
        ValueKind.BigInteger => (double)value.AsBigInteger,
        _ => null,
    };
}
