using Meldero.Desktop.Settings;
using Meldero.Desktop.ViewModels.Programming;
using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Desktop.Library;

/// <summary>One sequence as the browser lists it.</summary>
public sealed record LibraryListItem(
    string Id,
    string Name,
    string? Description,
    string? Category,
    IReadOnlyList<string> Tags,
    string? Version,
    string? Author,
    string SourceId,
    string SourceName,
    bool Locked,
    bool Writable,
    string? Notes,
    bool HasConflict);

/// <summary>What the browser narrows the list to; null members do not filter.</summary>
public sealed record LibraryFilter(string? Text = null, string? Category = null, IReadOnlyList<string>? Tags = null, string? SourceId = null);

/// <summary>How a save treats a name that is taken or a locked record.</summary>
public sealed record SaveOptions
{
    public static SaveOptions Default { get; } = new();

    public bool OverwriteNameCollision { get; init; }

    /// <summary>Overwrites a locked (protected) record too.</summary>
    public bool Force { get; init; }
}

/// <summary>The outcome of a save; Id names the saved record, or the stored one that stopped the save.</summary>
public sealed record SaveResult(SaveOutcomeKind Outcome, string? Id = null, string? SuggestedName = null);

/// <summary>One sequence of an imported pack and what became of it.</summary>
public sealed record ImportLine(string Name, LibraryImportStatus Status, string Message);

/// <summary>The import of a pack: its lines, or the reason it was refused as a whole.</summary>
public sealed record ImportResult(IReadOnlyList<ImportLine> Lines, string? RefusedReason = null)
{
    public bool Refused => RefusedReason is not null;
}

/// <summary>A source as the source manager and the browser list it.</summary>
public sealed record LibrarySourceView(
    string Id,
    string DisplayName,
    LibrarySourceKind Kind,
    string PathOrUrl,
    bool Trusted,
    bool Writable,
    int Count,
    bool Offline,
    string? LastChecked,
    LibraryCadence Cadence,
    int CadenceDays);

/// <summary>One record with its sequence file.</summary>
public sealed record LibrarySequenceDetail(LibraryListItem Item, CatenaSequenceFile? File);

/// <summary>
/// The verdict on an executable pack before anything is installed: whether it is a pack, whether
/// its digest matches, whether a publisher's signature could be verified, and what it would install.
/// </summary>
public sealed record ExecPackInfo(
    string FileName,
    bool IsPack,
    bool Executable,
    bool DigestValid,
    bool SignatureVerified,
    IReadOnlyList<string> Exports,
    string Verdict)
{
    public bool Trusted => IsPack && Executable && DigestValid && SignatureVerified;
}

/// <summary>What a provider read from a source; NotModified keeps the sequences already held.</summary>
public sealed record SourceLoadResult(
    IReadOnlyList<(string ProviderId, CatenaSequenceFile File)> Files,
    bool Offline = false,
    bool NotModified = false,
    string? ETag = null);
