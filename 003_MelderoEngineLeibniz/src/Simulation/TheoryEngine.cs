/*
 * Computes exact theoretical distributions for a sampling experiment as integer counts over one
 * grand total, using BigInteger so no rounding occurs until counts become ratios. Compute builds
 * an integer-weight device from the spec, derives a count distribution for the main quantity and,
 * if an event is given, for the event's quantity. It then turns these into per-outcome
 * probabilities and a tail probability. With replacement, sums and means come from repeated
 * convolution, target counts from a two-symbol convolution, and max/min from differences of
 * cumulative powers. Without replacement only the target count has a closed form, the
 * hypergeometric one; other cases return null plus a reason string.
 */
using System.Numerics;

namespace Meldero.Engine.Leibniz.Simulation;

internal static class TheoryEngine
{
    public static TheoryResult Compute(ExperimentSpec spec)
    {
        var device = BuildDevice(spec);
        var d = spec.DrawsPerTrial;
        // Weighted categorical sampling is treated as with replacement whatever the
        // WithReplacement flag says.
        var withReplacement = spec.Kind == SamplerKind.WeightedCategorical || spec.WithReplacement;

        // Reason recorded only for the FIRST failure (drives the unavailability caption when both fail).
        var mainPmf = DerivedPmf(spec.Derived, spec.TargetLabel, device, d, withReplacement, out var mainReason);
        var mainOutcomes = mainPmf is { } main ? ToOutcomes(main) : (IReadOnlyList<TheoryOutcome>)[];

        var hasEventTheory = false;
        TheoryProbability? eventTheory = null;
        string? eventReason = null;
        // The event's distribution uses the same device, draw count and replacement mode as the
        // main one, only with its own quantity and target label.
        if (spec.Event is { } evt && DerivedPmf(evt.Quantity, evt.TargetLabel, device, d, withReplacement, out eventReason) is { } eventPmf)
        {
            eventTheory = TailSum(eventPmf, evt.Op, evt.Constant);
            hasEventTheory = true;
        }

        // If the main distribution failed, its reason is kept even when the event also failed; the
        // event's reason is reported only when the main one succeeded and a requested event had no
        // closed form.
        string? reason = mainPmf is null
            ? mainReason
            : (spec.Event is not null && !hasEventTheory ? eventReason : null);

        return new TheoryResult(mainPmf is not null, mainOutcomes, hasEventTheory, eventTheory, reason);
    }

    private static CountPmf? DerivedPmf(DerivedQuantity quantity, string? target, Device device, int d, bool withReplacement, out string? reason)
    {
        reason = null;
        // With a single draw, replacement makes no difference, so every quantity gets a
        // distribution here, including those that have no multi-draw closed form.
        if (d == 1)
            return SingleDrawPmf(quantity, target, device);
        if (withReplacement)
        {
            switch (quantity)
            {
                case DerivedQuantity.Sum:
                    return SumConvolution(device, d);
                case DerivedQuantity.Mean:
                    // The mean reuses the sum distribution with each key divided by d; the grand
                    // total stays Total^d, e.g. d=2 turns sum 3 into mean 1.5.
                    return DivideValues(SumConvolution(device, d), d);
                case DerivedQuantity.CountOfTarget:
                    return CountConvolution(device, target, d, out reason);
                case DerivedQuantity.Max:
                    return ExtremePmf(device, d, max: true);
                case DerivedQuantity.Min:
                    return ExtremePmf(device, d, max: false);
                default:
                    reason = $"{quantity} of {d} draws has no closed form (simulation only)";
                    return null;
            }
        }

        if (quantity == DerivedQuantity.CountOfTarget)
            return Hypergeometric(device, target, d, out reason);
        reason = $"{quantity} without replacement (d={d}) has no closed form (simulation only)";
        return null;
    }

