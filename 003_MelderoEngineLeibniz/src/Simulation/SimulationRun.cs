/*
 * Runs a seeded Monte Carlo experiment in batches and keeps its tallies across calls. Each trial
 * draws several values, either from weighted categories or from an urn of counted items. The urn
 * is drawn without replacement unless the spec asks for replacement. Every trial is recorded as a
 * label-tuple key or a derived scalar score, is checked against an optional event, and may be
 * logged. Convergence points come from the success rate or the focus value's share. BuildSnapshot
 * compares the accumulated counts with TheoryEngine.Compute to give per-outcome rates and
 * deviations, or histogram bins once there are too many distinct scores.
 */
using System.Globalization;
using MathNet.Numerics.Random;

namespace Meldero.Engine.Leibniz.Simulation;

/// <summary>
/// One streaming Monte Carlo run: seeded draws, forward-evaluated derived quantity,
/// a running tally, a bounded raw-draw log and a convergence series.
/// </summary>
public sealed class SimulationRun
{
    /// <summary>
    /// Index-aligned with _labels and with the spec's category or urn-item order, so one index
    /// picked by sampling selects both the value and the label.
    /// </summary>
    private readonly decimal[] _values;
    private readonly string[] _labels;
    /// <summary>
    /// Running totals of weight, searched by PickWeighted; for example weights 1, 2, 3 give 1, 3, 6
    /// with a total of 6.
    /// </summary>
    private readonly double[] _cumulative;
    private readonly double _totalWeight;
    /// <summary>
    /// Holds per-item urn counts and stays empty for weighted categories; SampleTrial copies it
    /// into a work array at the start of every without-replacement trial.
    /// </summary>
    private readonly long[] _counts;
    private readonly long _totalCount;
    private readonly int _drawsPerTrial;
    private readonly bool _withReplacement;
    private readonly bool _tupleMode;
    /// <summary>
    /// Keyed by the derived score of each trial; it stays empty in tuple mode, which fills
    /// _tupleCounts instead.
    /// </summary>
    private readonly Dictionary<decimal, long> _scalarCounts = new();
    private readonly Dictionary<string, TupleBucket> _tupleCounts = new(StringComparer.Ordinal);
    private readonly List<RawTrial> _log = new();
    private readonly List<ConvergencePoint> _convergence = new();
    private readonly int _maxLoggedTrials;
    private readonly decimal? _focusValue;
    /// <summary>
    /// Once the number of distinct scores exceeds this, BuildSnapshot reports histogram bins
    /// instead of one row per outcome.
    /// </summary>
    private readonly int _perOutcomeSupportLimit;
    private readonly decimal? _binWidth;

    private readonly NativeEvent? _nativeEvent;
    private readonly Func<double[], double>? _predicate;
    private readonly string[]? _predicateVars;
    private long _eventSuccesses;

    private readonly MersenneTwister _rng;
    private readonly ExperimentSpec _spec;
    /// <summary>
    /// Set as soon as a trial arrives after the raw log has reached _maxLoggedTrials.
    /// </summary>
    private bool _logTruncated;

