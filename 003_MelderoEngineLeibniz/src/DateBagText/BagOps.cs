/*
 * Implements the engine's bag functions as static evaluators that take already-evaluated argument
 * values and return an EngineResult holding either a Value or an EngineError. Every evaluator
 * first reads its arguments through DateBagTextValues.TryReadBag, TryReadInt or TryReadText, which
 * supply the error on a kind mismatch, and builds results through the DateBagTextValues
 * constructors. The aggregators share one order of checks: empty bag, then any missing element
 * (the result is MISSING), then element kind. The element-wise arithmetic goes through the shared
 * ElementWise helper, or a near copy of it for division that adds the zero-divisor check.
 * Rendering and DISTINCT share ValueToString, and ValueKey builds on it.
 */
using System.Globalization;

namespace Meldero.Engine.Leibniz.DateBagText;

/// <summary>
/// Pure bag-level evaluators (FEAT-005.2 §14.10 `bag.*` functions):
/// navigation/selection, aggregation (oracle-validated), element-wise Num×Num columns
/// (SD-OQ-005.2.6 `missing + 5 → missing` propagation), structural/comparison ops, text
/// rendering. Every input is already evaluated pure data (no host / no await), matching the
/// leibniz/datetime pure-evaluator style so this unit tests directly with no engine.
/// </summary>
internal static class BagOps
{
    /// <summary>bag.AT(bag, i) — the element at 1-based index i.</summary>
    public static EngineResult<Value> BagAt(IReadOnlyList<Value> args)
    {
        // Each TryRead call reports a failure through err, so the null-forgiving err! is used only
        // on the failing branch.
        if (!DateBagTextValues.TryReadBag(args[0], "bag_at", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        if (!DateBagTextValues.TryReadInt(args[1], "bag_at", "index", out var idx, out err)) return EngineResult<Value>.Fail(err!);
        // The index is read as an integer and cast to int before the range check, so bag.AT(bag,
        // 0) and indexes past the end both reach IndexRange.
        var index = (int)idx;
        // Indexes are 1-based: for a 3-element bag, 1..3 are valid, and 0 or 4 fail with
        // IndexRange(index, 3).
        if (index < 1 || index > items.Count) return EngineResult<Value>.Fail(DateBagTextErrors.IndexRange(index, items.Count));
        // The 1-based index is shifted to the 0-based list slot, so index 3 reads items[2].
        return EngineResult<Value>.Ok(items[index - 1]);
    }

    /// <summary>
    /// bag.NAMED(bag, key) — the Text-keyed companion to bag.AT: the leading bag element pair
    /// whose Text key matches. No matching pair → E3100 bag-key-missing.
    /// </summary>
    public static EngineResult<Value> BagNamed(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_named", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        if (!DateBagTextValues.TryReadText(args[1], "bag_named", "name", out var key, out err)) return EngineResult<Value>.Fail(err!);
        // The scan is in bag order and returns on the first pair whose key matches, so a later
        // duplicate key is never reached.
        foreach (var item in items)
        {
            // a keyed element is a 2-element pair [Text key, value]
            if (item.Kind == ValueKind.Bag && item.AsBag.Count == 2 && item.AsBag[0].Kind == ValueKind.Text
                && item.AsBag[0].AsText == key) return EngineResult<Value>.Ok(item.AsBag[1]);
        }
        // Elements that are not 2-element pairs with a Text key are skipped, not rejected, so a
        // bag with no pairs at all ends here too.
        return EngineResult<Value>.Fail(DateBagTextErrors.KeyMissing(key));
    }

    /// <summary>bag.SLICE(bag, i, j) — elements i..j inclusive (1-based, clamped to the bag).</summary>
    public static EngineResult<Value> BagSlice(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_slice", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        if (!DateBagTextValues.TryReadInt(args[1], "bag_slice", "i", out var lo, out err)) return EngineResult<Value>.Fail(err!);
        if (!DateBagTextValues.TryReadInt(args[2], "bag_slice", "j", out var hi, out err)) return EngineResult<Value>.Fail(err!);
        // Both bounds are clamped rather than rejected. For a 5-element bag, SLICE(bag, 0, 10)
        // becomes i=1, j=5 and returns every element.
        var i = Math.Max(1, (int)lo);
        var j = Math.Min(items.Count, (int)hi);
        // Crossed or out-of-bag bounds give an empty bag, not an error; for example, i=4 and j=2,
        // or i=7 on a 5-element bag, which clamps to j=5.
        if (i > j) return EngineResult<Value>.Ok(Value.Bag(Array.Empty<Value>()));
        // Skip(i-1).Take(j-i+1) selects 1-based i..j inclusive; i=2 and j=4 skip one element and
        // take three.
        return EngineResult<Value>.Ok(Value.Bag(items.Skip(i - 1).Take(j - i + 1).ToArray()));
    }

    /// <summary>bag.LENGTH(bag).</summary>
    public static EngineResult<Value> BagLength(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_length", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        // The count is returned as an integer value, so an empty bag yields 0.
        return EngineResult<Value>.Ok(DateBagTextValues.IntValue(items.Count));
    }

    /// <summary>bag.FIRST(bag) — first element.</summary>
    public static EngineResult<Value> BagFirst(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_first", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        // An empty bag reports the same IndexRange error that bag.AT(bag, 1) would, with index 1
        // against a count of 0.
        if (items.Count == 0) return EngineResult<Value>.Fail(DateBagTextErrors.IndexRange(1, 0));
        return EngineResult<Value>.Ok(items[0]);
    }

    /// <summary>bag.LAST(bag) — last element.</summary>
    public static EngineResult<Value> BagLast(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_last", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        if (items.Count == 0) return EngineResult<Value>.Fail(DateBagTextErrors.IndexRange(1, 0));
        // items[^1] is the last element; the empty check above keeps this index from failing.
        return EngineResult<Value>.Ok(items[^1]);
    }

    // ----- aggregation (oracle-validated) --------------------------------------------------------

    /// <summary>bag.SUM(bag) — numeric sum; empty → 0; missing → MISSING; non-num → E3104.</summary>
    public static EngineResult<Value> BagSum(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_sum", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        // The empty case returns an integer zero before any element is inspected, while a
        // non-empty sum is built as a decimal value.
        if (items.Count == 0) return EngineResult<Value>.Ok(DateBagTextValues.IntValue(0));
        // The missing check runs before the kind loop, so [missing, "a"] yields MISSING rather
        // than the non-numeric error.
        if (items.Any(DateBagTextValues.IsMissing)) return EngineResult<Value>.Ok(DateBagTextValues.Missing());
        var sum = decimal.Zero;
        foreach (var item in items)
        {
            // The first non-Decimal element stops the fold with a domain error naming that
            // element's kind.
            if (item.Kind != ValueKind.Decimal) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_sum", $"a {item.Kind} element (bag.SUM requires all-numeric elements)"));
            sum += item.AsDecimal;
        }
        return EngineResult<Value>.Ok(DateBagTextValues.DecimalValue(sum));
    }

    /// <summary>bag.PRODUCT(bag) — numeric product; empty → 1; missing → MISSING; non-num → E3104.</summary>
    public static EngineResult<Value> BagProduct(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_product", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        // An empty product is the multiplicative identity 1, returned as an integer value.
        if (items.Count == 0) return EngineResult<Value>.Ok(DateBagTextValues.IntValue(1));
        if (items.Any(DateBagTextValues.IsMissing)) return EngineResult<Value>.Ok(DateBagTextValues.Missing());
        var product = decimal.One;
        foreach (var item in items)
        {
            if (item.Kind != ValueKind.Decimal) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_product", $"a {item.Kind} element (bag.PRODUCT requires all-numeric elements)"));
            product *= item.AsDecimal;
        }
        return EngineResult<Value>.Ok(DateBagTextValues.DecimalValue(product));
    }

    /// <summary>
    /// bag.MEAN(bag) — arithmetic mean. The reducers fold in `decimal` — except all-Date MIN/MAX,
    /// which compare in the canonical-UTC instant axis. Empty: SUM→0, PRODUCT→1,
    /// MEAN/MIN/MAX/MEDIAN/MODE/STDDEV→E3004. STDDEV is sample (E3004 at N<2) / population
    /// (E3004 at N<1).
    /// </summary>
    public static EngineResult<Value> BagMean(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_mean", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        // Unlike SUM and PRODUCT, an empty bag has no mean, so it fails instead of returning a
        // neutral value.
        if (items.Count == 0) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_mean", "no elements to average over"));
        // MISSING wins over both the average and any later kind error.
        if (items.Any(DateBagTextValues.IsMissing)) return EngineResult<Value>.Ok(DateBagTextValues.Missing());
        var sum = decimal.Zero;
        foreach (var item in items)
        {
            if (item.Kind != ValueKind.Decimal) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_mean", $"a {item.Kind} element (bag.MEAN requires all-numeric elements)"));
            sum += item.AsDecimal;
        }
        // The decimal sum is divided by the element count, so [1, 2] gives 3 / 2 = 1.5.
        return EngineResult<Value>.Ok(DateBagTextValues.DecimalValue(sum / items.Count));
    }

    /// <summary>bag.MIN(bag) — numeric or chronological min; empty → E3004; missing → MISSING.</summary>
    public static EngineResult<Value> BagMin(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_min", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        if (items.Count == 0) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_min", "no elements"));
        if (items.Any(DateBagTextValues.IsMissing)) return EngineResult<Value>.Ok(DateBagTextValues.Missing());
        // The first element picks the comparison domain. A leading Date requires every element to
        // be a Date; otherwise the numeric path checks each element as it folds.
        if (items[0].Kind == ValueKind.Date)
        {
            // All-Date MIN compares the timezone-aware instants (canonical UTC axis).
            if (items.Any(v => v.Kind != ValueKind.Date)) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_min", "a mixed-kind element (bag.MIN requires all-numeric or all-Date elements)"));
            var min = items.Select(v => v.AsDate).Min();
            return EngineResult<Value>.Ok(DateBagTextValues.DateValue(min));
        }
        // The running minimum is seeded from element zero. The loop then checks every element's
        // kind, element zero included, before comparing it.
        var m = items[0].AsDecimal;
        foreach (var item in items)
        {
            if (item.Kind != ValueKind.Decimal) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_min", $"a {item.Kind} element (bag.MIN requires all-numeric or all-Date elements)"));
            if (item.AsDecimal < m) m = item.AsDecimal;
        }
        return EngineResult<Value>.Ok(DateBagTextValues.DecimalValue(m));
    }

