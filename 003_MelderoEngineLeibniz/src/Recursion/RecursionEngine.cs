using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Meldero.Engine.Leibniz.Recursion;

/// <summary>
/// The recursion engine. Computes up to three coupled recursive sequences
/// (a, b, c), each either first-order or second-order, from explicit initial
/// terms, with optional cumulative sums and a per-sequence convergence verdict.
///
/// Every recurrence step evaluates its body through the shared
/// <see cref="CallableBridge"/>: one <c>BindMany</c> closure per body, invoked
/// per term with arguments resolved from the declared variable names (the
/// index <c>n</c>, a sequence name, <c>name_prev</c> or <c>name_cur</c>).
/// Every body result is finiteness- and range-guarded before it is stored; a
/// non-finite or out-of-range result (or a variable that cannot be resolved)
/// stops generation at that step and marks the offending sequence diverged.
/// The rows computed up to that point are still returned.
/// </summary>
public static class RecursionEngine
{
    // Function name reported in domain errors.
    private const string Surface = "recursion";

    // A body result beyond this magnitude is treated as divergence; terms at
    // or below it are far from the decimal range, so the running sums below
    // rarely overflow.
    private const decimal OverflowGuard = 1.0e24m;

    // 1..3 sequences, named a, b and c.
    private const int MaxSequences = 3;

    /// <summary>
    /// Generate the recursion table. Returns <c>Ok(RecursionTable)</c> carrying
    /// the sequence names plus one row per computed term starting at
    /// <c>StartIndex</c> (rows stop early when a body result is non-finite, out
    /// of range or cannot be evaluated), or a typed <c>Fail(E3006)</c> when a
    /// sequence spec is malformed or a body references an undeclared variable.
    /// </summary>
    public static EngineResult<RecursionTable> Generate(
        RecursionProblem problem,
        CallableBridge bridge,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(problem, nameof(problem));
        ArgumentNullException.ThrowIfNull(bridge, nameof(bridge));

        // Validation runs before any body is bound, so every spec below is known to be non-null,
        // named a, b or c, and to have exactly Order initial terms.
        EngineError? validation = Validate(problem, bridge, out IReadOnlyList<string> names, out HashSet<string> defined);
        if (validation is not null) return EngineResult<RecursionTable>.Fail(validation);

        RecursionOptions options = problem.Options ?? RecursionOptions.Default;
        IReadOnlyList<SequenceSpec> seqs = problem.Sequences;
        // k is 1..3 and total is at least 1 after validation; total is also the upper bound on the
        // number of rows.
        int k = seqs.Count;
        int n0 = problem.StartIndex;
        int total = problem.TermCount;

        // Per-sequence body bridge + stored series buffer (the first initial
        // term fills position 0; the loop below appends the rest).
        var bodies = new Func<double[], double>[k];
        var values = new List<decimal>[k];
        var indexOf = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < k; i++)
        {
            indexOf[seqs[i].Name] = i;
            bodies[i] = bridge.BindMany(seqs[i].Body, seqs[i].Variables);

            // Seed the series with the first initial term; an order-2 sequence
            // gets its second initial term appended in the loop below.
            values[i] = new List<decimal>(total) { seqs[i].InitialTerms[0] };
        }

        var diverged = new bool[k];   // body result unresolvable / out of range / non-finite
        // Row 0 is always present because every sequence is seeded with its first initial term, so
        // even a failure at the first step returns one row.
        int computed = 1;             // rows available so far

