/*
 * An IR statement holding free text, written to JSON under the key "text"; the text defaults to an
 * empty string rather than null.
 */
using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Ir;

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class CommentStatement : IrStatement
{
    public const string KindValue = "CommentStatement";

    public override string Kind => KindValue;

    [JsonProperty("text")]
    public string Text { get; set; } = string.Empty;
}
