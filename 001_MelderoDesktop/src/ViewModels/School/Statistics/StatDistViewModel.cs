/*
 * Builds a call named from the chosen distribution's key and a form suffix, such as "normal_cdf",
 * passes it the point followed by the parameter values, and shows the returned decimal with a
 * plot. Selecting a chip or a form goes through the partial change hooks, which first rebuild
 * Fields and then recompute, because Compute reads Fields[0] as the point and the rest as
 * parameters. The plot samples the matching "_pdf" function over an x range picked per key from
 * the parameters, drawn as a line for continuous specs and as bars for discrete ones.
 */
using System.Collections.ObjectModel;
using Meldero.Desktop.Controls.Statistics;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Statistics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Meldero.Desktop.ViewModels.School.Statistics;

/// <summary>
/// Drives the school Distributions page: a distribution chip, three function forms, the
/// parameter fields for the chosen distribution and its value, and a live curve of the
/// density (bars for discrete distributions), shaded up to the point for the cdf form. The VM
/// only assembles inputs for a <c>&lt;dist&gt;_&lt;form&gt;</c> call; the mathematics lives in
/// the Leibniz calculation library.
/// </summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class StatDistViewModel : ObservableObject
{
    private readonly StatisticsEngine _engine;

    /// <summary>
    /// Assigned through the generated property so that OnSelectedDistributionChanged moves the
    /// IsSelected flag between chips.
    /// </summary>
    [ObservableProperty] private DistChip _selectedDistribution;
    /// <summary>
    /// Starts on the cdf form, so the constructor's first Compute produces P(X ≤ x).
    /// </summary>
    [ObservableProperty] private DistForm _form = DistForm.Cd;

    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private string? _errorCode;
    [ObservableProperty] private StatPlotData? _plot;

    /// <summary>The value inputs: first the x/k, then the distribution parameters.</summary>
    public ObservableCollection<StatField> Fields { get; } = new();

    [ObservableProperty] private string _resultLabel = string.Empty;
    [ObservableProperty] private string _resultText = string.Empty;

    public StatDistViewModel(StatisticsEngine engine)
    {
        _engine = engine;
        Distributions = new[]
        {
            new DistChip(new DistSpec(StringTranslate.Tr("Normal"), "normal", true,
                new StatFieldSpec[] { new("μ", StatFieldKind.Scalar, 0, 0m), new("σ", StatFieldKind.Scalar, 0, 1m) }, DefaultPoint: 0m)),
            new DistChip(new DistSpec(StringTranslate.Tr("Student-t"), "t", true,
                new StatFieldSpec[] { new("df", StatFieldKind.Scalar, 0, 10m) }, DefaultPoint: 1m)),
            new DistChip(new DistSpec("χ²", "chisq", true,
                new StatFieldSpec[] { new("df", StatFieldKind.Scalar, 0, 5m) }, DefaultPoint: 5m)),
            new DistChip(new DistSpec("F", "f", true,
                new StatFieldSpec[] { new("df1", StatFieldKind.Scalar, 0, 5m), new("df2", StatFieldKind.Scalar, 0, 10m) }, DefaultPoint: 1m)),
            new DistChip(new DistSpec(StringTranslate.Tr("Binomial"), "binom", false,
                new StatFieldSpec[] { new("n", StatFieldKind.Scalar, 0, 10m), new("p", StatFieldKind.Scalar, 0, 0.5m) }, DefaultPoint: 5m)),
            new DistChip(new DistSpec(StringTranslate.Tr("Poisson"), "pois", false,
                new StatFieldSpec[] { new("λ", StatFieldKind.Scalar, 0, 3m) }, DefaultPoint: 3m)),
            new DistChip(new DistSpec(StringTranslate.Tr("Geometric"), "geom", false,
                new StatFieldSpec[] { new("p", StatFieldKind.Scalar, 0, 0.3m) }, DefaultPoint: 1m)),
            new DistChip(new DistSpec(StringTranslate.Tr("Hypergeometric"), "hypergeo", false,
                new StatFieldSpec[] { new(StringTranslate.Tr("draws n"), StatFieldKind.Scalar, 0, 5m),
                                       new(StringTranslate.Tr("success M"), StatFieldKind.Scalar, 0, 10m),
                                       new(StringTranslate.Tr("population N"), StatFieldKind.Scalar, 0, 20m) },
                DefaultPoint: 2m)),
        };
        // Set on the backing field, which skips the change hook, so the chip flag is set by hand
        // and the fields and result are built explicitly, in that order because Compute indexes
        // Fields[0].
        _selectedDistribution = Distributions[0];
        _selectedDistribution.IsSelected = true;
        RebuildFields();
        Compute();
    }

    public IReadOnlyList<DistChip> Distributions { get; }

    /// <summary>
    /// Both old and new chips are null-checked; after the flag swap the fields are rebuilt from the
    /// new distribution's parameter list, which resets every value to its default.
    /// </summary>
    partial void OnSelectedDistributionChanged(DistChip? oldValue, DistChip? newValue)
    {
        if (oldValue is not null)
            oldValue.IsSelected = false;
        if (newValue is not null)
            newValue.IsSelected = true;
        RebuildFields();
        Compute();
    }

    [RelayCommand]
    private void SelectDistribution(DistChip chip)
    {
        SelectedDistribution = chip;
    }

    /// <summary>
    /// The three Is* flags are derived from Form, so their change notices are raised by hand; the
    /// fields are rebuilt because the first field's label and default differ for the inverse form.
    /// </summary>
    partial void OnFormChanged(DistForm value)
    {
        OnPropertyChanged(nameof(IsPd));
        OnPropertyChanged(nameof(IsCd));
        OnPropertyChanged(nameof(IsInverse));
        RebuildFields();
        Compute();
    }

    [RelayCommand]
    private void SelectFormValue(DistForm form)
    {
        Form = form;
    }

    public bool IsPd => Form == DistForm.Pd;
    public bool IsCd => Form == DistForm.Cd;
    public bool IsInverse => Form == DistForm.Inverse;

    public void SelectForm(DistForm form)
    {
        Form = form;
    }

    /// <summary>The x/k (or inverse probability) followed by the distribution parameters.</summary>
    private void RebuildFields()
    {
        // Clearing and re-adding drops any values entered earlier; each new field is handed
        // Compute as its callback.
        Fields.Clear();
        var spec = SelectedDistribution.Spec;
        var xLabel = Form == DistForm.Inverse
            ? StringTranslate.Tr("p (probability)")
            : spec.Continuous ? "x" : "k";
        // The inverse form asks for a probability, so it starts at 0.95 instead of the spec's
        // default point, such as 0 for Normal.
        var xDefault = Form == DistForm.Inverse ? 0.95m : spec.DefaultPoint;
        Fields.Add(new StatField(xLabel, StatFieldKind.Scalar, Array.Empty<StatColumn>(), 0, xDefault, null, Compute));
        foreach (var p in spec.Parameters)
            Fields.Add(new StatField(p.Label, StatFieldKind.Scalar, Array.Empty<StatColumn>(), 0, p.DefaultValue, null, Compute));
    }

    /// <summary>Evaluates the current distribution/form and refreshes the result and plot.</summary>
    private void Compute()
    {
        var spec = SelectedDistribution.Spec;
        // Anything other than Pd and Cd, that is Inverse, maps to "_quantile".
        var suffix = Form switch { DistForm.Pd => "_pdf", DistForm.Cd => "_cdf", _ => "_quantile" };
        var x = Fields[0].Value;
        var p = Fields.Skip(1).Select(f => f.Value).ToArray();

        var args = new List<Meldero.Engine.Leibniz.Value> { StatisticsEngine.Number(x) };
        args.AddRange(p.Select(StatisticsEngine.Number));
        var r = _engine.Invoke(spec.Key + suffix, args);
        // A failed call and a non-decimal value both count as no result; the error text falls back
        // to a translated message when none is given.
        if (!r.Success || r.Value.Kind != Meldero.Engine.Leibniz.ValueKind.Decimal)
        {
            HasResult = false;
            ErrorCode = r.Error ?? StringTranslate.Tr("could not evaluate the distribution");
            ResultText = string.Empty;
            ResultLabel = string.Empty;
            // The curve is still drawn from the parameters, without shading, so the chart stays in
            // step with them even when the point or form cannot be evaluated.
            Plot = BuildCurve(_engine, spec, p, null);
            return;
        }

        HasResult = true;
        ErrorCode = null;
        ResultText = StatFormat.Number(r.Value.AsDecimal);
        ResultLabel = Form switch
        {
            DistForm.Pd => spec.Continuous ? "f(x)" : "P(X = k)",
            DistForm.Cd => $"P(X ≤ {(spec.Continuous ? "x" : "k")})",
            _ => StringTranslate.Tr("value"),
        };
        // Only the cdf form shades, from the left edge of the range up to x; for the Normal
        // default x = 0 that is the left half of -4..4.
        Plot = BuildCurve(_engine, spec, p, Form == DistForm.Cd ? (double)x : null);
    }

    /// <summary>
    /// The pmf bars or pdf line over a sensible x range, shading the cdf area when asked. Any
    /// density that does not evaluate (a discrete pmf off the support, a degenerate parameter)
    /// is skipped.
    /// </summary>
    internal static StatPlotData? BuildCurve(StatisticsEngine engine, DistSpec spec, decimal[] p, double? shadeTo)
    {
        // A degenerate range, such as a Normal with σ ≤ 0 giving max ≤ min, yields no plot.
        var (min, max) = Range(spec, p);
        if (max <= min)
            return null;

        if (spec.Continuous)
        {
            var line = new List<StatXY>(97);
            var peak = 0d;
            for (var i = 0; i <= 96; i++)
            {
                // 97 evenly spaced samples including both ends; for the default Normal range -4..4
                // the step is 8/96 ≈ 0.083.
                var x = min + (max - min) * i / 96.0;
                var y = Density(engine, spec.Key + "_pdf", x, p);
                if (y is null || !double.IsFinite(y.Value))
                    continue;
                line.Add(new StatXY(x, y.Value));
                // The peak tracks the tallest finite value so that YMax leaves 15% headroom above
                // it.
                peak = Math.Max(peak, y.Value);
            }
            // Fewer than two finite points cannot form a line.
            if (line.Count < 2)
                return null;
            return new StatPlotData
            {
                Line = line,
                Shade = shadeTo is null ? null : (min, shadeTo.Value),
                XMin = min, XMax = max, YMin = 0, YMax = peak * 1.15,
            };
        }

        var bars = new List<StatBar>();
        var ymax = 0d;
        // Integer k runs from floor(min) to ceil(max) inclusive; Binomial with n = 10 gives k =
        // 0..10, Poisson with λ = 3 gives 0..19.
        for (var k = (int)Math.Floor(min); k <= (int)Math.Ceiling(max); k++)
        {
            var y = Density(engine, spec.Key + "_pdf", k, p);
            // Zero or negative probabilities are also dropped, so a k outside the support leaves a
            // gap instead of a flat bar.
            if (y is null || !double.IsFinite(y.Value) || y.Value <= 0)
                continue;
            // Each bar is 0.84 wide and centred on k, leaving a gap between neighbours.
            bars.Add(new StatBar(k - 0.42, k + 0.42, y.Value));
            ymax = Math.Max(ymax, y.Value);
        }
        if (bars.Count == 0)
            return null;
        // Padding by 0.6 keeps the 0.42 half-width of the outermost bars inside the axes.
        return new StatPlotData { Bars = bars, XMin = min - 0.6, XMax = max + 0.6, YMin = 0, YMax = ymax * 1.15 };
    }

    /// <summary>The pmf/pdf at one point, or null when the call does not evaluate.</summary>
    private static double? Density(StatisticsEngine engine, string function, double x, decimal[] p)
    {
        // Any failed call or non-decimal result becomes null, which BuildCurve treats as a skipped
        // sample.
        var args = new List<Meldero.Engine.Leibniz.Value> { StatisticsEngine.Number((decimal)x) };
        args.AddRange(p.Select(StatisticsEngine.Number));
        var r = engine.Invoke(function, args);
        if (!r.Success || r.Value.Kind != Meldero.Engine.Leibniz.ValueKind.Decimal)
            return null;
        return (double)r.Value.AsDecimal;
    }

    /// <summary>The x range a distribution's curve is drawn over, derived from its parameters.</summary>
    private static (double Min, double Max) Range(DistSpec spec, decimal[] p)
    {
        // Reads parameter i in the spec's order, or the fallback when fewer parameters were
        // passed.
        double D(int i, double fallback) => i < p.Length ? (double)p[i] : fallback;
        // Keys not listed fall back to 0..1. Normal with μ = 0, σ = 1 gives -4..4; χ² with df = 5
        // gives 0..24.5; Poisson with λ = 3 gives 0..19; Binomial and hypergeometric use their
        // first parameter but at least 1, so draws n = 5 gives 0..5.
        return spec.Key switch
        {
            "normal" => (D(0, 0) - 4 * D(1, 1), D(0, 0) + 4 * D(1, 1)),
            "t" => (-4, 4),
            "chisq" => (0, D(0, 5) * 2.5 + 12),
            "f" => (0, 5),
            "binom" => (0, Math.Max(1, D(0, 10))),
            "pois" => (0, D(0, 3) * 3 + 10),
            "geom" => (0, 25),
            "hypergeo" => (0, Math.Max(1, D(0, 5))),
            "expon" => (0, 5 / D(0, 1)),
            "gamma" => (0, (D(0, 2) + 4 * Math.Sqrt(D(0, 2))) / D(1, 1)),
            "beta" => (0, 1),
            "lognorm" => (0, Math.Exp(D(0, 0) + 3 * D(1, 0.5))),
            "weibull" => (0, 3 * D(1, 1)),
            "cauchy" => (D(0, 0) - 8 * D(1, 1), D(0, 0) + 8 * D(1, 1)),
            _ => (0, 1),
        };
    }

}