        // Row p is computed for all sequences together and appended only when every one of them
        // succeeds, which keeps each series list the same length as computed.
        for (int p = 1; p < total; p++)
        {
            ct.ThrowIfCancellationRequested();

            var step = new decimal[k];
            // The name reads inverted: true here means the step succeeded so far, and false means
            // a sequence failed and the loop must stop.
            bool stepDiverged = true;

            for (int i = 0; i < k; i++)
            {
                SequenceSpec spec = seqs[i];

                // For an order-2 sequence, row 1 comes from InitialTerms[1]; an order-1 sequence
                // never takes this branch because p starts at 1.
                if (p < spec.Order)
                {
                    // The 2nd term of an order-2 sequence is an input, not the
                    // body applied to the first term.
                    step[i] = spec.InitialTerms[p];
                    continue;
                }

                // Bind the body's declared variables to their concrete numeric
                // values for this step.
                IReadOnlyList<string> vars = spec.Variables;
                var args = new double[vars.Count];
                bool resolved = true;
                for (int vi = 0; vi < vars.Count; vi++)
                {
                    // Arguments are read from values, which still holds only rows before p, so a
                    // sibling reference can never see this step's new term. For example, with
                    // order 1 and p = 5, b resolves to b's row 4.
                    if (!TryResolve(vars[vi], indexOf, values, p, spec.Order, n0, out args[vi]))
                    {
                        resolved = false;
                        break;
                    }
                }

                if (!resolved)
                {
                    diverged[i] = true;
                    stepDiverged = false;
                    // Breaking leaves later sequences unevaluated and never marked diverged, so
                    // only the first failing sequence in list order gets the Diverged verdict from
                    // this path.
                    break;
                }

                if (!TryFiniteDecimal(bodies[i](args), out step[i]))
                {
                    // A non-finite or out-of-range body result stops the
                    // generation; nothing is appended for this row.
                    diverged[i] = true;
                    stepDiverged = false;
                    break;
                }
            }

            if (!stepDiverged)
            {
                break;
            }

            // This is reached only when all k bodies succeeded, so no partial row is ever stored.
            for (int i = 0; i < k; i++) values[i].Add(step[i]);

            computed++;
        }

        // ----- rows + cumulative sums --------------------------------------
        IReadOnlyList<RecursionRow> rows = BuildRows(values, k, n0, computed, options.CumulativeSum);

        // ----- per-sequence convergence verdict ----------------------------
        // A sequence whose body failed is Diverged; every other sequence is
        // classified by the shape of its computed terms.
        IReadOnlyList<SequenceVerdict> verdicts = BuildVerdicts(seqs, values, diverged, options.Tolerance);

        // ----- cobweb series for a single order-1 sequence -----------------
        IReadOnlyList<CobwebPoint>? cobweb = BuildCobweb(seqs, values);

