using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Spreadsheet.Recalc;

namespace Meldero.Engine.Spreadsheet.Conditional;

/// <summary>
/// The per-sheet authored collection of conditional-formatting rules, plus the thin evaluation
/// facade over <see cref="ConditionalRuleEvaluator"/>. Evaluation only reads the sheet; verdicts
/// are advisory and never written back into the cell values a recalc produces.
/// </summary>
public sealed class ConditionalFormatStore
{
    private readonly SheetModel _sheet;
    private readonly List<ConditionalRule> _rules = [];

    public ConditionalFormatStore(SheetModel sheet)
    {
        _sheet = sheet ?? throw new ArgumentNullException(nameof(sheet));
    }

    /// <summary>
    /// Adds a rule. No ordering check against existing rules: ordering is expressed by each
    /// rule's own <see cref="ConditionalRule.Priority"/>, not by insertion order.
    /// </summary>
    public void AddRule(ConditionalRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // Ids are compared ordinally and case-sensitively, so "r1" and "R1" count as different
        // rules.
        if (_rules.Any(r => string.Equals(r.Id, rule.Id, StringComparison.Ordinal)))
        {
            throw new ArgumentException(
                $"A rule with id '{rule.Id}' already exists on this sheet.", nameof(rule));
        }

        _rules.Add(rule);
    }

    /// <summary>Removes the rule with the given id; returns false if no such rule exists.</summary>
    public bool RemoveRule(string id)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        // RemoveAll is used rather than Remove, so every rule with the id is dropped. AddRule
        // already keeps ids unique.
        return _rules.RemoveAll(r => string.Equals(r.Id, id, StringComparison.Ordinal)) > 0;
    }

    /// <summary>All authored rules, in insertion order (evaluation order is priority-driven).</summary>
    public IReadOnlyList<ConditionalRule> Rules => _rules.ToArray();

    /// <summary>
    /// All advisory verdicts for <paramref name="cell"/>: one threshold-chain match (if any
    /// threshold rule applies) plus one verdict per scale/bar rule whose scope contains it.
    /// Never consults or modifies any cell style.
    /// </summary>
    public IReadOnlyList<ConditionalVerdict> GetVerdicts(CellAddress cell)
    {
        var verdicts = new List<ConditionalVerdict>();

        // Threshold rules behave as a chain: the first in priority order that yields a verdict
        // suppresses every lower-priority threshold rule for this cell.
        foreach (ConditionalRule rule in OrderedThresholdRules())
        {
            ConditionalVerdict? verdict = ConditionalRuleEvaluator.Evaluate(rule, cell, _sheet);
            if (verdict is not null)
            {
                verdicts.Add(verdict.Value); // First match wins.
                break;
            }
        }

        // Scale and bar rules do not compete with each other or with thresholds. A cell in three
        // overlapping scopes gets three verdicts.
        foreach (ConditionalRule rule in OrderedScaleAndBarRules())
        {
            ConditionalVerdict? verdict = ConditionalRuleEvaluator.Evaluate(rule, cell, _sheet);
            if (verdict is not null)
            {
                verdicts.Add(verdict.Value); // Every applicable scale/bar rule reports.
            }
        }

        return verdicts;
    }

    /// <summary>
    /// <see cref="GetVerdicts(CellAddress)"/> for the cell at reference string
    /// <paramref name="a1"/> (e.g. <c>"B5"</c>).
    /// </summary>
    public IReadOnlyList<ConditionalVerdict> GetVerdicts(string a1)
        => GetVerdicts(CellAddress.Parse(a1));

    /// <summary>
    /// The <see cref="CellFormat"/> a first-match threshold rule would present on
    /// <paramref name="cell"/>, or null when no threshold rule applies to it. Does not surface
    /// scale/bar verdicts.
    /// </summary>
    public CellFormat? GetThresholdFormat(CellAddress cell)
    {
        foreach (ConditionalRule rule in OrderedThresholdRules())
        {
            ConditionalVerdict? verdict = ConditionalRuleEvaluator.Evaluate(rule, cell, _sheet);
            // Only a threshold verdict can come from a threshold rule, but the kind check keeps
            // Format from throwing if that ever changes.
            if (verdict is { Kind: ConditionalVerdictKind.ThresholdMatch } match)
            {
                return match.Format;
            }
        }

        return null;
    }

    /// <summary>
    /// Every verdict for each cell of <paramref name="scope"/>, as produced by
    /// <see cref="GetVerdicts(CellAddress)"/>.
    /// </summary>
    public IReadOnlyList<ConditionalVerdict> GetVerdicts(CellRange scope)
    {
        var verdicts = new List<ConditionalVerdict>();
        // The cost is one GetVerdicts call per cell. Each scale or bar rule rescans its whole
        // scope for every cell, so a large scope costs roughly cells times scope size.
        foreach (CellAddress cell in scope.EnumerateCells())
        {
            verdicts.AddRange(GetVerdicts(cell));
        }

        return verdicts;
    }

    /// <summary>
    /// Ties on Priority are broken by ordinal Id. This makes evaluation order deterministic and
    /// independent of insertion order. For example, priority 0 rules "a" and "b" always run as "a"
    /// then "b".
    /// </summary>
    private IEnumerable<ConditionalRule> OrderedThresholdRules() =>
        _rules
            .Where(r => r.Type == ConditionalRuleType.Threshold)
            .OrderBy(r => r.Priority)
            .ThenBy(r => r.Id, StringComparer.Ordinal);

    private IEnumerable<ConditionalRule> OrderedScaleAndBarRules() =>
        _rules
            .Where(r => r.Type is ConditionalRuleType.ColorScale or ConditionalRuleType.DataBar)
            .OrderBy(r => r.Priority)
            .ThenBy(r => r.Id, StringComparer.Ordinal);
}