    /// <summary>bag.MAX(bag) — numeric or chronological max; empty → E3004; missing → MISSING.</summary>
    public static EngineResult<Value> BagMax(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_max", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        if (items.Count == 0) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_max", "no elements"));
        if (items.Any(DateBagTextValues.IsMissing)) return EngineResult<Value>.Ok(DateBagTextValues.Missing());
        // Same domain selection as MIN: a leading Date switches to instant comparison across an
        // all-Date bag.
        if (items[0].Kind == ValueKind.Date)
        {
            if (items.Any(v => v.Kind != ValueKind.Date)) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_max", "a mixed-kind element (bag.MAX requires all-numeric or all-Date elements)"));
            var max = items.Select(v => v.AsDate).Max();
            return EngineResult<Value>.Ok(DateBagTextValues.DateValue(max));
        }
        // The running maximum is seeded from the first element, and the loop only replaces it with
        // strictly larger values.
        var m = items[0].AsDecimal;
        foreach (var item in items)
        {
            if (item.Kind != ValueKind.Decimal) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_max", $"a {item.Kind} element (bag.MAX requires all-numeric or all-Date elements)"));
            if (item.AsDecimal > m) m = item.AsDecimal;
        }
        return EngineResult<Value>.Ok(DateBagTextValues.DecimalValue(m));
    }

    /// <summary>bag.MEDIAN(bag) — odd N → middle; even N → mean of the two middle values; empty → E3004.</summary>
    public static EngineResult<Value> BagMedian(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_median", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        if (items.Count == 0) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_median", "no elements"));
        if (items.Any(DateBagTextValues.IsMissing)) return EngineResult<Value>.Ok(DateBagTextValues.Missing());
        // All kinds are validated before sorting, so a single non-numeric element fails the whole
        // median.
        foreach (var item in items)
            if (item.Kind != ValueKind.Decimal) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_median", $"a {item.Kind} element (bag.MEDIAN requires all-numeric elements)"));
        // The numeric values are sorted ascending into an array so the middle positions can be
        // indexed directly.
        var sorted = items.Select(v => v.AsDecimal).OrderBy(x => x).ToArray();
        var n = sorted.Length;
        // For odd N, integer division gives the middle slot: [5, 1, 3] sorts to [1, 3, 5], and n /
        // 2 = 1 picks 3.
        if (n % 2 == 1) return EngineResult<Value>.Ok(DateBagTextValues.DecimalValue(sorted[n / 2]));
        // For even N, the two middle slots are averaged: [3, 1, 2, 4] sorts to [1, 2, 3, 4], and
        // (2 + 3) / 2 = 2.5.
        return EngineResult<Value>.Ok(DateBagTextValues.DecimalValue((sorted[n / 2 - 1] + sorted[n / 2]) / 2m));
    }

    /// <summary>
    /// bag.MODE(bag) — most-frequent value; ties → first-by-position; empty → E3004. Ordered
    /// group-count + lead.
    /// </summary>
    public static EngineResult<Value> BagMode(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_mode", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        if (items.Count == 0) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_mode", "no elements"));
        if (items.Any(DateBagTextValues.IsMissing)) return EngineResult<Value>.Ok(DateBagTextValues.Missing());
        foreach (var item in items)
            if (item.Kind != ValueKind.Decimal) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_mode", $"a {item.Kind} element (bag.MODE requires all-numeric elements)"));
        // GroupBy yields groups in first-occurrence order, and OrderByDescending is a stable sort,
        // so on tied counts the earliest-seen value leads. [2, 3, 3, 2] has two groups of count 2
        // and returns 2.
        var groups = items.Select(v => v.AsDecimal).GroupBy(x => x).OrderByDescending(g => g.Count()).First();
        return EngineResult<Value>.Ok(DateBagTextValues.DecimalValue(groups.Key));
    }

    /// <summary>bag.STDDEV_S(bag) — sample standard deviation (N−1 divisor); N < 2 → E3004.</summary>
    public static EngineResult<Value> BagStddevS(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_stddev_s", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        // The size check comes before the missing check, so a one-element bag fails even when that
        // element is missing.
        if (items.Count <= 1) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_stddev_s", items.Count == 0 ? "no elements" : "need at least 2 elements for sample standard deviation"));
        if (items.Any(DateBagTextValues.IsMissing)) return EngineResult<Value>.Ok(DateBagTextValues.Missing());
        foreach (var item in items)
            if (item.Kind != ValueKind.Decimal) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_stddev_s", $"a {item.Kind} element (bag.STDDEV_S requires all-numeric elements)"));
        // The deviation is computed in double rather than decimal, because Math.Sqrt works on
        // double; the result is cast back to decimal at the end.
        var xs = items.Select(v => (double)v.AsDecimal).ToArray();
        var mean = xs.Average();
        // The squared deviations from the mean are summed and divided by N−1. For [2, 4, 4, 4, 5,
        // 5, 7, 9], the mean is 5 and the squared deviations total 32, so the result is sqrt(32 /
        // 7) ≈ 2.138.
        var sd = Math.Sqrt(xs.Sum(x => (x - mean) * (x - mean)) / (xs.Length - 1));
        return EngineResult<Value>.Ok(DateBagTextValues.DecimalValue((decimal)sd));
    }

    /// <summary>bag.STDDEV_P(bag) — population standard deviation (N divisor); N < 1 → E3004.</summary>
    public static EngineResult<Value> BagStddevP(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_stddev_p", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        // A single element is allowed here; the population deviation of a one-element bag is 0.
        if (items.Count == 0) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_stddev_p", "no elements"));
        if (items.Any(DateBagTextValues.IsMissing)) return EngineResult<Value>.Ok(DateBagTextValues.Missing());
        foreach (var item in items)
            if (item.Kind != ValueKind.Decimal) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_stddev_p", $"a {item.Kind} element (bag.STDDEV_P requires all-numeric elements)"));
        var xs = items.Select(v => (double)v.AsDecimal).ToArray();
        var mean = xs.Average();
        // Same squared-deviation sum as STDDEV_S but divided by N: for [2, 4, 4, 4, 5, 5, 7, 9],
        // sqrt(32 / 8) = 2.
        var sd = Math.Sqrt(xs.Sum(x => (x - mean) * (x - mean)) / xs.Length);
        return EngineResult<Value>.Ok(DateBagTextValues.DecimalValue((decimal)sd));
    }

    // ----- element-wise Num×Num (SD-OQ-005.2.6: missing propagates) -------------------------------

    /// <summary>bag.NEGATE(bag) — element-wise negation; missing propagates.</summary>
    public static EngineResult<Value> BagNegate(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_negate", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        // The output has one slot per input element, so the result keeps the input's length and
        // order.
        var arr = new Value[items.Count];
        for (var i = 0; i < items.Count; i++)
        {
            // Missing elements stay missing in place, while a non-numeric element fails the whole
            // negation.
            if (DateBagTextValues.IsMissing(items[i])) arr[i] = DateBagTextValues.Missing();
            else if (items[i].Kind != ValueKind.Decimal) return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_negate", "element is not numeric"));
            else arr[i] = DateBagTextValues.DecimalValue(-items[i].AsDecimal);
        }
        return EngineResult<Value>.Ok(Value.Bag(arr));
    }

    /// <summary>bag.ADD(left, right) — Num×Num element-wise sum, `missing` propagates.</summary>
    public static EngineResult<Value> BagAdd(IReadOnlyList<Value> args) => ElementWise(args, "bag_add", (a, b) => a + b);

    /// <summary>bag.SUB(left, right) — Num×Num element-wise difference, `missing` propagates.</summary>
    public static EngineResult<Value> BagSub(IReadOnlyList<Value> args) => ElementWise(args, "bag_sub", (a, b) => a - b);

    /// <summary>bag.MULTIPLY(left, right) — Num×Num element-wise product, `missing` propagates.</summary>
    public static EngineResult<Value> BagMultiply(IReadOnlyList<Value> args) => ElementWise(args, "bag_multiply", (a, b) => a * b);

    /// <summary>
    /// bag.DIVIDE(left, right) — Num×Num element-wise quotient; `missing` propagates; a zero
    /// divisor fails with E3005-DIV-BY-ZERO; scalar operand broadcasts.
    /// </summary>
    public static EngineResult<Value> BagDivide(IReadOnlyList<Value> args)
    {
        // Only the left operand must be a bag; the right may be a bag or a single scalar.
        if (!DateBagTextValues.TryReadBag(args[0], "bag_divide", "bag", out var left, out var err)) return EngineResult<Value>.Fail(err!);
        // Any non-Bag right operand counts as a scalar here. Its kind is checked only later, per
        // element, when it is paired with a non-missing left value.
        var scalarRight = args[1].Kind != ValueKind.Bag;
        // Wrapping a scalar in a one-element array lets the loop read right[0] for every position.
        var right = scalarRight ? new[] { args[1] } : args[1].AsBag;
        // Two bags must have equal length; a scalar right operand skips this check because it
        // broadcasts.
        if (!scalarRight && right.Count != left.Count)
            return EngineResult<Value>.Fail(DateBagTextErrors.Dimension($"bag_divide: length mismatch ({left.Count} vs {right.Count})"));
        var result = new Value[left.Count];
        for (var i = 0; i < left.Count; i++)
        {
            var l = left[i];
            var r = scalarRight ? right[0] : right[i];
            // Missing on either side yields MISSING for that slot and skips both the kind and zero
            // checks, so [missing] / 0 gives [MISSING].
            if (DateBagTextValues.IsMissing(l) || DateBagTextValues.IsMissing(r)) result[i] = DateBagTextValues.Missing();
            else
            {
                if (l.Kind != ValueKind.Decimal || r.Kind != ValueKind.Decimal)
                    return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_divide", "a non-numeric element (bag_divide requires numeric elements)"));
                // A zero divisor at any position aborts the whole operation; no partial bag is
                // returned.
                if (r.AsDecimal == 0m)
                    return EngineResult<Value>.Fail(new EngineError("E3005-DIV-BY-ZERO", ErrorSeverity.Error,
                        new Dictionary<string, object> { ["expression"] = "bag_divide" }, "leibniz.datebagtext"));
                result[i] = DateBagTextValues.DecimalValue(l.AsDecimal / r.AsDecimal);
            }
        }
        return EngineResult<Value>.Ok(Value.Bag(result));
    }

    /// <summary>
    /// Shared body for ADD, SUB and MULTIPLY: it pairs left[i] with right[i], or with the scalar,
    /// and applies op to the two decimals. For example, [1, 2, missing] with scalar 5 under ADD
    /// gives [6, 7, MISSING].
    /// </summary>
    private static EngineResult<Value> ElementWise(IReadOnlyList<Value> args, string fn, Func<decimal, decimal, decimal> op)
    {
        if (!DateBagTextValues.TryReadBag(args[0], fn, "bag", out var left, out var err)) return EngineResult<Value>.Fail(err!);
        var scalarRight = args[1].Kind != ValueKind.Bag;
        // A scalar right operand becomes a one-element array that every position reuses, so
        // left-bag length alone sets the result length.
        var right = scalarRight ? new[] { args[1] } : args[1].AsBag;
        if (!scalarRight && right.Count != left.Count)
            return EngineResult<Value>.Fail(DateBagTextErrors.Dimension($"{fn}: length mismatch ({left.Count} vs {right.Count})"));
        var result = new Value[left.Count];
        for (var i = 0; i < left.Count; i++)
        {
            var l = left[i];
            var r = scalarRight ? right[0] : right[i];
            // Missing propagates per slot before any kind check, so a non-numeric partner of a
            // missing value does not raise an error.
            if (DateBagTextValues.IsMissing(l) || DateBagTextValues.IsMissing(r)) result[i] = DateBagTextValues.Missing();
            else
            {
                if (l.Kind != ValueKind.Decimal || r.Kind != ValueKind.Decimal)
                    return EngineResult<Value>.Fail(DateBagTextErrors.Domain(fn, $"a non-numeric element ({fn} requires numeric elements)"));
                result[i] = DateBagTextValues.DecimalValue(op(l.AsDecimal, r.AsDecimal));
            }
        }
        return EngineResult<Value>.Ok(Value.Bag(result));
    }

    // ----- platform verbs ----------------------------------------------------------------------------

    /// <summary>bag.REVERSE(bag) — the elements in reverse order.</summary>
    public static EngineResult<Value> BagReverse(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_reverse", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        // Builds a new reversed array; the input list is left in its original order.
        return EngineResult<Value>.Ok(Value.Bag(items.Reverse().ToArray()));
    }

    /// <summary>bag.DISTINCT(bag) — first-occurrence dedup (kind+lexical equality).</summary>
    public static EngineResult<Value> BagDistinct(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_distinct", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        // Elements are deduplicated by a string key, which combines the element kind with its text
        // rendering from ValueToString. Decimal 1 and Text "1" therefore stay distinct.
        var seen = new HashSet<string>();
        var output = new List<Value>();
        foreach (var item in items)
        {
            // Because System.Decimal keeps its scale, 1 and 1.00 render differently and both
            // survive; a nested bag's key is built from its elements' keys.
            var key = ValueKey(item);
            // HashSet.Add returns false for a key already seen, so only the first occurrence is
            // kept and the original order holds.
            if (seen.Add(key)) output.Add(item);
        }
        return EngineResult<Value>.Ok(Value.Bag(output));
    }

    /// <summary>bag.SORT(bag) — ascending element sort (Num; Date by instant; Text by ordinal code-unit), missing last.</summary>
    public static EngineResult<Value> BagSort(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_sort", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        // An empty bag sorts to a new empty bag before the lead element is read.
        if (items.Count == 0) return EngineResult<Value>.Ok(Value.Bag(Array.Empty<Value>()));
        // The first element picks the sort domain. If it is itself missing, its kind matches no
        // branch and the call ends in the unsupported-kind error below.
        var lead = items[0];
        if (lead.Kind == ValueKind.Date)
        {
            foreach (var item in items)
                if (item.Kind != ValueKind.Date && !DateBagTextValues.IsMissing(item))
                    return EngineResult<Value>.Fail(DateBagTextErrors.CrossDomainCoercion("Date", item.Kind.ToString(), "bag.SORT"));
            // Sorting by IsMissing first (false before true) puts missing elements last; the
            // second key then orders the Date instants, with missing entries given a default
            // placeholder.
            return EngineResult<Value>.Ok(Value.Bag(items.OrderBy(v => DateBagTextValues.IsMissing(v)).ThenBy(v => DateBagTextValues.IsMissing(v) ? default : v.AsDate).ToArray()));
        }
        if (lead.Kind == ValueKind.Decimal)
        {
            foreach (var item in items)
                if (item.Kind != ValueKind.Decimal && !DateBagTextValues.IsMissing(item))
                    return EngineResult<Value>.Fail(DateBagTextErrors.CrossDomainCoercion("Num", item.Kind.ToString(), "bag.SORT"));
            // Missing elements are keyed as decimal.MaxValue, which places them after every
            // smaller number.
            return EngineResult<Value>.Ok(Value.Bag(items.OrderBy(v => DateBagTextValues.IsMissing(v) ? decimal.MaxValue : v.AsDecimal).ToArray()));
        }
        if (lead.Kind == ValueKind.Text)
        {
            foreach (var item in items)
                if (item.Kind != ValueKind.Text && !DateBagTextValues.IsMissing(item))
                    return EngineResult<Value>.Fail(DateBagTextErrors.CrossDomainCoercion("Text", item.Kind.ToString(), "bag.SORT"));
            // Text uses the same missing-last first key, then ordinal comparison, so "B" sorts
            // before "a" because uppercase letters have lower code units.
            return EngineResult<Value>.Ok(Value.Bag(items.OrderBy(v => DateBagTextValues.IsMissing(v)).ThenBy(v => DateBagTextValues.IsMissing(v) ? "" : v.AsText, StringComparer.Ordinal).ToArray()));
        }
        // Bool, Duration and Bag lead elements reach this error, as does a missing lead element.
        return EngineResult<Value>.Fail(DateBagTextErrors.Domain("bag_sort", $"a {lead.Kind} element (bag.SORT supports Num, Date, or Text elements)"));
    }

    /// <summary>bag.SIMILAR(bag, other) — same-length AND per-position kind match.</summary>
    public static EngineResult<Value> BagSimilar(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_similar", "bag", out var left, out var errL)) return EngineResult<Value>.Fail(errL!);
        if (!DateBagTextValues.TryReadBag(args[1], "bag_similar", "other", out var right, out var errR)) return EngineResult<Value>.Fail(errR!);
        // Bags of different lengths are reported as not similar (false) rather than as an error.
        if (left.Count != right.Count) return EngineResult<Value>.Ok(DateBagTextValues.BoolValue(false));
        // Only the element kinds are compared, not their values, so two nested bags match at a
        // position whatever their contents.
        for (var i = 0; i < left.Count; i++) if (left[i].Kind != right[i].Kind) return EngineResult<Value>.Ok(DateBagTextValues.BoolValue(false));
        return EngineResult<Value>.Ok(DateBagTextValues.BoolValue(true));
    }

    /// <summary>bag.ASLIST(bag) — the bracketed rendering.</summary>
    public static EngineResult<Value> BagAsList(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "bag_as_list", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        // Each element is rendered by ValueToString. Text is wrapped in double quotes, Bool
        // becomes TRUE or FALSE, Date uses an ISO-like form with its offset, missing becomes
        // MISSING, and a nested bag becomes "[Bag]".
        var rendered = items.Select(ValueToString);
        // Joining with ", " inside brackets gives, for [1, "a", TRUE], the text [1, "a", TRUE]; an
        // empty bag renders as [].
        return EngineResult<Value>.Ok(DateBagTextValues.TextValue("[" + string.Join(", ", rendered) + "]"));
    }

    // Canonical text rendering of a scalar.
    private static string ValueToString(Value v) => v.Kind switch
    {
        ValueKind.Decimal => v.AsDecimal.ToString(CultureInfo.InvariantCulture),
        ValueKind.Text => "\"" + v.AsText + "\"",
        ValueKind.Bool => v.AsBool ? "TRUE" : "FALSE",
        ValueKind.Date => v.AsDate.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
        ValueKind.Duration => v.AsDuration.ToString(),
        ValueKind.Missing => "MISSING",
        ValueKind.Bag => "[Bag]",
        _ => v.Kind.ToString(),
    };

    /// <summary>
    /// Nested bags render as "[Bag]", so a bag's key lists its elements' keys instead, and two
    /// different nested bags stay apart in DISTINCT.
    /// </summary>
    private static string ValueKey(Value v) =>
        v.Kind == ValueKind.Bag ? $"{v.Kind}:[{string.Join(", ", v.AsBag.Select(ValueKey))}]" : $"{v.Kind}:{ValueToString(v)}";
}
