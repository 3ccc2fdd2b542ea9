/*
 * Runs one of ten hypothesis tests through the shared inference base and turns the returned bag
 * into figures and a verdict line. The base constructor builds the input fields, including the α
 * field added here, and this constructor's own Compute then fills the first result. Every later
 * edit to a field, or a change of test, calls Compute again. TrailingAlpha reads the last field,
 * so α must stay after the test's inputs; Evaluate passes only the test's own fields positionally,
 * then appends α.
 */
namespace Meldero.Desktop.ViewModels.School.Statistics;

using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Statistics;

/// <summary>
/// The Test screen: select a z, t, χ² or F test, enter its lists or statistics and the
/// significance level α; shows the statistic, p-value, degrees of freedom and the verdict.
/// </summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class StatTestViewModel : StatInferenceViewModel
{
    /// <summary>
    /// Null after a failed evaluation, and also when the bag holds a non-decimal in that slot.
    /// </summary>
    [ObservableProperty] private decimal? _statistic;
    [ObservableProperty] private decimal? _pValue;

    /// <summary>The verdict line above the figures ("Reject H₀ at α = 0.05").</summary>
    [ObservableProperty] private string _heading = string.Empty;

    public StatTestViewModel(StatisticsEngine engine, IReadOnlyList<StatColumn> columns)
        : base(engine, columns, BuildTypes())
    {
        Compute();
    }

    /// <inheritdoc/>
    protected override void AddTrailingField()
    {
        // Last field, read by TrailingAlpha.
        Fields.Add(new StatField(StringTranslate.Tr("α (significance)"), StatFieldKind.Scalar,
            Columns, 0, 0.05m, onChanged: Compute));
    }

    /// <inheritdoc/>
    protected override double TrailingAlpha()
    {
        // Value holds the last text that parsed, so unparseable α text keeps the previous level.
        // Example: typing 1.5 gives 0.05, while 0.01 stays 0.01.
        var alpha = Fields.LastOrDefault()?.Value ?? 0.05m;
        // Outside (0, 1) the level falls back to 0.05, as the interval's C does to 0.95.
        return alpha <= 0m || alpha >= 1m ? 0.05 : (double)alpha;
    }

    /// <inheritdoc/>
    protected override void Compute()
    {
        // The alpha passed back out is the level actually sent to Leibniz, and the heading quotes
        // that level.
        StatInvoke r = Evaluate(out double alpha);
        Figures.Clear();
        // On failure the figures stay empty and the heading is blank. The engine's error is shown,
        // or a translated fallback when it gives none.
        if (!r.Success || r.Value.Kind != Engine.Leibniz.ValueKind.Bag)
        {
            HasResult = false;
            ErrorCode = r.Error ?? StringTranslate.Tr("could not evaluate the test");
            Statistic = PValue = null;
            Heading = string.Empty;
            return;
        }

        // Bag: statistic, p-value, df, reject, ci or critical bounds, alpha [, df2 for F].
        IReadOnlyList<Engine.Leibniz.Value> bag = r.Value.AsBag;
        HasResult = true;
        ErrorCode = null;
        Statistic = Dec(bag[0]);
        PValue = Dec(bag[1]);
        // The statistic's row is labelled with the test family, so it reads z, t, χ² or F.
        Figures.Add(new StatCell(SelectedType.Family, Fmt(bag[0]), Accent: true));
        Figures.Add(new StatCell("p", Fmt(bag[1]), Accent: true));
        // F reports two degrees of freedom, the second sitting after alpha at index 6. Other tests
        // show a df row only when that slot is not Missing.
        if (SelectedType.Family == "F")
        {
            Figures.Add(new StatCell("df₁", Fmt(bag[2])));
            Figures.Add(new StatCell("df₂", Fmt(bag[6])));
        }
        else if (bag[2].Kind != Engine.Leibniz.ValueKind.Missing)
        {
            Figures.Add(new StatCell("df", Fmt(bag[2])));
        }

        var alphaText = StatFormat.Number((decimal)alpha);
        // Rejection needs a Bool true in slot 3; a missing or non-Bool entry reads as
        // do-not-reject.
        Heading = bag[3].Kind == Engine.Leibniz.ValueKind.Bool && bag[3].AsBool
            ? StringTranslate.Tr("Reject H₀ at α = {0}", alphaText)
            : StringTranslate.Tr("Do not reject H₀ at α = {0}", alphaText);
    }

    /// <summary>
    /// Field order must match the Leibniz function's argument order, because Evaluate passes fields
    /// by position. A list spec's Column picks the default list (0 is the first, 1 the second);
    /// scalar specs use DefaultValue, such as σ and n at 1 and p₀ at 0.5.
    /// </summary>
    private static IReadOnlyList<StatInferenceType> BuildTypes()
    {
        return
        [
            new StatInferenceType(StringTranslate.Tr("1-Sample t-Test"), "t_test_1samp", "t",
                [
                    new StatFieldSpec(StringTranslate.Tr("Data list"), StatFieldKind.List, 0),
                    new StatFieldSpec("μ₀", StatFieldKind.Scalar, 0),
                ]),
            new StatInferenceType(StringTranslate.Tr("2-Sample t-Test"), "t_test_2samp", "t",
                [
                    new StatFieldSpec(StringTranslate.Tr("List 1"), StatFieldKind.List, 0),
                    new StatFieldSpec(StringTranslate.Tr("List 2"), StatFieldKind.List, 1),
                ]),
            new StatInferenceType(StringTranslate.Tr("Paired t-Test"), "t_test_paired", "t",
                [
                    new StatFieldSpec(StringTranslate.Tr("List 1"), StatFieldKind.List, 0),
                    new StatFieldSpec(StringTranslate.Tr("List 2"), StatFieldKind.List, 1),
                ]),
            new StatInferenceType(StringTranslate.Tr("Linear Reg t-Test"), "t_test_reg", "t",
                [
                    new StatFieldSpec(StringTranslate.Tr("X list"), StatFieldKind.List, 0),
                    new StatFieldSpec(StringTranslate.Tr("Y list"), StatFieldKind.List, 1),
                ]),
            new StatInferenceType(StringTranslate.Tr("1-Sample z-Test"), "z_test_1samp", "z",
                [
                    new StatFieldSpec(StringTranslate.Tr("Data list"), StatFieldKind.List, 0),
                    new StatFieldSpec("μ₀", StatFieldKind.Scalar, 0),
                    new StatFieldSpec(StringTranslate.Tr("σ (known SD)"), StatFieldKind.Scalar, 0, 1m),
                ]),
            new StatInferenceType(StringTranslate.Tr("2-Sample z-Test"), "z_test_2samp", "z",
                [
                    new StatFieldSpec(StringTranslate.Tr("List 1"), StatFieldKind.List, 0),
                    new StatFieldSpec(StringTranslate.Tr("List 2"), StatFieldKind.List, 1),
                    new StatFieldSpec("σ₁", StatFieldKind.Scalar, 0, 1m),
                    new StatFieldSpec("σ₂", StatFieldKind.Scalar, 0, 1m),
                ]),
            new StatInferenceType(StringTranslate.Tr("1-Proportion z-Test"), "z_test_1prop", "z",
                [
                    new StatFieldSpec(StringTranslate.Tr("x (successes)"), StatFieldKind.Scalar, 0),
                    new StatFieldSpec(StringTranslate.Tr("n (trials)"), StatFieldKind.Scalar, 0, 1m),
                    new StatFieldSpec("p₀", StatFieldKind.Scalar, 0, 0.5m),
                ]),
            new StatInferenceType(StringTranslate.Tr("2-Proportion z-Test"), "z_test_2prop", "z",
                [
                    new StatFieldSpec("x₁", StatFieldKind.Scalar, 0),
                    new StatFieldSpec("n₁", StatFieldKind.Scalar, 0, 1m),
                    new StatFieldSpec("x₂", StatFieldKind.Scalar, 0),
                    new StatFieldSpec("n₂", StatFieldKind.Scalar, 0, 1m),
                ]),
            new StatInferenceType(StringTranslate.Tr("χ² Goodness-of-Fit"), "chisq_gof", "χ²",
                [
                    new StatFieldSpec(StringTranslate.Tr("Observed"), StatFieldKind.List, 0),
                    new StatFieldSpec(StringTranslate.Tr("Expected"), StatFieldKind.List, 1),
                ]),
            new StatInferenceType(StringTranslate.Tr("2-Sample F-Test"), "f_test_2samp", "F",
                [
                    new StatFieldSpec(StringTranslate.Tr("List 1"), StatFieldKind.List, 0),
                    new StatFieldSpec(StringTranslate.Tr("List 2"), StatFieldKind.List, 1),
                ]),
        ];
    }
}
