/*
 * Exposes the engine's probability-distribution operations. Each public method reads its raw
 * argument list, range-checks scalars through StatisticsValues and the local Read* helpers, builds
 * a MathNet.Numerics distribution and wraps the density, cumulative, inverse-cumulative or sampled
 * value as an EngineResult. Continuous operations share a few generic shapes (Continuous1/2/3,
 * Quantile1/2/3 and the F pair) that differ only in how many parameters they read. Discrete
 * families have their own helpers, and their quantiles come from the linear scan in
 * DiscreteQuantile. Arguments put x, k or the probability first and the distribution parameters
 * after; sampling takes the parameters first and an optional trailing count.
 */
using System;
using System.Collections.Generic;
using MathNet.Numerics.Distributions;

namespace Meldero.Engine.Leibniz.Statistics;

/// <summary>
/// The probability distributions module. Parameters are scalars PER OPERATION
/// (e.g. <c>normal_pdf(x, mu, sigma)</c>). Distributions come from
/// MathNet.Numerics, and sampling does NOT touch the engine's Rng (it uses
/// MathNet's own).
/// </summary>
internal static class Distributions
{
    // ---------- Continuous ----------

    public static EngineResult<Value> NormalPdf(IReadOnlyList<Value> a) =>
      Continuous3(a, "normal_pdf", NormalOf, (d, x) => d.Density(x));

    /// <summary>
    /// Normal arguments through Continuous3 are x in a[0], mu in a[1] and sigma in a[2]. Mu may
    /// have any sign because "normal" is not a positive-first prefix in RequiresPositiveFirst.
    /// Sigma must be &gt; 0 by ReadParam2.
    /// </summary>
    public static EngineResult<Value> NormalCdf(IReadOnlyList<Value> a) =>
      Continuous3(a, "normal_cdf", NormalOf, (d, x) => d.CumulativeDistribution(x));

    /// <summary>
    /// Quantiles take the probability in a[0]. ReadProbability accepts both endpoints 0 and 1, and
    /// these go straight to MathNet's inverse CDF.
    /// </summary>
    public static EngineResult<Value> NormalQuantile(IReadOnlyList<Value> a) =>
      Quantile3(a, "normal_quantile", NormalOf, (d, p) => d.InverseCumulativeDistribution(p));

    /// <summary>
    /// Sample reads mu and sigma without range checks. Any ArgumentException raised while building
    /// or drawing from the distribution is turned into a domain error there.
    /// </summary>
    public static EngineResult<Value> NormalSample(IReadOnlyList<Value> a) =>
      Sample(a, "normal_sample", 2, p => NormalOf(p[0], p[1]).Sample());

    /// <summary>
    /// A new standard normal (mean 0, standard deviation 1) is built on every call, and only a[0]
    /// is read.
    /// </summary>
    public static EngineResult<Value> StdNormalPdf(IReadOnlyList<Value> a) =>
      Continuous1(a, "std_normal_pdf", x => new Normal(0, 1).Density(x));

    public static EngineResult<Value> StdNormalCdf(IReadOnlyList<Value> a) =>
      Continuous1(a, "std_normal_cdf", x => new Normal(0, 1).CumulativeDistribution(x));

    public static EngineResult<Value> StdNormalQuantile(IReadOnlyList<Value> a) =>
      Quantile1(a, "std_normal_quantile", p => new Normal(0, 1).InverseCumulativeDistribution(p));

    /// <summary>
    /// StudentTOf fixes location 0 and scale 1, so df in a[1] is the only parameter, and
    /// Continuous2 requires it to be &gt; 0.
    /// </summary>
    public static EngineResult<Value> TPdf(IReadOnlyList<Value> a) =>
      Continuous2(a, "t_pdf", df => StudentTOf(df), (d, x) => d.Density(x));

    public static EngineResult<Value> TCdf(IReadOnlyList<Value> a) =>
      Continuous2(a, "t_cdf", df => StudentTOf(df), (d, x) => d.CumulativeDistribution(x));

    public static EngineResult<Value> TQuantile(IReadOnlyList<Value> a) =>
      Quantile2(a, "t_quantile", df => StudentTOf(df), (d, p) => d.InverseCumulativeDistribution(p));

    public static EngineResult<Value> TSample(IReadOnlyList<Value> a) =>
      Sample(a, "t_sample", 1, p => StudentTOf(p[0]).Sample());

    /// <summary>
    /// Chi-squared takes its degrees of freedom in a[1], required &gt; 0 by Continuous2 and
    /// Quantile2.
    /// </summary>
    public static EngineResult<Value> ChiSqPdf(IReadOnlyList<Value> a) =>
      Continuous2(a, "chisq_pdf", ChiSqOf, (d, x) => d.Density(x));

    public static EngineResult<Value> ChiSqCdf(IReadOnlyList<Value> a) =>
      Continuous2(a, "chisq_cdf", ChiSqOf, (d, x) => d.CumulativeDistribution(x));

    public static EngineResult<Value> ChiSqQuantile(IReadOnlyList<Value> a) =>
      Quantile2(a, "chisq_quantile", ChiSqOf, (d, p) => d.InverseCumulativeDistribution(p));

