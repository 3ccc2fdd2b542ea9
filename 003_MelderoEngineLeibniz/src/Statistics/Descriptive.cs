namespace Meldero.Engine.Leibniz.Statistics;

/// <summary>
/// Descriptive statistics on a bag of numbers: location (mean, median, mode), dispersion (variance,
/// standard deviation, standard error, range, interquartile range, MAD), order statistics (min,
/// max, percentile, quartiles), sums and shape. Computation is done in double precision.
/// Most functions reject an empty bag with a <see cref="StatisticsErrors"/> error.
/// </summary>
internal static class Descriptive
{
    // ----- location -----

    /// <summary>Sum of the values divided by their count.</summary>
    public static EngineResult<Value> Mean(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "mean", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        return x.Length == 0
            ? EngineResult<Value>.Fail(StatisticsErrors.Domain("mean", "bag is empty"))
            : StatisticsValues.Scalar(MeanOf(x), "mean");
    }

    /// <summary>Middle value of the sorted bag; the average of the two middle values for an even count.</summary>
    public static EngineResult<Value> Median(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "median", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        return x.Length == 0
            ? EngineResult<Value>.Fail(StatisticsErrors.Domain("median", "bag is empty"))
            : StatisticsValues.Scalar(MedianOf(x), "median");
    }