        // The table is returned as Ok even when generation stopped early; the early stop shows
        // only through a shorter row list and a Diverged verdict.
        return EngineResult<RecursionTable>.Ok(new RecursionTable(names, rows, verdicts, cobweb));
    }

    /// <summary>
    /// Dispatcher-routed (<c>IEngineDispatcher</c>) async wrapper around
    /// <see cref="Generate"/>, passing the dispatcher's cancellation token
    /// through.
    /// </summary>
    public static Task<EngineResult<RecursionTable>> GenerateAsync(
        RecursionProblem problem,
        CallableBridge bridge,
        IEngineDispatcher dispatcher,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(dispatcher, nameof(dispatcher));
        ArgumentNullException.ThrowIfNull(bridge, nameof(bridge));

        // Problem is not null-checked here; Generate throws for it inside the dispatched delegate
        // instead.
        return dispatcher.DispatchAsync(token => Generate(problem, bridge, token), ct);
    }

    // ------------------------------------------------------------------
    // Validation
    // ------------------------------------------------------------------

    /// <summary>
    /// Argument validation: 1..3 sequences each named exactly <c>a</c>/<c>b</c>/<c>c</c>
    /// (distinct); each order ∈ {1,2} with EXACTLY <c>order</c> initial terms; a
    /// body and a non-null declared variable list; a positive <c>TermCount</c>
    /// within the configured cap; every declared variable is <c>n</c>, a declared
    /// sequence name, <c>name_prev</c> or <c>name_cur</c> (the last two only with
    /// <c>order == 2</c>); and every free identifier of a body is declared.
    /// Returns the error for the first violation, else null with the sequence
    /// names handed back.
    /// </summary>
    private static EngineError? Validate(
        RecursionProblem problem,
        CallableBridge bridge,
        out IReadOnlyList<string> names,
        out HashSet<string> defined)
    {
        names = Array.Empty<string>();
        defined = new HashSet<string>(StringComparer.Ordinal);
        IReadOnlyList<SequenceSpec>? specs = problem.Sequences;

        if (specs is null || specs.Count < 1 || specs.Count > MaxSequences)
        {
            return RecursionErrors.Domain(Surface,
                $"expected 1..{MaxSequences} sequences, got {specs?.Count ?? 0}");
        }

        if (problem.TermCount <= 0)
        {
            return RecursionErrors.Domain(Surface,
                $"term count must be positive, got {problem.TermCount}");
        }

        // The cap comes from the problem's own options, falling back to the defaults when they are
        // absent.
        RecursionOptions options = problem.Options ?? RecursionOptions.Default;
        if (problem.TermCount > options.MaxTerms)
        {
            return RecursionErrors.Domain(Surface,
                $"term count {problem.TermCount} exceeds the cap {options.MaxTerms}");
        }

        var ourNames = new List<string>(specs.Count);

        // First pass: structural checks + name set (so a body may reference a
        // sibling sequence declared later in the list).
        foreach (SequenceSpec spec in specs)
        {
            if (spec is null)
            {
                return RecursionErrors.Domain(Surface, "a sequence spec is null");
            }

            // This is an ordinal pattern match, so names such as "A" or " a" are rejected.
            if (spec.Name is not ("a" or "b" or "c"))
            {
                return RecursionErrors.Domain(Surface,
                    $"sequence name must be a/b/c, got '{spec.Name}'");
            }

            if (!defined.Add(spec.Name))
            {
                return RecursionErrors.Domain(Surface,
                    $"duplicate sequence name '{spec.Name}'");
            }

            if (spec.Order is not (1 or 2))
            {
                return RecursionErrors.Domain(Surface,
                    $"order must be 1 or 2, got {spec.Order} for '{spec.Name}'");
            }

            // A null InitialTerms is reported with a count of 0 rather than throwing.
            if (spec.InitialTerms is null || spec.InitialTerms.Count != spec.Order)
            {
                return RecursionErrors.Domain(Surface,
                    $"sequence '{spec.Name}' (order {spec.Order}) needs exactly {spec.Order} initial term(s), got {spec.InitialTerms?.Count ?? 0}");
            }

            if (spec.Body is null)
            {
                return RecursionErrors.Domain(Surface,
                    $"sequence '{spec.Name}' has no body");
            }

            if (spec.Variables is null)
            {
                return RecursionErrors.Domain(Surface,
                    $"sequence '{spec.Name}' has no variable list");
            }

            // The names list keeps the input order, and that order also fixes the cell order in
            // every row.
            ourNames.Add(spec.Name);
        }

        // Second pass: every declared variable must have an allowed shape, and
        // every free identifier of the body must be declared.
        foreach (SequenceSpec spec in specs)
        {
            foreach (string varName in spec.Variables)
            {
                // This runs only after the first pass, so defined already holds every sequence
                // name, including siblings declared later in the list.
                if (!IsValidVariableName(varName, defined, spec.Order, out string why))
                {
                    return RecursionErrors.Domain(Surface,
                        $"sequence '{spec.Name}': {why}");
                }
            }

            var declared = new HashSet<string>(spec.Variables, StringComparer.Ordinal);
            // Declared variables that the body never uses are allowed; only free identifiers
            // missing from the declaration are rejected.
            foreach (string free in bridge.FreeVariables(spec.Body))
            {
                if (!declared.Contains(free))
                {
                    return RecursionErrors.Domain(Surface,
                        $"sequence '{spec.Name}' body references undeclared free variable '{free}'");
                }
            }
        }

        names = ourNames;
        return null;
    }

    /// <summary>
    /// True iff <paramref name="name"/> is a recognised sequence-body identifier:
    /// <c>n</c>, a declared sequence name, <c>name_prev</c> or <c>name_cur</c>
    /// (the last two only with <paramref name="usingOrder"/> = 2, a two-term
    /// recurrence).
    /// </summary>
    private static bool IsValidVariableName(
        string name,
        HashSet<string> defined,
        int usingOrder,
        out string why)
    {
        why = string.Empty;

        if (string.IsNullOrEmpty(name))
        {
            why = "empty variable name";
            return false;
        }

        if (name == "n")
        {
            return true;
        }

        // Only the base name is checked against defined, so a_prev passes only if sequence a
        // exists. A name like "n_prev" splits to "n", which is not in defined, so it is rejected.
        bool isPrev = TrySplitName(name, out string baseName);

        if (!defined.Contains(baseName))
        {
            why = $"unknown sequence reference '{name}'";
            return false;
        }

        // isPrev is true for both _cur and _prev suffixes, so either one is refused in an order-1
        // body.
        if (isPrev && usingOrder != 2)
        {
            why = $"'{name}' (a windowed reference) is only valid inside a two-term (order-2) body";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Splits a body identifier into its base sequence name: <c>name_prev</c> and
    /// <c>name_cur</c> return the base name and true; any other string returns
    /// itself and false.
    /// </summary>
    private static bool TrySplitName(string name, out string baseName)
    {
        if (name.EndsWith("_prev", StringComparison.Ordinal))
        {
            // For "a_prev" this gives "a". For "_prev" alone it gives an empty base, which never
            // matches a sequence name.
            baseName = name[..^"_prev".Length];
            return true;
        }

        if (name.EndsWith("_cur", StringComparison.Ordinal))
        {
            baseName = name[..^"_cur".Length];
            return true;
        }

        baseName = name;
        return false;
    }

    // ------------------------------------------------------------------
    // Body argument resolution
    // ------------------------------------------------------------------

    /// <summary>
    /// Resolves one body variable name to its numeric value for the step
    /// computing row <paramref name="p"/> of a sequence of order
    /// <paramref name="usingOrder"/>:
    /// <list type="bullet">
    ///   <item><c>n</c> → <paramref name="n0"/> + <paramref name="p"/> − order.</item>
    ///   <item><c>other</c> / <c>other_prev</c> → that sequence's term at row <paramref name="p"/> − order.</item>
    ///   <item><c>other_cur</c> → that sequence's term at row <paramref name="p"/> − order + 1.</item>
    /// </list>
    /// Returns false when the sequence is unknown or the row is not available
    /// yet, so the caller marks the sequence diverged.
    /// </summary>
    private static bool TryResolve(
        string name,
        Dictionary<string, int> indexOf,
        List<decimal>[] values,
        int p,
        int usingOrder,
        int n0,
        out double result)
    {
        result = double.NaN;

        if (name == "n")
        {
            // For order 2 at p = 2 with n0 = 0, n is 0, the index of the oldest term the step
            // uses.
            result = n0 + p - usingOrder;
            return true;
        }

        bool explicitCur = name.EndsWith("_cur", StringComparison.Ordinal);
        TrySplitName(name, out string baseName);

        if (!indexOf.TryGetValue(baseName, out int otherIdx))
        {
            return false;
        }

        // Examples: order 1 at p = 3 reads row 2. Order 2 at p = 3 reads row 1 for _prev or a bare
        // name, and row 2 for _cur.
        int atRow = p - usingOrder + (explicitCur ? 1 : 0);
        // Row p itself is never available yet, so this range check is what rejects a reference to
        // the row still being computed.
        if (atRow < 0 || atRow >= values[otherIdx].Count)
        {
            return false;
        }

        // Converting decimal to double may round the stored value, so the body sees a nearby
        // double.
        result = (double)values[otherIdx][atRow];
        return true;
    }

    // ------------------------------------------------------------------
    // Termination guard
    // ------------------------------------------------------------------

    /// <summary>
    /// Converts a body's <c>double</c> result to a finite <c>decimal</c> within the
    /// <c>OverflowGuard</c>; false for NaN / ±Infinity or a magnitude beyond the
    /// guard.
    /// </summary>
    private static bool TryFiniteDecimal(double v, out decimal result)
    {
        result = default;
        if (!double.IsFinite(v)) return false;
        // The guard is checked in double before the decimal cast. Values within 1e24 fit decimal's
        // range, so the catch below is only a fallback.
        if (Math.Abs(v) > (double)OverflowGuard) return false;

        try
        {
            result = (decimal)v;
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    // ------------------------------------------------------------------
    // Row assembly + cumulative sums
    // ------------------------------------------------------------------

    /// <summary>
    /// Assembles one row per computed term, adding each sequence's running prefix
    /// total when <paramref name="cumulativeSum"/> is on. Once a sequence's
    /// running total overflows, its later cells carry no sum; the term values
    /// are still listed.
    /// </summary>
    private static IReadOnlyList<RecursionRow> BuildRows(
        List<decimal>[] values,
        int k,
        int n0,
        int rowCount,
        bool cumulativeSum)
    {
        var runningTotal = new decimal[k];
        var runningFail = new bool[k];
        var rows = new List<RecursionRow>(rowCount);

        for (int p = 0; p < rowCount; p++)
        {
            var cells = new SequenceCell[k];
            for (int i = 0; i < k; i++)
            {
                decimal value = values[i][p];

                decimal? windowSum = null;
                if (cumulativeSum && !runningFail[i])
                {
                    try
                    {
                        // decimal addition is checked and throws OverflowException instead of
                        // wrapping, which is what the catch depends on.
                        runningTotal[i] += value;
                        windowSum = runningTotal[i];
                    }
                    catch (OverflowException)
                    {
                        // The running total stopped being representable; the
                        // sum is omitted from here on.
                        runningFail[i] = true;
                    }
                }

                // HasSum is false both when sums are off and after overflow; the zero in that case
                // is only a placeholder.
                cells[i] = new SequenceCell(value, windowSum is not null, windowSum ?? decimal.Zero);
            }

            rows.Add(new RecursionRow(n0 + p, cells));
        }

        return rows;
    }

    // ------------------------------------------------------------------
    // Convergence verdict and the cobweb series
    // ------------------------------------------------------------------

    /// <summary>
    /// Per-sequence verdict: a sequence whose body failed → Diverged; otherwise,
    /// in order: the last steps all within <paramref name="tolerance"/> →
    /// Converged with its final value; a growing tail → Diverged; anything else
    /// → Oscillating.
    /// </summary>
    private static IReadOnlyList<SequenceVerdict> BuildVerdicts(
        IReadOnlyList<SequenceSpec> seqs,
        List<decimal>[] values,
        bool[] diverged,
        decimal tolerance)
    {
        int k = seqs.Count;
        var verdicts = new SequenceVerdict[k];

        for (int i = 0; i < k; i++)
        {
            string name = seqs[i].Name;

            if (diverged[i])
            {
                verdicts[i] = new SequenceVerdict(name, ConvergenceVerdict.Diverged, false, decimal.Zero);
                continue;
            }

            List<decimal> vals = values[i];

            if (IsConverged(vals, tolerance))
            {
                // The limit reported is the last computed term, not an extrapolated value.
                verdicts[i] = new SequenceVerdict(name, ConvergenceVerdict.Converged, true, vals[^1]);
            }
            else if (IsDivergingTail(vals))
            {
                // A divergent tail gets the same verdict as a body failure, so the two cases
                // cannot be told apart from the verdict alone.
                verdicts[i] = new SequenceVerdict(name, ConvergenceVerdict.Diverged, false, decimal.Zero);
            }
            else
            {
                verdicts[i] = new SequenceVerdict(name, ConvergenceVerdict.Oscillating, false, decimal.Zero);
            }
        }

        return verdicts;
    }

    /// <summary>
    /// True when each of the last (up to three) steps between consecutive terms
    /// is within <paramref name="tolerance"/>.
    /// </summary>
    private static bool IsConverged(List<decimal> vals, decimal tolerance)
    {
        int n = vals.Count;
        if (n < 2)
        {
            return false;
        }

        // Taking the absolute value means a negative tolerance acts like its magnitude.
        decimal tol = Math.Abs(tolerance);
        // Example: with 10 terms, the steps checked are 9-8, 8-7 and 7-6. With 2 terms, only the
        // single step 1-0 is checked.
        int span = Math.Min(3, n - 1);
        for (int i = 0; i < span; i++)
        {
            int idx = n - 1 - i;
            if (Math.Abs(vals[idx] - vals[idx - 1]) > tol)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when the tail (up to the last eight steps) is growing in magnitude:
    /// no short periodic tail, the last term larger than the tail's start, the
    /// last increment not smaller than the first, and at least half of the
    /// steps increasing in magnitude.
    /// </summary>
    private static bool IsDivergingTail(List<decimal> vals)
    {
        int n = vals.Count;
        if (n < 4)
        {
            return false;
        }

        // A bounded periodic tail is oscillation, not divergence.
        if (HasPeriodicTail(vals))
        {
            return false;
        }

        int span = Math.Min(8, n - 1);
        // Example: with n = 20, span is 8 and tail is 11, so the window covers rows 11..19.
        int tail = n - 1 - span;
        decimal tailStart = Math.Abs(vals[tail]);

        // Last term strictly larger than the window's start.
        if (Math.Abs(vals[n - 1]) <= tailStart)
        {
            return false;
        }

        // A converging run's increments shrink; a diverging one's do not.
        decimal firstGrowth = Math.Abs(vals[tail + 1] - vals[tail]);
        if (Math.Abs(vals[n - 1] - vals[n - 2]) < firstGrowth)
        {
            return false;
        }

        // At least half of the tail steps increase |value|, so one
        // non-increasing step does not flip the verdict.
        int increasing = 0;
        for (int i = tail + 1; i < n; i++)
        {
            if (Math.Abs(vals[i]) > Math.Abs(vals[i - 1]))
            {
                increasing++;
            }
        }

        // Example: when span is 8, 4 increasing steps are enough.
        return increasing * 2 >= span;
    }

    /// <summary>
    /// True when the tail ends in a short repeating cycle (period 2..4).
    /// </summary>
    private static bool HasPeriodicTail(List<decimal> vals)
    {
        int n = vals.Count;
        // Example: with n = 9, maxPeriod is 3. At least three full cycles are needed, which
        // IsPeriod also checks.
        int maxPeriod = Math.Min(4, n / 3);
        for (int p = 2; p <= maxPeriod; p++)
        {
            if (IsPeriod(vals, p))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsPeriod(List<decimal> vals, int p)
    {
        int n = vals.Count;
        int tail = 2 * p;
        if (n < tail + p)
        {
            return false;
        }

        decimal last = vals[n - 1];

        // A constant tail is no oscillation.
        bool varies = false;
        // This checks only the last p terms: if all of them equal the last term within eps, the
        // tail is constant rather than cyclic.
        for (int i = n - 2; i > n - 1 - p; i--)
        {
            if (Math.Abs(vals[i] - last) > PeriodEps(last))
            {
                varies = true;
                break;
            }
        }
        if (!varies)
        {
            return false;
        }

        // This compares 2p terms with the terms p places earlier, so the pattern must repeat
        // across three cycles.
        for (int i = 0; i < tail; i++)
        {
            int idx = n - 1 - i;
            if (Math.Abs(vals[idx] - vals[idx - p]) > PeriodEps(vals[idx]))
            {
                return false;
            }
        }

        return true;
    }

    // 1e-9 * (|value| + 1), computed in decimal.
    private static decimal PeriodEps(decimal value)
    {
        // The eps is relative for large values and absolute near zero. For example, at 1000 it is
        // about 1.001e-6.
        return 1.0e-9m + 1.0e-9m * Math.Abs(value);
    }

    /// <summary>
    /// The cobweb point stream <c>(r0,r0),(r0,r1),(r1,r1),(r1,r2),…</c>, emitted
    /// only when the problem carries exactly one order-1 sequence; null
    /// otherwise.
    /// </summary>
    private static IReadOnlyList<CobwebPoint>? BuildCobweb(
        IReadOnlyList<SequenceSpec> seqs,
        List<decimal>[] values)
    {
        if (seqs.Count != 1 || seqs[0].Order != 1)
        {
            return null;
        }

        List<decimal> vals = values[0];
        // The capacity is at least 1 so a zero capacity is never requested; since the series
        // always holds row 0, Count is at least 1 here.
        var points = new List<CobwebPoint>(Math.Max(1, vals.Count * 2));
        if (vals.Count > 0)
        {
            points.Add(new CobwebPoint(vals[0], vals[0]));
            for (int i = 0; i + 1 < vals.Count; i++)
            {
                points.Add(new CobwebPoint(vals[i], vals[i + 1]));
                points.Add(new CobwebPoint(vals[i + 1], vals[i + 1]));
            }
        }

        return points;
    }
}