    public static EngineResult<Value> ChiSqSample(IReadOnlyList<Value> a) =>
      Sample(a, "chisq_sample", 1, p => ChiSqOf(p[0]).Sample());

    /// <summary>
    /// The F operations read df1 from a[1] and df2 from a[2]. Each is checked &gt; 0 separately and
    /// named by its own role in errors.
    /// </summary>
    public static EngineResult<Value> FPdf(IReadOnlyList<Value> a) =>
      ContinuousF(a, "f_pdf", (d, x) => d.Density(x));

    public static EngineResult<Value> FCdf(IReadOnlyList<Value> a) =>
      ContinuousF(a, "f_cdf", (d, x) => d.CumulativeDistribution(x));

    public static EngineResult<Value> FQuantile(IReadOnlyList<Value> a) =>
      QuantileF(a, "f_quantile");

    public static EngineResult<Value> FSample(IReadOnlyList<Value> a) =>
      Sample(a, "f_sample", 2, p => FOf(p[0], p[1]).Sample());

    // ---------- Discrete ----------

    public static EngineResult<Value> BinomPdf(IReadOnlyList<Value> a) =>
      BinomMass(a, "binom_pdf");

    /// <summary>
    /// Binomial arguments are k, n, p in a[0..2] as read by ReadBinomParams. Only BinomPdf
    /// restricts k to [0, n]; the cumulative path hands k to MathNet as read.
    /// </summary>
    public static EngineResult<Value> BinomCdf(IReadOnlyList<Value> a) =>
      BinomCum(a, "binom_cdf");

    public static EngineResult<Value> BinomQuantile(IReadOnlyList<Value> a) =>
      BinomQ(a, "binom_quantile");

    /// <summary>
    /// The engine's order is n then p, but MathNet's Binomial constructor takes (p, n), hence the
    /// swapped indices. The double n is truncated toward zero by the int cast.
    /// </summary>
    public static EngineResult<Value> BinomSample(IReadOnlyList<Value> a) =>
      SampleDiscrete(a, "binom_sample", 2, p => new Binomial(p[1], (int)p[0]).Sample());

    /// <summary>
    /// Poisson arguments are k in a[0] and lambda in a[1], which must be &gt; 0.
    /// </summary>
    public static EngineResult<Value> PoisPdf(IReadOnlyList<Value> a) =>
      PoisMass(a, "pois_pdf");

    public static EngineResult<Value> PoisCdf(IReadOnlyList<Value> a) =>
      PoisCum(a, "pois_cdf");

    public static EngineResult<Value> PoisQuantile(IReadOnlyList<Value> a) =>
      PoisQ(a, "pois_quantile");

    public static EngineResult<Value> PoisSample(IReadOnlyList<Value> a) =>
      SampleDiscrete(a, "pois_sample", 1, p => new Poisson(p[0]).Sample());

    /// <summary>
    /// Geometric support starts at 1 here: GeomMass rejects k &lt; 1 and GeomQ starts its search at
    /// 1.
    /// </summary>
    public static EngineResult<Value> GeomPdf(IReadOnlyList<Value> a) =>
      GeomMass(a, "geom_pdf");

    public static EngineResult<Value> GeomCdf(IReadOnlyList<Value> a) =>
      GeomCum(a, "geom_cdf");

    public static EngineResult<Value> GeomQuantile(IReadOnlyList<Value> a) =>
      GeomQ(a, "geom_quantile");

    public static EngineResult<Value> GeomSample(IReadOnlyList<Value> a) =>
      SampleDiscrete(a, "geom_sample", 1, p => new Geometric(p[0]).Sample());

    /// <summary>
    /// Hypergeometric arguments are k, n (draws), M (successes) and N (population) in a[0..3];
    /// HyperOf reorders them for MathNet.
    /// </summary>
    public static EngineResult<Value> HypergeoPdf(IReadOnlyList<Value> a) =>
      HyperMass(a, "hypergeo_pdf");

    public static EngineResult<Value> HypergeoCdf(IReadOnlyList<Value> a) =>
      HyperCum(a, "hypergeo_cdf");

    public static EngineResult<Value> HypergeoQuantile(IReadOnlyList<Value> a) =>
      HyperQ(a, "hypergeo_quantile");

    /// <summary>
    /// The three parameters arrive as doubles and are truncated to int. They skip ValidHyper, and
    /// SampleDiscrete maps any ArgumentException from building or drawing to a domain error.
    /// </summary>
    public static EngineResult<Value> HypergeoSample(IReadOnlyList<Value> a) =>
      SampleDiscrete(a, "hypergeo_sample", 3,
          p => HyperOf((int)p[0], (int)p[1], (int)p[2]).Sample());

    // ---------- Additional continuous ----------

    public static EngineResult<Value> ExponPdf(IReadOnlyList<Value> a) =>
      Continuous2(a, "expon_pdf", lambda => ExponOf(lambda), (d, x) => d.Density(x));