    internal SimulationRun(ExperimentSpec spec, RunOptions options, Func<double[], double>? predicate, string[]? predicateVars)
    {
        _spec = spec;
        Seed = options.Seed;
        // The same seed reproduces the same draw sequence, so a run can be repeated exactly.
        _rng = new MersenneTwister(options.Seed, false);
        _drawsPerTrial = spec.DrawsPerTrial;
        // Weighted categories have no finite supply, so they are always sampled with replacement
        // whatever the spec's flag says.
        _withReplacement = spec.Kind == SamplerKind.WeightedCategorical || spec.WithReplacement;
        // A RawTuple spec with a single draw falls through to scalar scoring, where Score's
        // default arm returns that one draw.
        _tupleMode = spec.Derived == DerivedQuantity.RawTuple && spec.DrawsPerTrial > 1;
        _maxLoggedTrials = options.MaxLoggedTrials;
        _focusValue = options.FocusValue;
        _perOutcomeSupportLimit = options.PerOutcomeSupportLimit;
        _binWidth = options.BinWidth;
        _nativeEvent = spec.Event;
        _predicate = predicate;
        _predicateVars = predicateVars;
        // An event exists if the spec carries a native event or a compiled predicate was supplied;
        // _hasEvent is declared near CurrentEstimate.
        _hasEvent = spec.Event is not null || predicate is not null;

        if (spec.Kind == SamplerKind.WeightedCategorical)
        {
            var n = spec.Categories.Count;
            _values = new decimal[n];
            _labels = new string[n];
            _cumulative = new double[n];
            double total = 0;
            for (var i = 0; i < n; i++)
            {
                _values[i] = spec.Categories[i].Value;
                _labels[i] = spec.Categories[i].Label;
                total += (double)spec.Categories[i].Weight;
                _cumulative[i] = total;
            }
            _totalWeight = total;
            // With replacement the urn counts are never read, so an empty array and a zero total
            // are enough.
            _counts = Array.Empty<long>();
            _totalCount = 0;
        }
        else
        {
            // The urn fills both counts, for drawing without replacement, and cumulative totals
            // built from the same counts, so PickWeighted treats each count as a weight when
            // replacement is on.
            var n = spec.UrnItems.Count;
            _values = new decimal[n];
            _labels = new string[n];
            _counts = new long[n];
            long total = 0;
            double totalW = 0;
            _cumulative = new double[n];
            for (var i = 0; i < n; i++)
            {
                _values[i] = spec.UrnItems[i].Value;
                _labels[i] = spec.UrnItems[i].Label;
                _counts[i] = spec.UrnItems[i].Count;
                total += spec.UrnItems[i].Count;
                totalW += spec.UrnItems[i].Count;
                _cumulative[i] = totalW;
            }
            _totalCount = total;
            _totalWeight = totalW;
        }
    }

    public int Seed { get; }
    public long Trials { get; private set; }
    public ExperimentSpec Spec => _spec;

    internal void Advance(int additional, CancellationToken ct)
    {
        // These buffers are reused by every trial; the raw log stores copies of them so later
        // trials do not overwrite earlier entries.
        var draws = new decimal[_drawsPerTrial];
        var labelBuffer = new string[_drawsPerTrial];
        var work = _withReplacement ? Array.Empty<long>() : new long[_counts.Length];

        for (var t = 0; t < additional; t++)
        {
            // Cancellation is checked only every 16384 trials (t = 0, 16384, 32768, …) to keep the
            // loop cheap.
            if ((t & 0x3FFF) == 0)
            {
                ct.ThrowIfCancellationRequested();
            }

            SampleTrial(draws, labelBuffer, work);
            Trials++;

            if (_tupleMode)
            {
                var key = TupleKey(labelBuffer);
                // A TupleBucket is a readonly record struct, so it is replaced with an incremented
                // copy rather than changed in place.
                _tupleCounts[key] = _tupleCounts.TryGetValue(key, out var existing)
                    ? existing with { Count = existing.Count + 1 }
                    : new TupleBucket(key, 1);
            }
            else
            {
                var score = Score(_spec.Derived, _spec.TargetLabel, draws, labelBuffer);
                _scalarCounts[score] = _scalarCounts.TryGetValue(score, out var c) ? c + 1 : 1;
            }

            if (_hasEvent && EvaluateEvent(draws, labelBuffer))
            {
                _eventSuccesses++;
            }

            // Only the first _maxLoggedTrials trials of the whole run are logged, across all
            // Advance calls.
            if (_log.Count < _maxLoggedTrials)
            {
                _log.Add(new RawTrial(Trials, draws.AsSpan().ToArray(), labelBuffer.AsSpan().ToArray()));
            }
            else
            {
                _logTruncated = true;
            }

            if (ShouldSample(Trials))
            {
                _convergence.Add(new ConvergencePoint(Trials, CurrentEstimate()));
            }
        }

        // Appends a final point when the schedule skipped the last trial, so the series always
        // ends at the current trial count.
        if (_convergence.Count == 0 || _convergence[^1].Trials != Trials)
        {
            if (Trials > 0)
            {
                _convergence.Add(new ConvergencePoint(Trials, CurrentEstimate()));
            }
        }
    }

