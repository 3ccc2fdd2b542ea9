/*
 * Storage contracts for the library catalogue, its sources and re-export locks, plus enums for a
 * source's refresh cadence and location kind.
 */
namespace Meldero.Desktop.Settings;

public interface ILibraryCatalogStore
{
    IReadOnlyList<LibraryCatalogEntry> GetAll();
    LibraryCatalogEntry? Get(string id);
    void Upsert(LibraryCatalogEntry entry);
    bool Delete(string id);
    bool SetLocked(string id, bool locked);
}

public interface ILibrarySourcesStore
{
    IReadOnlyList<LibrarySource> GetAll();
    LibrarySource Add(LibrarySource source);
    bool Update(LibrarySource source);
    bool Delete(string id);
    bool SetTrusted(string id, bool trusted);
    bool UpdateRefreshState(string id, string lastChecked, string? etag);
}

public interface IReExportLockStore
{
    IReadOnlyCollection<string> GetLocked();
    bool IsLocked(string providerId);
    /// <summary>
    /// Lock takes a batch of provider ids, while Unlock releases one id at a time.
    /// </summary>
    void Lock(IEnumerable<string> providerIds);
    void Unlock(string providerId);
}

[Meldero.Build.ReactorObfuscation(Exclude = true)]
public enum LibraryCadence
{
    EverySession,
    /// <summary>
    /// EveryNDays pairs with a day count, as in the days argument of
    /// ILibraryService.SetSourceCadence.
    /// </summary>
    EveryNDays,
    Manual,
}

[Meldero.Build.ReactorObfuscation(Exclude = true)]
public enum LibrarySourceKind
{
    LocalDefault,
    LocalFolder,
    NetworkFolder,
    WebShare,
}
