using System;
using System.Collections.Generic;
using System.Linq;
using Meldero.Build;
using MathNet.Numerics.Distributions;

namespace Meldero.Engine.Leibniz.Statistics;

/// <summary>
/// The <c>anova_1way</c> / <c>anova_2way</c> verbs, computed with
/// Math.NET Numerics distributions.
/// </summary>
internal static class Anova
{
    private const double DefaultAlpha = 0.05;

    #region methods

    /// <summary>
    /// One-way ANOVA with pairwise comparisons.
    /// </summary>
    /// <param name="args">A <see cref="ValueKind.Bag"/> of ≥2
    /// <see cref="ValueKind.Bag"/> groups, each non-empty and numeric; then
    /// optional alpha in (0,1) (default <c>0.05</c>).</param>
    /// <returns>A bag <c>(F p df_between df_within MSB MSE (pairs...))</c>:
    /// each pair <c>(i j diff p significant)</c>, with 1-based group indices,
    /// the difference of group means, the two-sided p of a t-test using the
    /// pooled MSE and <c>df_within</c>, and <c>significant</c> = p below alpha
    /// divided by the number of pairs.
    /// </returns>
    /// <remarks>
    /// <c>df_between = k − 1</c>, <c>df_within = n − k</c> for <c>k</c> groups and
    /// <c>n</c> observations; <c>MSB = SS_between / df_between</c>,
    /// <c>MSE = SS_within / df_within</c>, <c>F = MSB / MSE</c>, and p is the upper
    /// tail of Fisher-Snedecor <c>(df_between, df_within)</c> at <c>F</c>.
    /// An MSE of zero gives <c>F = +∞, p = 0</c>; a pair with zero standard
    /// error gives p = 0.
    /// </remarks>
    public static EngineResult<Value> OneWay(IReadOnlyList<Value> args)
    {
        EngineError err;

        // args[0] is read without a count check, so the caller must supply at least one argument.
        var groupBags = args[0] is { Kind: ValueKind.Bag } bags
            ? bags.AsBag
            : null;
        if (groupBags is null)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("anova_1way", "expected a Bag of group Bags"));
        }

        if (groupBags.Count < 2)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("anova_1way", "needs at least 2 groups"));
        }

        var groups = new List<double[]>(groupBags.Count);
        int total = 0;
        foreach (Value g in groupBags)
        {
            if (!StatisticsValues.TryReadBag(g, "anova_1way", out var data, out err))
            {
                return EngineResult<Value>.Fail(err);
            }

            if (data.Length < 1)
            {
                return EngineResult<Value>.Fail(StatisticsErrors.Domain("anova_1way", "each group must be non-empty"));
            }

            groups.Add(data);
            total += data.Length;
        }

        double alpha = DefaultAlpha;
        if (args.Count > 1)
        {
            if (!StatisticsValues.TryReadScalar(args[1], "anova_1way", "alpha", out alpha, out err))
            {
                return EngineResult<Value>.Fail(err);
            }

            if (alpha <= 0 || alpha >= 1)
            {
                return EngineResult<Value>.Fail(StatisticsErrors.Domain("anova_1way", "alpha must be in (0, 1)"));
            }
        }

        int groupCount = groups.Count;
        // total ≤ k would make df_within zero or negative. Example: 3 groups of 1 value each give
        // n − k = 0.
        if (total <= groupCount)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("anova_1way", "need more observations than groups"));
        }

        // The grand mean is taken over all observations, not as a mean of group means, so unequal
        // group sizes are weighted by n_i.
        double grandMean = groups.SelectMany(g => g).Sum() / total;
        var means = groups.Select(Descriptive.MeanOf).ToArray();

        double ssBetween = 0.0;
        for (int i = 0; i < groupCount; i++)
        {
            double diff = means[i] - grandMean;
            ssBetween += groups[i].Length * diff * diff;
        }

        double ssWithin = 0.0;
        for (int i = 0; i < groupCount; i++)
        {
            ssWithin += Descriptive.SumSquaredDeviations(groups[i], means[i]);
        }

        double dfBetween = groupCount - 1;
        double dfWithin = total - groupCount;
        double msb = ssBetween / dfBetween;
        double mse = ssWithin / dfWithin;
        // Zero within-group spread means every group is constant. Infinity is used directly
        // instead of dividing by zero; 0/0 would otherwise give NaN when the groups are also
        // equal.
        double f = mse == 0.0 ? double.PositiveInfinity : msb / mse;
        double p = double.IsInfinity(f) ? 0.0 : 1.0 - FisherSnedecor.CDF(dfBetween, dfWithin, f);

        int pairCount = groupCount * (groupCount - 1) / 2;
        // Bonferroni split. Example: 4 groups give 6 pairs, so with alpha 0.05 each pair is tested
        // at 0.05/6 ≈ 0.00833. Max(1, …) only guards the division, since k ≥ 2 always gives at
        // least one pair.
        double adjAlpha = alpha / Math.Max(1, pairCount);

        var pairs = new List<Value>();
        for (int i = 0; i < groupCount; i++)
        {
            for (int j = i + 1; j < groupCount; j++)
            {
                double diff = means[i] - means[j];
                double se = Math.Sqrt(mse * ((1.0 / groups[i].Length) + (1.0 / groups[j].Length)));
                // se is zero only when MSE is zero, so a pair with identical means is also given t
                // = ∞ and p = 0, and is reported significant.
                double t = se == 0.0 ? double.PositiveInfinity : Math.Abs(diff) / se;
                double pairP = double.IsInfinity(t)
                    ? 0.0
                    : 2.0 * (1.0 - StudentT.CDF(0.0, 1.0, dfWithin, t));
                // Clamped so that floating-point error in the CDF cannot push p above 1.
                pairP = Math.Min(pairP, 1.0);

                pairs.Add(Value.Bag(
                    [
                        Value.Decimal(i + 1, null),
                        Value.Decimal(j + 1, null),
                        StatisticsValues.Real(diff),
                        StatisticsValues.Real(pairP),
                        Value.Bool(pairP < adjAlpha, null),
                    ],
                    null));
            }
        }

        return EngineResult<Value>.Ok(Value.Bag(
            new List<Value>
            {
                StatisticsValues.Real(f),
                StatisticsValues.Real(p),
                StatisticsValues.Real(dfBetween),
                StatisticsValues.Real(dfWithin),
                StatisticsValues.Real(msb),
                StatisticsValues.Real(mse),
                Value.Bag(pairs, null),
            },
            null));
    }

    /// <summary>
    /// Two-way ANOVA with interaction over a full factorial design.
    /// </summary>
    /// <param name="args"><c>(values factorA factorB [alpha])</c>: three numeric
    /// bags of equal length (at least 4 observations), the factor bags holding
    /// each observation's level; an optional alpha in (0,1) is validated.</param>
    /// <returns>A bag <c>(effectA effectB interaction df_within)</c>, each effect
    /// a bag <c>(F p df)</c>.</returns>
    /// <remarks>
    /// Levels are the distinct factor values, sorted ascending. Every
    /// factor-A × factor-B cell needs at least one observation, and
    /// <c>df_within = n − a·b</c> must be positive. Sums of squares:
    /// <c>SS_A</c> and <c>SS_B</c> from the marginal means, the interaction as
    /// <c>SS_cells − SS_A − SS_B</c>, and the within-cell error as
    /// <c>SS_total − SS_cells</c>. Each effect's <c>F = (SS / df) / MS_within</c>,
    /// with p the upper tail of Fisher-Snedecor <c>(df, df_within)</c>; an
    /// <c>MS_within</c> of zero gives <c>F = +∞, p = 0</c>.
    /// </remarks>
    public static EngineResult<Value> TwoWay(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "anova_2way", out double[] values, out EngineError err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadBag(args[1], "anova_2way", out double[] factorA, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadBag(args[2], "anova_2way", out double[] factorB, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (values.Length != factorA.Length || values.Length != factorB.Length)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Dimension("anova_2way: data and factor bags must be equal length"));
        }

        int n = values.Length;
        if (n < 4)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("anova_2way", "needs at least 4 observations"));
        }

        double alpha = DefaultAlpha;
        // Alpha is validated but not used in any two-way result; it only affects whether the call
        // fails.
        if (args.Count > 3)
        {
            if (!StatisticsValues.TryReadScalar(args[3], "anova_2way", "alpha", out alpha, out err))
            {
                return EngineResult<Value>.Fail(err);
            }

            if (alpha <= 0.0 || alpha >= 1.0)
            {
                return EngineResult<Value>.Fail(StatisticsErrors.Domain("anova_2way", "alpha must be in (0, 1)"));
            }
        }

        // Levels are matched by exact double equality, so 1 and 1.0000001 form two levels, and any
        // NaN in a factor bag could never be found again by IndexOf.
        double[] levelsA = factorA.Distinct().OrderBy(v => v).ToArray();
        double[] levelsB = factorB.Distinct().OrderBy(v => v).ToArray();
        int levelCountA = levelsA.Length;
        int levelCountB = levelsB.Length;
        if (levelCountA < 2 || levelCountB < 2)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("anova_2way", "each factor needs at least 2 levels"));
        }

        double grandMean = values.Sum() / n;
        var cellSums = new double[levelCountA, levelCountB];
        var cellCounts = new int[levelCountA, levelCountB];
        var sumsA = new double[levelCountA];
        var countsA = new int[levelCountA];
        var sumsB = new double[levelCountB];
        var countsB = new int[levelCountB];
        for (int i = 0; i < n; i++)
        {
            // IndexOf is linear in the number of levels, so this loop costs O(n · levels).
            int a = Array.IndexOf(levelsA, factorA[i]);
            int b = Array.IndexOf(levelsB, factorB[i]);
            cellSums[a, b] += values[i];
            cellCounts[a, b]++;
            sumsA[a] += values[i];
            countsA[a]++;
            sumsB[b] += values[i];
            countsB[b]++;
        }

        // An empty cell would leave its mean as 0/0 and break the SS_cells decomposition, so it is
        // rejected before any sum of squares is formed.
        for (int a = 0; a < levelCountA; a++)
        {
            for (int b = 0; b < levelCountB; b++)
            {
                if (cellCounts[a, b] == 0)
                {
                    return EngineResult<Value>.Fail(StatisticsErrors.Domain("anova_2way", "every factor-A x factor-B cell must have at least one observation"));
                }
            }
        }

        double ssA = 0.0;
        for (int a = 0; a < levelCountA; a++)
        {
            double mean = sumsA[a] / countsA[a];
            ssA += countsA[a] * (mean - grandMean) * (mean - grandMean);
        }

        double ssB = 0.0;
        for (int b = 0; b < levelCountB; b++)
        {
            double mean = sumsB[b] / countsB[b];
            ssB += countsB[b] * (mean - grandMean) * (mean - grandMean);
        }

        double ssCells = 0.0;
        for (int a = 0; a < levelCountA; a++)
        {
            for (int b = 0; b < levelCountB; b++)
            {
                double mean = cellSums[a, b] / cellCounts[a, b];
                ssCells += cellCounts[a, b] * (mean - grandMean) * (mean - grandMean);
            }
        }

        // By subtraction, this is the interaction for balanced designs; with unequal cell counts
        // the marginal sums of squares are not orthogonal and the value can come out negative.
        double ssInteraction = ssCells - ssA - ssB;
        double ssTotal = 0.0;
        foreach (double v in values)
        {
            ssTotal += (v - grandMean) * (v - grandMean);
        }

        // Subtraction can give a slightly negative or nonzero value from rounding even when every
        // cell is constant, so the exact zero test below may not fire.
        double ssWithin = ssTotal - ssCells;
        double dfA = levelCountA - 1;
        double dfB = levelCountB - 1;
        double dfInteraction = (levelCountA - 1) * (levelCountB - 1);
        // Example: 2×3 levels need n ≥ 7; with n = 6, one value per cell leaves df_within = 0 and
        // the call fails.
        double dfWithin = n - (levelCountA * levelCountB);
        if (dfWithin <= 0.0)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("anova_2way", "not enough replication to estimate the within-cell error"));
        }

        double msWithin = ssWithin / dfWithin;

        Value Effect(double ss, double df)
        {
            double ms = ss / df;
            // Same convention as the one-way test: no within-cell spread gives F = ∞ and p = 0,
            // even for an effect whose SS is zero.
            double f = msWithin == 0.0 ? double.PositiveInfinity : ms / msWithin;
            double p = double.IsInfinity(f) ? 0.0 : 1.0 - FisherSnedecor.CDF(df, dfWithin, f);
            return Value.Bag(
                [
                    StatisticsValues.Real(f),
                    StatisticsValues.Real(p),
                    StatisticsValues.Real(df),
                ],
                null);
        }

        return EngineResult<Value>.Ok(Value.Bag(
            new List<Value>
            {
                Effect(ssA, dfA),
                Effect(ssB, dfB),
                Effect(ssInteraction, dfInteraction),
                StatisticsValues.Real(dfWithin),
            },
            null));
    }

    #endregion
}
