/*
 * Checks probability and sampling experiment specs and, when they pass, advances SimulationRun
 * objects by a trial count. It returns either an EngineResult success or a coded failure. Each
 * public entry point null-checks its arguments, then chains private validators with ?? so that the
 * first non-null EngineError wins and later checks can assume earlier ones held. Run creates a run
 * object; Extend advances that same object in place, and Snapshot and Log read from it. The
 * sampling path builds a fresh run for each replication, seeded through MixSeed, and collects one
 * statistic per run.
 */
using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Engine.Leibniz.Simulation;

/// <summary>
/// The Simulation capability entry point — read-only computation.
/// Synchronous API with dispatcher-based async variants.
/// Every failure is reported as an <see cref="EngineError"/>; the engine never throws for expected
/// input problems.
/// </summary>
public static class SimulationEngine
{
    #region Probability capability

    /// <summary>
    /// Validation problems come back as a failed result, but null arguments still throw
    /// ArgumentNullException. A trial count of 0 passes because the minimum here is 0, so a run can
    /// be created at zero trials and grown later with Extend.
    /// </summary>
    public static EngineResult<SimulationRun> Run(ExperimentSpec spec, RunOptions options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(options);

        // If ValidateExperiment returns an error, ?? skips the trial check, so only the first
        // problem is reported.
        var error = ValidateExperiment(spec) ?? ValidateTrials(options.Trials, minimum: 0);
        if (error is not null)
        {
            return EngineResult<SimulationRun>.Fail(error);
        }

        var run = new SimulationRun(spec, options, predicate: null, predicateVars: null);
        // Trials are advanced before the result is returned, and ct is passed through to Advance.
        run.Advance(options.Trials, ct);
        return EngineResult<SimulationRun>.Ok(run);
    }

    /// <summary>
    /// Custom-predicate variant: the predicate is bound through the bridge to the listed variable
    /// names before any trials run.
    /// </summary>
    public static EngineResult<SimulationRun> Run(
        ExperimentSpec spec,
        RunOptions options,
        IrExpression predicate,
        IReadOnlyList<string> predicateVars,
        CallableBridge bridge,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(predicate);
        ArgumentNullException.ThrowIfNull(predicateVars);
        ArgumentNullException.ThrowIfNull(bridge);

        // ValidatePredicate comes last because it reads spec.DrawsPerTrial and spec.Event, which
        // are checked or relied on only after the experiment itself has passed.
        var error = ValidateExperiment(spec)
                    ?? ValidateTrials(options.Trials, minimum: 0)
                    ?? ValidatePredicate(spec, predicate, predicateVars, bridge);
        if (error is not null)
        {
            return EngineResult<SimulationRun>.Fail(error);
        }

        // Binding happens only after validation, so BindMany sees a predicate whose free variables
        // are all declared. ToArray copies the names, so later changes to the caller's list do not
        // reach the run.
        var evalNamed = bridge.BindMany(predicate, predicateVars);
        var run = new SimulationRun(spec, options, evalNamed, predicateVars.ToArray());
        run.Advance(options.Trials, ct);
        return EngineResult<SimulationRun>.Ok(run);
    }

    /// <summary>
    /// Unlike Run, this rejects zero, so at least one trial must be added; the same run object is
    /// returned.
    /// </summary>
    public static EngineResult<SimulationRun> Extend(SimulationRun run, int additionalTrials, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(run);

        if (additionalTrials < 1)
        {
            return EngineResult<SimulationRun>.Fail(SimulationErrors.Of(
                SimulationErrors.ExtendNonPositive, ("count", additionalTrials)));
        }

        // Summing in long stops a large total from wrapping negative and slipping under the cap.
        // For example, 99,999,999 existing trials plus 2 gives 100,000,001 and fails with
        // TrialsOverCap.
        long projected = (long)run.Trials + additionalTrials; // widen before sum
        if (projected > 100_000_000L)
        {
            return EngineResult<SimulationRun>.Fail(SimulationErrors.Of(
                SimulationErrors.TrialsOverCap, ("count", projected), ("cap", 100_000_000)));
        }

        // The cap here applies to the running total rather than to the increment, which is why
        // ValidateTrials is not reused.
        run.Advance(additionalTrials, ct);
        return EngineResult<SimulationRun>.Ok(run);
    }