    private void SampleTrial(decimal[] draws, string[] labels, long[] work)
    {
        if (_withReplacement)
        {
            for (var j = 0; j < _drawsPerTrial; j++)
            {
                var idx = PickWeighted();
                draws[j] = _values[idx];
                labels[j] = _labels[idx];
            }
            return;
        }

        // Resets the working counts each trial, so draws deplete the urn within a trial and not
        // across trials.
        Array.Copy(_counts, work, _counts.Length);
        var remaining = _totalCount;
        for (var j = 0; j < _drawsPerTrial; j++)
        {
            // Example: counts [2, 3], remaining 5, pick 3; acc becomes 2 and then 5, so item 1 is
            // chosen, work becomes [2, 2] and remaining 4.
            var pick = NextBelow(remaining);
            var idx = 0;
            long acc = 0;
            for (; idx < work.Length; idx++)
            {
                acc += work[idx];
                if (pick < acc)
                {
                    break;
                }
            }
            draws[j] = _values[idx];
            labels[j] = _labels[idx];
            work[idx]--;
            remaining--;
        }
    }

    /// <summary>
    /// Binary search for the first cumulative total above the target. For totals 1, 3, 6 and target
    /// 2.5: mid 1 gives 3 &gt; 2.5, so hi = 1; mid 0 gives 1 ≤ 2.5, so lo = 1; index 1 is returned.
    /// </summary>
    private int PickWeighted()
    {
        var target = _rng.NextDouble() * _totalWeight;
        var lo = 0;
        var hi = _cumulative.Length - 1;
        while (lo < hi)
        {
            var mid = (lo + hi) >> 1;
            if (_cumulative[mid] > target)
            {
                hi = mid;
            }
            else
            {
                lo = mid + 1;
            }
        }
        return lo;
    }

    /// <summary>
    /// Counts that fit in an int use Next(int); larger counts scale NextDouble instead and clamp
    /// the result to remaining − 1.
    /// </summary>
    private long NextBelow(long remaining) =>
        remaining <= int.MaxValue
            ? _rng.Next((int)remaining)
            : (long)(_rng.NextDouble() * remaining) is var v && v < remaining ? v : remaining - 1;

    /// <summary>
    /// Mean divides by the draw count; CountOfTarget compares labels ordinally; any other quantity
    /// scores the first draw.
    /// </summary>
    private static decimal Score(DerivedQuantity quantity, string? target, decimal[] draws, string[] labels) =>
        quantity switch
        {
            DerivedQuantity.Sum => draws.Sum(),
            DerivedQuantity.Mean => draws.Sum() / draws.Length,
            DerivedQuantity.Max => draws.Max(),
            DerivedQuantity.Min => draws.Min(),
            DerivedQuantity.Range => draws.Max() - draws.Min(),
            DerivedQuantity.CountOfTarget => labels.Count(l => string.Equals(l, target, StringComparison.Ordinal)),
            _ => draws[0]
        };

    /// <summary>
    /// Whether a conjunction's predicate function takes this variable. <c>d<![CDATA[<k>]]></c> is
    /// the k-th draw of the trial; the rest are the derived quantities the engine names.
    /// </summary>
    internal static bool IsRecognisedPredicateVariable(string name, int drawsPerTrial) =>
        name switch
        {
            "sum" or "max" or "min" or "range" or "first" or "mean" or "last" or "n" => true,
            _ => name.Length > 1 && name[0] == 'd' && int.TryParse(name.AsSpan(1), out var i) && i >= 1 && i <= drawsPerTrial
        };

