using Meldero.Desktop.Settings;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Desktop.Library;

/// <summary>
/// Front for the sequence library and its sources; every async member takes a CancellationToken so
/// the caller can cancel.
/// </summary>
public interface ILibraryService
{
    ISequenceRegistry Registry { get; }

    Task RefreshAllAsync(CancellationToken ct);
    Task RefreshLocalAsync(CancellationToken ct);

    void EnsureDefaultSource();

    IReadOnlyList<LibraryListItem> List(LibraryFilter? filter = null);

    Task<SaveResult> SaveToLibraryAsync(CatenaSequenceFile file, SaveOptions options, CancellationToken ct);

    Task<bool> RenameAsync(string id, string newName, CancellationToken ct);
    Task<bool> DeleteAsync(string id, CancellationToken ct);

    /// <summary>
    /// Returns the bundle as bytes; writing them anywhere is the caller's job.
    /// </summary>
    Task<byte[]> ExportBundleAsync(IReadOnlyList<string> ids, bool executable, CancellationToken ct);
    /// <summary>
    /// targetSourceId names the source the imported sequences land in.
    /// </summary>
    Task<ImportResult> ImportBundleAsync(Stream bundle, string targetSourceId, CancellationToken ct);

    IReadOnlyList<LibrarySourceView> ListSources();
    Task<LibrarySource> AddFolderSourceAsync(string path, string displayName, LibrarySourceKind kind, CancellationToken ct);
    /// <summary>
    /// cadenceDays travels beside cadence, the same pair SetSourceCadence takes.
    /// </summary>
    Task<LibrarySource> AddWebShareAsync(string url, string displayName, LibraryCadence cadence, int cadenceDays, CancellationToken ct);
    bool SetSourceTrusted(string id, bool trusted);
    bool SetSourceCadence(string id, LibraryCadence cadence, int days);
    bool RemoveSource(string id);
    Task RefreshSourceAsync(string id, CancellationToken ct);

    LibrarySequenceDetail GetDetail(string id);
    /// <summary>
    /// Nullable result, so callers must handle a null file.
    /// </summary>
    CatenaSequenceFile? GetSequenceFile(string id);
    void SetNotes(string id, string notes);
    /// <summary>Toggles the definition lock; false when the id is unknown.</summary>
    bool SetLocked(string id, bool locked);
    Task<bool> DuplicateAsEditableAsync(string id, CancellationToken ct);

    /// <summary>Inspects a .castexec without installing anything: the trust verdict for the
    /// consent prompt plus every export it would install. A separate
    /// step from InstallExecutablePackAsync so the prompt sees the verdict from this sentence's
    /// chain instead of recomputing crypto.</summary>
    Task<ExecPackInfo> InspectBundleAsync(Stream bundle, string fileName, CancellationToken ct);

    /// <summary>
    /// Runs a sequence by its name, not its library id, and yields its Value.
    /// </summary>
    Task<Value> RunSequenceAsync(string sequenceName, CancellationToken ct);
}
