using System.Collections.Generic;
using Meldero.Engine.Tape.Session;

namespace Meldero.Engine.Tape.Persistence;

/// <summary>The loaded contents of a .cast file, with salvage diagnostics (spec, Persistence gateway: best-effort,
/// salvage all valid records).</summary>
public sealed class TapeReadResult
{
    /// <summary>
    /// The lists are stored as given, without copying. A caller that mutates them afterwards
    /// changes this result.
    /// </summary>
    public TapeReadResult(
        TapeMetaRecord? meta,
        IReadOnlyList<TapeEntryRecord> entries,
        bool cleanClose,
        IReadOnlyList<TapeReadDiagnostic> diagnostics)
    {
        Meta = meta;
        Entries = entries;
        CleanClose = cleanClose;
        Diagnostics = diagnostics;
    }

    /// <summary>The meta record, or <see langword="null"/> if the file had no parseable meta line.</summary>
    public TapeMetaRecord? Meta { get; }

    /// <summary>All surviving entry records, in file order.</summary>
    public IReadOnlyList<TapeEntryRecord> Entries { get; }

    /// <summary>Whether the file had a trailing <c>end</c> record.</summary>
    public bool CleanClose { get; }

    /// <summary>Per-line issues encountered during salvage (empty when the file is pristine).</summary>
    public IReadOnlyList<TapeReadDiagnostic> Diagnostics { get; }
}
