namespace Meldero.Engine.Tape.Session;

using Newtonsoft.Json;

/// <summary>
/// Snapshot of ESet mode-flags captured at session-creation time. These flags
/// are part of the determinism contract per persistence_format.md:
/// OfflineCurrency, AngleMode, RoundingMode.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)] // JSON shape — Newtonsoft.Json attributes + wire contract  
public sealed class EsetSnapshot
{
    /// <summary>
    /// These defaults apply both to new sessions and to files whose snapshot omits a key. Changing
    /// a default therefore changes how older files lacking that key are interpreted.
    /// </summary>
    [JsonProperty("offlineCurrency")]
    public bool OfflineCurrency { get; set; }

    [JsonProperty("angleMode")]
    public string AngleMode { get; set; } = "degrees";

    [JsonProperty("roundingMode")]
    public string RoundingMode { get; set; } = "halfEven";

    [JsonProperty("displayMode")]
    public string DisplayMode { get; set; } = "norm";

    /// <summary>
    /// FixDigits is stored regardless of DisplayMode. Nothing here ties the two together or bounds
    /// the value.
    /// </summary>
    [JsonProperty("fixDigits")]
    public int FixDigits { get; set; } = 2;
}