    /// <summary>
    /// A native event takes precedence over a predicate; with neither, the event never holds.
    /// </summary>
    private bool EvaluateEvent(decimal[] draws, string[] labels)
    {
        if (_nativeEvent is not null)
        {
            return TheoryEngine.Compare(Score(_nativeEvent.Quantity, _nativeEvent.TargetLabel, draws, labels), _nativeEvent.Op, _nativeEvent.Constant);
        }

        if (_predicate is { } predicate && _predicateVars is { } vars)
        {
            var arguments = new double[vars.Length];
            for (var i = 0; i < vars.Length; i++)
            {
                arguments[i] = (double)PredicateVarValue(vars[i], draws, labels);
            }
            var holds = predicate(arguments);
            // The predicate's double is read as a boolean: 1 holds, while 0, 0.4 and NaN do not.
            return double.IsFinite(holds) && Math.Abs(holds) > 0.5;
        }

        return false;
    }

    /// <summary>
    /// Covers the same names as IsRecognisedPredicateVariable; d&lt;k&gt; is 1-based, so d1 is
    /// draws[0], and an unrecognised name yields decimal.MinValue.
    /// </summary>
    private decimal PredicateVarValue(string name, decimal[] draws, string[] labels) =>
        name switch
        {
            "sum" => Score(DerivedQuantity.Sum, target: null, draws, labels),
            "max" => Score(DerivedQuantity.Max, target: null, draws, labels),
            "min" => Score(DerivedQuantity.Min, target: null, draws, labels),
            "range" => Score(DerivedQuantity.Range, target: null, draws, labels),
            "mean" => Score(DerivedQuantity.Mean, target: null, draws, labels),
            "n" => draws.Length,
            "first" => draws[0],
            "last" => draws[^1],
            _ when name.Length > 1 && name[0] == 'd' && int.TryParse(name.AsSpan(1), out var i) && i >= 1 && i <= draws.Length => draws[i - 1],
            _ => decimal.MinValue
        };

    private readonly bool _hasEvent;

    /// <summary>
    /// Returns the event success rate when there is an event, otherwise the focus value's share of
    /// trials; tuple mode with no event has no scalar counts and returns 0.
    /// </summary>
    private decimal CurrentEstimate()
    {
        if (Trials == 0)
        {
            return 0;
        }
        if (_hasEvent)
        {
            return _eventSuccesses / (decimal)Trials;
        }
        if (_scalarCounts.Count > 0 && _focusValue is { } focus)
        {
            var count = _scalarCounts.TryGetValue(focus, out var c) ? c : 0;
            return count / (decimal)Trials;
        }
        return 0;
    }

    /// <summary>
    /// Keeps every trial up to 200, then thins by magnitude. For t = 4567 there are 4 digits, so
    /// the step is 100; for t = 250 the step is 10.
    /// </summary>
    private static bool ShouldSample(long t)
    {
        if (t <= 200)
        {
            return true;
        }
        long step = 1;
        long magnitude = t;
        var digits = 0;
        while (magnitude > 0)
        {
            magnitude /= 10;
            digits++;
        }
        for (var i = 0; i < Math.Max(1, digits - 2); i++)
        {
            step *= 10;
        }
        return t % step == 0;
    }

