/*
 * Wire record of kind "edit" in a .cast file, carrying its own Id, the TargetId of the edited
 * entry, the EditedAt time and a patch.
 */
namespace Meldero.Engine.Tape.Session;

using System;
using Newtonsoft.Json;
using Meldero.Engine.Tape.Persistence;

[Meldero.Build.ReactorObfuscation(Exclude = true)] // JSON shape — Newtonsoft.Json attributes + wire contract      
public sealed class TapeEditRecord : CastRecord
{
    public const string KindValue = "edit";

    public override string Kind => KindValue;

    [JsonProperty("id")]
    public TapeEntryId Id { get; set; }

    [JsonProperty("targetId")]
    public TapeEntryId TargetId { get; set; }

    [JsonProperty("editedAt")]
    public DateTimeOffset EditedAt { get; set; }

    /// <summary>
    /// A newly constructed record starts with an empty JsonPatchDocument rather than null.
    /// </summary>
    [JsonProperty("patch")]
    public JsonPatchDocument Patch { get; set; } = new JsonPatchDocument();
}
