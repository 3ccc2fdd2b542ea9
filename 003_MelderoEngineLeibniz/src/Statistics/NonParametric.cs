namespace Meldero.Engine.Leibniz.Statistics;

using NMath = global::MathNet.Numerics.Distributions;

/// <summary>
/// Non-parametric tests + rank correlation: the nonparametric counterparts of the location tests
/// (<c>mannwhitney_u</c>, <c>wilcoxon_sr</c>, <c>kruskal_wallis</c>) plus <c>spearman_rho</c>
/// (Pearson on ranks — it leans on the <see cref="TwoVariable.Ranks"/> primitive). Tie handling
/// throughout is midranks, and the p-values are the normal/chi-square/t large-sample
/// approximations. Optional alpha defaults to 0.05.
/// </summary>
internal static class NonParametric
{
    private const double DefaultAlpha = 0.05;

    /// <summary>
    /// <c>mannwhitney_u(sample_a, sample_b[, alpha])</c> — the Mann-Whitney U test over two
    /// independent samples: <c>U1 = R1 - n(n+1)/2</c> with <c>R1</c> the sum of the pooled midranks
    /// of <c>sample_a</c>, <c>U2 = n·m - U1</c>, and <c>p = 2 * (1 - Φ(z))</c> with
    /// <c>z = (|min(U1, U2) - n·m/2| - 0.5) / sqrt(n·m/(N(N−1)) · ((N³−N)/12 − Σ(t³−t)/12))</c>,
    /// <c>N = n + m</c> — the normal approximation with continuity correction and the tie-corrected
    /// variance.
    /// <para>
    /// Quirks and corner cases:
    /// <list type="bullet">
    /// <item> the result is <c>[min(U1, U2), p, reject, alpha, U1, U2]</c>, so <c>U1 + U2 == n·m</c>; </item>
    /// <item> both bags must be non-empty; zero variance (all values tied) reads a p of 1; </item>
    /// </list>
    /// alpha default <c>0.05</c> (<c>(0,1)</c> required).
    /// </para>
    /// </summary>
    public static EngineResult<Value> MannWhitneyU(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "mannwhitney_u", out var a, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (!StatisticsValues.TryReadBag(args[1], "mannwhitney_u", out var b, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (a.Length < 1 || b.Length < 1)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("mannwhitney_u", "both bags must be non-empty"));
        }

        if (!ReadAlpha(args, 2, "mannwhitney_u", out var alpha, out error)) return EngineResult<Value>.Fail(error!);

        int n = a.Length;
        int m = b.Length;
        double[] pooled = new double[n + m];
        Array.Copy(a, 0, pooled, 0, n);
        Array.Copy(b, 0, pooled, n, m);
        // Ranks are taken over the pooled array with sample_a first, so indices 0..n-1 are
        // sample_a's midranks; the copy order must match the summing loop.
        double[] ranks = TwoVariable.Ranks(pooled);

        double r1 = 0.0;
        for (int i = 0; i < n; i++)
        {
            r1 += ranks[i];
        }

        // Subtracting n(n+1)/2, the smallest possible rank sum for sample_a, gives U1. Example:
        // a={1,2}, b={3,4} gives R1=3, U1=0, U2=4.
        double u = r1 - ((double)n * (n + 1) / 2.0);
        double u2 = ((double)n * m) - u;
        double uMin = Math.Min(u, u2);

        double mean = (double)n * m / 2.0;
        double nm = n + m;
        // Variance uses tie-corrected form n·m/(N(N-1))·((N³-N)/12 - Σ(t³-t)/12); with no ties it
        // reduces to n·m(N+1)/12. Example n=m=2, no ties: 4/12·(60/12)=5/3.
        double tieCorrection = TieCorrection(pooled);
        double sd = Math.Sqrt(((double)n * m / (nm * (nm - 1.0))) *
                               (((nm * nm * nm) - nm) / 12.0 - tieCorrection));
        double p;
        // All pooled values tied makes the bracket (N³-N)/12 - (N³-N)/12 zero, so sd is 0 and p is
        // set to 1 instead of dividing by zero.
        if (sd == 0.0)
        {
            p = 1.0;
        }
        else
        {
            double z = (Math.Abs(uMin - mean) - 0.5) / sd;
            // The 0.5 continuity correction can push z below zero when U sits within 0.5 of its
            // mean; clamping keeps p from exceeding 1 before the Min below.
            z = Math.Max(z, 0.0);
            p = 2.0 * (1.0 - new NMath.Normal(0.0, 1.0).CumulativeDistribution(z));
            p = Math.Min(p, 1.0);
        }

        bool reject = p < alpha;
        return EngineResult<Value>.Ok(Value.Bag(
        [
            StatisticsValues.Real(uMin),
            StatisticsValues.Real(p),
            Value.Bool(reject),
            StatisticsValues.Real(alpha),
            StatisticsValues.Real(u),
            StatisticsValues.Real(u2),
        ]));
    }

