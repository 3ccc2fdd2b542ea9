using Meldero.Build;
using Newtonsoft.Json;

namespace Meldero.Engine.Tape.Schemas;

/// <summary>
/// Strongly typed runtime model for a calculator skin / panel-layout
/// manifest. A skin is identified by a stable identifier and may be based on
/// another skin; it carries optional panels and a list of buttons.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed class SkinManifest
{
    /// <summary>
    /// This is the default schema version for new manifests and matches SkinSchema.Version.
    /// </summary>
    public const string CurrentSchemaVersion = "1.0";

    /// <summary>Optional. Identifier of the skin this manifest is based on.</summary>
    [JsonProperty("basedOn", NullValueHandling = NullValueHandling.Ignore)]
    public string? BasedOn { get; set; }

    /// <summary>Optional. Panel definitions.</summary>
    [JsonProperty("panels", NullValueHandling = NullValueHandling.Ignore)]
    public List<SkinPanel>? Panels { get; set; }

    /// <summary>Schema version of this manifest.</summary>
    [JsonProperty("schemaVersion")]
    public string SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>Stable identifier for this skin.</summary>
    [JsonProperty("id")]
    public string Id { get; set; } = "default";

    /// <summary>Display name for this skin.</summary>
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>Button definitions.</summary>
    [JsonProperty("buttons")]
    public List<SkinButton> Buttons { get; set; } = new();
}
