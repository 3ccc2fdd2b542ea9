namespace Meldero.Engine.Spreadsheet.Charts;

/// <summary>
/// Resolves a <see cref="HistogramOptions"/> against a concrete dataset, producing the actual bins a
/// histogram is computed from. Bin boundaries depend on the data's minimum and maximum.
/// </summary>
internal static class HistogramBinResolver
{
    /// <summary>
    /// Resolves bins from the dataset's actual range. A degenerate single-value dataset (<c>min==max</c>)
    /// collapses to one bin spanning that value regardless of mode. An empty dataset has no bins.</summary>
    public static IReadOnlyList<HistogramBin> Resolve(IReadOnlyList<decimal> data, HistogramOptions options)
    {
        // Returned before the min/max scan, which reads the first element.
        if (data.Count == 0)
        {
            return [];
        }

        decimal min = data[0], max = data[0];
        foreach (var value in data)
        {
            if (value < min)
            {
                min = value;
            }

            if (value > max)
            {
                max = value;
            }
        }

        // Handled first because an equal-width bin over a zero range has zero width and would not
        // give strictly increasing edges.
        if (min == max)
        {
            return [new HistogramBin(min, max, data.Count)];
        }

        // The null-forgiving reads depend on the factories having set the matching field for each
        // mode; any other mode falls back to Sturges.
        return options.Mode switch
        {
            HistogramBinMode.Count => EqualWidthBins(data, min, max, options.BinCount!.Value),
            HistogramBinMode.Width => FixedWidthBins(data, min, max, options.BinWidth!.Value),
            _ => EqualWidthBins(data, min, max, SturgesBinCount(data.Count)),
        };
    }

    /// <summary>
    /// Sturges' rule, <c>ceil(log2(N)) + 1</c>, floored at 1.</summary>
    private static int SturgesBinCount(int n)
    {
        if (n <= 1)
        {
            return 1;
        }

        // For example, 100 points: log2(100) is about 6.64, ceil gives 7, plus 1 is 8 bins.
        var binCount = (int)Math.Ceiling(Math.Log2(n)) + 1;
        return Math.Max(1, binCount);
    }

    /// <summary>
    /// Exactly <paramref name="binCount"/> equal-width bins spanning <c>[min, max]</c>, each left-closed
    /// except the last, which is closed on both ends so the maximum lands inside a bin.</summary>
    private static IReadOnlyList<HistogramBin> EqualWidthBins(
        IReadOnlyList<decimal> data, decimal min, decimal max, int binCount)
    {
        // Decimal division may round the width, so the last edge is set to max directly below
        // rather than computed.
        var width = (max - min) / binCount;
        var edges = new decimal[binCount + 1];
        edges[0] = min;
        for (var i = 1; i < binCount; i++)
        {
            edges[i] = min + (width * i);
        }

        // Setting the top edge exactly to max keeps the maximum inside the last closed bin despite
        // any rounding in the width.
        edges[binCount] = max;
        return CountInto(data, edges);
    }

    /// <summary>
    /// Bins of a fixed <paramref name="width"/> starting at <paramref name="min"/> — the count follows
    /// from the range and the width (the last bin may extend past <paramref name="max"/> if the
    /// range isn't an exact multiple of <paramref name="width"/>).</summary>
    private static IReadOnlyList<HistogramBin> FixedWidthBins(
        IReadOnlyList<decimal> data, decimal min, decimal max, decimal width)
    {
        // For example, min 0, max 10, width 3: ceil(3.33) is 4 bins with edges 0, 3, 6, 9, 12,
        // past max.
        var binCount = (int)decimal.Ceiling((max - min) / width);
        // Only a guard; with min < max and a positive width the ceiling is already at least 1.
        binCount = Math.Max(binCount, 1);

        var edges = new decimal[binCount + 1];
        for (var i = 0; i <= binCount; i++)
        {
            edges[i] = min + (width * i);
        }

        return CountInto(data, edges);
    }

    /// <summary>
    /// Counts <paramref name="data"/>'s values into the given sorted, strictly increasing
    /// <paramref name="edges"/> bins, left-closed except the last bin (which is closed on both ends so a
    /// maximum-value point is never dropped).</summary>
    private static IReadOnlyList<HistogramBin> CountInto(IReadOnlyList<decimal> data, decimal[] edges)
    {
        var binCount = edges.Length - 1;
        var counts = new int[binCount];

        foreach (var value in data)
        {
            // Values outside the outer edges are skipped rather than counted into an end bin.
            if (value < edges[0] || value > edges[binCount])
            {
                continue;
            }

            var binIndex = FindBin(edges, value, binCount);
            counts[binIndex]++;
        }

        var result = new HistogramBin[binCount];
        for (var i = 0; i < binCount; i++)
        {
            result[i] = new HistogramBin(edges[i], edges[i + 1], counts[i]);
        }

        return result;
    }

    /// <summary>
    /// The index of the bin containing <paramref name="value"/> — linear scan. Matches the
    /// last-bin-closed convention <see cref="CountInto"/> uses.</summary>
    private static int FindBin(decimal[] edges, decimal value, int binCount)
    {
        for (var i = 0; i < binCount; i++)
        {
            var isLast = i == binCount - 1;
            if (value >= edges[i] && (value < edges[i + 1] || (isLast && value <= edges[i + 1])))
            {
                return i;
            }
        }

        // Reached only if no bin matched, which the range check in CountInto should prevent; it
        // falls into the last bin.
        return binCount - 1;
    }
}

/// <summary>
/// One resolved histogram bin: <c>[Lower, Upper)</c>, except the last bin, which is closed on both
/// ends so the maximum lands inside a bin.
/// </summary>
public readonly struct HistogramBin(decimal lower, decimal upper, int count)
{
    /// <summary>
    /// Lower.</summary>
    public decimal Lower { get; } = lower;

    /// <summary>
    /// Upper.</summary>
    public decimal Upper { get; } = upper;

    /// <summary>
    /// Count.</summary>
    public int Count { get; } = count;
}