    /// <summary>
    /// Theory is recomputed on every call. Tuple outcomes get no theoretical probability or
    /// deviation.
    /// </summary>
    internal SimulationSnapshot BuildSnapshot()
    {
        var theory = TheoryEngine.Compute(_spec);
        var theoryByOutcome = new Dictionary<decimal, TheoryProbability>();
        if (theory.HasPmf)
        {
            foreach (var outcome in theory.Pmf!)
            {
                theoryByOutcome[outcome.Outcome] = outcome.Probability;
            }
        }

        var outcomes = new List<OutcomeTally>();
        var histogram = new List<HistogramBin>();
        var histogramTruncated = false;
        decimal? maxDeviation = null;

        if (_tupleMode)
        {
            // Tuple rows are listed from most to least frequent.
            foreach (var kv in _tupleCounts.OrderByDescending(p => p.Value.Count))
            {
                var bucket = kv.Value;
                var rate = bucket.Count / (decimal)Trials;
                outcomes.Add(new OutcomeTally(kv.Key, null, bucket.Count, rate, null, null));
            }
        }
        else if (_binWidth.HasValue || _scalarCounts.Count > _perOutcomeSupportLimit)
        {
            // The histogram path fills no outcome rows, so maxDeviation stays null.
            histogramTruncated = true;
            histogram = BuildHistogram();
        }
        else
        {
            // Rows are sorted by ascending score; the deviation is observed rate minus theory, and
            // maxDeviation tracks the largest absolute deviation.
            foreach (var kv in _scalarCounts.OrderBy(p => p.Key))
            {
                var rate = kv.Value / (decimal)Trials;
                theoryByOutcome.TryGetValue(kv.Key, out var th);
                var dev = th is null ? (decimal?)null : rate - th.Value;
                if (dev is { } d)
                {
                    var abs = Math.Abs(d);
                    if (maxDeviation is null || abs > maxDeviation.Value)
                    {
                        maxDeviation = abs;
                    }
                }
                outcomes.Add(new OutcomeTally(kv.Key.ToString(CultureInfo.InvariantCulture), kv.Key, kv.Value, rate, th, dev));
            }
        }

        EventSnapshot? eventSnapshot = null;
        decimal? focusTheory = null;
        if (_hasEvent)
        {
            var rate = Trials == 0 ? 0 : _eventSuccesses / (decimal)Trials;
            var th = theory.HasEventProbability ? theory.EventProbability : null;
            eventSnapshot = new EventSnapshot(_eventSuccesses, Trials, rate, th, th is null ? (decimal?)null : rate - th.Value);
            focusTheory = th?.Value;
        }
        else if (_focusValue is { } focus && theoryByOutcome.TryGetValue(focus, out var th))
        {
            // Without an event, the focus value's theoretical probability is reported only when
            // the PMF contains that exact value.
            focusTheory = th.Value;
        }

        return new SimulationSnapshot(
            Trials,
            Seed,
            histogramTruncated,
            outcomes,
            histogram,
            eventSnapshot,
            _convergence.ToList(),
            focusTheory,
            maxDeviation);
    }

    /// <summary>
    /// Without a positive bin width, the observed span is split into 40 bins. For example, min 2
    /// and max 12 give width 0.25, and the value 7 falls in index floor(5 / 0.25) = 20 with lower
    /// edge 7. Only non-empty bins are emitted, and a single distinct value gets width 1.
    /// </summary>
    private List<HistogramBin> BuildHistogram()
    {
        var bins = new List<HistogramBin>();
        if (_scalarCounts.Count == 0)
        {
            return bins;
        }
        var min = decimal.MaxValue;
        var max = decimal.MinValue;
        foreach (var key in _scalarCounts.Keys)
        {
            if (key < min) min = key;
            if (key > max) max = key;
        }
        var width = _binWidth ?? 0;
        if (width <= 0)
        {
            var span = max - min;
            width = span <= 0 ? 1 : span / 40m;
            if (width <= 0)
            {
                width = 1;
            }
        }
        var bucketed = new SortedDictionary<long, long>();
        foreach (var (value, count) in _scalarCounts)
        {
            var index = (long)decimal.Floor((value - min) / width);
            bucketed[index] = bucketed.TryGetValue(index, out var c) ? c + count : count;
        }
        foreach (var (index, count) in bucketed)
        {
            var lower = min + index * width;
            var upper = lower + width;
            var rate = count / (decimal)Trials;
            bins.Add(new HistogramBin(lower, upper, count, rate));
        }
        return bins;
    }

    internal IReadOnlyList<RawTrial> Log => _log;
    internal bool LogTruncated => _logTruncated;
    internal long EventSuccessCount => _eventSuccesses;

    /// <summary>
    /// Count-weighted mean of the scalar scores; in tuple mode the sum is 0, so 0 is returned.
    /// </summary>
    internal decimal ScalarMean()
    {
        if (Trials == 0)
        {
            return 0;
        }
        decimal sum = 0;
        foreach (var (value, count) in _scalarCounts)
        {
            sum += value * count;
        }
        return sum / (decimal)Trials;
    }

    /// <summary>
    /// Labels A and B produce the key "(A, B)"; the comparison is ordinal, so keys are
    /// case-sensitive.
    /// </summary>
    private static string TupleKey(string[] labels) => "(" + string.Join(", ", labels) + ")";

    private readonly record struct TupleBucket(string Key, long Count);
}
