/*
 * Wire record of kind "delete" in a .cast file, carrying its own Id, the TargetId of the deleted
 * entry, and the DeletedAt time.
 */
namespace Meldero.Engine.Tape.Session;

using System;
using Newtonsoft.Json;

[Meldero.Build.ReactorObfuscation(Exclude = true)] // JSON shape — Newtonsoft.Json attributes + wire contract      
public sealed class TapeDeleteRecord : CastRecord
{
    public const string KindValue = "delete";

    /// <summary>
    /// Kind returns the KindValue constant, so the discriminator string is defined once.
    /// </summary>
    public override string Kind => KindValue;

    [JsonProperty("id")]
    public TapeEntryId Id { get; set; }

    [JsonProperty("targetId")]
    public TapeEntryId TargetId { get; set; }

    [JsonProperty("deletedAt")]
    public DateTimeOffset DeletedAt { get; set; }
}