    private static CountPmf SingleDrawPmf(DerivedQuantity quantity, string? target, Device device)
    {
        var counts = new Dictionary<decimal, BigInteger>();
        foreach (var (label, value, weight) in device.Items)
        {
            // One draw has range 0, CountOfTarget is a 0/1 indicator on the exact label, and every
            // other quantity takes the item's own value.
            var key = quantity switch
            {
                DerivedQuantity.CountOfTarget => string.Equals(label, target, StringComparison.Ordinal) ? 1m : 0m,
                DerivedQuantity.Range => 0m,
                _ => value
            };
            Accumulate(counts, key, weight);
        }

        return new CountPmf(counts, device.Total);
    }

    private static CountPmf SumConvolution(Device device, int d)
    {
        // Starting from sum 0 with count 1, each round multiplies in every distinct value's
        // weight. For values 1 and 2 of weight 1 and d=2, this gives {2:1, 3:2, 4:1} over Total^d
        // = 4.
        var counts = new Dictionary<decimal, BigInteger> { [decimal.Zero] = BigInteger.One };
        for (var draw = 0; draw < d; draw++)
        {
            var next = new Dictionary<decimal, BigInteger>(counts.Count * device.ValueWeights.Count);
            foreach (var (value, weight) in counts)
            foreach (var (label, labelWeight) in device.ValueWeights)
                Accumulate(next, value + label, weight * labelWeight);

            counts = next;
        }

        return new CountPmf(counts, BigInteger.Pow(device.Total, d));
    }

    private static CountPmf DivideValues(CountPmf sum, int d)
    {
        var counts = new Dictionary<decimal, BigInteger>(sum.Counts.Count);
        foreach (var (value, weight) in sum.Counts)
            Accumulate(counts, value / d, weight);
        return new CountPmf(counts, sum.GrandTotal);
    }

    private static CountPmf? CountConvolution(Device device, string? target, int d, out string? reason)
    {
        if (!TryTargetWeight(device, target, out var targetWeight, out reason))
            return null;

        var nonTarget = device.Total - targetWeight;
        (decimal Value, BigInteger Weight)[] symbol = [(decimal.One, targetWeight), (decimal.Zero, nonTarget)];
        var counts = new Dictionary<decimal, BigInteger> { [decimal.Zero] = BigInteger.One };
        for (var draw = 0; draw < d; draw++)
        {
            var next = new Dictionary<decimal, BigInteger>();
            foreach (var (tally, weight) in counts)
            foreach (var (value, labelWeight) in symbol)
            {
                // A device made only of target (or only non-target) items has one zero-weight
                // symbol, which is skipped.
                if (labelWeight.IsZero)
                    continue;
                Accumulate(next, tally + value, weight * labelWeight);
            }

            counts = next;
        }

        return new CountPmf(counts, BigInteger.Pow(device.Total, d));
    }

    private static CountPmf ExtremePmf(Device device, int d, bool max)
    {
        var ordered = device.ValueWeights.OrderBy(vw => vw.Value).ToList();
        var counts = new Dictionary<decimal, BigInteger>(ordered.Count);
        var n = BigInteger.Pow(device.Total, d);
        if (max)
        {
            var cumulative = BigInteger.Zero;
            foreach (var (value, weight) in ordered)
            {
                var next = cumulative + weight;
                // Tuples whose maximum is this value equal the tuples with every draw at or below
                // it minus those with every draw strictly below. With values 1 and 2 of weight 1
                // and d=2: value 1 gets 1^2-0=1, value 2 gets 2^2-1^2=3, total 4.
                var mass = BigInteger.Pow(next, d) - BigInteger.Pow(cumulative, d);
                Accumulate(counts, value, mass);
                cumulative = next;
            }
        }
        else
        {
            var above = BigInteger.Zero;
            // For the minimum the walk runs from the largest value down, so each mass is the
            // tuples all at or above the value minus those all strictly above.
            for (var k = ordered.Count - 1; k >= 0; k--)
            {
                var (value, weight) = ordered[k];
                var next = above + weight;
                var mass = BigInteger.Pow(next, d) - BigInteger.Pow(above, d);
                Accumulate(counts, value, mass);
                above = next;
            }
        }

        return new CountPmf(counts, n);
    }

