namespace Meldero.Engine.Tape.Persistence;

/// <summary>Classification of issues encountered while reading a .cast file (spec: best-effort, salvage all valid records).</summary>
public enum TapeReadDiagnosticKind
{
    /// <summary>Line was not valid JSON.</summary>
    MalformedRecord,

    /// <summary>Edit or snapshot referenced an entry/block id that does not exist yet (dropped).</summary>
    DanglingEdit,

    /// <summary>Delete referenced an entry/block id that does not exist yet (dropped).</summary>
    DanglingDelete,

    /// <summary>A RFC 6902 op failed to apply (dropped although earlier ops in the line may have applied).</summary>
    PatchFailed,

    /// <summary>Sidecar SHA-256 disagrees with the file (sidecar is a cache; load proceeds).</summary>
    ChecksumMismatch,

    /// <summary>File has no trailing <c>end</c> record (crashed reactive session).</summary>
    UncleanClose,

    /// <summary>Meta schemaVersion is from a newer minor release; loaded with a warning.</summary>
    SchemaHigherMinor,

    /// <summary>The meta reactiveSnapshot did not match the replayed graph at terminal; the replayed graph is authoritative.</summary>
    ReactiveGraphMismatch,
}

/// <summary>A single salvage observation (none of these abort a load).</summary>
public sealed class TapeReadDiagnostic
{
    public TapeReadDiagnostic(TapeReadDiagnosticKind kind, int lineNumber, string message)
    {
        Kind = kind;
        LineNumber = lineNumber;
        Message = message;
    }

    public TapeReadDiagnosticKind Kind { get; }

    /// <summary>1-based physical line number in the file (0 when the issue is file-level, not line-level).</summary>
    public int LineNumber { get; }

    public string Message { get; }

    public override string ToString() => $"[{Kind}] line {LineNumber}: {Message}";
}
