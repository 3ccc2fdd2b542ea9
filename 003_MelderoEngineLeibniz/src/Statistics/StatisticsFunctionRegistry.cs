/*
 * Builds a case-sensitive table of statistics functions in the constructor, mapping each name and
 * each alias to a descriptor plus a body delegate. TryGet and Enumerate expose only descriptors,
 * while TryInvoke finds the entry, checks the argument count against the descriptor's bounds, and
 * then either fails with a dimension error or returns whatever the body produces. RegisterAll
 * fills the table once through the group registration methods. Add rejects a repeated name, so
 * every name and alias must be unique across all groups or construction throws. Nothing in the
 * class adds to the table after the constructor.
 */
using System.Numerics;
using NumericCore = Meldero.Engine.Leibniz.Numeric;
using NumericValues = Meldero.Engine.Leibniz.Numeric.NumericValues;

namespace Meldero.Engine.Leibniz.Statistics;

/// <summary>
/// The statistics function set. It implements <see cref="IFunctionRegistry"/> so the
/// evaluator can dispatch statistics functions.
/// </summary>
public sealed class StatisticsFunctionRegistry : IFunctionRegistry
{
    /// <summary>
    /// The ordinal comparer makes lookups exact and culture-independent, so "Q1" and "q1", or
    /// "Gamma" and "gamma_fn", are separate keys, and each spelling that should work has to be
    /// registered on its own.
    /// </summary>
    private readonly Dictionary<string, StatisticsFunctionEntry> _entries = new Dictionary<string, StatisticsFunctionEntry>(StringComparer.Ordinal);

    public StatisticsFunctionRegistry()
    {
        // Filling the table here means it is complete before any lookup. A duplicate name in any
        // group makes the constructor throw InvalidOperationException.
        RegisterAll();
    }