    /// <summary>
    /// Exponential takes the rate lambda in a[1], required &gt; 0 by Continuous2.
    /// </summary>
    public static EngineResult<Value> ExponCdf(IReadOnlyList<Value> a) =>
      Continuous2(a, "expon_cdf", lambda => ExponOf(lambda), (d, x) => d.CumulativeDistribution(x));

    public static EngineResult<Value> ExponQuantile(IReadOnlyList<Value> a) =>
      Quantile2(a, "expon_quantile", lambda => ExponOf(lambda),
          (d, p) => d.InverseCumulativeDistribution(p));

    public static EngineResult<Value> ExponSample(IReadOnlyList<Value> a) =>
      Sample(a, "expon_sample", 1, p => ExponOf(p[0]).Sample());

    /// <summary>
    /// Gamma reads shape then rate. Both must be &gt; 0, the shape because the operation name
    /// starts with "gamma".
    /// </summary>
    public static EngineResult<Value> GammaPdf(IReadOnlyList<Value> a) =>
      Continuous3(a, "gamma_pdf", GammaOf, (d, x) => d.Density(x));

    public static EngineResult<Value> GammaCdf(IReadOnlyList<Value> a) =>
      Continuous3(a, "gamma_cdf", GammaOf, (d, x) => d.CumulativeDistribution(x));

    public static EngineResult<Value> GammaQuantile(IReadOnlyList<Value> a) =>
      Quantile3(a, "gamma_quantile", GammaOf, (d, p) => d.InverseCumulativeDistribution(p));

    public static EngineResult<Value> GammaSample(IReadOnlyList<Value> a) =>
      Sample(a, "gamma_sample", 2, p => GammaOf(p[0], p[1]).Sample());

    /// <summary>
    /// Beta requires alpha &gt; 0 through the "beta" name prefix and beta &gt; 0 through the
    /// second-parameter check in ReadParam2.
    /// </summary>
    public static EngineResult<Value> BetaPdf(IReadOnlyList<Value> a) =>
      Continuous3(a, "beta_pdf", BetaOf, (d, x) => d.Density(x));

    public static EngineResult<Value> BetaCdf(IReadOnlyList<Value> a) =>
      Continuous3(a, "beta_cdf", BetaOf, (d, x) => d.CumulativeDistribution(x));

    public static EngineResult<Value> BetaQuantile(IReadOnlyList<Value> a) =>
      Quantile3(a, "beta_quantile", BetaOf, (d, p) => d.InverseCumulativeDistribution(p));

    public static EngineResult<Value> BetaSample(IReadOnlyList<Value> a) =>
      Sample(a, "beta_sample", 2, p => BetaOf(p[0], p[1]).Sample());

    /// <summary>
    /// Log-normal mu may take any value because "lognorm" is not a positive-first prefix; sigma
    /// must be &gt; 0.
    /// </summary>
    public static EngineResult<Value> LogNormPdf(IReadOnlyList<Value> a) =>
      Continuous3(a, "lognorm_pdf", LogNormOf, (d, x) => d.Density(x));

    public static EngineResult<Value> LogNormCdf(IReadOnlyList<Value> a) =>
      Continuous3(a, "lognorm_cdf", LogNormOf, (d, x) => d.CumulativeDistribution(x));

    public static EngineResult<Value> LogNormQuantile(IReadOnlyList<Value> a) =>
      Quantile3(a, "lognorm_quantile", LogNormOf, (d, p) => d.InverseCumulativeDistribution(p));

    public static EngineResult<Value> LogNormSample(IReadOnlyList<Value> a) =>
      Sample(a, "lognorm_sample", 2, p => LogNormOf(p[0], p[1]).Sample());

    public static EngineResult<Value> WeibullPdf(IReadOnlyList<Value> a) =>
      Continuous3(a, "weibull_pdf", WeibullOf, (d, x) => d.Density(x));

    public static EngineResult<Value> WeibullCdf(IReadOnlyList<Value> a) =>
      Continuous3(a, "weibull_cdf", WeibullOf, (d, x) => d.CumulativeDistribution(x));

    /// <summary>
    /// The quantile goes through the closed-form WeibullInverse below rather than a call on the
    /// distribution object.
    /// </summary>
    public static EngineResult<Value> WeibullQuantile(IReadOnlyList<Value> a) =>
      Quantile3(a, "weibull_quantile", WeibullOf, WeibullInverse);

    /// <summary>
    /// Weibull's inverse CDF in closed form,
    /// F^{-1}(p) = scale · (−ln(1−p))^(1/shape) (p=0 → 0, p=1 → +Inf).
    /// </summary>
    private static double WeibullInverse(Weibull d, double p)
    {
      // Shape and scale are read back from the distribution built by WeibullOf, so they are the
      // values ReadParam2 already required to be > 0.
      double shape = d.Shape, scale = d.Scale;
      // The endpoints are settled before the formula. Since ReadProbability limits p to [0, 1],
      // the p >= 1 branch catches only p = 1, which would otherwise need ln(0).
      if (p <= 0) {
        return 0;
      }
      if (p >= 1) {
        return double.PositiveInfinity;
      }
      // Example: shape 2, scale 3 and p = 1 − e^(−1) ≈ 0.632 give −ln(e^(−1)) = 1, then 1^(1/2) =
      // 1, so the result is 3.
      return scale * Math.Pow(-Math.Log(1 - p), 1 / shape);
    }