    /// <summary>
    /// Every value tied for the most frequent, ascending. When nothing repeats (all values distinct)
    /// there is no mode and the result is the empty bag.
    /// </summary>
    public static EngineResult<Value> Mode(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "mode", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        if (x.Length == 0)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("mode", "bag is empty"));
        }

        (List<double> modes, int freq) = ModalValues(x);
        // The rule is that a mode needs at least one repeat; with all values distinct the result
        // is the empty bag and not every value.
        if (freq <= 1)
        {
            return EngineResult<Value>.Ok(Value.Bag([]));
        }

        var items = new List<Value>(modes.Count);
        foreach (double mode in modes)
        {
            // A double cast to decimal throws OverflowException when its magnitude is beyond the
            // decimal range.
            items.Add(Value.Decimal((decimal)mode));
        }

        return EngineResult<Value>.Ok(Value.Bag(items));
    }

    /// <summary>How many distinct values tie for the most frequent; <c>0</c> when no value repeats.</summary>
    public static EngineResult<Value> ModeCount(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "mode_count", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        if (x.Length == 0)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("mode_count", "bag is empty"));
        }

        (List<double> modes, int freq) = ModalValues(x);
        // Example: {1,1,2,2,3} has two values at frequency 2, giving 2; {1,2,3} gives 0.
        return EngineResult<Value>.Ok(Value.Decimal(freq <= 1 ? 0 : modes.Count));
    }

    /// <summary>How many times the most-frequent value occurs; <c>0</c> when no value repeats.</summary>
    public static EngineResult<Value> ModeFreq(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "mode_freq", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        if (x.Length == 0)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("mode_freq", "bag is empty"));
        }

        int freq = ModalValues(x).Frequency;
        // Reports 0 when nothing repeats, matching Mode's empty result; the raw frequency there
        // would be 1.
        return EngineResult<Value>.Ok(Value.Decimal(freq <= 1 ? 0 : freq));
    }

    // ----- dispersion -----

    /// <summary>Sample variance (divisor <c>n-1</c>); requires at least 2 values.</summary>
    public static EngineResult<Value> VarianceS(IReadOnlyList<Value> args) =>
        Dispersion(args, "variance_s", minN: 2, sample: true, sqrt: false);

    /// <summary>Population variance (divisor <c>n</c>); requires at least 1 value.</summary>
    public static EngineResult<Value> VarianceP(IReadOnlyList<Value> args) =>
        Dispersion(args, "variance_p", minN: 1, sample: false, sqrt: false);

    /// <summary>Sample standard deviation (<c>sqrt</c> of <see cref="VarianceS"/>); requires at least 2 values.</summary>
    public static EngineResult<Value> StdDevS(IReadOnlyList<Value> args) =>
        Dispersion(args, "stddev_s", minN: 2, sample: true, sqrt: true);

    /// <summary>Population standard deviation (<c>sqrt</c> of <see cref="VarianceP"/>); requires at least 1 value.</summary>
    public static EngineResult<Value> StdDevP(IReadOnlyList<Value> args) =>
        Dispersion(args, "stddev_p", minN: 1, sample: false, sqrt: true);

    /// <summary>Standard error of the mean: <c>s / sqrt(n)</c> where <c>s</c> is the sample deviation; requires at least 2 values.</summary>
    public static EngineResult<Value> StdErr(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "stderr", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        if (x.Length < 2)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("stderr", "needs at least 2 values"));
        }

        // The standard error uses the sample deviation s, so n must be at least 2; n=1 would give
        // NaN through a zero divisor.
        double s = Math.Sqrt(VarianceOf(x, sample: true));
        return StatisticsValues.Scalar(s / Math.Sqrt(x.Length), "stderr");
    }

    /// <summary>Maximum minus minimum.</summary>
    public static EngineResult<Value> Range(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "range_stat", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        // Max and Min from LINQ throw on an empty sequence, so the emptiness check must come
        // first.
        return x.Length == 0
            ? EngineResult<Value>.Fail(StatisticsErrors.Domain("range_stat", "bag is empty"))
            : StatisticsValues.Scalar(x.Max() - x.Min(), "range_stat");
    }

    /// <summary>Q3 (75th percentile) minus Q1 (25th percentile).</summary>
    public static EngineResult<Value> Iqr(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "iqr", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        if (x.Length == 0)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("iqr", "bag is empty"));
        }

        // Both quartiles come from the same interpolation as Percentile, so Iqr always equals Q3
        // minus Q1 for the same bag.
        double q3 = PercentileOf(x, 75d);
        double q1 = PercentileOf(x, 25d);
        return StatisticsValues.Scalar(q3 - q1, "iqr");
    }

    /// <summary>Median of the absolute deviations from the median.</summary>
    public static EngineResult<Value> Mad(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "mad", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        if (x.Length == 0)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("mad", "bag is empty"));
        }

        // Deviations are measured from the median and not the mean, and no scale factor is applied
        // to the result.
        double median = MedianOf(x);
        var deviations = new double[x.Length];
        for (int i = 0; i < x.Length; i++)
        {
            deviations[i] = Math.Abs(x[i] - median);
        }

        return StatisticsValues.Scalar(MedianOf(deviations), "mad");
    }

    // ----- order statistics -----

    /// <summary>Smallest value.</summary>
    public static EngineResult<Value> Min(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "min_stat", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        return x.Length == 0
            ? EngineResult<Value>.Fail(StatisticsErrors.Domain("min_stat", "bag is empty"))
            : StatisticsValues.Scalar(x.Min(), "min_stat");
    }

    /// <summary>Largest value.</summary>
    public static EngineResult<Value> Max(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "max_stat", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        return x.Length == 0
            ? EngineResult<Value>.Fail(StatisticsErrors.Domain("max_stat", "bag is empty"))
            : StatisticsValues.Scalar(x.Max(), "max_stat");
    }

    /// <summary>
    /// The <c>p</c>-th percentile by the linear-interpolation method: for 0 &lt; p &lt; 100 there is a
    /// pair of successive ranks that bound the exact percentile, and the value is interpolated
    /// between them; for p = 0 it is the minimum and for p = 100 the maximum.
    /// </summary>
    public static EngineResult<Value> Percentile(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "percentile", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        if (x.Length == 0)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("percentile", "bag is empty"));
        }

        if (!StatisticsValues.TryReadScalar(args[1], "percentile", "p", out double p, out EngineError pError))
        {
            return EngineResult<Value>.Fail(pError);
        }

        // Checked after the bag because an empty bag is reported first even when p is also out of
        // range.
        if (p < 0 || p > 100)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("percentile", "p must be in [0, 100]"));
        }

        return StatisticsValues.Scalar(PercentileOf(x, p), "percentile");
    }

    /// <summary>
    /// The <c>k</c>-th quartile: k=1 is the 25th percentile (same as Q1), k=3 the 75th (same as Q3),
    /// k=2 the median, k=0 the minimum and k=4 the maximum.
    /// </summary>
    public static EngineResult<Value> Quartile(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "quartile", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        if (x.Length == 0)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("quartile", "bag is empty"));
        }

        if (!StatisticsValues.TryReadInt(args[1], "quartile", "k", out int k, out EngineError kError))
        {
            return EngineResult<Value>.Fail(kError);
        }

        // Integer k outside 0..4 would give a percent outside 0..100 and an index outside the
        // sorted array.
        if (k < 0 || k > 4)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("quartile", "k must be in {0,1,2,3,4}"));
        }

        // k*25 maps 0..4 onto 0, 25, 50, 75 and 100; the interpolation at 50 equals MedianOf for
        // both odd and even n.
        return StatisticsValues.Scalar(PercentileOf(x, k * 25d), "quartile");
    }

    /// <summary>The 25th percentile.</summary>
    public static EngineResult<Value> Q1(IReadOnlyList<Value> args) => SingleQuartile(args, "q1", 25d);

    /// <summary>The 75th percentile.</summary>
    public static EngineResult<Value> Q3(IReadOnlyList<Value> args) => SingleQuartile(args, "q3", 75d);

    // ----- sums & counting -----

    /// <summary>Sum of all values.</summary>
    public static EngineResult<Value> SumStat(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "sum_stat", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        // An empty bag is rejected here even though its sum would be 0.
        return x.Length == 0
            ? EngineResult<Value>.Fail(StatisticsErrors.Domain("sum_stat", "bag is empty"))
            : StatisticsValues.Scalar(x.Sum(), "sum_stat");
    }

    /// <summary>Sum of the squared values: sum(x_i^2).</summary>
    public static EngineResult<Value> SumX2(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "sumx2", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        if (x.Length == 0)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("sumx2", "bag is empty"));
        }

        double sum = 0d;
        foreach (double value in x)
        {
            // Large values can overflow to infinity; the result is not range-checked here.
            sum += value * value;
        }

        return StatisticsValues.Scalar(sum, "sumx2");
    }

    /// <summary>The paired sum: sum(x_i * y_i); both bags must be non-empty and the same length.</summary>
    public static EngineResult<Value> SumXY(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "sumxy", out double[] x, out EngineError xError))
        {
            return EngineResult<Value>.Fail(xError);
        }

        if (!Read(args[1], "sumxy", out double[] y, out EngineError yError))
        {
            return EngineResult<Value>.Fail(yError);
        }

        // Length is compared before emptiness, so mismatched bags report a dimension error even
        // when one of them is empty.
        if (x.Length != y.Length)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Dimension($"sumxy: bags have lengths {x.Length} and {y.Length}"));
        }

        if (x.Length == 0)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("sumxy", "bags are empty"));
        }

        double sum = 0d;
        for (int i = 0; i < x.Length; i++)
        {
            sum += x[i] * y[i];
        }

        return StatisticsValues.Scalar(sum, "sumxy");
    }

    /// <summary>The number of values in the bag, the empty bag included (count is defined on 0).</summary>
    public static EngineResult<Value> Count(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "n_stat", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        // Unlike the other functions, an empty bag is valid here and counts as 0.
        return EngineResult<Value>.Ok(Value.Decimal(x.Length));
    }

    // ----- shape -----

    /// <summary>
    /// Adjusted Fisher-Pearson standardized third moment coefficient (sample skewness), using the
    /// sample standard deviation; requires at least 3 values.
    /// </summary>
    public static EngineResult<Value> Skewness(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "skewness", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        int n = x.Length;
        if (n < 3)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("skewness", "needs at least 3 values"));
        }

        double mean = MeanOf(x);
        double s = Math.Sqrt(VarianceOf(x, sample: true));
        // Zero spread would make every z a division by zero; exact equality is enough because
        // identical values give exactly 0.
        if (s == 0d)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("skewness", "all values are equal (zero variance)"));
        }

        double sumCubed = 0d;
        foreach (double value in x)
        {
            double z = (value - mean) / s;
            sumCubed += z * z * z;
        }

        // Bias adjustment n/((n-1)(n-2)) applied to the sum of cubed standardized scores. n>=3
        // keeps the divisor nonzero. Example: n=3 gives a factor of 3/2.
        double result = n / ((n - 1d) * (n - 2d)) * sumCubed;
        return StatisticsValues.Scalar(result, "skewness");
    }

    /// <summary>
    /// Sample excess kurtosis (bias-adjusted), using the sample standard deviation; requires at least
    /// 4 values.
    /// </summary>
    public static EngineResult<Value> Kurtosis(IReadOnlyList<Value> args)
    {
        if (!Read(args[0], "kurtosis", out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        int n = x.Length;
        if (n < 4)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("kurtosis", "needs at least 4 values"));
        }

        double mean = MeanOf(x);
        double s = Math.Sqrt(VarianceOf(x, sample: true));
        // Same zero-spread guard as skewness, because each z divides by s.
        if (s == 0d)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("kurtosis", "all values are equal (zero variance)"));
        }

        double sumFourth = 0d;
        foreach (double value in x)
        {
            double z = (value - mean) / s;
            sumFourth += z * z * z * z;
        }

        // The fourth-moment term has factor n(n+1)/((n-1)(n-2)(n-3)), which needs n>=4 to keep
        // (n-3) nonzero.
        double moment = n * (n + 1d) / ((n - 1d) * (n - 2d) * (n - 3d)) * sumFourth;
        // Subtracting this correction makes the result excess kurtosis. Example: for n=4 it is
        // 3*9/(2*1)=13.5.
        double kurt = 3d * (n - 1d) * (n - 1d) / ((n - 2d) * (n - 3d));
        return StatisticsValues.Scalar(moment - kurt, "kurtosis");
    }

    // ----- kernels -----

    /// <summary>Arithmetic mean of the values (sum divided by count); the bag must be non-empty.</summary>
    public static double MeanOf(IReadOnlyList<double> x)
    {
        double sum = 0d;
        foreach (double value in x)
        {
            sum += value;
        }

        // An empty list divides 0 by 0 and gives NaN with no exception, so every caller checks
        // emptiness first.
        return sum / x.Count;
    }

    /// <summary>Sum of the squared deviations of each value from <paramref name="mean"/>.</summary>
    public static double SumSquaredDeviations(IReadOnlyList<double> x, double mean)
    {
        double sum = 0d;
        foreach (double value in x)
        {
            double d = value - mean;
            sum += d * d;
        }

        return sum;
    }

    /// <summary>
    /// Variance around its mean: <c>sum((x_i - mean)^2)</c> over <c>n-1</c> when
    /// <paramref name="sample"/> is true (sample variance), else over <c>n</c> (population variance).
    /// </summary>
    public static double VarianceOf(IReadOnlyList<double> x, bool sample)
    {
        int n = x.Count;
        double mean = MeanOf(x);
        // With sample=true and n=1 the divisor is 0 and the result is NaN, so callers must enforce
        // n>=2 for the sample form.
        return SumSquaredDeviations(x, mean) / (sample ? n - 1 : n);
    }

    /// <summary>
    /// Middle value of the sorted bag; for an even count, the average of the two middle values.
    /// </summary>
    public static double MedianOf(IReadOnlyList<double> x)
    {
        // Sorts a copy each call, so a caller that needs both the median and deviations from it
        // pays for two sorts, as Mad does.
        double[] s = x.ToArray();
        Array.Sort(s);
        int n = s.Length;
        // Example: for sorted {1,2,4,7}, n=4 gives 0.5*(2+4)=3; for {1,2,4}, n=3 gives s[1]=2.
        return n % 2 == 1 ? s[n / 2] : 0.5 * (s[n / 2 - 1] + s[n / 2]);
    }

    /// <summary>
    /// The <paramref name="percent"/>-th percentile of the bag (p in [0, 100]) by the
    /// linear-interpolation method: the largest index <c>i</c> with <c>i/(n-1) &lt;= p/100</c> is found,
    /// and the value interpolates between that rank and the one after it
    /// (<c>v[i] + (p/100*(n-1) - i) * (v[i+1] - v[i])</c>).
    /// </summary>
    public static double PercentileOf(IReadOnlyList<double> x, double percent)
    {
        // Works on a sorted copy so the caller's list order is left as it was; the copy is made
        // and sorted on every call.
        double[] s = x.ToArray();
        Array.Sort(s);
        int n = s.Length;
        // A single value has no interval to interpolate over; it is every percentile. This also
        // keeps n-1 from being zero in the position formula.
        if (n == 1)
        {
            return s[0];
        }

        // Fractional rank on the sorted array: 0% maps to index 0 and 100% to n-1. Example: n=5,
        // p=30 gives position 1.2, so low=1, high=2 and the result is s[1] + 0.2*(s[2]-s[1]).
        double position = (n - 1) * (percent / 100d);
        int low = (int)Math.Floor(position);
        int high = (int)Math.Ceiling(position);
        // An exact integer position, which includes p=0 and p=100, lands on one rank; returning it
        // directly skips a zero-weight term.
        if (low == high)
        {
            return s[low];
        }

        double fraction = position - low;
        return s[low] + fraction * (s[high] - s[low]);
    }

    /// <summary>
    /// The distinct ties for the highest frequency (ascending) and that frequency itself; for distinct
    /// data every value ties at frequency 1.
    /// </summary>
    private static (List<double> Modes, int Frequency) ModalValues(IReadOnlyList<double> x)
    {
        var counts = new Dictionary<double, int>();
        foreach (double value in x)
        {
            // Keys are exact double values, so numbers that differ only in the last bit count as
            // distinct values.
            counts[value] = counts.TryGetValue(value, out int current) ? current + 1 : 1;
        }

        // Never throws here, because every caller rejects an empty bag before calling this, so
        // counts has at least one entry.
        int max = counts.Values.Max();
        // Frequency 1 means every value ties, so this list then holds the whole distinct set;
        // callers treat that as no mode.
        var modes = counts.Where(kv => kv.Value == max).Select(kv => kv.Key).ToList();
        // Dictionary order is not defined, so the sort gives the ascending result the
        // documentation describes.
        modes.Sort();
        return (modes, max);
    }

    // ----- helpers -----

    /// <summary>
    /// Shared body of the variance/standard deviation functions over a bag, erroring
    /// when the bag is shorter than <paramref name="minN"/>.
    /// </summary>
    private static EngineResult<Value> Dispersion(
        IReadOnlyList<Value> args, string name, int minN, bool sample, bool sqrt)
    {
        if (!Read(args[0], name, out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        // The minimum also guards against the zero divisor in VarianceOf: it is 2 for the sample
        // divisor n-1 and 1 for n.
        if (x.Length < minN)
        {
            // When minN is 1 the only failing length is 0, so the message reports an empty bag.
            return EngineResult<Value>.Fail(StatisticsErrors.Domain(
                name, minN == 1 ? "bag is empty" : $"needs at least {minN} values"));
        }

        double variance = VarianceOf(x, sample);
        return StatisticsValues.Scalar(sqrt ? Math.Sqrt(variance) : variance, name);
    }

    /// <summary>
    /// A single quartile: a fixed percentile (25 for Q1, 75 for Q3) of a non-empty bag.
    /// </summary>
    private static EngineResult<Value> SingleQuartile(IReadOnlyList<Value> args, string name, double percent)
    {
        if (!Read(args[0], name, out double[] x, out EngineError error))
        {
            return EngineResult<Value>.Fail(error);
        }

        return x.Length == 0
            ? EngineResult<Value>.Fail(StatisticsErrors.Domain(name, "bag is empty"))
            : StatisticsValues.Scalar(PercentileOf(x, percent), name);
    }

    /// <summary>
    /// Read a <c>bag</c> argument as numbers, no particular size attached — empty bags are
    /// kept here (count is defined on 0), and each caller applies its own emptiness rule.
    /// </summary>
    private static bool Read(Value v, string function, out double[] values, out EngineError error) =>
        StatisticsValues.TryReadBag(v, function, out values, out error);
}
