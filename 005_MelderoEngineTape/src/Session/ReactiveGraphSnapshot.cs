namespace Meldero.Engine.Tape.Session;

using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// Snapshot of the tape's reactive graph for replay-equivalence verification.
/// Nodes are TapeEntryIds; edges are (model, observer) pairs. Cycles are
/// impossible by construction (Phase R2 cycle detection); the snapshot is
/// a DAG.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)] // JSON shape — Newtonsoft.Json attributes + wire contract    
public sealed class ReactiveGraphSnapshot
{
    /// <summary>
    /// Nodes and Edges start as empty lists, so an empty graph serialises as two empty arrays, not
    /// nulls.
    /// </summary>
    [JsonProperty("nodes")]
    public List<TapeEntryId> Nodes { get; set; } = new();

    /// <summary>
    /// Each edge is a bare array read as (model, observer). Its length is not checked here, so
    /// consumers index it positionally.
    /// </summary>
    [JsonProperty("edges")]
    public List<TapeEntryId[]> Edges { get; set; } = new();
}