    public static SimulationSnapshot Snapshot(SimulationRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        return run.BuildSnapshot();
    }

    /// <summary>
    /// Wraps the run's log together with its truncation flag, so callers can see whether the log is
    /// marked truncated.
    /// </summary>
    public static SimulationRunLog Log(SimulationRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        return new SimulationRunLog(run.Log, run.LogTruncated);
    }

    /// <summary>The Theory capability: the theoretical result for a validated experiment.</summary>
    public static EngineResult<TheoryResult> Theory(ExperimentSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);

        // Only the experiment shape is checked, since there is no trial count or predicate, so
        // TheoryEngine.Compute receives non-empty categories or items and a present target label.
        var error = ValidateExperiment(spec);
        if (error is not null)
        {
            return EngineResult<TheoryResult>.Fail(error);
        }

        return EngineResult<TheoryResult>.Ok(TheoryEngine.Compute(spec));
    }

    #endregion

    #region Statistics capability

    /// <summary>
    /// Runs Replications independent sub-experiments of SampleSize trials each and records one
    /// proportion or mean per replication, in replication order.
    /// </summary>
    public static EngineResult<SamplingDistributionResult> RunSamplingDistribution(
        SamplingSpec spec,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(spec);

        var error = ValidateSampling(spec);
        if (error is not null)
        {
            return EngineResult<SamplingDistributionResult>.Fail(error);
        }

        // The capacity is preset to Replications, which ValidateSampling has bounded to at most
        // 1,000,000.
        var sampleMeans = new List<decimal>(spec.Replications);
        for (var replication = 0; replication < spec.Replications; replication++)
        {
            // Cancellation is checked once per replication and throws OperationCanceledException
            // rather than returning a failed result.
            ct.ThrowIfCancellationRequested();

            // Each replication derives its seed deterministically from the spec seed via MixSeed.
            var replicationSeed = MixSeed(spec.Seed, replication);

            ExperimentSpec subSpec;
            // For a proportion, the sub-experiment's event is replaced by ProportionEvent so the
            // run counts its successes; for a mean, the event is cleared.
            if (spec.Statistic == SampleStatistic.SampleProportion)
            {
                subSpec = spec.SubExperiment with { Event = spec.ProportionEvent };
            }
            else
            {
                subSpec = spec.SubExperiment with { Event = null };
            }

            // Each replication gets Trials equal to SampleSize and its own mixed seed, so the
            // whole distribution is reproducible from spec.Seed alone.
            var options = new RunOptions(
                Trials: spec.SampleSize,
                Seed: replicationSeed);

            var run = new SimulationRun(subSpec, options, predicate: null, predicateVars: null);
            run.Advance(spec.SampleSize, ct);

            decimal replicationMean;
            if (spec.Statistic == SampleStatistic.SampleProportion)
            {
                // The cast to decimal before dividing keeps the fraction; for example, 37
                // successes in a sample of 100 gives 0.37. SampleSize is at least 1, so the
                // division never has a zero divisor.
                replicationMean = (decimal)run.EventSuccessCount / spec.SampleSize;
            }
            else
            {
                replicationMean = run.ScalarMean();
            }

            sampleMeans.Add(replicationMean);
        }

        // The result records the original spec.Seed, not the per-replication seeds, which MixSeed
        // can regenerate from it.
        return EngineResult<SamplingDistributionResult>.Ok(new SamplingDistributionResult(
            spec.Statistic, spec.SampleSize, spec.Replications, spec.Seed, sampleMeans));
    }

    #endregion

    #region Async dispatch (synchronous bodies)

    /// <summary>Async variant of <c>Run</c>, executed through the given dispatcher.</summary>
    public static Task<EngineResult<SimulationRun>> RunAsync(
        ExperimentSpec spec,
        RunOptions options,
        IEngineDispatcher dispatcher,
        CancellationToken ct)
    {
        // Only the dispatcher is checked eagerly. Run null-checks spec and options when the
        // dispatched delegate executes, and it uses the token supplied by the dispatcher.
        ArgumentNullException.ThrowIfNull(dispatcher);
        return dispatcher.DispatchAsync(token => Run(spec, options, token), ct);
    }

    /// <summary>Async variant of <c>RunSamplingDistribution</c>, executed through the given dispatcher.</summary>
    public static Task<EngineResult<SamplingDistributionResult>> RunSamplingDistributionAsync(
        SamplingSpec spec,
        IEngineDispatcher dispatcher,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        return dispatcher.DispatchAsync(token => RunSamplingDistribution(spec, token), ct);
    }

    #endregion

    #region Validation

    /// <summary>
    /// Returns the first problem found, or null. The null and empty checks on Categories and
    /// UrnItems must stay ahead of ValidateTarget, which dereferences them with the null-forgiving
    /// operator.
    /// </summary>
    private static EngineError? ValidateExperiment(ExperimentSpec spec)
    {
        if (spec.DrawsPerTrial < 1)
        {
            return SimulationErrors.Of(SimulationErrors.DrawsNonPositive, ("count", spec.DrawsPerTrial));
        }

        if (spec.Kind == SamplerKind.WeightedCategorical)
        {
            if (spec.Categories is null || spec.Categories.Count == 0)
            {
                return SimulationErrors.Of(SimulationErrors.NoCategories);
            }

            // Weights are summed as decimal, so all-zero weights, such as two categories of weight
            // 0, pass the negative check but fail the total check.
            decimal total = 0;
            foreach (var category in spec.Categories)
            {
                if (category.Weight < 0)
                {
                    return SimulationErrors.Of(
                        SimulationErrors.NegativeWeight, ("label", category.Label), ("weight", category.Weight));
                }

                total += category.Weight;
            }

            if (total <= 0)
            {
                return SimulationErrors.Of(SimulationErrors.WeightNonPositive);
            }
        }
        else
        {
            if (spec.UrnItems is null || spec.UrnItems.Count == 0)
            {
                return SimulationErrors.Of(SimulationErrors.NoItems);
            }

            // Counts accumulate in a long so that many large counts cannot overflow the total.
            long total = 0;
            foreach (var item in spec.UrnItems)
            {
                if (item.Count < 0)
                {
                    return SimulationErrors.Of(
                        SimulationErrors.NegativeCount, ("label", item.Label), ("count", item.Count));
                }

                total += item.Count;
            }

            if (total <= 0)
            {
                return SimulationErrors.Of(SimulationErrors.CountNonPositive);
            }

            // Draws may exceed the urn size only with replacement. For example, an urn of 3 items
            // with 5 draws per trial fails here when WithReplacement is false.
            if (!spec.WithReplacement && spec.DrawsPerTrial > total)
            {
                return SimulationErrors.Of(
                    SimulationErrors.DrawExceedsUrn, ("draws", spec.DrawsPerTrial), ("total", total));
            }
        }

        // The spec's own derived quantity is checked first, then the structured event's quantity
        // if an event is set.
        return ValidateTarget(spec, spec.Derived, spec.TargetLabel)
               ?? ((spec.Event is { } ev) ? ValidateTarget(spec, ev.Quantity, ev.TargetLabel) : null);
    }

    /// <summary>
    /// Only CountOfTarget needs a label; any other quantity passes whatever the target is. Labels
    /// match by ordinal comparison, so a label that differs only in case counts as absent.
    /// </summary>
    private static EngineError? ValidateTarget(ExperimentSpec spec, DerivedQuantity quantity, string? target)
    {
        if (quantity != DerivedQuantity.CountOfTarget)
        {
            return null;
        }

        if (string.IsNullOrEmpty(target))
        {
            return SimulationErrors.Of(SimulationErrors.TargetRequired);
        }

        var found = spec.Kind == SamplerKind.WeightedCategorical
            ? spec.Categories!.Any(c => string.Equals(c.Label, target, StringComparison.Ordinal))
            : spec.UrnItems!.Any(u => string.Equals(u.Label, target, StringComparison.Ordinal));

        return found ? null : SimulationErrors.Of(SimulationErrors.TargetAbsent, ("target", target));
    }

    private static EngineError? ValidatePredicate(
        ExperimentSpec spec,
        IrExpression predicate,
        IReadOnlyList<string> predicateVars,
        CallableBridge bridge)
    {
        if (spec.Event is not null)
        {
            // Mutually exclusive custom predicate and structured event.
            return SimulationErrors.Of(SimulationErrors.EventConflict);
        }

        // Every declared name must be recognised by SimulationRun for this DrawsPerTrial value.
        foreach (var name in predicateVars)
        {
            if (!SimulationRun.IsRecognisedPredicateVariable(name, spec.DrawsPerTrial))
            {
                return SimulationErrors.Of(SimulationErrors.UnknownVariable, ("name", name));
            }
        }

        // Only free variables must be declared; declared names that the predicate never uses are
        // allowed. The ordinal comparer makes the match case-sensitive.
        var declared = new HashSet<string>(predicateVars, StringComparer.Ordinal);
        foreach (var free in bridge.FreeVariables(predicate))
        {
            if (!declared.Contains(free))
            {
                return SimulationErrors.Of(SimulationErrors.UndeclaredVariable, ("name", free));
            }
        }

        return null;
    }

    /// <summary>
    /// Both bounds are inclusive: with minimum 0, a count of 0 passes, 100,000,000 passes and
    /// 100,000,001 fails.
    /// </summary>
    private static EngineError? ValidateTrials(int count, int minimum)
    {
        if (count < minimum)
        {
            return SimulationErrors.Of(SimulationErrors.TrialCountBelowMin, ("minimum", minimum), ("count", count));
        }

        if (count > 100_000_000)
        {
            return SimulationErrors.Of(
                SimulationErrors.TrialCountOverCap, ("count", count), ("cap", 100_000_000));
        }

        return null;
    }

    /// <summary>
    /// Checks the sub-experiment first, then the size and replication ranges, then the rule for the
    /// chosen statistic.
    /// </summary>
    private static EngineError? ValidateSampling(SamplingSpec spec)
    {
        var subError = ValidateExperiment(spec.SubExperiment);
        if (subError is not null)
        {
            return subError;
        }

        if (spec.SampleSize < 1 || spec.SampleSize > 10_000_000)
        {
            return SimulationErrors.Of(SimulationErrors.SampleSizeRange,
                ("size", spec.SampleSize), ("max", 10_000_000));
        }

        if (spec.Replications < 1 || spec.Replications > 1_000_000)
        {
            return SimulationErrors.Of(SimulationErrors.ReplicationsRange,
                ("count", spec.Replications), ("max", 1_000_000));
        }

        // For a proportion, the result of ValidateTarget is returned directly, so the RawTuple
        // check below applies only to the mean statistic.
        if (spec.Statistic == SampleStatistic.SampleProportion)
        {
            if (spec.ProportionEvent is null)
            {
                return SimulationErrors.Of(SimulationErrors.ProportionEventRequired);
            }

            return ValidateTarget(spec.SubExperiment, spec.ProportionEvent.Quantity, spec.ProportionEvent.TargetLabel);
        }

        // The mean statistic is later read with run.ScalarMean, and a RawTuple derived quantity is
        // rejected for it here.
        if (spec.SubExperiment.Derived == DerivedQuantity.RawTuple)
        {
            return SimulationErrors.Of(SimulationErrors.MeanScalarRequired);
        }

        return null;
    }

    #endregion

    #region Deterministic seed mix

    // SplitMix64-style avalanche (finaliser constants from SplitMix64) over the seed and replication
    // index — statistically robust against sequential seeds.
    private static int MixSeed(int seed, int stream)
    {
        // Inside unchecked, products and sums wrap modulo 2^64 even in a checked build.
        unchecked
        {
            // Seed and stream pass through uint before ulong so that negative ints zero-extend;
            // for example, -1 becomes 0xFFFFFFFF, not 64 set bits.
            var x = (ulong)(uint)seed * 0x9E3779B97F4A7C15UL
                    + (ulong)(uint)stream * 0xD1B54A32D192ED03UL
                    + 0x94D049BB133111EBUL;
            // Each xor-shift-then-multiply step spreads high bits into the low bits.
            var y = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            var z = (y ^ (y >> 27)) * 0x94D049BB133111EBUL;
            // The final cast keeps only the low 32 bits, so the mixed seed may be negative.
            return (int)(z ^ (z >> 31));
        }
    }

    #endregion
}
