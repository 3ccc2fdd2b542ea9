using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Ir;

/// <summary>
/// Base class for every IR statement; carries the source position, line comment and tape
/// annotation shared by all statements.
/// </summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
[JsonConverter(typeof(IrStatementConverter))]
public abstract class IrStatement
{
    [JsonProperty("kind", Order = -100)]
    public abstract string Kind { get; }

    [JsonProperty("sourceLine")]
    public int SourceLine { get; set; }

    [JsonProperty("sourceText", NullValueHandling = NullValueHandling.Ignore)]
    public string? SourceText { get; set; }

    [JsonProperty("comment", NullValueHandling = NullValueHandling.Ignore)]
    public LineComment? Comment { get; set; }

    [JsonProperty("annotation", NullValueHandling = NullValueHandling.Ignore)]
    public TapeAnnotation? Annotation { get; set; }
}

/// <summary>Authored line comment attached to a statement ("above" or "trailing").</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class LineComment
{
    [JsonProperty("text")]
    public string Text { get; set; } = string.Empty;

    [JsonProperty("position", NullValueHandling = NullValueHandling.Ignore)]
    public string? Position { get; set; }
}

/// <summary>Tape label carried by a statement; labels the tape entry the statement emits.</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class TapeAnnotation
{
    [JsonProperty("text")]
    public string Text { get; set; } = string.Empty;
}
