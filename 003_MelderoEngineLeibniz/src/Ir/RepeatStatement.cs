/*
 * An IR node for a condition-driven loop: Until decides whether Condition acts as an until-test or
 * a while-test, and Body holds the repeated statements.
 */
using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Ir;

/// <summary>
/// Indefinite loop (`repeat while COND` / `repeat until COND`).
/// </summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class RepeatStatement : IrStatement
{
    public const string KindValue = "RepeatStatement";

    public override string Kind => KindValue;

    [JsonProperty("condition")]
    public IrExpression Condition { get; set; } = null!;

    /// <summary>
    /// Defaults to false, so a newly built node reads as repeat-while.
    /// </summary>
    [JsonProperty("until")]
    public bool Until { get; set; }

    [JsonProperty("body")]
    public List<IrStatement> Body { get; set; } = new();
}