    /// <summary>
    /// <c>wilcoxon_sr(values [, alpha])</c> or <c>wilcoxon_sr(values, mu0 [, alpha])</c> — the
    /// Wilcoxon signed-rank test. Zero differences are dropped; |d| ranks are midranks over the
    /// nonzero differences; W+ and W- are the positive- and negative-difference rank sums; the
    /// statistic is the smaller of the two, and <c>p = 2 * (1 - Φ(z))</c> with
    /// <c>z = (|min(W+, W-) - n·(n+1)/4| - 0.5) / sqrt(n·(n+1)·(2n+1)/24)</c> — the normal
    /// approximation with continuity correction and no tie-variance adjustment.
    /// <para>
    /// Quirks and corner cases:
    /// <list type="bullet">
    /// <item> with a <c>mu0</c> bag the differences are <c>values[i] - mu0[i]</c>, equal lengths
    /// required; </item>
    /// <item> all-zero differences (or an empty bag) are an error; </item>
    /// </list>
    /// alpha default <c>0.05</c> (<c>(0,1)</c> required).
    /// </para>
    /// </summary>
    public static EngineResult<Value> WilcoxonSr(IReadOnlyList<Value> args)
    {
        double[] d;
        double alpha;
        EngineError? error;
        // Two leading Bags select the paired form; a Bag followed by a scalar is read as a
        // one-sample call with that scalar taken as alpha.
        if (args.Count >= 2 && args[0].Kind == ValueKind.Bag && args[1].Kind == ValueKind.Bag)
        {
            if (!StatisticsValues.TryReadBag(args[0], "wilcoxon_sr", out var a, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            if (!StatisticsValues.TryReadBag(args[1], "wilcoxon_sr", out var mu0, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            if (a.Length != mu0.Length)
            {
                return EngineResult<Value>.Fail(
                    StatisticsErrors.Dimension(
                        $"wilcoxon_sr: bags have lengths {a.Length} and {mu0.Length}"));
            }

            d = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                d[i] = a[i] - mu0[i];
            }

            if (!ReadAlpha(args, 2, "wilcoxon_sr", out alpha, out error)) return EngineResult<Value>.Fail(error!);
        }
        else
        {
            if (!StatisticsValues.TryReadBag(args[0], "wilcoxon_sr", out d, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            if (!ReadAlpha(args, 1, "wilcoxon_sr", out alpha, out error)) return EngineResult<Value>.Fail(error!);
        }

        // Exact zeros are dropped before ranking, so n counts only nonzero differences and both
        // mean and variance use that reduced n.
        double[] nonZero = d.Where(x => x != 0.0).ToArray();
        int n = nonZero.Length;
        if (n < 1)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("wilcoxon_sr", "all differences are zero"));
        }

        // Ranks of |d| line up index-by-index with nonZero, so the sign of nonZero[i] decides
        // which sum ranks[i] joins.
        double[] ranks = TwoVariable.Ranks(nonZero.Select(Math.Abs).ToArray());
        double wPlus = 0.0;
        double wMinus = 0.0;
        for (int i = 0; i < n; i++) { if (nonZero[i] > 0.0) { wPlus += ranks[i]; } else { wMinus += ranks[i]; } }

        double u = Math.Min(wPlus, wMinus);
        // W+ + W- always equals n(n+1)/2, so the mean is half of that. Example n=4: total 10, mean
        // 2.5, variance 4·5·9/24 = 7.5.
        double mean = (double)n * (n + 1) / 4.0;
        // This variance has no tie adjustment, so tied |d| values leave it unchanged. For n ≥ 1 it
        // is positive, so the sd == 0 branch below is never taken.
        double sd = Math.Sqrt((double)n * (n + 1) * ((2 * n) + 1) / 24.0);
        double p;
        if (sd == 0.0)
        {
            p = 1.0;
        }
        else
        {
            double z = (Math.Abs(u - mean) - 0.5) / sd;
            z = Math.Max(z, 0.0);
            p = 2.0 * (1.0 - new NMath.Normal(0.0, 1.0).CumulativeDistribution(z));
            p = Math.Min(p, 1.0);
        }

        bool reject = p < alpha;
        return EngineResult<Value>.Ok(Value.Bag(
        [
            StatisticsValues.Real(u),
            StatisticsValues.Real(p),
            Value.Bool(reject),
            StatisticsValues.Real(alpha),
        ]));
    }

    /// <summary>
    /// <c>kruskal_wallis(bag_of_bags[, alpha])</c> — the Kruskal-Wallis rank test across 2+ groups
    /// (the data first, alpha optional): pool all values, midrank them, and per group compute
    /// <c>R_i</c>; then <c>H = 12/(N(N+1)) · Σ R_i²/n_i − 3(N+1)</c>, divided by the tie correction
    /// <c>1 − Σ(t³−t)/(N³−N)</c> (skipped when not positive — all values tied), with
    /// <c>df = k − 1</c> and <c>p = 1 − χ²(df).CDF(H)</c>.
    /// <para>
    /// Quirks and corner cases:
    /// <list type="bullet">
    /// <item> the argument must be a Bag of at least 2 non-empty group Bags; </item>
    /// <item> group bags of unequal length are fine; </item>
    /// </list>
    /// alpha default <c>0.05</c> (<c>(0,1)</c> required); large-sample chi-square approximation.
    /// </para>
    /// </summary>
    public static EngineResult<Value> KruskalWallis(IReadOnlyList<Value> args)
    {
        if (args[0].Kind != ValueKind.Bag)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("kruskal_wallis", "expected a Bag of group Bags"));
        }

        var groupsAsValues = args[0].AsBag;
        if (groupsAsValues.Count < 2)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("kruskal_wallis", "needs at least 2 groups"));
        }

