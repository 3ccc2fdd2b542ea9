/*
 * Describes the JSON root of a catena sequence, whose Kind always returns the fixed constant,
 * carrying language details alongside the sequence definition.
 */
using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Ir;

/// <summary>
/// IR root whose Kind is fixed by the concrete type.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class CatenaSequenceFile : IrDocument
{
    public const string KindValue = "catena-sequence";

    [JsonProperty("language", NullValueHandling = NullValueHandling.Ignore)]
    public string Language { get; set; } = "catena";

    /// <summary>
    /// Left out of the JSON when null, since NullValueHandling is Ignore.
    /// </summary>
    [JsonProperty("languageVersion", NullValueHandling = NullValueHandling.Ignore)]
    public string? LanguageVersion { get; set; }

    [JsonProperty("sequence")]
    public SequenceDefinition Sequence { get; set; }

    public override string Kind => KindValue;
}