    public static EngineResult<Value> WeibullSample(IReadOnlyList<Value> a) =>
      Sample(a, "weibull_sample", 2, p => WeibullOf(p[0], p[1]).Sample());

    // ---------- Cauchy ----------

    public static EngineResult<Value> CauchyPdf(IReadOnlyList<Value> a) =>
      Continuous3(a, "cauchy_pdf", CauchyOf, (d, x) => d.Density(x));

    /// <summary>
    /// Cauchy location in a[1] may have any sign; scale in a[2] must be &gt; 0.
    /// </summary>
    public static EngineResult<Value> CauchyCdf(IReadOnlyList<Value> a) =>
      Continuous3(a, "cauchy_cdf", CauchyOf, (d, x) => d.CumulativeDistribution(x));

    public static EngineResult<Value> CauchyQuantile(IReadOnlyList<Value> a) =>
      Quantile3(a, "cauchy_quantile", CauchyOf, (d, p) => d.InverseCumulativeDistribution(p));

    public static EngineResult<Value> CauchySample(IReadOnlyList<Value> a) =>
      Sample(a, "cauchy_sample", 2, p => CauchyOf(p[0], p[1]).Sample());

    /// <summary>
    /// Both moment operations fail unconditionally and never read their arguments.
    /// </summary>
    public static EngineResult<Value> CauchyMean(IReadOnlyList<Value> a) =>
      EngineResult<Value>.Fail(
          StatisticsErrors.Domain("cauchy_mean", "the Cauchy distribution has no defined mean"));

    public static EngineResult<Value> CauchyVariance(IReadOnlyList<Value> a) =>
      EngineResult<Value>.Fail(
          StatisticsErrors.Domain("cauchy_variance", "the Cauchy distribution has no defined variance"));

    // ---------- Builders ----------

    private static Normal NormalOf(double mu, double sigma) => new(mu, sigma);

    /// <summary>
    /// Location 0 and scale 1 give the standard Student t, with only df varying.
    /// </summary>
    private static StudentT StudentTOf(double df) => new(0, 1, df);

    private static ChiSquared ChiSqOf(double df) => new(df);

    private static FisherSnedecor FOf(double d1, double d2) => new(d1, d2);

    private static Exponential ExponOf(double lambda) => new(lambda);

    /// <summary>
    /// The second argument becomes MathNet's rate parameter for Gamma, not a scale.
    /// </summary>
    private static Gamma GammaOf(double shape, double rate) => new(shape, rate);

    private static Beta BetaOf(double alpha, double beta) => new(alpha, beta);

    private static LogNormal LogNormOf(double mu, double sigma) => new(mu, sigma);

    private static Weibull WeibullOf(double shape, double scale) => new(shape, scale);

    private static Cauchy CauchyOf(double location, double scale) => new(location, scale);

    /// <summary>
    /// Callers pass draws, successes, population in the engine's argument order. MathNet's
    /// Hypergeometric constructor takes population, successes, draws, so the order is reversed
    /// here.
    /// </summary>
    private static Hypergeometric HyperOf(int draws, int success, int population) =>
      new(population, success, draws);

    // ---------- Shared shapes ----------