        var groups = new List<double[]>(groupsAsValues.Count);
        foreach (Value groupValue in groupsAsValues)
        {
            if (!StatisticsValues.TryReadBag(groupValue, "kruskal_wallis", out var values, out var error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            if (values.Length < 1)
            {
                return EngineResult<Value>.Fail(
                    StatisticsErrors.Domain("kruskal_wallis", "each group must be non-empty"));
            }

            groups.Add(values);
        }

        if (!ReadAlpha(args, 1, "kruskal_wallis", out double alpha, out var alphaError))
        {
            return EngineResult<Value>.Fail(alphaError!);
        }

        int n = groups.Count;
        int totalN = groups.Sum(g => g.Length);
        // SelectMany keeps group order, so each group's ranks sit in a contiguous block; offset
        // walks those blocks in the same order.
        double[] pooled = groups.SelectMany(g => g).ToArray();
        double[] ranks = TwoVariable.Ranks(pooled);

        double r = 0.0;
        int offset = 0;
        for (int i = 0; i < groups.Count; i++)
        {
            double ri = 0.0;
            for (int j = 0; j < groups[i].Length; j++)
            {
                ri += ranks[offset + j];
            }

            offset += groups[i].Length;
            // Accumulates Σ R_i²/n_i; every group is non-empty, so the division is by at least 1.
            r += (ri * ri) / groups[i].Length;
        }

        // Example: groups {1,2} and {3,4}, N=4: R = 9/2 + 49/2 = 29, H = 12/20·29 - 15 = 2.4, with
        // df = 1.
        double k = (12.0 / ((double)totalN * (totalN + 1))) * r - (3.0 * (totalN + 1));
        double tieSumCubed = TieSumCubed(pooled);
        // With all values in one tie group the term equals N³-N and the denominator is 0, so the
        // division is skipped and H is left uncorrected.
        double tieCorrectionDenom = 1.0 - (tieSumCubed / ((double)totalN * totalN * totalN - totalN));
        if (tieCorrectionDenom > 0.0)
        {
            k /= tieCorrectionDenom;
        }

        double df = n - 1;
        // Upper-tail chi-square probability; H is not clamped here, so this relies on the CDF of
        // the computed value.
        double p = 1.0 - new NMath.ChiSquared(df).CumulativeDistribution(k);
        bool reject = p < alpha;
        return EngineResult<Value>.Ok(Value.Bag(
        [
            StatisticsValues.Real(k),
            StatisticsValues.Real(p),
            StatisticsValues.Real(df),
            Value.Bool(reject),
            StatisticsValues.Real(alpha),
        ]));
    }

    /// <summary>
    /// <c>spearman_rho(bag_a, bag_b[, alpha])</c> — Spearman's rank correlation: the Pearson
    /// correlation of the midranks of the two equal-length bags.
    /// <para>
    /// Quirks and corner cases:
    /// <list type="bullet">
    /// <item> unequal lengths are a dimension error; fewer than 2 values is a domain error; </item>
    /// <item> without alpha the value is returned directly (no envelope); with alpha the envelope
    /// adds a two-sided t-test on <c>rho * sqrt((n-2)/(1-rho²))</c> — when <c>|rho| = 1</c> it is
    /// <c>p = 0</c>, else at <c>n &lt;= 2</c> it is <c>p = 1</c>; </item>
    /// <item> tie handling is midranks (<c>TwoVariable.Ranks</c>). </item>
    /// </list>
    /// alpha <c>(0,1)</c> required when given.
    /// </para>
    /// </summary>
    public static EngineResult<Value> SpearmanRho(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "spearman_rho", out var a, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (!StatisticsValues.TryReadBag(args[1], "spearman_rho", out var b, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (a.Length != b.Length)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Dimension(
                    $"spearman_rho: bags have lengths {a.Length} and {b.Length}"));
        }

        if (a.Length < 2)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("spearman_rho", "needs at least 2 paired values"));
        }

