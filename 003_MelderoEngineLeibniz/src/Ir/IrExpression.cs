using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Ir;

/// <summary>
/// Base class for every IR expression node; JSON carries the concrete type in "kind".
/// </summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
[JsonConverter(typeof(IrExpressionConverter))]
public abstract class IrExpression
{
    [JsonProperty("kind", Order = -100)]
    public abstract string Kind { get; }
}
