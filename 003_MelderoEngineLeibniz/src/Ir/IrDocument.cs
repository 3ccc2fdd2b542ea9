using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Ir;

/// <summary>
/// Base class for all deserialized Leibniz IR roots.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)]
[JsonConverter(typeof(IrDocumentConverter))]
public abstract class IrDocument
{
    /// <summary>
    /// Order -100 writes kind ahead of every other property of any root.
    /// </summary>
    [JsonProperty("kind", Order = -100)]
    public abstract string Kind { get; }

    [JsonProperty("schemaVersion")]
    public string SchemaVersion { get; set; } = "1.0";
}