        double[] ranksA = TwoVariable.Ranks(a);
        double[] ranksB = TwoVariable.Ranks(b);
        if (!TwoVariable.TryPearson(ranksA, ranksB, "spearman_rho", out double rho, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Without alpha only rho is returned as a scalar, so callers get a different result shape
        // depending on argument count.
        if (args.Count < 3)
        {
            return StatisticsValues.Scalar(rho, "spearman_rho");
        }

        if (!StatisticsValues.TryReadScalar(args[2], "spearman_rho", "alpha", out double alpha, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (alpha <= 0.0 || alpha >= 1.0)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("spearman_rho", "alpha must be in (0, 1)"));
        }

        double n = a.Length;
        double p;
        // |rho| = 1 would divide by zero in the t statistic, so it maps straight to p = 0. With n
        // = 2 there are no degrees of freedom left, so p = 1.
        if (n <= 2 || Math.Abs(rho) >= 1.0)
        {
            p = Math.Abs(rho) >= 1.0 ? 0.0 : 1.0;
        }
        else
        {
            double nd = n - 2;
            // t = rho·sqrt((n-2)/(1-rho²)) on n-2 degrees of freedom. Example: rho=0.5, n=6 gives
            // t = 0.5·sqrt(4/0.75) ≈ 1.155.
            double t = rho * Math.Sqrt(nd / (1.0 - (rho * rho)));
            p = 2.0 * (1.0 - new NMath.StudentT(0.0, 1.0, nd).CumulativeDistribution(Math.Abs(t)));
            p = Math.Min(p, 1.0);
        }

        bool reject = p < alpha;
        return EngineResult<Value>.Ok(Value.Bag(
        [
            StatisticsValues.Real(rho),
            StatisticsValues.Real(p),
            Value.Bool(reject),
            StatisticsValues.Real(alpha),
        ]));
    }

    // Σ (t_i³ - t_i)/12 over tie groups — the Mann-Whitney variance's cubed-count tie term.
    private static double TieCorrection(double[] values)
    {
        double sum = 0.0;
        // Counts are taken on the raw values, which works because TwoVariable.Ranks gives equal
        // inputs equal midranks; only groups of size 2 or more contribute, since t³-t is 0 for
        // t=1.
        foreach (int t in TieGroupSizes(values))
        {
            sum += ((double)t * t * t - t) / 12.0;
        }

        return sum;
    }

    // Σ (t_i³ - t_i) over tie groups — the Kruskal-Wallis denominator's tie term.
    private static double TieSumCubed(double[] values)
    {
        double sum = 0.0;
        foreach (int t in TieGroupSizes(values))
        {
            sum += (double)t * t * t - t;
        }

        return sum;
    }

    // Sizes of the tie groups (values appearing more than once).
    private static IEnumerable<int> TieGroupSizes(double[] values)
    {
        // Double keys compare by exact equality, so values differing only by rounding count as
        // distinct and are not tied.
        var counts = new Dictionary<double, int>();
        foreach (double v in values)
        {
            counts[v] = counts.TryGetValue(v, out int c) ? c + 1 : 1;
        }

        // The query is lazy over counts; it is enumerated only once by each caller, so the
        // dictionary is built once per call.
        return counts.Values.Where(c => c > 1);
    }

    // alpha at the given index, defaulting to 0.05; (0,1) enforced.
    private static bool ReadAlpha(
        IReadOnlyList<Value> args,
        int index,
        string name,
        out double alpha,
        out EngineError? error)
    {
        // A missing argument at this index means the default; a present but out-of-range alpha is
        // an error, not a fallback.
        if (args.Count <= index)
        {
            alpha = DefaultAlpha;
            error = null;
            return true;
        }

        if (!StatisticsValues.TryReadScalar(args[index], name, "alpha", out alpha, out error))
        {
            return false;
        }

        // Bounds are exclusive, so 0 and 1 are rejected. With alpha = 1 every p below 1 would
        // reject.
        if (alpha <= 0.0 || alpha >= 1.0)
        {
            error = StatisticsErrors.Domain(name, "alpha must be in (0, 1)");
            return false;
        }

        error = null;
        return true;
    }
}
