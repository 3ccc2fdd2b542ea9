/*
 * An IR node tying a RuleName to a Condition and its Action statements; unlike CheckStatement's
 * optional name, RuleName has no null-omission setting and defaults to an empty string.
 */
using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Ir;

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class WhenRuleStatement : IrStatement
{
    public const string KindValue = "WhenRuleStatement";

    public override string Kind => KindValue;

    [JsonProperty("condition")]
    public IrExpression Condition { get; set; } = null!;

    [JsonProperty("ruleName")]
    public string RuleName { get; set; } = string.Empty;

    [JsonProperty("action")]
    public List<IrStatement> Action { get; set; } = new();
}
