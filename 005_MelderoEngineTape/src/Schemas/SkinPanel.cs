using Meldero.Build;
using Newtonsoft.Json;

namespace Meldero.Engine.Tape.Schemas;

/// <summary>
/// A calculator skin panel-layout element.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed class SkinPanel
{
    /// <summary>Stable identifier for this panel.</summary>
    [JsonProperty("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>Optional. Display title for this panel.</summary>
    [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]
    public string? Title { get; set; }
}
