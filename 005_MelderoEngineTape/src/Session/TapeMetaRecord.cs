namespace Meldero.Engine.Tape.Session;

using System;
using Newtonsoft.Json;

/// <summary>
/// The always-first record in a .cast file. Carries schema version, tape mode,
/// ESet snapshot, and the reactive-graph snapshot used for replay-equivalence
/// verification. Required by the format spec; a tape that lacks meta-first is
/// rejected by TapeFile.ReadAll.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)] // JSON shape — Newtonsoft.Json attributes + wire contract      
public sealed class TapeMetaRecord : CastRecord
{
    /// <summary>
    /// The "kind" discriminator is fixed per class here. Changing this string changes the on-disk
    /// format, so existing files would no longer match this record type.
    /// </summary>
    public const string KindValue = "meta";

    public override string Kind => KindValue;

    [JsonProperty("createdAt")]
    public DateTimeOffset CreatedAt { get; set; }

    [JsonProperty("lastModifiedAt")]
    public DateTimeOffset LastModifiedAt { get; set; }

    /// <summary>
    /// This defaults to the emitted version, so a freshly built meta record carries CurrentVersion.
    /// If a file omits the key, the object-initializer value stays in place, because Newtonsoft
    /// only overwrites properties it finds.
    /// </summary>
    [JsonProperty("schemaVersion")]
    public string SchemaVersion { get; set; } = TapeSchema.CurrentVersion;

    [JsonProperty("mode")]
    public string Mode { get; set; } = "simple";

    /// <summary>
    /// These snapshots are initialised to empty objects rather than null, so writers always emit
    /// both keys even if nothing was assigned.
    /// </summary>
    [JsonProperty("esetSnapshot")]
    public EsetSnapshot EsetSnapshot { get; set; } = new();

    [JsonProperty("reactiveGraph")]
    public ReactiveGraphSnapshot ReactiveGraph { get; set; } = new();
}