    /// <summary>
    /// Reports only whether the name exists and does no arity check. On a miss desc is set to
    /// null!, so callers must test the return value before touching it.
    /// </summary>
    public bool TryGet(string name, out FunctionDescriptor desc)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (_entries.TryGetValue(name, out StatisticsFunctionEntry? entry))
        {
            desc = entry.Descriptor;
            return true;
        }
        desc = null!;
        return false;
    }

    /// <summary>
    /// Returns a lazy projection over the dictionary, so each alias shows up as its own descriptor
    /// carrying its own name. The order follows dictionary enumeration, which is not guaranteed to
    /// match registration order.
    /// </summary>
    public IEnumerable<FunctionDescriptor> Enumerate()
    {
        return _entries.Values.Select(e => e.Descriptor);
    }

    /// <summary>
    /// Returns false only for an unknown name, with result left at default. A known name always
    /// returns true, even when the call fails, so success or failure then travels in result.
    /// </summary>
    public bool TryInvoke(string name, IReadOnlyList<Value> args, out EngineResult<Value> result)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(args);
        if (!_entries.TryGetValue(name, out StatisticsFunctionEntry? entry))
        {
            result = default;
            return false;
        }

        FunctionDescriptor desc = entry.Descriptor;
        // For example, "percentile" is registered as 2..2, so a call with one argument fails with
        // "percentile takes 2 argument(s), got 1". Bodies therefore never receive a count outside
        // [MinArity, MaxArity] and can index optional trailing arguments after checking Count.
        if (args.Count < desc.MinArity || args.Count > desc.MaxArity)
        {
            // The message uses the name as called, so an alias call such as "Med" reports "Med"
            // rather than "median".
            result = EngineResult<Value>.Fail(StatisticsErrors.Dimension(
                $"{name} takes {ArityText(desc)} argument(s), got {args.Count}"));
            return true;
        }

        // Type and domain errors raised by the body come back in result unchanged. This method
        // adds nothing to them.
        result = entry.Body(args);
        return true;
    }

    /// <summary>
    /// Gives "2" when the bounds are equal and "2..3" when they differ. A maximum of int.MaxValue
    /// prints as "2..n". The invariant culture keeps the digits free of locale formatting.
    /// </summary>
    private static string ArityText(FunctionDescriptor d)
    {
        return d.MinArity == d.MaxArity
            ? d.MinArity.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : $"{d.MinArity}..{(d.MaxArity == int.MaxValue ? "n" : d.MaxArity.ToString(System.Globalization.CultureInfo.InvariantCulture))}";
    }

    /// <summary>
    /// Throws instead of overwriting, so a clash between an alias and an existing name appears at
    /// construction rather than silently replacing a body.
    /// </summary>
    private void Add(string name, int minArity, int maxArity, string category, StatisticsFunction body)
    {
        if (_entries.ContainsKey(name))
        {
            throw new InvalidOperationException($"Statistics function '{name}' is already registered.");
        }
        _entries[name] = new StatisticsFunctionEntry(
            new FunctionDescriptor(name, minArity, maxArity, category, false), body);
    }

    /// <summary>
    /// Each alias gets its own entry whose descriptor is named after that alias but shares arity,
    /// category and body. For example, "median" and "Med" both call Descriptive.Median.
    /// </summary>
    private void AddAliases(int minArity, int maxArity, string category, StatisticsFunction body, params string[] names)
    {
        foreach (string n in names)
        {
            Add(n, minArity, maxArity, category, body);
        }
    }

    /// <summary>
    /// Because Add rejects every duplicate, the order of these calls does not change the finished
    /// table. It only decides which registration line raises the exception when two groups collide.
    /// </summary>
    private void RegisterAll()
    {
        RegisterDescriptive();
        RegisterTwoVariable();
        RegisterRegression();
        RegisterMultivariate();
        RegisterDistributions();
        RegisterSpecialFunctions();
        RegisterHypothesisTests();
        RegisterAnova();
        RegisterNonParametric();
        RegisterTimeSeries();
    }

    /// <summary>
    /// Most descriptive functions take one Bag. The exceptions are percentile and quartile, which
    /// take a second argument, and sumxy/Σxy, which take two. Axis-flavoured aliases such as "minX"
    /// and "minY" share one body.
    /// </summary>
    private void RegisterDescriptive()
    {
        Add("mean", 1, 1, "stats.descriptive", Descriptive.Mean);
        AddAliases(1, 1, "stats.descriptive", Descriptive.Median, "median", "Med");
        AddAliases(1, 1, "stats.descriptive", Descriptive.Mode, "mode", "Mod");
        Add("mode_count", 1, 1, "stats.descriptive", Descriptive.ModeCount);
        Add("mode_freq", 1, 1, "stats.descriptive", Descriptive.ModeFreq);
        Add("variance_s", 1, 1, "stats.descriptive", Descriptive.VarianceS);
        Add("variance_p", 1, 1, "stats.descriptive", Descriptive.VarianceP);
        AddAliases(1, 1, "stats.descriptive", Descriptive.StdDevS, "stddev_s", "Sx", "sx", "s");
        AddAliases(1, 1, "stats.descriptive", Descriptive.StdDevP, "stddev_p", "σx", "σ");
        Add("stderr", 1, 1, "stats.descriptive", Descriptive.StdErr);
        Add("range_stat", 1, 1, "stats.descriptive", Descriptive.Range);
        Add("iqr", 1, 1, "stats.descriptive", Descriptive.Iqr);
        Add("mad", 1, 1, "stats.descriptive", Descriptive.Mad);
        AddAliases(1, 1, "stats.descriptive", Descriptive.Min, "min_stat", "minX", "minY");
        AddAliases(1, 1, "stats.descriptive", Descriptive.Max, "max_stat", "maxX", "maxY");
        Add("percentile", 2, 2, "stats.descriptive", Descriptive.Percentile);
        Add("quartile", 2, 2, "stats.descriptive", Descriptive.Quartile);
        AddAliases(1, 1, "stats.descriptive", Descriptive.Q1, "q1", "Q1");
        AddAliases(1, 1, "stats.descriptive", Descriptive.Q3, "q3", "Q3");
        AddAliases(1, 1, "stats.descriptive", Descriptive.SumStat, "sum_stat", "Σx", "Σy");
        Add("sumx2", 1, 1, "stats.descriptive", Descriptive.SumX2);
        AddAliases(2, 2, "stats.descriptive", Descriptive.SumXY, "sumxy", "Σxy");
        AddAliases(1, 1, "stats.descriptive", Descriptive.Count, "n_stat", "n");
        Add("skewness", 1, 1, "stats.descriptive", Descriptive.Skewness);
        Add("kurtosis", 1, 1, "stats.descriptive", Descriptive.Kurtosis);
    }

    private void RegisterTwoVariable()
    {
        // Every two-variable function takes exactly two arguments. "r" and "correlation" are plain
        // aliases of pearson_r, so all three names give the same result.
        AddAliases(2, 2, "stats.twovariable", TwoVariable.CovarianceS, "covariance_s", "cov_s");
        AddAliases(2, 2, "stats.twovariable", TwoVariable.CovarianceP, "covariance_p", "cov_p");
        AddAliases(2, 2, "stats.twovariable", TwoVariable.PearsonR, "pearson_r", "r", "correlation");
        AddAliases(2, 2, "stats.twovariable", TwoVariable.RSquared, "r_squared");
        AddAliases(2, 2, "stats.twovariable", TwoVariable.KendallTau, "kendall_tau", "tau");
    }

    private void RegisterRegression()
    {
        // All regression entries are fixed at two arguments and share the "stats.twovariable"
        // category with the correlation functions rather than having a category of their own.
        Add("reg_lin_ab", 2, 2, "stats.twovariable", Regression.LinAb);
        Add("reg_lin_ba", 2, 2, "stats.twovariable", Regression.LinBa);
        Add("reg_med", 2, 2, "stats.twovariable", Regression.Med);
        Add("reg_quad", 2, 2, "stats.twovariable", Regression.Quad);
        Add("reg_cubic", 2, 2, "stats.twovariable", Regression.Cubic);
        Add("reg_quartic", 2, 2, "stats.twovariable", Regression.Quartic);
        Add("reg_log", 2, 2, "stats.twovariable", Regression.Log);
        Add("reg_exp", 2, 2, "stats.twovariable", Regression.Exp);
        Add("reg_abx", 2, 2, "stats.twovariable", Regression.Abx);
        Add("reg_power", 2, 2, "stats.twovariable", Regression.Power);
        Add("reg_inv", 2, 2, "stats.twovariable", Regression.Inv);
        Add("reg_sin", 2, 2, "stats.twovariable", Regression.Sin);
        Add("reg_logistic", 2, 2, "stats.twovariable", Regression.Logistic);
        Add("predict", 2, 2, "stats.twovariable", Regression.Predict);
    }

    private void RegisterMultivariate()
    {
        Add("corr_matrix", 1, 1, "stats.multivariate", Multivariate.CorrMatrix);
        Add("cov_matrix", 1, 1, "stats.multivariate", Multivariate.CovMatrix);
        Add("reg_multi", 2, 2, "stats.multivariate", Multivariate.RegMulti);
        Add("predict_multi", 2, 2, "stats.multivariate", Multivariate.PredictMulti);
        Add("reg_logit", 2, 2, "stats.multivariate", Multivariate.RegLogit);
        Add("predict_logit", 2, 2, "stats.multivariate", Multivariate.PredictLogit);
    }

    private void RegisterDistributions()
    {
        // Each distribution has pdf, cdf and quantile entries with the same fixed count, and some
        // also carry short alias spellings such as "NormCD" and "InvNormCD".
        AddAliases(3, 3, "stats.distributions", Distributions.NormalPdf, "normal_pdf", "NormPD");
        AddAliases(3, 3, "stats.distributions", Distributions.NormalCdf, "normal_cdf", "NormCD");
        AddAliases(3, 3, "stats.distributions", Distributions.NormalQuantile, "normal_quantile", "InvNormCD");
        // Each *_sample entry accepts one argument fewer at minimum than its pdf, with the same
        // maximum. For example, normal_pdf is 3..3 while normal_sample is 2..3, and t_pdf is 2..2
        // while t_sample is 1..2. The body must handle the shorter call.
        Add("normal_sample", 2, 3, "stats.distributions", Distributions.NormalSample);
        Add("std_normal_pdf", 1, 1, "stats.distributions", Distributions.StdNormalPdf);
        Add("std_normal_cdf", 1, 1, "stats.distributions", Distributions.StdNormalCdf);
        Add("std_normal_quantile", 1, 1, "stats.distributions", Distributions.StdNormalQuantile);
        AddAliases(2, 2, "stats.distributions", Distributions.TPdf, "t_pdf", "tPD");
        AddAliases(2, 2, "stats.distributions", Distributions.TCdf, "t_cdf", "tCD");
        AddAliases(2, 2, "stats.distributions", Distributions.TQuantile, "t_quantile", "InvTCD");
        Add("t_sample", 1, 2, "stats.distributions", Distributions.TSample);
        AddAliases(2, 2, "stats.distributions", Distributions.ChiSqPdf, "chisq_pdf", "ChiPD");
        AddAliases(2, 2, "stats.distributions", Distributions.ChiSqCdf, "chisq_cdf", "ChiCD");
        AddAliases(2, 2, "stats.distributions", Distributions.ChiSqQuantile, "chisq_quantile", "InvChiCD");
        Add("chisq_sample", 1, 2, "stats.distributions", Distributions.ChiSqSample);
        AddAliases(3, 3, "stats.distributions", Distributions.FPdf, "f_pdf", "FPD");
        AddAliases(3, 3, "stats.distributions", Distributions.FCdf, "f_cdf", "FCD");
        AddAliases(3, 3, "stats.distributions", Distributions.FQuantile, "f_quantile", "InvFCD");
        Add("f_sample", 2, 3, "stats.distributions", Distributions.FSample);
        AddAliases(3, 3, "stats.distributions", Distributions.BinomPdf, "binom_pdf", "BinomialPD");
        AddAliases(3, 3, "stats.distributions", Distributions.BinomCdf, "binom_cdf", "BinomialCD");
        AddAliases(3, 3, "stats.distributions", Distributions.BinomQuantile, "binom_quantile", "InvBinomialCD");
        Add("binom_sample", 2, 3, "stats.distributions", Distributions.BinomSample);
        AddAliases(2, 2, "stats.distributions", Distributions.PoisPdf, "pois_pdf", "PoissonPD");
        AddAliases(2, 2, "stats.distributions", Distributions.PoisCdf, "pois_cdf", "PoissonCD");
        AddAliases(2, 2, "stats.distributions", Distributions.PoisQuantile, "pois_quantile", "InvPoissonCD");
        Add("pois_sample", 1, 2, "stats.distributions", Distributions.PoisSample);
        AddAliases(2, 2, "stats.distributions", Distributions.GeomPdf, "geom_pdf", "GeoPD");
        AddAliases(2, 2, "stats.distributions", Distributions.GeomCdf, "geom_cdf", "GeoCD");
        AddAliases(2, 2, "stats.distributions", Distributions.GeomQuantile, "geom_quantile", "InvGeoCD");
        Add("geom_sample", 1, 2, "stats.distributions", Distributions.GeomSample);
        // The hypergeometric functions are the only four-argument distribution entries, and
        // hypergeo_sample accepts 3..4.
        AddAliases(4, 4, "stats.distributions", Distributions.HypergeoPdf, "hypergeo_pdf", "HypergeoPD");
        AddAliases(4, 4, "stats.distributions", Distributions.HypergeoCdf, "hypergeo_cdf", "HypergeoCD");
        AddAliases(4, 4, "stats.distributions", Distributions.HypergeoQuantile, "hypergeo_quantile", "InvHypergeoCD");
        Add("hypergeo_sample", 3, 4, "stats.distributions", Distributions.HypergeoSample);
        Add("expon_pdf", 2, 2, "stats.distributions", Distributions.ExponPdf);
        Add("expon_cdf", 2, 2, "stats.distributions", Distributions.ExponCdf);
        Add("expon_quantile", 2, 2, "stats.distributions", Distributions.ExponQuantile);
        Add("expon_sample", 1, 2, "stats.distributions", Distributions.ExponSample);
        Add("gamma_pdf", 3, 3, "stats.distributions", Distributions.GammaPdf);
        Add("gamma_cdf", 3, 3, "stats.distributions", Distributions.GammaCdf);
        Add("gamma_quantile", 3, 3, "stats.distributions", Distributions.GammaQuantile);
        Add("gamma_sample", 2, 3, "stats.distributions", Distributions.GammaSample);
        Add("beta_pdf", 3, 3, "stats.distributions", Distributions.BetaPdf);
        Add("beta_cdf", 3, 3, "stats.distributions", Distributions.BetaCdf);
        Add("beta_quantile", 3, 3, "stats.distributions", Distributions.BetaQuantile);
        Add("beta_sample", 2, 3, "stats.distributions", Distributions.BetaSample);
        Add("lognorm_pdf", 3, 3, "stats.distributions", Distributions.LogNormPdf);
        Add("lognorm_cdf", 3, 3, "stats.distributions", Distributions.LogNormCdf);
        Add("lognorm_quantile", 3, 3, "stats.distributions", Distributions.LogNormQuantile);
        Add("lognorm_sample", 2, 3, "stats.distributions", Distributions.LogNormSample);
        Add("weibull_pdf", 3, 3, "stats.distributions", Distributions.WeibullPdf);
        Add("weibull_cdf", 3, 3, "stats.distributions", Distributions.WeibullCdf);
        Add("weibull_quantile", 3, 3, "stats.distributions", Distributions.WeibullQuantile);
        Add("weibull_sample", 2, 3, "stats.distributions", Distributions.WeibullSample);
        Add("cauchy_pdf", 3, 3, "stats.distributions", Distributions.CauchyPdf);
        Add("cauchy_cdf", 3, 3, "stats.distributions", Distributions.CauchyCdf);
        Add("cauchy_quantile", 3, 3, "stats.distributions", Distributions.CauchyQuantile);
        Add("cauchy_sample", 2, 3, "stats.distributions", Distributions.CauchySample);
        // cauchy_mean and cauchy_variance take only the two distribution parameters, with no point
        // argument.
        Add("cauchy_mean", 2, 2, "stats.distributions", Distributions.CauchyMean);
        Add("cauchy_variance", 2, 2, "stats.distributions", Distributions.CauchyVariance);
    }

    private void RegisterSpecialFunctions()
    {
        // The special functions are filed under "stats.distributions". "Gamma" and "Beta" are
        // distinct from gamma_pdf and beta_pdf because keys compare ordinally.
        AddAliases(1, 1, "stats.distributions", SpecialFunctionsOps.Gamma, "gamma_fn", "Gamma");
        Add("log_gamma_fn", 1, 1, "stats.distributions", SpecialFunctionsOps.LogGamma);
        AddAliases(2, 2, "stats.distributions", SpecialFunctionsOps.Beta, "beta_fn", "Beta");
        Add("erf", 1, 1, "stats.distributions", SpecialFunctionsOps.Erf);
        Add("erfc", 1, 1, "stats.distributions", SpecialFunctionsOps.Erfc);
    }

    private void RegisterHypothesisTests()
    {
        // Most tests have a range of one optional trailing argument, for example z_test_1samp at
        // 3..4. t_test_2samp and ci_t_2samp accept 2..4, so their bodies must handle two, three or
        // four arguments.
        Add("z_test_1samp", 3, 4, "stats.hypothesis", HypothesisTests.ZTest1Samp);
        Add("z_test_2samp", 4, 5, "stats.hypothesis", HypothesisTests.ZTest2Samp);
        Add("z_test_1prop", 3, 4, "stats.hypothesis", HypothesisTests.ZTest1Prop);
        Add("z_test_2prop", 4, 5, "stats.hypothesis", HypothesisTests.ZTest2Prop);
        Add("t_test_1samp", 2, 3, "stats.hypothesis", HypothesisTests.TTest1Samp);
        Add("t_test_2samp", 2, 4, "stats.hypothesis", HypothesisTests.TTest2Samp);
        Add("t_test_paired", 2, 3, "stats.hypothesis", HypothesisTests.TTestPaired);
        Add("t_test_reg", 2, 3, "stats.hypothesis", HypothesisTests.TTestReg);
        Add("chisq_gof", 2, 3, "stats.hypothesis", HypothesisTests.ChiSqGof);
        Add("chisq_2way", 1, 2, "stats.hypothesis", HypothesisTests.ChiSq2Way);
        Add("f_test_2samp", 2, 3, "stats.hypothesis", HypothesisTests.FTest2Samp);
        Add("ci_z_1samp", 2, 3, "stats.hypothesis", HypothesisTests.CiZ1Samp);
        Add("ci_z_2samp", 4, 5, "stats.hypothesis", HypothesisTests.CiZ2Samp);
        Add("ci_z_1prop", 2, 3, "stats.hypothesis", HypothesisTests.CiZ1Prop);
        Add("ci_z_2prop", 4, 5, "stats.hypothesis", HypothesisTests.CiZ2Prop);
        Add("ci_t_1samp", 1, 2, "stats.hypothesis", HypothesisTests.CiT1Samp);
        Add("ci_t_2samp", 2, 4, "stats.hypothesis", HypothesisTests.CiT2Samp);
    }

    private void RegisterAnova()
    {
        // anova_1way accepts 1..2 arguments and anova_2way accepts 3..4.
        Add("anova_1way", 1, 2, "stats.anova", Anova.OneWay);
        Add("anova_2way", 3, 4, "stats.anova", Anova.TwoWay);
    }

    private void RegisterNonParametric()
    {
        Add("mannwhitney_u", 2, 3, "stats.nonparametric", NonParametric.MannWhitneyU);
        // Both Wilcoxon names accept anywhere from one to three arguments, the widest range in the
        // nonparametric group.
        AddAliases(1, 3, "stats.nonparametric", NonParametric.WilcoxonSr, "wilcoxon_sr", "wilcoxon_signed_rank");
        Add("kruskal_wallis", 1, 2, "stats.nonparametric", NonParametric.KruskalWallis);
        AddAliases(2, 3, "stats.nonparametric", NonParametric.SpearmanRho, "spearman_rho", "rs");
    }

    private void RegisterTimeSeries()
    {
        Add("ma_simple", 2, 2, "stats.timeseries", TimeSeries.MaSimple);
        Add("ma_weighted", 2, 2, "stats.timeseries", TimeSeries.MaWeighted);
        Add("ma_cumulative", 1, 1, "stats.timeseries", TimeSeries.MaCumulative);
        // "ema" shares the es_single body and arity.
        AddAliases(2, 2, "stats.timeseries", TimeSeries.EsSingle, "es_single", "ema");
        Add("es_double", 2, 2, "stats.timeseries", TimeSeries.EsDouble);
        // holt_winters has the largest minimum in the table: five arguments, with an optional
        // sixth.
        Add("holt_winters", 5, 6, "stats.timeseries", TimeSeries.HoltWinters);
        Add("seasonal_decompose", 2, 3, "stats.timeseries", TimeSeries.SeasonalDecompose);
    }
}
