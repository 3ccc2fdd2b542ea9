/*
 * Turns a bag of numbers into smoothed or decomposed bags: three moving averages, single and
 * double exponential smoothing, Holt-Winters forecasting and classical seasonal decomposition.
 * Each public method reads its arguments through StatisticsValues and fails with a domain error
 * before doing any arithmetic when a size, period or factor is out of range. MaSimple and
 * MaWeighted keep the input length by padding the leading positions with Missing. The smoothing
 * and decomposition methods return a bag of bags that holds the fitted series plus final state
 * such as level, trend, slope or seasonal factors. ReadUnitOpen and TryParseSeasonalType are the
 * shared validators for smoothing factors and for the seasonal-type text.
 */
namespace Meldero.Engine.Leibniz.Statistics;

/// <summary>
/// Time-series and forecasting functions: moving averages, single/double/Holt-Winters
/// exponential smoothing, and additive/multiplicative seasonal decomposition (SPSS Forecasting
/// and Time Series modules). Bag in, bag out, EXTEND-safe. Convention is decisive: the first
/// k-1 moving-average values are Missing because no legal window is available; ES bags seed the
/// smoother with the first observation, matching SPSS.
/// </summary>
internal static class TimeSeries
{
    /// <summary>
    /// Trailing simple moving average over a window of k, one output per input; for example values
    /// [2,4,6] with k=2 give [Missing, 3, 5].
    /// </summary>
    public static EngineResult<Value> MaSimple(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "ma_simple", out var values, out var error))
            return EngineResult<Value>.Fail(error!);
        if (!StatisticsValues.TryReadInt(args[1], "ma_simple", "k", out var k, out error))
            return EngineResult<Value>.Fail(error!);
        // With k equal to the bag size, only the last position gets a real value; k=1 returns the
        // values unchanged.
        if (k < 1 || k > values.Length)
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("ma_simple", "k must be in [1, bag size]"));

        var result = new List<Value>(values.Length);
        for (var i = 0; i < values.Length; i++)
        {
            // An index below k-1 has fewer than k values up to and including itself, so no full
            // window exists.
            if (i < k - 1)
            {
                result.Add(StatisticsValues.Missing());
                continue;
            }

            double sum = 0;
            // The window is indices i-k+1 through i, summed afresh for each position, so the cost
            // is O(n·k).
            for (var j = i - k + 1; j <= i; j++)
                sum += values[j];
            result.Add(StatisticsValues.Real(sum / k));
        }

        return EngineResult<Value>.Ok(Value.Bag(result));
    }

    /// <summary>
    /// Weighted trailing average whose window length is the weight count; weights[0] multiplies the
    /// oldest value in the window and weights[k-1] the current one. For example, values [1,2,3]
    /// with weights [1,3] give [Missing, (1+6)/4=1.75, (2+9)/4=2.75].
    /// </summary>
    public static EngineResult<Value> MaWeighted(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "ma_weighted", out var values, out var error))
            return EngineResult<Value>.Fail(error!);
        if (!StatisticsValues.TryReadBag(args[1], "ma_weighted", out var weights, out error))
            return EngineResult<Value>.Fail(error!);

        var k = weights.Length;
        if (k < 1 || k > values.Length)
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("ma_weighted", "weight count must be in [1, bag size]"));
        // Dividing by the weight total normalizes the weights, so they need not sum to 1; only an
        // exact zero total is rejected.
        var total = weights.Sum();
        if (total == 0)
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("ma_weighted", "weights sum to zero"));

        var result = new List<Value>(values.Length);
        for (var i = 0; i < values.Length; i++)
        {
            if (i < k - 1)
            {
                result.Add(StatisticsValues.Missing());
                continue;
            }

            double sum = 0;
            for (var j = 0; j < k; j++)
                sum += weights[j] * values[i - k + 1 + j];
            result.Add(StatisticsValues.Real(sum / total));
        }

        return EngineResult<Value>.Ok(Value.Bag(result));
    }

    /// <summary>
    /// Running mean of every value so far, with no Missing padding; for example [2,4,9] gives
    /// [2,3,5].
    /// </summary>
    public static EngineResult<Value> MaCumulative(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "ma_cumulative", out var values, out var error))
            return EngineResult<Value>.Fail(error!);
        if (values.Length == 0)
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("ma_cumulative", "bag is empty"));

        var result = new List<Value>(values.Length);
        double running = 0;
        for (var i = 0; i < values.Length; i++)
        {
            running += values[i];
            result.Add(StatisticsValues.Real(running / (i + 1)));
        }

        return EngineResult<Value>.Ok(Value.Bag(result));
    }

    /// <summary>s_1 = x_1; s_t = α·x_t + (1−α)·s_{t−1}.</summary>
    public static EngineResult<Value> EsSingle(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "es_single", out var values, out var error))
            return EngineResult<Value>.Fail(error!);
        if (values.Length == 0)
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("es_single", "bag is empty"));
        // The empty-bag check comes before the factor is read, so an empty bag reports emptiness
        // even when alpha is also invalid.
        if (!ReadUnitOpen(args[1], "es_single", out var alpha, out error))
            return EngineResult<Value>.Fail(error!);

        var result = new List<Value>(values.Length);
        // Seeding with the first observation makes the first output equal x_1 and keeps the output
        // length equal to the input; for example alpha 0.5 on [10,20] gives [10,15].
        var s = values[0];
        result.Add(StatisticsValues.Real(s));
        for (var i = 1; i < values.Length; i++)
        {
            s = alpha * values[i] + (1 - alpha) * s;
            result.Add(StatisticsValues.Real(s));
        }

        return EngineResult<Value>.Ok(Value.Bag(result));
    }

    /// <summary>Brown's linear (double) method: s_1 = s'_1 = x_1, then s_t = α·x_t + (1−α)·s_{t−1},
    /// s'_t = α·s_t + (1−α)·s'_{t−1}; pred_t = 2·s_t − s'_t, pred_{t+1} = 2·s_T − s'_T + α/(1−α)·(s_T − s'_T).</summary>
    public static EngineResult<Value> EsDouble(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "es_double", out var values, out var error))
            return EngineResult<Value>.Fail(error!);
        if (values.Length < 2)
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("es_double", "needs at least 2 values"));
        if (!ReadUnitOpen(args[1], "es_double", out var alpha, out error))
            return EngineResult<Value>.Fail(error!);

        double s = values[0], sp = values[0];
        var predicted = new List<Value>(values.Length);
        // With s and s' both seeded at x_1, 2·s−s' is x_1, so the first prediction is the raw
        // first value.
        predicted.Add(StatisticsValues.Real(values[0]));
        for (var i = 1; i < values.Length; i++)
        {
            s = alpha * values[i] + (1 - alpha) * s;
            sp = alpha * s + (1 - alpha) * sp;
            predicted.Add(StatisticsValues.Real(2 * s - sp));
        }

        // ReadUnitOpen keeps alpha below 1, so 1−alpha is never zero. Worked example: alpha 0.5 on
        // [10,20] ends with s=15 and s'=12.5, giving predictions [10,17.5], slope 1·2.5=2.5 and a
        // next prediction of 20.
        var slope = alpha / (1 - alpha) * (s - sp);
        var nextPredicted = 2 * s - sp + slope;
        // The result bag holds the fitted predictions, the one-step-ahead forecast and the slope,
        // in that order.
        return EngineResult<Value>.Ok(Value.Bag(new List<Value>
            { Value.Bag(predicted), StatisticsValues.Real(nextPredicted), StatisticsValues.Real(slope) }));
    }

    /// <summary>Holt-Winters with period m: the initial level is the mean of the first season
    /// and the initial trend a season-on-season average difference. Forecast type "additive"
    /// (default) or "multiplicative". The smoothing equations use the seasonal factor of each
    /// observation's phase within the period.</summary>
    public static EngineResult<Value> HoltWinters(IReadOnlyList<Value> args)
    {
        // Arguments are values, alpha, beta, gamma, the period m and an optional seasonal-type
        // text.
        if (!StatisticsValues.TryReadBag(args[0], "holt_winters", out var values, out var error))
            return EngineResult<Value>.Fail(error!);
        if (!ReadUnitOpen(args[1], "holt_winters", out var alpha, out error))
            return EngineResult<Value>.Fail(error!);
        if (!ReadUnitOpen(args[2], "holt_winters", out var beta, out error))
            return EngineResult<Value>.Fail(error!);
        if (!ReadUnitOpen(args[3], "holt_winters", out var gamma, out error))
            return EngineResult<Value>.Fail(error!);
        if (!StatisticsValues.TryReadInt(args[4], "holt_winters", "m", out var m, out error))
            return EngineResult<Value>.Fail(error!);
        if (m < 1)
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("holt_winters", "period m must be >= 1"));
        // Initialization reads both values[i] and values[m+i] for each phase, so two full seasons
        // must exist.
        if (values.Length < 2 * m)
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("holt_winters", "needs at least 2*m observations"));

        var multiplicative = false;
        if (args.Count > 5)
        {
            if (args[5].Kind != ValueKind.Text)
                return EngineResult<Value>.Fail(StatisticsErrors.Domain("holt_winters", "seasonal_type must be text"));
            if (!TryParseSeasonalType(args[5].AsText, "holt_winters", out multiplicative, out error))
                return EngineResult<Value>.Fail(error!);
        }

        // Initialization from the first two seasons.
        double level = 0;
        for (var i = 0; i < m; i++)
            level += values[i];
        // The level starts as the mean of the first season.
        level /= m;
        double trend = 0;
        for (var i = 0; i < m; i++)
            trend += (values[m + i] - values[i]) / m;
        // The summed season-on-season differences are divided by m twice, which makes the trend a
        // per-step increment; for example m=2 and [1,3,5,7] give the differences 4 and 4, a sum of
        // 4/2+4/2=4, and a trend of 2.
        trend /= m;
        // Starting factors compare each first-season value with the initial level; with m=2 and
        // [1,3,5,7] the additive factors are [-1,1]. In the multiplicative case a zero level gives
        // the neutral factor 1 instead of dividing by zero.
        var seasonal = new double[m];
        for (var i = 0; i < m; i++)
            seasonal[i] = multiplicative
                ? (level == 0 ? 1 : values[i] / level)
                : values[i] - level;

        // Equations run over all observations in time order; seasonal indices cycle 0..m-1.
        var predicted = new List<Value>(values.Length);
        // The loop starts at t=0, so the first season is fitted again using the initialized state.
        for (var t = 0; t < values.Length; t++)
        {
            var idx = t % m;
            // The old level, trend and factor are copied first because the updates below overwrite
            // them, yet the trend and seasonal updates still need the previous values.
            double l = level, tr = trend, s = seasonal[idx];
            // The prediction is made before observation t updates the state, so each entry is a
            // one-step-ahead forecast.
            var pred = multiplicative ? (l + tr) * s : l + tr + s;
            predicted.Add(StatisticsValues.Real(pred));

            if (multiplicative)
            {
                // Dividing by the seasonal factor removes seasonality; a zero factor leaves the
                // value undivided.
                var sNew = s == 0 ? values[t] : values[t] / s;
                level = alpha * sNew + (1 - alpha) * (l + tr);
                trend = beta * (level - l) + (1 - beta) * tr;
                // When the new level is zero, the ratio term is replaced by the old factor, so the
                // update keeps s instead of dividing by zero.
                seasonal[idx] = (level == 0 ? s : gamma * (values[t] / level)) + (1 - gamma) * s;
            }
            else
            {
                level = alpha * (values[t] - s) + (1 - alpha) * (l + tr);
                trend = beta * (level - l) + (1 - beta) * tr;
                seasonal[idx] = gamma * (values[t] - level) + (1 - gamma) * s;
            }
        }

        // The result holds the predictions, the final level, the final trend and the m factors
        // indexed by phase t % m.
        var factors = seasonal.Select(s => StatisticsValues.Real(s)).ToList();
        return EngineResult<Value>.Ok(Value.Bag(new List<Value>
            { Value.Bag(predicted), StatisticsValues.Real(level), StatisticsValues.Real(trend), Value.Bag(factors) }));
    }

    /// <summary>Classical seasonal decomposition into trend, seasonal and error bags: a centred
    /// moving average smooths the trend (centred pair for even m), the period means of the
    /// detrended values (differences for additive, ratios for multiplicative) give the seasonal
    /// factors, and the error bag holds the remainder (missing at the ends where the trend is
    /// undefined).</summary>
    public static EngineResult<Value> SeasonalDecompose(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "seasonal_decompose", out var values, out var error))
            return EngineResult<Value>.Fail(error!);
        if (!StatisticsValues.TryReadInt(args[1], "seasonal_decompose", "m", out var m, out error))
            return EngineResult<Value>.Fail(error!);
        // A period of 1 would leave no seasonal pattern to separate, so decomposition requires at
        // least 2.
        if (m < 2)
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("seasonal_decompose", "period m must be >= 2"));
        if (values.Length < 2 * m)
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("seasonal_decompose", "needs at least 2*m observations"));

        var multiplicative = false;
        if (args.Count > 2)
        {
            var typeArg = args[2];
            if (typeArg.Kind != ValueKind.Text)
                return EngineResult<Value>.Fail(StatisticsErrors.Domain("seasonal_decompose", "type must be text"));
            if (!TryParseSeasonalType(typeArg.AsText, "seasonal_decompose", out multiplicative, out error))
                return EngineResult<Value>.Fail(error!);
        }

        var length = values.Length;
        // Integer division: half is the number of neighbours on each side of the centre, for
        // example 2 for both m=4 and m=5.
        var half = m / 2;
        var trend = new double?[length];
        for (var t = 0; t < length; t++)
        {
            // For even m the window spans m+1 values, and its two end values carry weight 0.5, so
            // the weights total m; for m=4 and t=2 the trend is (0.5·x0 + x1 + x2 + x3 +
            // 0.5·x4)/4.
            if (m % 2 == 0)
            {
                // Positions within half of either end lack a full window and keep a null trend.
                if (t - half < 0 || t + half >= length)
                    continue;
                double sum = 0;
                for (var j = t - half; j <= t + half; j++)
                {
                    var w = (j == t - half || j == t + half) ? 0.5 : 1.0;
                    sum += w * values[j];
                }

                trend[t] = sum / m;
            }
            else
            {
                if (t - half < 0 || t + half >= length)
                    continue;
                double sum = 0;
                for (var j = t - half; j <= t + half; j++)
                    sum += values[j];
                trend[t] = sum / m;
            }
        }

        var remainder = new double?[length];
        for (var t = 0; t < length; t++)
        {
            if (trend[t] is not { } tv)
                continue;
            // Detrending uses a ratio in the multiplicative case and a difference otherwise; a
            // zero trend gives null so the position drops out of the phase averages.
            remainder[t] = multiplicative ? (tv == 0 ? (double?)null : values[t] / tv) : values[t] - tv;
        }

        var sums = new double[m];
        var counts = new int[m];
        // Each phase averages only the positions whose detrended value exists.
        for (var t = 0; t < length; t++)
        {
            if (remainder[t] is not { } r)
                continue;
            var phase = t % m;
            sums[phase] += r;
            counts[phase]++;
        }

        var factors = new double[m];
        for (var i = 0; i < m; i++)
            factors[i] = counts[i] == 0 ? (multiplicative ? 1.0 : 0.0) : sums[i] / counts[i];

        // Rescaling makes multiplicative factors average to 1 and additive factors average to 0;
        // for example additive raw factors [1,3] have mean 2 and become [-1,1].
        if (multiplicative)
        {
            var meanFactor = factors.Average();
            if (meanFactor != 0)
                for (var i = 0; i < m; i++)
                    factors[i] /= meanFactor;
        }
        else
        {
            var meanFactor = factors.Average();
            for (var i = 0; i < m; i++)
                factors[i] -= meanFactor;
        }

        var seasonalBag = new List<Value>(length);
        var trendBag = new List<Value>(length);
        var errorBag = new List<Value>(length);
        for (var t = 0; t < length; t++)
        {
            // Seasonal factors are defined for every position, including the ends where the trend
            // is missing.
            var f = factors[t % m];
            seasonalBag.Add(StatisticsValues.Real(f));

            if (trend[t] is { } tv)
            {
                trendBag.Add(StatisticsValues.Real(tv));
                // Multiplicative residuals use 1 when the trend or the factor is zero, so the
                // division is skipped.
                var residual = multiplicative ? (tv == 0 || f == 0 ? 1.0 : values[t] / (tv * f)) : values[t] - tv - f;
                errorBag.Add(StatisticsValues.Real(residual));
            }
            else
            {
                trendBag.Add(StatisticsValues.Missing());
                errorBag.Add(StatisticsValues.Missing());
            }
        }

        // The result bag holds the trend, seasonal and error bags in that order, each as long as
        // the input.
        return EngineResult<Value>.Ok(Value.Bag(new List<Value>
        {
            Value.Bag(trendBag), Value.Bag(seasonalBag), Value.Bag(errorBag)
        }));
    }

    /// <summary>
    /// Reads one scalar and accepts it only strictly between 0 and 1; the same check serves alpha,
    /// beta and gamma.
    /// </summary>
    private static bool ReadUnitOpen(Value v, string name, out double alpha, out EngineError? error)
    {
        if (!StatisticsValues.TryReadScalar(v, name, "smoothing factor", out alpha, out error))
            return false;
        if (alpha <= 0 || alpha >= 1)
        {
            error = StatisticsErrors.Domain(name, "smoothing factor must be in (0, 1)");
            return false;
        }

        error = null;
        return true;
    }

    private static bool TryParseSeasonalType(string raw, string name, out bool multiplicative, out EngineError? error)
    {
        // Matching is case-insensitive, so "Additive" and "MULTIPLICATIVE" are accepted as well.
        switch (raw.ToLowerInvariant())
        {
            case "multiplicative": multiplicative = true; error = null; return true;
            case "additive":       multiplicative = false; error = null; return true;
            default:               multiplicative = false;
                error = StatisticsErrors.Domain(name, "seasonal type must be 'additive' or 'multiplicative'");
                return false;
        }
    }
}
