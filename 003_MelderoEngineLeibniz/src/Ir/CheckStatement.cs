using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Ir;

/// <summary>
/// Statement that carries only a kind and an optional rule name; the check itself is not modelled
/// here.
/// </summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class CheckStatement : IrStatement
{
    /// <summary>
    /// Serialized kind discriminator; changing the string breaks reading IR JSON already written.
    /// </summary>
    public const string KindValue = "CheckStatement";

    public override string Kind => KindValue;

    /// <summary>
    /// Optional rule name. Emitted in the IR JSON ONLY when non-null; null
    /// (default) omits the property.
    /// </summary>
    [JsonProperty("ruleName", NullValueHandling = NullValueHandling.Ignore)]
    public string? RuleName { get; set; }
}