    private static CountPmf? Hypergeometric(Device device, string? target, int d, out string? reason)
    {
        if (!TryTargetWeight(device, target, out var wStar, out reason))
            return null;

        var n = device.Total;
        // The weights are used as item counts here and narrowed to int for Choose.
        var t = (int)wStar;
        var nonTarget = (int)(n - wStar);
        // Without replacement the outcomes are unordered sets of d items, so the grand total is
        // C(n, d), not n^d.
        var grand = Choose((int)n, d);
        var counts = new Dictionary<decimal, BigInteger>();
        // k runs over the feasible target counts only. For n=5, t=2, d=4: nonTarget=3, so k is 1
        // or 2, giving C(2,1)C(3,3)=2 and C(2,2)C(3,2)=3, which total C(5,4)=5.
        for (var k = Math.Max(0, d - nonTarget); k <= Math.Min(d, t); k++)
        {
            var mass = Choose(t, k) * Choose(nonTarget, d - k);
            Accumulate(counts, k, mass);
        }

        return new CountPmf(counts, grand);
    }

    /// P(derived {op} constant) as the exact big-rational sum over the count grid; empty tail is
    /// the legitimate 0/1.
    private static TheoryProbability TailSum(CountPmf pmf, ComparisonOp op, decimal constant)
    {
        var tail = BigInteger.Zero;
        foreach (var (value, count) in pmf.Counts)
            if (Compare(value, op, constant))
                tail += count;
        return TheoryProbability.FromRatio(tail, pmf.GrandTotal);
    }

    /// <summary>
    /// An unrecognised operator matches no value, so the tail sum for it is zero.
    /// </summary>
    public static bool Compare(decimal x, ComparisonOp op, decimal c) => op switch
    {
        ComparisonOp.GreaterOrEqual => x >= c,
        ComparisonOp.Greater => x > c,
        ComparisonOp.Equal => x == c,
        ComparisonOp.LessOrEqual => x <= c,
        ComparisonOp.Less => x < c,
        ComparisonOp.NotEqual => x != c,
        _ => false
    };

    /// Ascending, zero-mass outcomes dropped; grand-total exact so Σ mass = 1.
    private static IReadOnlyList<TheoryOutcome> ToOutcomes(CountPmf pmf) =>
        pmf.Counts.OrderBy(kv => kv.Key)
                .Select(kv => new TheoryOutcome(kv.Key, TheoryProbability.FromRatio(kv.Value, pmf.GrandTotal)))
                .ToList();

    /// The integer-weight device both models share. Spinner: each category's weight is promoted
    /// to an integer by scaling with 10^(max decimal places), so the model is exact rational weights.
    /// Urn: counts divided by the grand total.
    private static Device BuildDevice(ExperimentSpec spec)
    {
        var items = new List<(string Label, decimal Value, BigInteger Weight)>();
        BigInteger grand;
        if (spec.Kind == SamplerKind.WeightedCategorical)
        {
            // All weights are scaled to the largest scale among the categories, so their ratios
            // stay exact.
            var maxPlaces = 0;
            foreach (var c in spec.Categories)
                maxPlaces = Math.Max(maxPlaces, DecimalPlaces(c.Weight));
            foreach (var c in spec.Categories)
            {
                var (mantissa, placesOfWeight) = DecimalParts(c.Weight);
                // For weights 0.25 and 0.5, maxPlaces is 2; 0.25 becomes 25 and 0.5 becomes
                // 5*10=50, keeping the 1:2 ratio.
                var weight = mantissa * BigInteger.Pow(10, maxPlaces - placesOfWeight);
                items.Add((c.Label, c.Value, weight));
            }
        }
        else
        {
            foreach (var item in spec.UrnItems)
                items.Add((item.Label, item.Value, item.Count));
        }

        grand = BigInteger.Zero;
        foreach (var item in items)
            grand += item.Weight;

        // Items that share a value are merged so the convolutions loop over distinct values only,
        // while Items keeps the labels for target lookups.
        var valueWeights = new Dictionary<decimal, BigInteger>();
        foreach (var (_, value, weight) in items)
            Accumulate(valueWeights, value, weight);

        return new Device(valueWeights.Select(kv => (kv.Key, kv.Value)).ToList(), items, grand);
    }

