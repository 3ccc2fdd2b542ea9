using Meldero.Engine.Spreadsheet.Model;

namespace Meldero.Engine.Spreadsheet.Conditional;

/// <summary>
/// An authored conditional-formatting rule. Use the static factories
/// (<see cref="Threshold"/>, <see cref="ColorScale"/>, <see cref="DataBarRule"/>) rather than
/// constructing one directly — each validates the fields that apply to its
/// <see cref="Type"/>.
/// </summary>
public sealed class ConditionalRule
{
    private ConditionalRule(string id, CellRange scope, ConditionalRuleType type, int priority)
    {
        // Every factory passes either the caller's id or a generated one. An explicit empty string
        // is rejected here, while null makes the factory generate an id.
        ArgumentException.ThrowIfNullOrEmpty(id);
        Id = id;
        Scope = scope;
        Type = type;
        Priority = priority;
    }

    /// <summary>Unique identifier. Auto-generated when not supplied to a factory.</summary>
    public string Id { get; }

    /// <summary>The range of cells the rule applies to.</summary>
    public CellRange Scope { get; }

    public ConditionalRuleType Type { get; }
    public int Priority { get; }

    /// <summary>Set for <see cref="ConditionalRuleType.Threshold"/> only.</summary>
    public ThresholdComparison Comparison { get; private init; }

    /// <summary>The (first) comparison bound. Set for threshold rules only.</summary>
    public RuleValue Value1 { get; private init; }

    /// <summary>The second bound, required for <see cref="ThresholdComparison.Between"/>/<see cref="ThresholdComparison.NotBetween"/> only.</summary>
    public RuleValue? Value2 { get; private init; }

    /// <summary>Set for <see cref="ConditionalRuleType.Threshold"/> only.</summary>
    public CellFormat Format { get; private init; }

    /// <summary>Set for <see cref="ConditionalRuleType.ColorScale"/> only.</summary>
    public IReadOnlyList<ScalePoint>? ScalePoints { get; private init; }

    /// <summary>Set for <see cref="ConditionalRuleType.DataBar"/> only.</summary>
    public DataBarConfig? DataBar { get; private init; }

    /// <summary>Factory for a <see cref="ConditionalRuleType.Threshold"/> rule.</summary>
    /// <param name="scope">The cells to evaluate.</param>
    /// <param name="comparison">The comparison operator.</param>
    /// <param name="value1">The (first) comparison bound.</param>
    /// <param name="format">The advisory format to present on a match.</param>
    /// <param name="value2">The second bound — required for <see cref="ThresholdComparison.Between"/>/<see cref="ThresholdComparison.NotBetween"/>, otherwise must stay null.</param>
    /// <param name="priority">Lower values are evaluated first.</param>
    /// <param name="id">Explicit identifier; auto-generated when omitted.</param>
    public static ConditionalRule Threshold(
        CellRange scope,
        ThresholdComparison comparison,
        RuleValue value1,
        CellFormat format,
        RuleValue? value2 = null,
        int priority = 0,
        string? id = null)
    {
        // Value2's presence is tied to the operator in both directions. This lets the evaluator
        // dereference Value2 for Between and NotBetween without a null check.
        bool needsSecondBound = comparison is ThresholdComparison.Between or ThresholdComparison.NotBetween;
        if (needsSecondBound && value2 is null)
        {
            throw new ArgumentException(
                $"{comparison} requires a second bound (value2).", nameof(value2));
        }
        if (!needsSecondBound && value2 is not null)
        {
            throw new ArgumentException(
                $"{comparison} takes a single bound; value2 must be null.", nameof(value2));
        }

        // Value1 and Format are not validated beyond their types. Priority may be any int,
        // including negative values, which sort before the default 0.
        return new ConditionalRule(id ?? NewId(), scope, ConditionalRuleType.Threshold, priority)
        {
            Comparison = comparison,
            Value1 = value1,
            Value2 = value2,
            Format = format,
        };
    }

    /// <summary>Factory for a <see cref="ConditionalRuleType.ColorScale"/> rule.</summary>
    /// <param name="scope">The cells to evaluate.</param>
    /// <param name="points">Exactly 2 (low → high) or 3 (low → mid → high) scale points.</param>
    /// <param name="priority">Lower values are evaluated first.</param>
    /// <param name="id">Explicit identifier; auto-generated when omitted.</param>
    public static ConditionalRule ColorScale(
        CellRange scope,
        IReadOnlyList<ScalePoint> points,
        int priority = 0,
        string? id = null)
    {
        ArgumentNullException.ThrowIfNull(points);
        // The evaluator reads points[0] as low, points[^1] as high and points[1] as mid only when
        // there are 3 points, so any other count would misread the anchors.
        if (points.Count is not (2 or 3))
        {
            throw new ArgumentException(
                "A colour scale must have exactly 2 or 3 scale points.", nameof(points));
        }

        // Copying the points stops later changes to the caller's list from altering an existing
        // rule.
        return new ConditionalRule(id ?? NewId(), scope, ConditionalRuleType.ColorScale, priority)
        {
            ScalePoints = points.ToArray(),
        };
    }

    /// <summary>Factory for a <see cref="ConditionalRuleType.DataBar"/> rule.</summary>
    public static ConditionalRule DataBarRule(
        CellRange scope,
        DataBarConfig config,
        int priority = 0,
        string? id = null)
    {
        // The config is stored without validation. Number anchors with no value resolve to 0 at
        // evaluation.
        return new ConditionalRule(id ?? NewId(), scope, ConditionalRuleType.DataBar, priority)
        {
            DataBar = config,
        };
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");
}
