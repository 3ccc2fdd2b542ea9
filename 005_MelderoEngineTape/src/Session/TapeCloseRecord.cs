namespace Meldero.Engine.Tape.Session;

using System;
using Newtonsoft.Json;

/// <summary>
/// Marks the end of a tape that has been finalised by the user. CAS is
/// always "on" — there is no scratch / live mode in the wire format —
/// so the close record stores the wall-clock timestamp only. Any tool
/// writing this record was deliberate; the timestamp gives the UI a
/// "closed on" indicator. (Simplification S-2026-004-A.)
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)] // JSON shape — Newtonsoft.Json attributes + wire contract      
public sealed class TapeCloseRecord : CastRecord
{
    /// <summary>
    /// The close record holds only a timestamp, so its presence is the whole signal. If closedAt is
    /// missing on read, the property stays at default(DateTimeOffset).
    /// </summary>
    public const string KindValue = "close";

    public override string Kind => KindValue;

    /// <summary>
    /// This is wall-clock time only. Nothing else about the closed tape's state is recorded here.
    /// </summary>
    [JsonProperty("closedAt")]
    public DateTimeOffset ClosedAt { get; set; }
}
