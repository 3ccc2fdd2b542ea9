/*
 * Computes paired statistics from two equal-length bags: sample and population covariance, Pearson
 * r and its square, Spearman rho and Kendall tau-b. Every public entry reads its inputs through
 * ReadPair, which rejects bags of different lengths with a dimension error and bags that are too
 * short with a domain error. Pearson r, r squared and Spearman rho share TryPearson, and Spearman
 * passes it the average ranks from Ranks instead of the raw values. Kendall tau counts pairs
 * directly and uses TiedPairs for its tie correction.
 */
namespace Meldero.Engine.Leibniz.Statistics;

/// <summary>
/// Two-column correlation and covariance (SPSS Correlate module). Bivariate, so they need one
/// row per observation and cannot vectorize; expected call shape is EXTEND over a single source
/// whose two columns are bags, e.g.
/// `=EXTEND(D, "r", pearson_r(SummarizedResult1, SummarizedResult2))`. Rank-based tau is O(n²).
/// </summary>
internal static class TwoVariable
{
    /// <summary>
    /// The sample covariance divides by n−1, so at least two pairs are needed.
    /// </summary>
    public static EngineResult<Value> CovarianceS(IReadOnlyList<Value> args) =>
        Covariance(args, "covariance_s", sample: true, minN: 2);

    /// <summary>
    /// The population covariance divides by n, so a single pair is accepted and gives 0.
    /// </summary>
    public static EngineResult<Value> CovarianceP(IReadOnlyList<Value> args) =>
        Covariance(args, "covariance_p", sample: false, minN: 1);

    public static EngineResult<Value> PearsonR(IReadOnlyList<Value> args)
    {
        if (!ReadPair(args, "pearson_r", 2, out var x, out var y, out var error))
            return EngineResult<Value>.Fail(error!);
        if (!TryPearson(x, y, "pearson_r", out var r, out error))
            return EngineResult<Value>.Fail(error!);
        return StatisticsValues.Scalar(r, "pearson_r");
    }

    public static EngineResult<Value> RSquared(IReadOnlyList<Value> args)
    {
        if (!ReadPair(args, "r_squared", 2, out var x, out var y, out var error))
            return EngineResult<Value>.Fail(error!);
        if (!TryPearson(x, y, "r_squared", out var r, out error))
            return EngineResult<Value>.Fail(error!);
        return StatisticsValues.Scalar(r * r, "r_squared");
    }

    public static EngineResult<Value> SpearmanRho(IReadOnlyList<Value> args)
    {
        if (!ReadPair(args, "spearman_rho", 2, out var x, out var y, out var error))
            return EngineResult<Value>.Fail(error!);
        // Spearman rho is Pearson r computed on the average ranks, so tied values pull toward
        // their shared mean rank.
        var rx = Ranks(x);
        var ry = Ranks(y);
        if (!TryPearson(rx, ry, "spearman_rho", out var rho, out error))
            return EngineResult<Value>.Fail(error!);
        return StatisticsValues.Scalar(rho, "spearman_rho");
    }

    /// <summary>Kendall's tau-b with the standard tie correction. O(n²).</summary>
    public static EngineResult<Value> KendallTau(IReadOnlyList<Value> args)
    {
        if (!ReadPair(args, "kendall_tau", 2, out var x, out var y, out var error))
            return EngineResult<Value>.Fail(error!);

        var n = x.Length;
        long concordant = 0, discordant = 0;
        for (var i = 0; i < n; i++)
        {
            for (var j = i + 1; j < n; j++)
            {
                // A pair is concordant when both columns move in the same direction; a tie in
                // either column makes the product zero, and such a pair counts as neither
                // concordant nor discordant.
                var dx = x[i] - x[j];
                var dy = y[i] - y[j];
                var product = dx * dy;
                if (product > 0) concordant++;
                else if (product < 0) discordant++;
            }
        }

        // Worked example: x=[1,2,3] and y=[1,3,2] give 2 concordant pairs, 1 discordant pair and 3
        // pairs in total with no ties, so tau is (2−1)/3 ≈ 0.333.
        var pairs = (double)n * (n - 1) / 2.0;
        var tiedX = TiedPairs(x);
        var tiedY = TiedPairs(y);
        // Each factor removes the pairs tied within one column; the denominator is zero when
        // either column has every value equal.
        var denom = Math.Sqrt((pairs - tiedX) * (pairs - tiedY));
        if (denom == 0)
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("kendall_tau", "a column is constant (all values tied)"));

