using Newtonsoft.Json;

namespace Meldero.Desktop.Settings;

/// <summary>One library record: a sequence held by a source, with the user's notes and lock.</summary>
public sealed class LibraryCatalogEntry
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;

    /// <summary>The record's id inside its source (its file name there).</summary>
    public string ProviderId { get; set; } = string.Empty;

    public bool Locked { get; set; }
    public string? Notes { get; set; }
    public string AddedAt { get; set; } = string.Empty;
}

/// <summary>A place sequences come from: the local library, a folder, or a web share.</summary>
public sealed class LibrarySource
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public LibrarySourceKind Kind { get; set; }
    public string PathOrUrl { get; set; } = string.Empty;
    public bool Trusted { get; set; }
    public LibraryCadence Cadence { get; set; } = LibraryCadence.Manual;
    public int CadenceDays { get; set; }
    public string? LastChecked { get; set; }
    public string? ETag { get; set; }
}

/// <summary>A list of records kept as one JSON file.</summary>
public abstract class JsonListFile<T>
{
    private readonly string _path;
    protected readonly List<T> Items;

    protected JsonListFile(string path)
    {
        _path = path;
        // A missing file or a file holding JSON null starts an empty list. Malformed JSON throws
        // out of the constructor.
        Items = File.Exists(path) ? JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(path)) ?? new() : new();
    }

    protected void Write()
    {
        // The folder may not exist before the first save. Every change rewrites the whole list as
        // one file.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonConvert.SerializeObject(Items, Formatting.Indented));
    }
}

/// <summary><see cref="ILibraryCatalogStore"/> over catalog.json.</summary>
public sealed class JsonLibraryCatalogStore(string path) : JsonListFile<LibraryCatalogEntry>(path), ILibraryCatalogStore
{
    /// <summary>
    /// Returns a copy of the list, so callers can hold it while the store changes. The entries
    /// themselves are the stored instances.
    /// </summary>
    public IReadOnlyList<LibraryCatalogEntry> GetAll() => Items.ToList();

    public LibraryCatalogEntry? Get(string id) => Items.FirstOrDefault(e => e.Id == id);

    public void Upsert(LibraryCatalogEntry entry)
    {
        // Every record with this id is removed before the add, so ids stay unique. A replaced
        // record moves to the end of the list.
        Items.RemoveAll(e => e.Id == entry.Id);
        Items.Add(entry);
        Write();
    }

    public bool Delete(string id)
    {
        var removed = Items.RemoveAll(e => e.Id == id) > 0;
        Write();
        return removed;
    }

    public bool SetLocked(string id, bool locked)
    {
        if (Get(id) is not { } entry)
            return false;
        // Get returns the stored instance, so this changes the record in place.
        entry.Locked = locked;
        Write();
        return true;
    }
}

/// <summary><see cref="ILibrarySourcesStore"/> over sources.json.</summary>
public sealed class JsonLibrarySourcesStore(string path) : JsonListFile<LibrarySource>(path), ILibrarySourcesStore
{
    public IReadOnlyList<LibrarySource> GetAll() => Items.ToList();

    public LibrarySource Add(LibrarySource source)
    {
        Items.Add(source);
        Write();
        return source;
    }

    public bool Update(LibrarySource source)
    {
        // Replacement keeps the record's position. An unknown id changes nothing and writes
        // nothing.
        var i = Items.FindIndex(s => s.Id == source.Id);
        if (i < 0)
            return false;
        Items[i] = source;
        Write();
        return true;
    }

    public bool Delete(string id)
    {
        var removed = Items.RemoveAll(s => s.Id == id) > 0;
        Write();
        return removed;
    }

    public bool SetTrusted(string id, bool trusted) => Change(id, s => s.Trusted = trusted);

    public bool UpdateRefreshState(string id, string lastChecked, string? etag) => Change(id, s =>
    {
        s.LastChecked = lastChecked;
        s.ETag = etag;
    });

    /// <summary>
    /// Shared by the single-field edits: it changes the stored record and writes only when the id
    /// exists.
    /// </summary>
    private bool Change(string id, Action<LibrarySource> change)
    {
        if (Items.FirstOrDefault(s => s.Id == id) is not { } source)
            return false;
        change(source);
        Write();
        return true;
    }
}

/// <summary><see cref="IReExportLockStore"/> over reexport-locks.json.</summary>
public sealed class JsonReExportLockStore(string path) : JsonListFile<string>(path), IReExportLockStore
{
    public IReadOnlyCollection<string> GetLocked() => Items.ToList();

    public bool IsLocked(string providerId) => Items.Contains(providerId);

    public void Lock(IEnumerable<string> providerIds)
    {
        // Ids already stored are skipped and repeats within the batch collapse, so the list never
        // holds an id twice. The file is written even for an empty batch.
        Items.AddRange(providerIds.Where(id => !Items.Contains(id)).Distinct());
        Write();
    }

    public void Unlock(string providerId)
    {
        // Remove takes one occurrence, which is all of them since Lock keeps ids unique.
        Items.Remove(providerId);
        Write();
    }
}
