namespace Meldero.Engine.Tape.Session;

using System.Collections.Generic;
using Meldero.Engine.Tape.Reactive;

/// <summary>
/// Outcome of <see cref="TapeSession.RemoveTapeEntry"/>.
///
/// <para>
/// <b>Replaces</b> the legacy <c>EditAndDeleteResult</c> which carried a single
/// boolean plus a list of entries the graph removal cascaded into. The new
/// shape is decoupled: graph removal is silent (matching real Casio ESet "CLR
/// EXE" per simplification S-2026-005-C), so any cascade is no longer the
/// natural deliverable. Instead the caller learns:
/// </para>
/// <list type="bullet">
///   <item><see cref="Removed"/> — did <c>removeTapeEntry</c> on the underlying
///   reactive graph succeed (target was an Input or Result)?</item>
///   <item><see cref="RewrittenEntries"/> — provenance framing per SP-2.4: which
///   tape entries had a variable defined by the deleted entry rewritten from
///   a Reference leaf to a Literal at the last-observed value. These dependents
///   remain in the cell list (their IR changes) and the UI should badge them
///   with <c>ProvenanceFrame.SourceDeleted</c>.</item>
///   <item><see cref="UnboundVariables"/> — variables that had a definition but no
///   model entry after the cascade. Surfaced in the variable inspector panel,
///   never as a tape-row breadcrumb.</item>
///   <item><see cref="Recompute"/> — the downstream recompute outcome (clean
///   replay or bounded-collapse fallback over the rewritten subgraph).</item>
/// </list>
/// </summary>
public sealed class TapeRemovalResult
{
    /// <summary>
    /// The lists are stored as given, with no null check or copy.
    /// </summary>
    public TapeRemovalResult(
        bool removed,
        IReadOnlyList<TapeEntryId> rewrittenEntries,
        IReadOnlyList<string> unboundVariables,
        RecomputeOutcome recompute)
    {
        Removed = removed;
        RewrittenEntries = rewrittenEntries;
        UnboundVariables = unboundVariables;
        Recompute = recompute;
    }

    public bool Removed { get; }
    public IReadOnlyList<TapeEntryId> RewrittenEntries { get; }
    public IReadOnlyList<string> UnboundVariables { get; }
    public RecomputeOutcome Recompute { get; }

    /// <summary>
    /// A single shared instance is returned for every failed removal. Its empty arrays make it safe
    /// to enumerate, but callers must not try to mutate them.
    /// </summary>
    public static TapeRemovalResult NotRemoved { get; } = new TapeRemovalResult(
        removed: false,
        rewrittenEntries: System.Array.Empty<TapeEntryId>(),
        unboundVariables: System.Array.Empty<string>(),
        recompute: RecomputeOutcome.Clean(System.Array.Empty<TapeEntryId>()));
}