    /// Σ weight over items whose label exactly equals the target (null/absent labels are not
    /// zero theory — they are ill-posed: no closed form).
    private static bool TryTargetWeight(Device device, string? target, out BigInteger weight, out string? reason)
    {
        weight = BigInteger.Zero;
        reason = null;
        // A null or empty target yields no distribution rather than a zero count.
        if (string.IsNullOrEmpty(target))
        {
            reason = "CountOfTarget requires a target label";
            return false;
        }

        var found = false;
        // Every item carrying the target label contributes, so duplicate labels add their weights.
        foreach (var (label, _, itemWeight) in device.Items)
        {
            if (!string.Equals(label, target, StringComparison.Ordinal))
                continue;
            weight += itemWeight;
            found = true;
        }

        if (!found)
        {
            reason = $"target label '{target}' is not present in the device";
            return false;
        }

        return true;
    }

    private static BigInteger Choose(int n, int r)
    {
        if (r < 0 || r > n)
            return BigInteger.Zero;
        // The symmetry C(n, r) = C(n, n-r) shortens the loop.
        r = Math.Min(r, n - r);
        var result = BigInteger.One;
        for (var i = 1; i <= r; i++)
            result = result * (n - r + i) / i;
        return result;
    }

    private static void Accumulate(Dictionary<decimal, BigInteger> map, decimal key, BigInteger weight)
    {
        // Zero weights are never stored, so zero-mass outcomes never appear in a distribution or
        // in the outcome list.
        if (weight.IsZero)
            return;
        map[key] = map.TryGetValue(key, out var existing) ? existing + weight : weight;
    }

    /// <summary>
    /// The scale is held in bits 16 to 23 of the flags word returned by GetBits.
    /// </summary>
    private static int DecimalPlaces(decimal d) => (decimal.GetBits(d)[3] >> 16) & 0x7F;

    /// d as mantissa/10^scale, the mantissa assembled from the three 32-bit words and signed
    /// from the sign bit.
    private static (BigInteger Mantissa, int Scale) DecimalParts(decimal d)
    {
        var bits = decimal.GetBits(d);
        var scale = (bits[3] >> 16) & 0x7F;
        // The uint casts stop sign extension when the three 32-bit words are joined into the
        // 96-bit magnitude.
        BigInteger m = (uint)bits[0] | ((BigInteger)(uint)bits[1] << 32) | ((BigInteger)(uint)bits[2] << 64);
        if ((bits[3] & unchecked((int)0x80000000)) != 0)
            m = -m;
        return (m, scale);
    }

    /// <summary>
    /// ValueWeights holds the merged weight per distinct value, Items holds the per-label weights,
    /// and Total is the sum of all weights.
    /// </summary>
    private readonly record struct Device(
        IReadOnlyList<(decimal Value, BigInteger Weight)> ValueWeights,
        IReadOnlyList<(string Label, decimal Value, BigInteger Weight)> Items,
        BigInteger Total);

    /// <summary>
    /// Each outcome's probability is its count divided by GrandTotal, and the counts add up to
    /// GrandTotal.
    /// </summary>
    private readonly record struct CountPmf(IReadOnlyDictionary<decimal, BigInteger> Counts, BigInteger GrandTotal);
}
