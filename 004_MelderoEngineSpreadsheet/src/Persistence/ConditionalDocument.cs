using Meldero.Engine.Spreadsheet.Conditional;
using Newtonsoft.Json;

namespace Meldero.Engine.Spreadsheet.Persistence;

/// <summary>
/// One persisted conditional-formatting rule. The <see cref="Type"/> discriminator
/// selects which payload properties are meaningful: <see cref="Comparison"/> with
/// <see cref="Value1"/>/<see cref="Value2"/> only for threshold rules,
/// <see cref="ScalePoints"/> only for color scales, <see cref="DataBar"/> only for data bars.
/// </summary>
public sealed class ConditionalRuleDocument
{
    /// <summary>Stable rule identity (preserved exactly through save/load).</summary>
    [JsonProperty("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>Conditional-format type discriminator.</summary>
    [JsonProperty("type")]
    public ConditionalRuleType Type { get; set; }

    /// <summary>Gate predicate scoping the rule to cells or columns.</summary>
    [JsonProperty("scope")]
    public string Scope { get; set; } = string.Empty;

    /// <summary>Evaluation order; lower = earlier / wins on conflict.</summary>
    [JsonProperty("priority")]
    public int Priority { get; set; }

    /// <summary>Threshold operator (threshold rules only).</summary>
    [JsonProperty("comparison", NullValueHandling = NullValueHandling.Ignore)]
    public ThresholdComparison? Comparison { get; set; }

    /// <summary>First threshold operand (threshold rules only).</summary>
    [JsonProperty("value1", NullValueHandling = NullValueHandling.Ignore)]
    public RuleValueDocument? Value1 { get; set; }

    /// <summary>Second threshold operand for 'between' (threshold rules only).</summary>
    [JsonProperty("value2", NullValueHandling = NullValueHandling.Ignore)]
    public RuleValueDocument? Value2 { get; set; }

    /// <summary>Format applied when the threshold predicate is true.</summary>
    [JsonProperty("format", NullValueHandling = NullValueHandling.Ignore)]
    public CellFormat? Format { get; set; }

    /// <summary>Ordered (v, color) stops (color-scale rules only).</summary>
    [JsonProperty("scalePoints", NullValueHandling = NullValueHandling.Ignore)]
    public List<ScalePoint>? ScalePoints { get; set; }

    /// <summary>Bar bounds and color (data-bar rules only).</summary>
    [JsonProperty("dataBar", NullValueHandling = NullValueHandling.Ignore)]
    public DataBarConfig? DataBar { get; set; }
}

/// <summary>
/// A <see cref="ReferenceOr{T}"/> rule operand in persisted form: <see cref="IsCellReference"/>
/// true ⇒ <see cref="Cell"/> holds the sheet-relative reference key; otherwise
/// <see cref="Literal"/> holds the value (D-COND-P1).
/// </summary>
public sealed class RuleValueDocument
{
    /// <summary>Discriminator: true ⇒ this operand is a cell reference, not a literal.</summary>
    [JsonProperty("isCellRef")]
    public bool IsCellReference { get; set; }

    /// <summary>The literal value when <see cref="IsCellReference"/> is false.</summary>
    [JsonProperty("literal", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? Literal { get; set; }

    /// <summary>Sheet-relative reference key when <see cref="IsCellReference"/> is true.</summary>
    [JsonProperty("cell", NullValueHandling = NullValueHandling.Ignore)]
    public string? Cell { get; set; }
}