    private static EngineResult<Value> Continuous1(
        IReadOnlyList<Value> a, string name, Func<double, double> f)
    {
      // a is indexed directly, so the caller must supply the argument. No range check is applied
      // to x here.
      if (!StatisticsValues.TryReadScalar(a[0], name, "x", out double x, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      return StatisticsValues.Scalar(f(x), name);
    }

    private static EngineResult<Value> Quantile1(
        IReadOnlyList<Value> a, string name, Func<double, double> f)
    {
      if (!ReadProbability(a[0], name, out double p, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      return StatisticsValues.Scalar(f(p), name);
    }

    /// <summary>
    /// T is constrained to IContinuousDistribution so one helper serves every one-parameter family.
    /// Its single parameter in a[1] must be &gt; 0.
    /// </summary>
    private static EngineResult<Value> Continuous2<T>(
        IReadOnlyList<Value> a, string name,
        Func<double, T> make, Func<T, double, double> eval)
        where T : IContinuousDistribution
    {
      if (!StatisticsValues.TryReadScalar(a[0], name, "x", out double x, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      if (!ReadPositive(a[1], name, "parameter", out double param, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      // make builds a fresh distribution per call, and eval picks density or CDF at x.
      return StatisticsValues.Scalar(eval(make(param), x), name);
    }

    private static EngineResult<Value> Quantile2<T>(
        IReadOnlyList<Value> a, string name,
        Func<double, T> make, Func<T, double, double> eval)
        where T : IContinuousDistribution
    {
      if (!ReadProbability(a[0], name, out double p, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      if (!ReadPositive(a[1], name, "parameter", out double param, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      return StatisticsValues.Scalar(eval(make(param), p), name);
    }

    /// <summary>
    /// Reads x from a[0] and two parameters from a[1] and a[2]. Whether the first parameter must be
    /// positive depends on name, through ReadParam2.
    /// </summary>
    private static EngineResult<Value> Continuous3<T>(
        IReadOnlyList<Value> a, string name,
        Func<double, double, T> make, Func<T, double, double> eval)
        where T : IContinuousDistribution
    {
      if (!StatisticsValues.TryReadScalar(a[0], name, "x", out double x, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      if (!ReadParam2(a, name, out double p1, out double p2, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      return StatisticsValues.Scalar(eval(make(p1, p2), x), name);
    }

    private static EngineResult<Value> Quantile3<T>(
        IReadOnlyList<Value> a, string name,
        Func<double, double, T> make, Func<T, double, double> eval)
        where T : IContinuousDistribution
    {
      if (!ReadProbability(a[0], name, out double p, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      if (!ReadParam2(a, name, out double p1, out double p2, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      return StatisticsValues.Scalar(eval(make(p1, p2), p), name);
    }

    /// <summary>
    /// Two continuous parameters; the FIRST is shape-like (gamma/beta/
    /// weibull shape, must then be > 0) and the SECOND scale/second-parameter
    /// (always > 0).
    /// </summary>
    private static bool ReadParam2(
        IReadOnlyList<Value> a, string name,
        out double p1, out double p2, out EngineError error)
    {
      // Both scalars are read before either is range-checked, so a malformed second argument is
      // reported even when the first is out of range.
      p1 = 0;
      p2 = 0;
      if (!StatisticsValues.TryReadScalar(a[1], name, "parameter 1", out p1, out error)) {
        return false;
      }
      if (!StatisticsValues.TryReadScalar(a[2], name, "parameter 2", out p2, out error)) {
        return false;
      }
      // The check is keyed on the operation name string. A gamma, beta or weibull operation given
      // a different prefix would lose the shape > 0 rule, and the normal, lognorm and cauchy names
      // pass any first value.
      if (RequiresPositiveFirst(name) && p1 <= 0) {
        error = StatisticsErrors.Domain(name, "shape parameter must be > 0");
        return false;
      }
      // The second parameter is sigma or scale for every family that uses this helper, and zero is
      // rejected along with negatives.
      if (p2 <= 0) {
        error = StatisticsErrors.Domain(name, "scale/second parameter must be > 0");
        return false;
      }
      error = null;
      return true;
    }

    /// <summary>
    /// Ordinal prefix match on the name each public method passes in, so "beta_pdf", "beta_cdf" and
    /// the others all match.
    /// </summary>
    private static bool RequiresPositiveFirst(string name) =>
        name.StartsWith("gamma", StringComparison.Ordinal)
        || name.StartsWith("beta", StringComparison.Ordinal)
        || name.StartsWith("weibull", StringComparison.Ordinal);

    /// <summary>
    /// x is unrestricted; df1 is checked before df2, and each must be &gt; 0.
    /// </summary>
    private static EngineResult<Value> ContinuousF(
        IReadOnlyList<Value> a, string name, Func<FisherSnedecor, double, double> eval)
    {
      if (!StatisticsValues.TryReadScalar(a[0], name, "x", out double x, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      if (!ReadPositive(a[1], name, "df1", out double d1, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      if (!ReadPositive(a[2], name, "df2", out double d2, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      return StatisticsValues.Scalar(eval(FOf(d1, d2), x), name);
    }

    private static EngineResult<Value> QuantileF(
        IReadOnlyList<Value> a, string name)
    {
      if (!ReadProbability(a[0], name, out double p, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      if (!ReadPositive(a[1], name, "df1", out double d1, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      if (!ReadPositive(a[2], name, "df2", out double d2, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      // As with the other quantiles, p may be exactly 0 or 1 here.
      return StatisticsValues.Scalar(FOf(d1, d2).InverseCumulativeDistribution(p), name);
    }

    // ---------- Discrete shapes ----------

    private static EngineResult<Value> BinomMass(IReadOnlyList<Value> a, string name)
    {
      // kIndex 1 places k at a[0], n at a[1] and p at a[2].
      if (!ReadBinomParams(a, name, 1, out int k, out int n, out double p, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      // k must lie in the binomial support; for example, n = 3 allows k = 0, 1, 2 or 3.
      if (k < 0 || k > n) {
        return EngineResult<Value>.Fail(
            StatisticsErrors.Domain(name, "k must be in [0, n]"));
      }
      // MathNet's Binomial takes (p, n), the reverse of the engine's argument order.
      return StatisticsValues.Scalar(new Binomial(p, n).Probability(k), name);
    }

    private static EngineResult<Value> BinomCum(IReadOnlyList<Value> a, string name)
    {
      if (!ReadBinomParams(a, name, 1, out int k, out int n, out double p, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      return StatisticsValues.Scalar(
          new Binomial(p, n).CumulativeDistribution(k), name);
    }

    private static EngineResult<Value> BinomQ(IReadOnlyList<Value> a, string name)
    {
      if (!ReadProbability(a[0], name, out double prob, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      // If the int read succeeds but n < 1, the ?? falls back to the n >= 1 message whenever the
      // read left error null.
      if (!StatisticsValues.TryReadInt(a[1], name, "n", out int n, out error) || n < 1) {
        return EngineResult<Value>.Fail(error ?? StatisticsErrors.Domain(name, "n must be >= 1"));
      }
      if (!ReadUnitProbability(a[2], name, "p", out double p, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      var dist = new Binomial(p, n);
      // The search is bounded by the support 0..n. Example: n = 2 and p = 0.5 give CDF 0.25 at 0
      // and 0.75 at 1, so prob = 0.5 returns 1.
      int q = DiscreteQuantile(prob, 0, n, k => dist.CumulativeDistribution(k));
      // The integer quantile is wrapped directly as a Decimal value, not through
      // StatisticsValues.Scalar like the continuous results.
      return EngineResult<Value>.Ok(Value.Decimal(q));
    }

    private static EngineResult<Value> PoisMass(IReadOnlyList<Value> a, string name)
    {
      if (!StatisticsValues.TryReadInt(a[0], name, "k", out int k, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      // Negative k is rejected before lambda is read, so its error wins over a bad lambda.
      if (k < 0) {
        return EngineResult<Value>.Fail(StatisticsErrors.Domain(name, "k must be >= 0"));
      }
      if (!ReadPositive(a[1], name, "lambda", out double lambda, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      return StatisticsValues.Scalar(new Poisson(lambda).Probability(k), name);
    }

    private static EngineResult<Value> PoisCum(IReadOnlyList<Value> a, string name)
    {
      // Unlike PoisMass, this path has no k >= 0 check, and k goes straight to the CDF.
      if (!StatisticsValues.TryReadInt(a[0], name, "k", out int k, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      if (!ReadPositive(a[1], name, "lambda", out double lambda, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      return StatisticsValues.Scalar(new Poisson(lambda).CumulativeDistribution(k), name);
    }

    private static EngineResult<Value> PoisQ(IReadOnlyList<Value> a, string name)
    {
      if (!ReadProbability(a[0], name, out double prob, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      if (!ReadPositive(a[1], name, "lambda", out double lambda, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      var dist = new Poisson(lambda);
      // The upper search bound is lambda plus ten standard deviations plus 10. Example: lambda = 4
      // gives 4 + 20 + 10 = 34; if no CDF value up to 34 reaches prob, DiscreteQuantile returns
      // 34.
      int hi = (int)Math.Ceiling(lambda + (10.0 * Math.Sqrt(lambda)) + 10);
      int q = DiscreteQuantile(prob, 0, hi, k => dist.CumulativeDistribution(k));
      return EngineResult<Value>.Ok(Value.Decimal(q));
    }

    private static EngineResult<Value> GeomMass(IReadOnlyList<Value> a, string name)
    {
      if (!StatisticsValues.TryReadInt(a[0], name, "k", out int k, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      if (k < 1) {
        return EngineResult<Value>.Fail(StatisticsErrors.Domain(name, "k must be >= 1"));
      }
      // p = 0 is excluded because a geometric distribution with zero success probability assigns
      // no mass to any k.
      if (!ReadUnitProbabilityExclusive0(a[1], name, "p", out double p, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      return StatisticsValues.Scalar(new Geometric(p).Probability(k), name);
    }

    private static EngineResult<Value> GeomCum(IReadOnlyList<Value> a, string name)
    {
      if (!StatisticsValues.TryReadInt(a[0], name, "k", out int k, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      // k is passed to the CDF without the k >= 1 check that GeomMass applies.
      if (!ReadUnitProbabilityExclusive0(a[1], name, "p", out double p, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      return StatisticsValues.Scalar(new Geometric(p).CumulativeDistribution(k), name);
    }

    private static EngineResult<Value> GeomQ(IReadOnlyList<Value> a, string name)
    {
      if (!ReadProbability(a[0], name, out double prob, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      if (!ReadUnitProbabilityExclusive0(a[1], name, "p", out double p, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      var dist = new Geometric(p);
      // The bound comes from the geometric CDF 1 − (1 − p)^k: solving for prob gives k = ln(1 −
      // prob)/ln(1 − p), plus 5, and never less than 10. Prob is capped just below 1 so ln(1 −
      // prob) stays finite. Example: prob = 0.9 and p = 0.5 give ln 0.1/ln 0.5 ≈ 3.32, ceiling 4,
      // plus 5 is 9, raised to 10. With p = 1 the divisor is −Infinity, the ratio is 0, and the
      // bound falls back to 10.
      int hi = Math.Max(10, (int)Math.Ceiling(Math.Log(1 - Math.Min(prob, 1 - 1e-15)) / Math.Log(1 - p)) + 5);
      // The search starts at 1, the lowest value in this geometric support.
      int q = DiscreteQuantile(prob, 1, hi, k => dist.CumulativeDistribution(k));
      return EngineResult<Value>.Ok(Value.Decimal(q));
    }

    private static EngineResult<Value> HyperMass(IReadOnlyList<Value> a, string name)
    {
      if (!ReadHyperParams(a, name, out int k, out int draws, out int success,
          out int pop, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      // At least draws + success − pop successes must be drawn, and at most min(draws, success).
      // Example: n = 5, M = 3 and N = 6 give the support [2, 3].
      int lo = Math.Max(0, draws + success - pop);
      int hi = Math.Min(draws, success);
      if (k < lo || k > hi) {
        return EngineResult<Value>.Fail(
            StatisticsErrors.Domain(name, $"k must be in [{lo}, {hi}]"));
      }
      return StatisticsValues.Scalar(
          HyperOf(draws, success, pop).Probability(k), name);
    }

    private static EngineResult<Value> HyperCum(IReadOnlyList<Value> a, string name)
    {
      if (!ReadHyperParams(a, name, out int k, out int draws, out int success,
          out int pop, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      // k gets no support check here; ReadHyperParams validates only n, M and N.
      return StatisticsValues.Scalar(
          HyperOf(draws, success, pop).CumulativeDistribution(k), name);
    }

    private static EngineResult<Value> HyperQ(IReadOnlyList<Value> a, string name)
    {
      if (!ReadProbability(a[0], name, out double prob, out var error)) {
        return EngineResult<Value>.Fail(error);
      }
      // The arguments are read one by one instead of through ReadHyperParams because a[0] holds
      // the probability, not k.
      if (!StatisticsValues.TryReadInt(a[1], name, "n", out int draws, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      if (!StatisticsValues.TryReadInt(a[2], name, "M", out int success, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      if (!StatisticsValues.TryReadInt(a[3], name, "N", out int pop, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      if (!ValidHyper(draws, success, pop, name, out error)) {
        return EngineResult<Value>.Fail(error);
      }
      var dist = HyperOf(draws, success, pop);
      int lo = Math.Max(0, draws + success - pop);
      int hi = Math.Min(draws, success);
      // ValidHyper guarantees lo <= hi, and the scan covers exactly the support, so the result
      // always lies in [lo, hi].
      int q = DiscreteQuantile(prob, lo, hi, k => dist.CumulativeDistribution(k));
      return EngineResult<Value>.Ok(Value.Decimal(q));
    }

    // ---------- Sampling ----------

    private static EngineResult<Value> Sample(
        IReadOnlyList<Value> a, string name, int paramCount,
        Func<double[], double> drawOne)
    {
      // Parameters are read as scalars without range checks; their validity is left to the
      // distribution built inside drawOne.
      var p = new double[paramCount];
      for (int i = 0; i < paramCount; i++) {
        if (!StatisticsValues.TryReadScalar(a[i], name, $"parameter {i + 1}", out p[i], out var e)) {
          return EngineResult<Value>.Fail(e);
        }
      }
      // The count argument is optional and sits right after the parameters; when it is absent, one
      // value is drawn.
      int count = 1;
      if (a.Count > paramCount) {
        if (!StatisticsValues.TryReadInt(a[paramCount], name, "count", out count, out var e)
            || count < 1) {
          // When the int read succeeded but count < 1, e is expected to be null, so the count >= 1
          // message is used.
          return EngineResult<Value>.Fail(e ?? StatisticsErrors.Domain(name, "count must be >= 1"));
        }
      }
      try {
        // A count of 1, whether given or defaulted, yields a bare scalar rather than a bag of one.
        if (count == 1) {
          return StatisticsValues.Scalar(drawOne(p), name);
        }
        var data = new double[count];
        for (int i = 0; i < count; i++) {
          // drawOne constructs a new distribution for each element of the array.
          data[i] = drawOne(p);
        }
        return StatisticsValues.RealBag(data, name);
      } catch (ArgumentException) {
        return EngineResult<Value>.Fail(StatisticsErrors.Domain(name, "invalid distribution parameter"));
      }
    }

    private static EngineResult<Value> SampleDiscrete(
        IReadOnlyList<Value> a, string name, int paramCount,
        Func<double[], int> drawOne)
    {
      // This uses the same argument layout as Sample. The draws are integers wrapped as Decimal
      // values, and several draws form a generic Bag rather than a RealBag.
      var p = new double[paramCount];
      for (int i = 0; i < paramCount; i++) {
        if (!StatisticsValues.TryReadScalar(a[i], name, $"parameter {i + 1}", out p[i], out var e)) {
          return EngineResult<Value>.Fail(e);
        }
      }
      int count = 1;
      if (a.Count > paramCount) {
        if (!StatisticsValues.TryReadInt(a[paramCount], name, "count", out count, out var e)
            || count < 1) {
          return EngineResult<Value>.Fail(e ?? StatisticsErrors.Domain(name, "count must be >= 1"));
        }
      }
      try {
        if (count == 1) {
          return EngineResult<Value>.Ok(Value.Decimal(drawOne(p)));
        }
        var items = new List<Value>(count);
        for (int i = 0; i < count; i++) {
          items.Add(Value.Decimal(drawOne(p)));
        }
        return EngineResult<Value>.Ok(Value.Bag(items));
      } catch (ArgumentException) {
        return EngineResult<Value>.Fail(StatisticsErrors.Domain(name, "invalid distribution parameter"));
      }
    }

    private static int DiscreteQuantile(double prob, int lo, int hi, Func<int, double> cdf)
    {
      // Linear scan that returns the smallest k in [lo, hi] with CDF(k) >= prob, so its cost grows
      // with the width of the range. With prob = 0 the first check passes for any non-negative CDF
      // value, giving lo.
      for (int k = lo; k <= hi; k++) {
        if (cdf(k) >= prob) {
          return k;
        }
      }
      // If the CDF never reaches prob, for example through rounding near prob = 1 or a cut-off
      // bound as in PoisQ, hi is returned.
      return hi;
    }

    // ---------- Parameter reading ----------

    private static bool ReadProbability(
        Value v, string name, out double p, out EngineError error)
    {
      // The role is fixed to "p", so error messages name p even for a quantile whose distribution
      // also has a parameter called p.
      if (!StatisticsValues.TryReadScalar(v, name, "p", out p, out error)) {
        return false;
      }
      // Both endpoints are accepted, and quantile callers pass 0 and 1 on to their inverse
      // functions.
      if (p < 0 || p > 1) {
        error = StatisticsErrors.Domain(name, "p must be in [0, 1]");
        return false;
      }
      error = null;
      return true;
    }

    private static bool ReadPositive(
        Value v, string name, string role, out double value, out EngineError error)
    {
      if (!StatisticsValues.TryReadScalar(v, name, role, out value, out error)) {
        return false;
      }
      // Zero is rejected along with negatives, so this reader enforces a strictly positive value.
      if (value <= 0) {
        error = StatisticsErrors.Domain(name, $"{role} must be > 0");
        return false;
      }
      error = null;
      return true;
    }

    private static bool ReadUnitProbability(
        Value v, string name, string role, out double value, out EngineError error)
    {
      if (!StatisticsValues.TryReadScalar(v, name, role, out value, out error)) {
        return false;
      }
      // The closed range [0, 1] admits degenerate binomials with p = 0 or p = 1.
      if (value < 0 || value > 1) {
        error = StatisticsErrors.Domain(name, $"{role} must be in [0, 1]");
        return false;
      }
      error = null;
      return true;
    }

    private static bool ReadUnitProbabilityExclusive0(
        Value v, string name, string role, out double value, out EngineError error)
    {
      if (!StatisticsValues.TryReadScalar(v, name, role, out value, out error)) {
        return false;
      }
      // Half-open range (0, 1]: 0 fails and 1 passes.
      if (value <= 0 || value > 1) {
        error = StatisticsErrors.Domain(name, $"{role} must be in (0, 1]");
        return false;
      }
      error = null;
      return true;
    }

    private static bool ReadBinomParams(
        IReadOnlyList<Value> a, string name, int kIndex,
        out int k, out int n, out double p, out EngineError error)
    {
      k = 0;
      n = 0;
      p = 0;
      // k is at kIndex − 1, n at kIndex and p at kIndex + 1; with kIndex = 1 these are a[0], a[1]
      // and a[2].
      if (!StatisticsValues.TryReadInt(a[kIndex - 1], name, "k", out k, out error)) {
        return false;
      }
      if (!StatisticsValues.TryReadInt(a[kIndex], name, "n", out n, out error)) {
        return false;
      }
      // n is checked before p is read, so an invalid n is reported even when p is also bad.
      if (n < 1) {
        error = StatisticsErrors.Domain(name, "n must be >= 1");
        return false;
      }
      if (!ReadUnitProbability(a[kIndex + 1], name, "p", out p, out error)) {
        return false;
      }
      return true;
    }

    private static bool ReadHyperParams(
        IReadOnlyList<Value> a, string name,
        out int k, out int draws, out int success, out int pop, out EngineError error)
    {
      k = 0;
      draws = 0;
      success = 0;
      pop = 0;
      // The short-circuit || stops at the first argument that fails to read, and error then holds
      // that argument's message.
      if (!StatisticsValues.TryReadInt(a[0], name, "k", out k, out error)
          || !StatisticsValues.TryReadInt(a[1], name, "n", out draws, out error)
          || !StatisticsValues.TryReadInt(a[2], name, "M", out success, out error)
          || !StatisticsValues.TryReadInt(a[3], name, "N", out pop, out error)) {
        return false;
      }
      return ValidHyper(draws, success, pop, name, out error);
    }

    private static bool ValidHyper(
        int draws, int success, int pop, string name, out EngineError error)
    {
      // Checks run on N, then M, then n, and the first failure is reported. Example: N = 10, M = 4
      // and n = 11 pass the first two checks and fail with the n range message.
      if (pop < 1) {
        error = StatisticsErrors.Domain(name, "N must be >= 1");
        return false;
      }
      if (success < 0 || success > pop) {
        error = StatisticsErrors.Domain(name, "M must be in [0, N]");
        return false;
      }
      // At least one draw is required, and no more draws than the population holds.
      if (draws < 1 || draws > pop) {
        error = StatisticsErrors.Domain(name, "n must be in [1, N]");
        return false;
      }
      error = null;
      return true;
    }
  }
