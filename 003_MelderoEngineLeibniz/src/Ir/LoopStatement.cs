using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Ir;

/// <summary>
/// Counted loop (`loop N times do ... end loop` / `i from 1 to 10`).
/// </summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class LoopStatement : IrStatement
{
    public const string KindValue = "LoopStatement";

    public override string Kind => KindValue;

    /// <summary>
    /// Count is an expression, not a literal, so the number of iterations is known only at
    /// evaluation time.
    /// </summary>
    [JsonProperty("count")]
    public IrExpression Count { get; set; } = null!;

    /// <summary>
    /// An empty body is valid and serializes as an empty array.
    /// </summary>
    [JsonProperty("body")]
    public List<IrStatement> Body { get; set; } = new();
}
