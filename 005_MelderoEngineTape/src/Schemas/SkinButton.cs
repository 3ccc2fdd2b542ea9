using Meldero.Build;
using Newtonsoft.Json;

namespace Meldero.Engine.Tape.Schemas;

/// <summary>
/// A calculator skin button model element. Buttons describe the manifest
/// hooks through which calculator actions map to registered engine functions.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed class SkinButton
{
    /// <summary>Registered engine function name this button maps to.</summary>
    [JsonProperty("engineFunction")]
    public string EngineFunction { get; set; } = string.Empty;

    /// <summary>Display label for the button.</summary>
    [JsonProperty("label")]
    public string Label { get; set; } = string.Empty;

    /// <summary>Optional. Icon identifier.</summary>
    [JsonProperty("icon", NullValueHandling = NullValueHandling.Ignore)]
    public string? Icon { get; set; }

    /// <summary>Optional. Grid row.</summary>
    [JsonProperty("row")]
    public int Row { get; set; }

    /// <summary>Optional. Grid column.</summary>
    [JsonProperty("col")]
    public int Col { get; set; }
}
