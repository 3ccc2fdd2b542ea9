/*
 * Builds the fixed menu of probability distributions: three named groups, each holding items made
 * by the private Item helper from a display name, lookup key, continuous flag and default
 * parameter values. Group titles and most names pass through StringTranslate.Tr, while symbol
 * names such as χ² and F stay untranslated.
 */
using Meldero.Desktop.Localisation;

namespace Meldero.Desktop.ViewModels.School.Distribution;

public static class DistributionCatalog
{
    /// <summary>
    /// Each call creates new group, item and parameter objects, so no instance is shared between
    /// calls. Discrete entries pass false for the continuous flag; every other entry passes true.
    /// </summary>
    public static IReadOnlyList<DistGroup> BuildGroups() =>
    [
        new(StringTranslate.Tr("Continuous"),
        [
            Item(StringTranslate.Tr("Normal"), "normal", true, [new("μ", 0), new("σ", 1)]),
            Item(StringTranslate.Tr("Student-t"), "t", true, [new DistParam("df", 10)]),
            Item("χ²", "chisq", true, [new DistParam("df", 4)]),
            Item("F", "f", true, [new("df₁", 5), new("df₂", 12)]),
        ]),
        new(StringTranslate.Tr("Discrete"),
        [
            Item(StringTranslate.Tr("Binomial"), "binom", false, [new("n", 20), new("p", 0.5m)]),
            Item(StringTranslate.Tr("Poisson"), "pois", false, [new DistParam("λ", 4)]),
            Item(StringTranslate.Tr("Geometric"), "geom", false, [new DistParam("p", 0.3m)]),
            Item(StringTranslate.Tr("Hypergeometric"), "hypergeo", false, [new("n", 5), new("M", 10), new("N", 40)]),
        ]),
        new(StringTranslate.Tr("Extended"),
        [
            Item(StringTranslate.Tr("Exponential"), "expon", true, [new DistParam("λ", 1)]),
            Item(StringTranslate.Tr("Gamma"), "gamma", true, [new("α", 2), new("β", 1)]),
            Item(StringTranslate.Tr("Beta"), "beta", true, [new("α", 2), new("β", 3)]),
            Item(StringTranslate.Tr("Log-normal"), "lognorm", true, [new("μ", 0), new("σ", 0.5m)]),
            Item(StringTranslate.Tr("Weibull"), "weibull", true, [new("k", 2), new("λ", 1)]),
            Item(StringTranslate.Tr("Cauchy"), "cauchy", true, [new("x₀", 0), new("γ", 1)]),
        ]),
    ];

    /// <summary>
    /// Wraps one definition in a DistItem, passing the parameter list through unchanged and in
    /// display order.
    /// </summary>
    private static DistItem Item(string name, string key, bool continuous, IReadOnlyList<DistParam> p) =>
        new(new DistDefinition(name, key, continuous, p));
}