        return StatisticsValues.Scalar((concordant - discordant) / denom, "kendall_tau");
    }

    /// <summary>Core Pearson r; fails on a constant column.</summary>
    public static bool TryPearson(double[] x, double[] y, string function, out double r, out EngineError? error)
    {
        var meanX = Descriptive.MeanOf(x);
        var meanY = Descriptive.MeanOf(y);
        double sxy = 0, sxx = 0, syy = 0;
        for (var i = 0; i < x.Length; i++)
        {
            var dx = x[i] - meanX;
            var dy = y[i] - meanY;
            sxy += dx * dy;
            sxx += dx * dx;
            syy += dy * dy;
        }

        // The sums of squares are tested for exact zero; on failure r is set to 0 so the out
        // parameter is still assigned.
        if (sxx == 0 || syy == 0)
        {
            r = 0;
            error = StatisticsErrors.Domain(function, "a column is constant (zero variance)");
            return false;
        }

        r = sxy / Math.Sqrt(sxx * syy);
        error = null;
        return true;
    }

    /// <summary>Average (1-based) ranks, ties share their mean rank.</summary>
    public static double[] Ranks(double[] x)
    {
        var n = x.Length;
        var order = Enumerable.Range(0, n).ToArray();
        // The indices are sorted by their values, so order[k] is the position of the k-th smallest
        // value.
        Array.Sort(order, (a, b) => x[a].CompareTo(x[b]));
        var ranks = new double[n];
        var i = 0;
        while (i < n)
        {
            var j = i;
            // This scan extends j across the run of values equal to the value at sorted position
            // i.
            while (j + 1 < n && x[order[j + 1]] == x[order[i]])
                j++;
            // A tied run shares the mean of its 1-based positions; for example [10,20,20,30] gives
            // [1,2.5,2.5,4].
            var avgRank = (i + 1 + (j + 1)) / 2.0;
            for (var k = i; k <= j; k++)
                ranks[order[k]] = avgRank;
            i = j + 1;
        }

        return ranks;
    }

    private static EngineResult<Value> Covariance(IReadOnlyList<Value> args, string name, bool sample, int minN)
    {
        if (!ReadPair(args, name, minN, out var x, out var y, out var error))
            return EngineResult<Value>.Fail(error!);
        var meanX = Descriptive.MeanOf(x);
        var meanY = Descriptive.MeanOf(y);
        double sxy = 0;
        for (var i = 0; i < x.Length; i++)
            sxy += (x[i] - meanX) * (y[i] - meanY);
        // The divisor is n−1 for the sample covariance and n for the population covariance;
        // ReadPair's minimum keeps both divisors nonzero.
        return StatisticsValues.Scalar(sxy / (sample ? x.Length - 1 : x.Length), name);
    }

    private static double TiedPairs(double[] x)
    {
        // Counts how many times each distinct value occurs.
        var counts = new Dictionary<double, int>();
        foreach (var v in x)
            counts[v] = counts.TryGetValue(v, out var c) ? c + 1 : 1;
        double tied = 0;
        // A value occurring c times forms c(c−1)/2 tied pairs; for example [5,5,5,7] gives 3.
        foreach (var c in counts.Values)
            tied += (double)c * (c - 1) / 2.0;
        return tied;
    }

    private static bool ReadPair(IReadOnlyList<Value> args, string function, int minN,
        out double[] x, out double[] y, out EngineError? error)
    {
        x = Array.Empty<double>();
        y = Array.Empty<double>();
        if (!StatisticsValues.TryReadBag(args[0], function, out x, out error))
            return false;
        if (!StatisticsValues.TryReadBag(args[1], function, out y, out error))
            return false;
        // The length check comes before the minimum-size check, so mismatched bags report a
        // dimension error even when they are also short.
        if (x.Length != y.Length)
        {
            error = StatisticsErrors.Dimension($"{function}: bags have lengths {x.Length} and {y.Length}");
            return false;
        }

        if (x.Length < minN)
        {
            error = StatisticsErrors.Domain(function, $"needs at least {minN} paired values");
            return false;
        }

        error = null;
        return true;
    }
}
