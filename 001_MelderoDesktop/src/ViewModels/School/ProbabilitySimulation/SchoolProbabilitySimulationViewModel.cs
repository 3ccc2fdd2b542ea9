/*
 * Simulates a chosen chance experiment through the engine and compares it with theory, or builds
 * the sampling distribution of a statistic. Run turns the picker's choice into a spec through
 * BuildSpec, which also stores _spec and _labels. It then creates an engine run of 0 trials and
 * hands it to ExtendRun. ExtendRun adds the typed number of trials, and Show rebuilds every table,
 * chart and note from the engine's snapshot, theory and trial log. Extend reuses the current run
 * or falls back to Run. A change of experiment drops the run. RunSampling stands apart and fills
 * only the CLT outputs, variables and working. Each command starts by clearing Notices.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Controls.Probability;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Simulation;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Simulation;

namespace Meldero.Desktop.ViewModels.School.ProbabilitySimulation;

/// <summary>
/// The School Probability surface. Experiment: a coin, a die, a custom die, a weighted spinner, a bag of
/// marbles, a random integer or a Galton board is run N times by Leibniz's <see cref="SimulationEngine"/>
/// (a run of 0 trials extended by N, so the engine judges N); the bars, the convergence of the first
/// outcome and the table of counts, relative frequencies, theory and deltas follow, and "+ N" extends the
/// run. Sampling: the sampling distribution (CLT) of a die's mean or a coin's proportion of heads over
/// samples of n, with its histogram, mean and standard error.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed partial class SchoolProbabilitySimulationViewModel : ObservableObject
{
    /// <summary>
    /// The same seed is passed to every engine call that starts a run or a sampling distribution.
    /// </summary>
    private const int Seed = 20240;
    /// <summary>
    /// Only the last 400 trials are drawn as balls on the Galton board.
    /// </summary>
    private const int MaxBalls = 400;
    /// <summary>
    /// Null means no run, and HasRun and the graph flags read this. Run sets it together with _spec
    /// and _labels.
    /// </summary>
    private SimulationRun? _run;
    private ExperimentSpec? _spec;
    /// <summary>
    /// Indexed by integer outcome value in Label: for a coin, 0 is T and 1 is H.
    /// </summary>
    private IReadOnlyList<string> _labels = [];

    [ObservableProperty] private ProbSurfaceMode _surfaceMode;
    [ObservableProperty] private ExperimentKind _kind = ExperimentKind.Coin;
    [ObservableProperty] private ProbGraphTab _graphTab = ProbGraphTab.Bars;
    /// <summary>
    /// The text fields go through ParseInt, so text that does not parse becomes 0 and the engine
    /// refuses it.
    /// </summary>
    [ObservableProperty] private string _trialsText = "1000";
    [ObservableProperty] private string _facesText = "1, 2, 2, 3, 3, 3";
    [ObservableProperty] private string _randLowText = "1";
    [ObservableProperty] private string _randHighText = "10";
    [ObservableProperty] private string _galtonRowsText = "8";
    [ObservableProperty] private bool _fractionMode;
    [ObservableProperty] private IReadOnlyList<ProbComparisonRowVm> _rows = [];
    [ObservableProperty] private IReadOnlyList<ProbBarItem> _bars = [];
    [ObservableProperty] private IReadOnlyList<ProbBarItem> _spinnerSectors = [];
    [ObservableProperty] private IReadOnlyList<ConvergencePoint> _convergence = [];
    [ObservableProperty] private double? _convergenceTheory;
    [ObservableProperty] private string _convergenceTitle = string.Empty;
    [ObservableProperty] private GaltonDisplay? _galton;
    [ObservableProperty] private IReadOnlyList<ProbStep> _steps = [];
    [ObservableProperty] private IReadOnlyList<ProbNotice> _notices = [];
    [ObservableProperty] private IReadOnlyList<ProbStatRow> _statRows = [];
    [ObservableProperty] private IReadOnlyList<ProbVariableVm> _variables = [];
    [ObservableProperty] private IReadOnlyList<ProbWorkingVm> _working = [];
    [ObservableProperty] private StreakInfo _streak;
    [ObservableProperty] private SampleStatistic _statistic = SampleStatistic.SampleMean;
    [ObservableProperty] private string _sampleSizeText = "30";
    [ObservableProperty] private string _replicationsText = "1000";
    [ObservableProperty] private CltOutcome? _clt;
    [ObservableProperty] private IReadOnlyList<ProbBarItem> _cltBars = [];
    [ObservableProperty] private string _cltMeanText = string.Empty;
    [ObservableProperty] private string _cltErrorText = string.Empty;

    public SchoolProbabilitySimulationViewModel()
    {
        // There are no sectors yet, so this only sets SpinnerSectors to an empty list.
        SectorsChanged();
        // Stage 0: choosing the experiment is active and the other two steps are to do.
        Steps = BuildSteps(0);
    }

    /// <summary>The experiments the picker offers.</summary>
    public IReadOnlyList<ExperimentKind> Kinds { get; } =
        [ExperimentKind.Coin, ExperimentKind.Die, ExperimentKind.CustomDie, ExperimentKind.Spinner, ExperimentKind.Bag, ExperimentKind.Rand, ExperimentKind.Galton];

    public IReadOnlyList<SampleStatistic> Statistics { get; } = [SampleStatistic.SampleMean, SampleStatistic.SampleProportion];

    public ObservableCollection<ProbSectorVm> Sectors { get; } = new();

    public ObservableCollection<ProbBagItemVm> BagItems { get; } = new();

    public bool IsExperiment => SurfaceMode == ProbSurfaceMode.Experiment;
    public bool IsSampling => SurfaceMode == ProbSurfaceMode.Sampling;
    public bool IsSpinner => Kind == ExperimentKind.Spinner;
    public bool IsBag => Kind == ExperimentKind.Bag;
    public bool IsCustomDie => Kind == ExperimentKind.CustomDie;
    public bool IsRand => Kind == ExperimentKind.Rand;
    public bool IsGalton => Kind == ExperimentKind.Galton;
    public bool HasRun => _run is not null;
    public bool ShowBars => HasRun && GraphTab == ProbGraphTab.Bars && !IsGalton;
    public bool ShowConvergence => HasRun && GraphTab == ProbGraphTab.Convergence;
    public bool ShowGalton => HasRun && GraphTab == ProbGraphTab.Bars && IsGalton;
    public bool HasClt => Clt is { Success: true };
    public string ExtendLabel => "+ " + TrialsText.Trim();

    partial void OnSurfaceModeChanged(ProbSurfaceMode value) => Raise(nameof(IsExperiment), nameof(IsSampling));

    /// <summary>
    /// Drops the run and its outputs. Bars, convergence and Galton keep their values but hide,
    /// since HasRun is false. ExtendRun also calls this when a fresh run fails.
    /// </summary>
    partial void OnKindChanged(ExperimentKind value)
    {
        _run = null;
        Rows = [];
        Notices = [];
        StatRows = [];
        Working = [];
        Variables = [];
        Steps = BuildSteps(0);
        Raise(nameof(IsSpinner), nameof(IsBag), nameof(IsCustomDie), nameof(IsRand), nameof(IsGalton), nameof(HasRun),
            nameof(ShowBars), nameof(ShowConvergence), nameof(ShowGalton));
    }

    partial void OnGraphTabChanged(ProbGraphTab value) => Raise(nameof(ShowBars), nameof(ShowConvergence), nameof(ShowGalton));

    partial void OnTrialsTextChanged(string value) => OnPropertyChanged(nameof(ExtendLabel));

    partial void OnCltChanged(CltOutcome? value) => OnPropertyChanged(nameof(HasClt));

    [RelayCommand]
    private void SelectSurfaceMode(ProbSurfaceMode mode) => SurfaceMode = mode;

    [RelayCommand]
    private void SelectGraphTab(ProbGraphTab tab) => GraphTab = tab;

    [RelayCommand]
    private void AddSector()
    {
        // A new sector has weight 1 and takes the next hue index. Any property change on it
        // recomputes the spinner's probabilities.
        var sector = new ProbSectorVm(StringTranslate.Tr("Sector {0}", Sectors.Count + 1), 1, Sectors.Count);
        sector.PropertyChanged += (_, _) => SectorsChanged();
        Sectors.Add(sector);
        SectorsChanged();
    }

    [RelayCommand]
    private void AddBagItem() => BagItems.Add(new ProbBagItemVm(StringTranslate.Tr("Colour {0}", BagItems.Count + 1), 1, BagItems.Count));

    /// <summary>A new run of the chosen experiment: 0 trials, then extended by the typed count.</summary>
    [RelayCommand]
    private void Run()
    {
        // Cleared first, so an earlier refusal does not linger past a new attempt.
        Notices = [];
        // BuildSpec returns null only for custom-die faces that fail to parse, and it has already
        // posted the notice.
        if (BuildSpec() is not { } built)
            return;
        (_spec, _labels) = built;
        // A run of 0 trials lets the engine check the spec on its own, before Extend judges the
        // trial count. FocusValue chooses the outcome the convergence line follows.
        var created = SimulationEngine.Run(_spec, new RunOptions(0, Seed, FocusValue: FocusValue(_spec)));
        if (!created.IsSuccess)
        {
            Refuse(created.Error!);
            return;
        }
        _run = created.Value;
        ExtendRun();
    }

    /// <summary>The typed count more trials on the current run.</summary>
    [RelayCommand]
    private void Extend()
    {
        // Without a run, "+ N" behaves like a fresh Run.
        if (_run is null)
        {
            Run();
            return;
        }
        Notices = [];
        ExtendRun();
    }

    /// <summary>The sampling distribution of the statistic over samples of n (CLT).</summary>
    [RelayCommand]
    private void RunSampling()
    {
        Notices = [];
        // Text that does not parse becomes 0, which the engine refuses as out of range.
        var n = ParseInt(SampleSizeText);
        var reps = ParseInt(ReplicationsText);
        var sub = Statistic == SampleStatistic.SampleMean
            ? SimulationPresets.Dice(1, 6)
            : SimulationPresets.Coins(1, DerivedQuantity.Sum);
        // For the proportion, the event counts coins equal to 1 with target "H", so each sample's
        // statistic is its share of heads.
        var evt = Statistic == SampleStatistic.SampleProportion ? new NativeEvent(DerivedQuantity.CountOfTarget, ComparisonOp.Equal, 1, "H") : null;
        var result = SimulationEngine.RunSamplingDistribution(new SamplingSpec(sub, n, reps, Statistic, Seed, evt));
        if (!result.IsSuccess)
        {
            // A failed outcome keeps the error code, n and replications, so the view can still
            // describe what was asked.
            Clt = new CltOutcome(false, result.Error!.Code, Statistic, n, reps, null, 0, 0);
            CltBars = [];
            Refuse(result.Error!);
            return;
        }
        var values = result.Value.Statistics.Select(v => (double)v).ToList();
        var mean = values.Average();
        // Sample standard deviation with n − 1. The Max keeps a single statistic from dividing by
        // 0.
        var se = Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / Math.Max(1, values.Count - 1));
        Clt = new CltOutcome(true, null, Statistic, n, reps, values, mean, se);
        // The theory: a fair die has mean 3.5 and σ² = 35/12; a fair coin's proportion 0.5 and σ² = 1/4.
        var (mu, sigma) = Statistic == SampleStatistic.SampleMean ? (3.5, Math.Sqrt(35.0 / 12)) : (0.5, 0.5);
        CltMeanText = StringTranslate.Tr("mean {0}  (theory {1})", F(mean), F(mu));
        // With n = 30 on a die, σ/√n = 1.7078 / 5.4772 ≈ 0.3118.
        CltErrorText = StringTranslate.Tr("standard error {0}  (σ/√n = {1})", F(se), F(sigma / Math.Sqrt(n)));
        // 20 equal-width bins between the smallest and largest statistic.
        CltBars = Histogram(values, 20);
        Variables =
        [
            new("n", StringTranslate.Tr("sample size"), n.ToString(CultureInfo.InvariantCulture)),
            new("x̄", StringTranslate.Tr("mean of the statistics"), F(mean)),
            new("SE", StringTranslate.Tr("standard error"), F(se)),
        ];
        Working =
        [
            new("n × replications", $"{n} × {reps}"),
            new("mean of the statistics", F(mean)),
            new("SE = s of the statistics", F(se)),
            new("σ / √n", $"{F(sigma)} / √{n} = {F(sigma / Math.Sqrt(n))}"),
        ];
    }

    private void ExtendRun()
    {
        // Text that does not parse gives 0, which the engine refuses as a non-positive extension.
        var n = ParseInt(TrialsText);
        var extended = SimulationEngine.Extend(_run!, n);
        if (!extended.IsSuccess)
        {
            if (_run!.Trials == 0) OnKindChanged(Kind); // no run: the last run's table, milestones and working go too
            Refuse(extended.Error!);
            // Raised after the refusal because OnKindChanged may have just cleared _run.
            Raise(nameof(HasRun), nameof(ShowBars), nameof(ShowConvergence), nameof(ShowGalton));
            return;
        }
        Show();
    }

    /// <summary>Shows the current run: table, bars, convergence, Galton board, milestones, variables and working.</summary>
    private void Show()
    {
        // Raised before the guard so the flags update even when there is nothing to show.
        Raise(nameof(HasRun), nameof(ShowBars), nameof(ShowConvergence), nameof(ShowGalton));
        if (_run is null || _spec is null) return;
        var snap = SimulationEngine.Snapshot(_run);
        var rows = new List<ComparisonRow>();
        var theory = SimulationEngine.Theory(_spec);
        // With no theory, or a theory without a pmf, rows come from simulated outcomes only and
        // have no theory or delta.
        var pmf = theory.IsSuccess && theory.Value.HasPmf ? theory.Value.Pmf : [];
        // Every outcome theory lists shows, drawn or not; the simulation's own outcomes follow.
        var values = pmf.Select(p => p.Outcome).Union(snap.Outcomes.Where(o => o.Value is not null).Select(o => o.Value!.Value)).OrderBy(v => v).ToList();
        foreach (var v in values)
        {
            var tally = snap.Outcomes.FirstOrDefault(o => o.Value == v);
            var th = pmf.FirstOrDefault(p => p.Outcome == v)?.Probability;
            var count = tally?.Count ?? 0;
            // A run with 0 trials gives 0 instead of dividing by 0.
            var rel = snap.Trials == 0 ? 0 : count / (decimal)snap.Trials;
            // The hue follows the row's sorted position, not the outcome value.
            var hue = rows.Count;
            // The delta is relative frequency minus theory: 0.52 against 0.5 gives +0.02.
            rows.Add(new ComparisonRow(Label(v), count, rel, count, snap.Trials, th is null, th?.Value, th is null ? null : rel - th.Value,
                hue, ProbabilityPalette.Color(hue)));
        }
        Rows = rows.Select(r => new ProbComparisonRowVm(r)).ToList();
        Bars = rows.Select(r => new ProbBarItem(r.Label, (double)r.RelativeFrequency, (double?)r.Theoretical, ProbabilityPalette.Brush(r.HueIndex))).ToList();
        Convergence = snap.Convergence;
        ConvergenceTheory = (double?)snap.FocusTheory;
        // The lowest value sorts first. For specs that are not urns, FocusValue also picks the
        // minimum, so the title names the followed outcome.
        ConvergenceTitle = StringTranslate.Tr("Relative frequency of {0}", rows.Count > 0 ? rows[0].Label : "—");
        StatRows = Milestones(snap);
        Streak = LongestStreak();
        // Built only for the Galton board; other kinds leave Galton as it was.
        if (IsGalton) Galton = BuildGalton(rows);
        var maxDev = snap.MaxDeviation;
        Variables =
        [
            new("n", StringTranslate.Tr("trials"), snap.Trials.ToString("N0", CultureInfo.InvariantCulture)),
            new("max |Δ|", StringTranslate.Tr("largest gap to theory"), maxDev is null ? "—" : F((double)maxDev.Value)),
            new("streak", StringTranslate.Tr("longest run of one outcome"), Streak.Available ? $"{Streak.Longest} @ {Streak.AtTrial}" : "—"),
        ];
        Working =
        [
            .. rows.Select(r => new ProbWorkingVm($"f({r.Label}) = {r.Count} / {snap.Trials}", F((double)r.RelativeFrequency))),
            .. rows.Where(r => r.Theoretical is not null).Select(r => new ProbWorkingVm($"P({r.Label})", Fraction(pmf.First(p => Label(p.Outcome) == r.Label).Probability))),
        ];
        // Stage 2: the first two steps are done and comparing is active.
        Steps = BuildSteps(2);
        Notices = [new ProbNotice(StringTranslate.Tr("Law of large numbers"),
            StringTranslate.Tr("The more trials, the closer each relative frequency comes to its theory; here the largest gap is {0}.", maxDev is null ? "—" : F((double)maxDev.Value)), false)];
    }

    /// <summary>The experiment of the picker as the engine's spec, with each outcome value's label.</summary>
    private (ExperimentSpec, IReadOnlyList<string>)? BuildSpec()
    {
        switch (Kind)
        {
            case ExperimentKind.Coin:
                return (SimulationPresets.Coins(1, DerivedQuantity.Sum), ["T", "H"]);
            case ExperimentKind.Die:
                // Labels 0 to 6 are indexed by value, so face 3 reads "3".
                return (SimulationPresets.Dice(1, 6), Enumerable.Range(0, 7).Select(i => i.ToString(CultureInfo.InvariantCulture)).ToList());
            case ExperimentKind.CustomDie:
                var faces = new List<decimal>();
                foreach (var part in FacesText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (!decimal.TryParse(part, NumberStyles.Number, CultureInfo.InvariantCulture, out var face))
                    {
                        Notices = [new ProbNotice(StringTranslate.Tr("Faces"), StringTranslate.Tr("'{0}' is not a number.", part), true)];
                        return null;
                    }
                    faces.Add(face);
                }
                // No labels, so Label prints each face value itself.
                return (SimulationPresets.CustomDie(faces, 1), []);
            case ExperimentKind.Spinner:
                // Each sector's value is its position, which indexes the names list given as
                // labels.
                return (SimulationPresets.Spinner(Sectors.Select((s, i) => new Category(s.Name, i, s.Weight)).ToList()), Sectors.Select(s => s.Name).ToList());
            case ExperimentKind.Bag:
                return (SimulationPresets.Marbles(BagItems.Select((b, i) => new UrnItem(b.Name, i, b.Count)).ToList(), 1, true, DerivedQuantity.Sum),
                    BagItems.Select(b => b.Name).ToList());
            case ExperimentKind.Rand:
                return (SimulationPresets.RandomInteger(ParseInt(RandLowText), ParseInt(RandHighText)), []);
            default:
                // Rows are clamped to 1–20, so text that does not parse (0) becomes 1.
                return (SimulationPresets.GaltonBoard(Math.Clamp(ParseInt(GaltonRowsText), 1, 20)), []);
        }
    }

    /// <summary>
    /// For an urn, the first item's value; otherwise the smallest category value, or null when
    /// there is none.
    /// </summary>
    private static decimal? FocusValue(ExperimentSpec spec) => spec.Kind == SamplerKind.Urn
        ? spec.UrnItems.FirstOrDefault()?.Value
        : spec.Categories.Select(c => (decimal?)c.Value).Min();

    private string Label(decimal value)
    {
        // An integer value inside the label list uses its label; anything else prints with up to
        // four decimals, so 2.5 shows as "2.5".
        var i = (int)value;
        return i == value && i >= 0 && i < _labels.Count ? _labels[i] : value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    private void Refuse(EngineError error)
    {
        // Known codes get a plain sentence; any other code lists the error's slots as key–value
        // pairs.
        var text = error.Code switch
        {
            "E3601-SIM-EXTEND-NONPOSITIVE" => StringTranslate.Tr("The number of trials must be 1 or more."),
            "E3602-SIM-TRIALS-OVER-CAP" => StringTranslate.Tr("At most 100,000,000 trials in one run."),
            "E3606-SIM-WEIGHT-NONPOSITIVE" => StringTranslate.Tr("At least one sector needs a weight above 0."),
            "E3609-SIM-COUNT-NONPOSITIVE" => StringTranslate.Tr("The bag is empty."),
            "E3618-SIM-SAMPLE-SIZE-RANGE" => StringTranslate.Tr("The sample size must be 1 or more."),
            "E3619-SIM-REPLICATIONS-RANGE" => StringTranslate.Tr("The replications must be 1 or more."),
            _ => string.Join(", ", error.Slots.Select(s => $"{s.Key} {s.Value}")),
        };
        Notices = [new ProbNotice(StringTranslate.Tr("The engine refused"), error.Code + ": " + text, true)];
    }

    private void SectorsChanged()
    {
        // Weights 1 and 3 give probabilities 0.25 and 0.75. A total of 0 or less sets every
        // probability to 0, and the drawn sectors treat negative weights as 0.
        var total = Sectors.Sum(s => s.Weight);
        foreach (var s in Sectors) s.Probability = total > 0 ? s.Weight / total : 0;
        SpinnerSectors = Sectors.Select(s => new ProbBarItem(s.Name, (double)Math.Max(0, s.Weight), null, s.Swatch)).ToList();
    }

    private List<ProbStatRow> Milestones(SimulationSnapshot snap)
    {
        var rows = new List<ProbStatRow>();
        if (snap.FocusTheory is not { } theory) return rows;
        // Milestones fall at 10, 100, 1,000… up to the trial count. Each one uses the last
        // convergence point at or before it. The counter is a long so that multiplying by 10
        // cannot overflow.
        for (long n = 10; n <= snap.Trials; n *= 10)
            if (snap.Convergence.LastOrDefault(p => p.Trials <= n) is { } point)
            {
                var gap = point.Estimate - theory;
                rows.Add(new ProbStatRow("n = " + n.ToString("N0", CultureInfo.InvariantCulture), (gap < 0 ? "−" : "+") + F((double)Math.Abs(gap)), gap < 0));
            }
        return rows;
    }

    /// <summary>
    /// The longest run of consecutive trials with identical draws. For H, H, T, T, T, best is 3, at
    /// the fifth trial. Because of the strict comparison, the earlier of two equal streaks is kept.
    /// </summary>
    private StreakInfo LongestStreak()
    {
        var log = SimulationEngine.Log(_run!).Trials;
        if (log.Count == 0) return new StreakInfo(0, 0, false);
        int best = 1, current = 1;
        long at = log[0].Trial;
        for (var i = 1; i < log.Count; i++)
        {
            current = log[i].Draws.SequenceEqual(log[i - 1].Draws) ? current + 1 : 1;
            if (current > best) (best, at) = (current, log[i].Trial);
        }
        return new StreakInfo(best, at, true);
    }

    private GaltonDisplay BuildGalton(List<ComparisonRow> rows)
    {
        // A board of r rows has r + 1 slots, one for each possible sum 0…r. Galton labels are the
        // formatted values, so they parse back to slot numbers.
        var slots = _spec!.DrawsPerTrial + 1;
        var observed = new double[slots];
        var binomial = new double[slots];
        foreach (var r in rows)
        {
            var s = int.Parse(r.Label, CultureInfo.InvariantCulture);
            observed[s] = (double)r.RelativeFrequency;
            binomial[s] = (double)(r.Theoretical ?? 0);
        }
        // The last balls dropped, each at rest on the ones before it in its slot.
        var log = SimulationEngine.Log(_run!).Trials;
        var levels = new int[slots];
        var balls = new List<BallPosition>();
        // Balls stack by slot: levels counts how many are already resting there.
        foreach (var trial in log.Skip(Math.Max(0, log.Count - MaxBalls)))
        {
            var slot = (int)trial.Draws.Sum();
            balls.Add(new BallPosition(slot, levels[slot]++));
        }
        return new GaltonDisplay(_spec.DrawsPerTrial, 0.5, observed, binomial, balls);
    }

    private static List<ProbBarItem> Histogram(List<double> values, int bins)
    {
        // With all values equal, the width falls back to 1 and every value lands in bin 0. The Min
        // clamp puts the maximum into the last bin: for 0 to 1 over 20 bins, v = 1 gives index 20
        // and is moved to 19.
        double lo = values.Min(), hi = values.Max();
        var width = hi > lo ? (hi - lo) / bins : 1;
        var counts = new int[bins];
        foreach (var v in values) counts[Math.Min(bins - 1, (int)((v - lo) / width))]++;
        // Each bar is labelled with its bin centre, rounded to 2 decimals, and its height is the
        // share of all statistics.
        return counts.Select((c, i) => new ProbBarItem(F(Math.Round(lo + (i + 0.5) * width, 2)), c / (double)values.Count, null, ProbabilityPalette.Brush(0))).ToList();
    }

    /// <summary>
    /// State 0 means done, 1 active and 2 to do. The detail of step 2 captures TrialsText when it
    /// is built.
    /// </summary>
    private IReadOnlyList<ProbStep> BuildSteps(int reached) =>
    [
        new(reached > 0 ? 0 : 1, 1, StringTranslate.Tr("Choose the experiment"), Kind.ToString()),
        new(reached > 1 ? 0 : reached == 1 ? 1 : 2, 2, StringTranslate.Tr("Run it N times"), StringTranslate.Tr("N = {0}", TrialsText)),
        new(reached > 1 ? 1 : 2, 3, StringTranslate.Tr("Compare with theory"), StringTranslate.Tr("Δ = relative frequency − probability")),
    ];

    /// <summary>
    /// A whole-number probability prints without a denominator.
    /// </summary>
    private static string Fraction(TheoryProbability p) => p.Denominator.IsOne ? p.Numerator.ToString() : $"{p.Numerator}/{p.Denominator}";

    /// <summary>
    /// Commas are removed first, so "1,000" parses as 1000; text that still fails gives 0.
    /// </summary>
    private static int ParseInt(string text) =>
        int.TryParse(text.Trim().Replace(",", string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// Up to four decimals, with trailing zeros dropped: 0.5 prints as "0.5".
    /// </summary>
    private static string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    private void Raise(params string[] names)
    {
        foreach (var name in names) OnPropertyChanged(name);
    }
}
