namespace Meldero.Engine.Tape.Session;

using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// A user's note on a tape entry: free text plus tags.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)] // JSON shape — Newtonsoft.Json attributes + wire contract
public sealed class UserNote
{
    [JsonProperty("text")]
    public string Text { get; set; }

    [JsonProperty("tags")]
    public List<string> Tags { get; set; } = new();
}
