namespace Meldero.Engine.Tape.Session;

using Newtonsoft.Json;
using Meldero.Engine.Tape.Persistence;

/// <summary>
/// One line of a .cast file. Records are tagged unions discriminated by their
/// "kind" field; see cast_file_format.md for the wire format.
/// </summary>
[JsonConverter(typeof(CastRecordJsonConverter))]
[Meldero.Build.ReactorObfuscation(Exclude = true)] // JSON shape — Newtonsoft.Json attributes + wire contract
public abstract class CastRecord
{
    /// <summary>
    /// The wire discriminator string written for this record kind ("meta",
    /// "input", "edit", "delete", "close").
    /// </summary>
    [JsonProperty("kind", Order = -100)]
    public abstract string Kind { get; }
}
