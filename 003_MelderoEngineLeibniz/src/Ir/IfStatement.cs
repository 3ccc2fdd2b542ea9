using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Ir;

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class IfStatement : IrStatement
{
    public const string KindValue = "IfStatement";

    public override string Kind => KindValue;

    /// <summary>
    /// Starts null despite the non-nullable type, so a deserializer or builder must always assign
    /// it.
    /// </summary>
    [JsonProperty("condition")]
    public IrExpression Condition { get; set; } = null!;

    /// <summary>
    /// Always serialized, so a statement with no then-branch emits an empty array rather than
    /// omitting it.
    /// </summary>
    [JsonProperty("thenBody")]
    public List<IrStatement> ThenBody { get; set; } = new();

    /// <summary>
    /// Optional else branch. `null` == no else; the field is omitted from the
    /// IR JSON when null.
    /// </summary>
    [JsonProperty("otherwiseBody", NullValueHandling = NullValueHandling.Ignore)]
    public List<IrStatement>? OtherwiseBody { get; set; }
}
