namespace Meldero.Engine.Tape.Session;

using System;
using Newtonsoft.Json;

/// <summary>
/// Provenance metadata attached to a tape Input/Result record. Captures the
/// freshness of any (currency ...) fetch references the expression used so a
/// re-loaded tape can detect cache-state divergence under online replay.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)] // JSON shape — Newtonsoft.Json attributes + wire contract   
public sealed class RecordProvenance
{
    /// <summary>
    /// FetchedAt and StaleCache are nullable and omitted when null. Absent means unknown, not false
    /// or a zero time.
    /// </summary>
    [JsonProperty("fetchedAt", NullValueHandling = NullValueHandling.Ignore)]
    public DateTimeOffset? FetchedAt { get; set; }

    [JsonProperty("staleCache", NullValueHandling = NullValueHandling.Ignore)]
    public bool? StaleCache { get; set; }

    /// <summary>
    /// Source is always written and defaults to "user" when not set or when missing from the file.
    /// </summary>
    [JsonProperty("source")]
    public string Source { get; set; } = "user";
}
