/*
 * Drives a confidence-interval screen whose input fields come from a fixed list of interval types
 * plus a trailing C-Level field. Each recompute turns the engine's result bag into bound bounds, a
 * point value, display figures and a heading, or clears them all on failure. TrailingAlpha turns
 * the C-Level into alpha and stores the level, and Compute reads that stored level back for the
 * heading.
 */
namespace Meldero.Desktop.ViewModels.School.Statistics;

using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Statistics;

/// <summary>
/// The Interval (confidence interval) screen: select a CI type,
/// enter its data or statistics, and a level C.
/// </summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class StatIntervalViewModel : StatInferenceViewModel
{
    /// <summary>
    /// Null whenever the last evaluation failed or did not return a bag.
    /// </summary>
    [ObservableProperty] private decimal? _lower;
    [ObservableProperty] private decimal? _point;
    [ObservableProperty] private decimal? _upper;

    /// <summary>
    /// The result line above the figures ("95% confidence
    /// interval").
    /// </summary>
    [ObservableProperty]
    private string _heading = string.Empty;

    /// <summary>
    /// Last accepted level, always strictly between 0 and 1; it falls back to 0.95 when the entered
    /// value is out of range.
    /// </summary>
    private decimal _cLevel = 0.95m;

    /// <summary>Initializes the view model and computes.</summary>
    public StatIntervalViewModel(StatisticsEngine engine,
        IReadOnlyList<StatColumn> columns)
        : base(engine, columns, BuildTypes())
    {
        // Computes once at construction so the screen shows a result before any edit; later
        // recomputes come from the C-Level field's onChanged callback.
        this.Compute();
    }

    /// <inheritdoc/>
    protected override void AddTrailingField()
    {
        Fields.Add(new StatField(StringTranslate.Tr("C-Level"), StatFieldKind.Scalar,
            Columns, 0, 0.95m, onChanged: this.Compute));
    }

    /// <inheritdoc/>
    protected override double TrailingAlpha()
    {
        // Reads the last field, which AddTrailingField appends; if there are no fields it uses
        // 0.95.
        StatField level = Fields.LastOrDefault();
        _cLevel = level?.Value ?? 0.95m;
        // Bounds are exclusive, so 0, 1 or 1.2 all reset to 0.95, giving alpha 0.05.
        if (_cLevel <= 0m || _cLevel >= 1m)
        {
            _cLevel = 0.95m;
        }

        return (double)(1m - _cLevel);
    }

    /// <inheritdoc/>
    protected override void Compute()
    {
        StatInvoke r = this.Evaluate(out double alpha);
        Figures.Clear();
        // Anything other than a successful bag result is treated as an error, so a scalar result
        // also clears the screen.
        if (!r.Success || r.Value.Kind != Engine.Leibniz.ValueKind.Bag)
        {
            HasResult = false;
            ErrorCode = r.Error ?? StringTranslate.Tr("could not evaluate the interval");
            // Clears all three bound values together so no stale bound survives a failed
            // recompute.
            Lower = Point = Upper = null;
            Heading = string.Empty;
            return;
        }

        IReadOnlyList<Engine.Leibniz.Value> bag = r.Value.AsBag;
        HasResult = true;
        ErrorCode = null;
        // The bag holds lower at index 0, upper at 1 and point at 2, but the figures list them as
        // lower, point, upper.
        Lower = Dec(bag[0]);
        Upper = Dec(bag[1]);
        Point = Dec(bag[2]);
        Figures.Add(new StatCell(StringTranslate.Tr("lower"), Fmt(bag[0])));
        Figures.Add(new StatCell(StringTranslate.Tr("point"), Fmt(bag[2])));
        Figures.Add(new StatCell(StringTranslate.Tr("upper"), Fmt(bag[1])));
        // The margin is shown only when the bag has a fifth element; index 3 is never displayed.
        if (bag.Count > 4)
        {
            Figures.Add(new StatCell(StringTranslate.Tr("margin"), Fmt(bag[4])));
        }

        // For a level of 0.95, 0.95 × 100 = 95.00, which StatFormat.Number prints as "95" because
        // it has no fractional part.
        Heading = StringTranslate.Tr("{0}% confidence interval",
            StatFormat.Number(_cLevel * 100m));
    }

    /// <summary>
    /// Each type pairs a translated name with an engine key, a "t" or "z" tag and the specs for its
    /// input fields.
    /// </summary>
    private static IReadOnlyList<StatInferenceType> BuildTypes()
    {
        return
        [
            new StatInferenceType(StringTranslate.Tr("1-Sample t-Interval"), "ci_t_1samp", "t",
                [new StatFieldSpec(StringTranslate.Tr("Data list"), StatFieldKind.List, 1)]),
            new StatInferenceType(StringTranslate.Tr("2-Sample t-Interval"), "ci_t_2samp", "t",
                [
                    new StatFieldSpec(StringTranslate.Tr("List 1"), StatFieldKind.List, 0),
                    new StatFieldSpec(StringTranslate.Tr("List 2"), StatFieldKind.List, 1),
                ]),
            new StatInferenceType(StringTranslate.Tr("1-Sample z-Interval"), "ci_z_1samp", "z",
                [
                    new StatFieldSpec(StringTranslate.Tr("Data list"), StatFieldKind.List, 1),
                    new StatFieldSpec(StringTranslate.Tr("σ (known SD)"), StatFieldKind.Scalar, 0, 1m),
                ]),
            new StatInferenceType(StringTranslate.Tr("2-Sample z-Interval"), "ci_z_2samp", "z",
                [
                    new StatFieldSpec(StringTranslate.Tr("List 1"), StatFieldKind.List, 0),
                    new StatFieldSpec(StringTranslate.Tr("List 2"), StatFieldKind.List, 1),
                    new StatFieldSpec("σ₁", StatFieldKind.Scalar, 0, 1m),
                    new StatFieldSpec("σ₂", StatFieldKind.Scalar, 0, 1m),
                ]),
            new StatInferenceType(StringTranslate.Tr("1-Proportion z-Interval"), "ci_z_1prop", "z",
                [
                    new StatFieldSpec(StringTranslate.Tr("x (successes)"), StatFieldKind.Scalar, 0),
                    new StatFieldSpec(StringTranslate.Tr("n (trials)"), StatFieldKind.Scalar, 0, 1m),
                ]),
            new StatInferenceType(StringTranslate.Tr("2-Proportion z-Interval"), "ci_z_2prop", "z",
                [
                    new StatFieldSpec("x₁", StatFieldKind.Scalar, 0),
                    new StatFieldSpec("n₁", StatFieldKind.Scalar, 0, 1m),
                    new StatFieldSpec("x₂", StatFieldKind.Scalar, 0),
                    new StatFieldSpec("n₂", StatFieldKind.Scalar, 0, 1m),
                ]),
        ];
    }
}
