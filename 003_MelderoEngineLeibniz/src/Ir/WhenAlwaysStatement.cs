/*
 * An IR node pairing a Condition expression with a list of Action statements; Condition is null
 * until set, while Action starts as an empty list.
 */
using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Ir;

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class WhenAlwaysStatement : IrStatement
{
    public const string KindValue = "WhenAlwaysStatement";

    public override string Kind => KindValue;

    [JsonProperty("condition")]
    public IrExpression Condition { get; set; } = null!;

    [JsonProperty("action")]
    public List<IrStatement> Action { get; set; } = new();
}
