/*
 * Keeps every loaded library record in memory, keyed by source id and provider id, and persists
 * each record's name, notes and lock in the catalog store. Sources are loaded through the provider
 * for their kind: folder kinds are read on every refresh, while a web share is fetched only when
 * due and is otherwise served from a plain pack cached beside the library. Every change to the
 * held records ends in Rebuild, which replaces the Leibniz registry so that each name resolves to
 * one sequence. Saves, renames and deletes work only on the local library; packs are exported from
 * any held record, but only plain packs are imported.
 */
using System.Globalization;
using Meldero.Desktop.Settings;
using Meldero.Desktop.ViewModels.Programming;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Leibniz.Units;

namespace Meldero.Desktop.Library;

/// <summary>
/// The sequence library: the local library (a folder of .catena files in the user's data folder)
/// and the sources the user added, held in memory and registered by name in Leibniz's sequence
/// registry (the local record wins a name; other sources count only once trusted). Records, sources
/// and re-export locks are kept by the stores as JSON files.
/// </summary>
public sealed class LibraryService : ILibraryService
{
    /// <summary>
    /// Local records get ids that start with "local/", and this source can never be removed.
    /// </summary>
    public const string DefaultSourceId = "local";

    private readonly ILibraryCatalogStore _catalog;
    private readonly ILibrarySourcesStore _sources;
    private readonly IReExportLockStore _locks;
    private readonly Dictionary<LibrarySourceKind, ILibrarySourceProvider> _providers;
    private readonly string _localFolder;
    /// <summary>
    /// Keyed by sourceId + "/" + providerId; the entry carries the catalog data and the file
    /// carries the sequence itself.
    /// </summary>
    private readonly Dictionary<string, (LibraryCatalogEntry Entry, CatenaSequenceFile File)> _held = new();
    /// <summary>
    /// Ids whose last load reported offline. The set lives only in memory, so it starts empty each
    /// session.
    /// </summary>
    private readonly HashSet<string> _offline = new();
    /// <summary>
    /// Rebuild swaps in a new instance instead of changing this one, so a registry reference taken
    /// earlier keeps the contents it had then.
    /// </summary>
    private InMemorySequenceRegistry _registry = new();

    /// <summary>
    /// Lays the library out in one folder: three JSON stores, the Local folder, and one provider
    /// per source kind. The web share provider gets a new HttpClient when none is given.
    /// </summary>
    public LibraryService(string folder, HttpClient? http = null)
        : this(new JsonLibraryCatalogStore(Path.Combine(folder, "catalog.json")),
            new JsonLibrarySourcesStore(Path.Combine(folder, "sources.json")),
            new JsonReExportLockStore(Path.Combine(folder, "reexport-locks.json")),
            Path.Combine(folder, "Local"),
            [new FolderSourceProvider(LibrarySourceKind.LocalDefault), new FolderSourceProvider(LibrarySourceKind.LocalFolder),
                new FolderSourceProvider(LibrarySourceKind.NetworkFolder), new WebShareSourceProvider(http ?? new HttpClient())])
    {
    }

    public LibraryService(ILibraryCatalogStore catalog, ILibrarySourcesStore sources, IReExportLockStore locks,
        string localFolder, IEnumerable<ILibrarySourceProvider> providers)
    {
        _catalog = catalog;
        _sources = sources;
        _locks = locks;
        _localFolder = localFolder;
        // ToDictionary throws ArgumentException when two providers share a kind. A source whose
        // kind has no provider fails with KeyNotFoundException at load or save.
        _providers = providers.ToDictionary(p => p.Kind);
    }

    /// <summary>The library's folder in the user's data folder.</summary>
    public static string DefaultFolder => Path.Combine(JsonSettingsStore.DefaultFolder, "Library");

    public ISequenceRegistry Registry => _registry;

    // -- Sources -----------------------------------------------------------

    public void EnsureDefaultSource()
    {
        // Safe to call repeatedly, since it adds the source only when it is missing. The default
        // source starts trusted and is due every session.
        if (Source(DefaultSourceId) is null)
            _sources.Add(new LibrarySource
            {
                Id = DefaultSourceId, DisplayName = "My library", Kind = LibrarySourceKind.LocalDefault,
                PathOrUrl = _localFolder, Trusted = true, Cadence = LibraryCadence.EverySession,
            });
    }

    /// <summary>
    /// Sources are refreshed one after another in store order. Folder sources are always reloaded,
    /// a due web share is fetched, and a web share that is not due is served from its cache if
    /// trusted and otherwise left as it is.
    /// </summary>
    public async Task RefreshAllAsync(CancellationToken ct)
    {
        // A web share that is not due shows what it held when last fetched.
        foreach (var source in _sources.GetAll())
            if (IsDue(source) || source.Kind != LibrarySourceKind.WebShare)
                await RefreshSourceAsync(source.Id, ct);
            else if (source.Trusted)
                LoadCached(source.Id);
    }

    /// <summary>
    /// Needs the default source to exist; with no such source, RefreshSourceAsync returns without
    /// loading anything.
    /// </summary>
    public Task RefreshLocalAsync(CancellationToken ct) => RefreshSourceAsync(DefaultSourceId, ct);

    /// <summary>
    /// With EveryNDays and CadenceDays 7, a source checked 3 days ago is not due, and one checked 7
    /// or more days ago is. A source never checked is due. Any other cadence is never due here, so
    /// it loads only through an explicit RefreshSourceAsync.
    /// </summary>
    private static bool IsDue(LibrarySource source) => source.Cadence switch
    {
        LibraryCadence.EverySession => true,
        LibraryCadence.EveryNDays => source.LastChecked is null
            || DateTime.Parse(source.LastChecked, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).AddDays(source.CadenceDays) <= DateTime.UtcNow,
        _ => false,
    };

    /// <summary>Loads a source again. An untrusted source holds nothing: its sequences count only once trusted.</summary>
    public async Task RefreshSourceAsync(string id, CancellationToken ct)
    {
        // An unknown id does nothing.
        if (Source(id) is not { } source)
            return;
        // Distrusting a source drops its held records and its registry names, but its catalog
        // entries (notes, locks) stay for when it is trusted again.
        if (!source.Trusted)
        {
            Drop(id);
            Rebuild();
            return;
        }
        var result = await _providers[source.Kind].LoadAsync(source, ct);
        // The check time and ETag are stored even when the load is offline or unchanged, so IsDue
        // counts from this attempt.
        _sources.UpdateRefreshState(id, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), result.ETag);
        if (result.Offline)
            _offline.Add(id);
        else
            _offline.Remove(id);
        // Records already held stay as they are. Only when none are held, as on the first load of
        // a session, does the cache fill in; only web shares write a cache, so an offline folder
        // with nothing held stays empty.
        if (result.Offline || result.NotModified)
        {
            if (!_held.Values.Any(h => h.Entry.SourceId == id))
                LoadCached(id);
            return;
        }
        // Hold replaces the source's records first. The cache is then rewritten as a plain pack,
        // which keeps the sequences but not the provider ids.
        Hold(id, result.Files);
        if (source.Kind == LibrarySourceKind.WebShare)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath(id))!);
            await File.WriteAllBytesAsync(CachePath(id), LibraryPack.Write(result.Files.Select(f => f.File), false), ct);
        }
    }

    /// <summary>A web share's last fetched pack, kept beside the library.</summary>
    private string CachePath(string sourceId)
        => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_localFolder))!, "Cache", sourceId + LibraryPack.PlainExtension);

    /// <summary>
    /// Records loaded from the cache get ids made from the sequence name instead of the provider's
    /// id. A missing cache or a file that is not a pack holds nothing, and entries that are not
    /// sequence files are dropped.
    /// </summary>
    private void LoadCached(string id)
    {
        if (!File.Exists(CachePath(id)))
            return;
        using var stream = File.OpenRead(CachePath(id));
        if (LibraryPack.Read(stream) is { } pack)
            Hold(id, LibraryPack.Sequences(pack).OfType<CatenaSequenceFile>().Select(f => (f.Sequence.Name, f)).ToList());
    }

    /// <summary>The source's records become the given files.</summary>
    private void Hold(string id, IEnumerable<(string ProviderId, CatenaSequenceFile File)> files)
    {
        // Clearing first makes sequences that vanished from the source disappear from the library.
        Drop(id);
        foreach (var (providerId, file) in files)
        {
            var recordId = id + "/" + providerId;
            var entry = _catalog.Get(recordId);
            // The catalog is written only for a new record or a renamed one, so an existing entry
            // keeps its lock, notes and AddedAt.
            if (entry is null || entry.Name != file.Sequence.Name)
            {
                entry ??= new LibraryCatalogEntry { Id = recordId, SourceId = id, ProviderId = providerId, AddedAt = Now() };
                entry.Name = file.Sequence.Name;
                _catalog.Upsert(entry);
            }
            _held[recordId] = (entry, file);
        }
        // Rebuilds once, after the whole batch.
        Rebuild();
    }

    private void Drop(string sourceId)
    {
        // The keys are copied with ToList because removing from the dictionary while enumerating
        // its keys would throw.
        foreach (var key in _held.Keys.Where(k => _held[k].Entry.SourceId == sourceId).ToList())
            _held.Remove(key);
    }

    /// <summary>
    /// Only web shares are read-only. Count is the number of records held now, so an untrusted
    /// source shows 0.
    /// </summary>
    public IReadOnlyList<LibrarySourceView> ListSources() => _sources.GetAll().Select(s => new LibrarySourceView(
        s.Id, s.DisplayName, s.Kind, s.PathOrUrl, s.Trusted, s.Kind != LibrarySourceKind.WebShare,
        _held.Values.Count(h => h.Entry.SourceId == s.Id), _offline.Contains(s.Id), s.LastChecked, s.Cadence, s.CadenceDays)).ToList();

    /// <summary>
    /// The id is a GUID as 32 hex digits. Nothing is loaded until the source is refreshed.
    /// </summary>
    public Task<LibrarySource> AddFolderSourceAsync(string path, string displayName, LibrarySourceKind kind, CancellationToken ct)
        => Task.FromResult(_sources.Add(new LibrarySource
        {
            Id = Guid.NewGuid().ToString("N"), DisplayName = displayName, Kind = kind, PathOrUrl = path,
            Cadence = LibraryCadence.EverySession,
        }));

    public Task<LibrarySource> AddWebShareAsync(string url, string displayName, LibraryCadence cadence, int cadenceDays, CancellationToken ct)
        => Task.FromResult(_sources.Add(new LibrarySource
        {
            Id = Guid.NewGuid().ToString("N"), DisplayName = displayName, Kind = LibrarySourceKind.WebShare, PathOrUrl = url,
            Cadence = cadence, CadenceDays = cadenceDays,
        }));

    /// <summary>
    /// Held records change only at the source's next refresh.
    /// </summary>
    public bool SetSourceTrusted(string id, bool trusted) => _sources.SetTrusted(id, trusted);

    public bool SetSourceCadence(string id, LibraryCadence cadence, int days)
    {
        if (Source(id) is not { } source)
            return false;
        source.Cadence = cadence;
        source.CadenceDays = days;
        return _sources.Update(source);
    }

    /// <summary>Removes a source the user added, with its records; the local library stays.</summary>
    public bool RemoveSource(string id)
    {
        // The local library cannot be removed, and an id the store does not know returns false.
        if (id == DefaultSourceId || !_sources.Delete(id))
            return false;
        // Unlike distrusting a source, removing it also deletes its catalog entries, so their
        // notes and locks are gone.
        foreach (var key in _held.Keys.Where(k => _held[k].Entry.SourceId == id).ToList())
        {
            _held.Remove(key);
            _catalog.Delete(key);
        }
        _offline.Remove(id);
        // The cached pack goes too, so re-adding the same URL gets a new id and starts with no
        // cache.
        if (File.Exists(CachePath(id)))
            File.Delete(CachePath(id));
        Rebuild();
        return true;
    }

    private LibrarySource? Source(string id) => _sources.GetAll().FirstOrDefault(s => s.Id == id);

    // -- Records -----------------------------------------------------------

    public IReadOnlyList<LibraryListItem> List(LibraryFilter? filter = null)
    {
        // Without a filter, every held record is returned, sorted by name ignoring case.
        var items = _held.Values.Select(h => Item(h.Entry, h.File));
        if (filter is null)
            return items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Text matches the name, description or any tag, ignoring case. Category must match
        // exactly, ignoring case. Every given tag must be present: Tags ["geo", "area"] keeps only
        // records that have both, and an empty list keeps all. The source id is compared exactly.
        return items.Where(i =>
                (string.IsNullOrWhiteSpace(filter.Text)
                    || i.Name.Contains(filter.Text, StringComparison.OrdinalIgnoreCase)
                    || (i.Description?.Contains(filter.Text, StringComparison.OrdinalIgnoreCase) ?? false)
                    || i.Tags.Any(t => t.Contains(filter.Text, StringComparison.OrdinalIgnoreCase)))
                && (filter.Category is null || string.Equals(i.Category, filter.Category, StringComparison.OrdinalIgnoreCase))
                && (filter.Tags is null || filter.Tags.All(t => i.Tags.Contains(t, StringComparer.OrdinalIgnoreCase)))
                && (filter.SourceId is null || i.SourceId == filter.SourceId))
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private LibraryListItem Item(LibraryCatalogEntry entry, CatenaSequenceFile file)
    {
        var md = file.Sequence.Metadata;
        var source = Source(entry.SourceId);
        // Joins the author's non-blank name, email and org with " · ". An author with all three
        // blank yields "", which becomes null below.
        var author = md?.Author is { } a ? string.Join(" · ", new[] { a.Name, a.Email, a.Org }.Where(p => !string.IsNullOrWhiteSpace(p))) : null;
        var body = IrJson.Serialize(file.Sequence.Body);
        // A conflict is another held record with the same name whose body serialises to different
        // JSON; an identical copy in two sources is no conflict.
        var conflict = _held.Values.Any(h => h.Entry.Id != entry.Id && h.Entry.Name == entry.Name && IrJson.Serialize(h.File.Sequence.Body) != body);
        // A record whose source is no longer in the store shows its source id as its name and
        // counts as writable.
        return new LibraryListItem(entry.Id, file.Sequence.Name, md?.Description, md?.Category, md?.Tags ?? [], md?.Version,
            string.IsNullOrEmpty(author) ? null : author, entry.SourceId, source?.DisplayName ?? entry.SourceId, entry.Locked,
            source?.Kind != LibrarySourceKind.WebShare, entry.Notes, conflict);
    }

    public LibrarySequenceDetail GetDetail(string id)
    {
        // Throws KeyNotFoundException for an id that is not held, unlike GetSequenceFile, which
        // returns null.
        var (entry, file) = _held[id];
        return new LibrarySequenceDetail(Item(entry, file), file);
    }

    public CatenaSequenceFile? GetSequenceFile(string id) => _held.TryGetValue(id, out var h) ? h.File : null;

    public void SetNotes(string id, string notes)
    {
        if (!_held.TryGetValue(id, out var h))
            return;
        // Blank notes clear the field to null; an unknown id is ignored.
        h.Entry.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes;
        _catalog.Upsert(h.Entry);
    }

    public bool SetLocked(string id, bool locked) => _catalog.SetLocked(id, locked);

    /// <summary>
    /// Saves into the local library. A name already held asks first (NameCollision with a free name
    /// suggested, or VersionDowngrade when the stored version is newer); a locked record is replaced
    /// only with Force.
    /// </summary>
    public async Task<SaveResult> SaveToLibraryAsync(CatenaSequenceFile file, SaveOptions options, CancellationToken ct)
    {
        // The name is trimmed. A reserved name is refused as a collision with a suggestion and no
        // id.
        var name = file.Sequence.Name.Trim();
        if (SequenceNameRules.IsReserved(name))
            return new SaveResult(SaveOutcomeKind.NameCollision, null, FreeName(name));
        // Every source counts here, so a name held only by a web share still blocks the save.
        var existing = _held.Values.Where(h => h.Entry.Name == name).ToList();
        var local = existing.FirstOrDefault(h => h.Entry.SourceId == DefaultSourceId);
        // When no local record has the name, local is the default tuple and its Entry is null.
        if (local.Entry is { Locked: true } && !options.Force)
            return new SaveResult(SaveOutcomeKind.Protected, local.Entry.Id);
        if (existing.Count > 0 && !options.OverwriteNameCollision && !options.Force)
        {
            // The comparison is with the first held record of that name, whichever source it comes
            // from.
            var stored = existing.First();
            if (IsOlder(file.Sequence.Metadata?.Version, stored.File.Sequence.Metadata?.Version))
                return new SaveResult(SaveOutcomeKind.VersionDowngrade, stored.Entry.Id);
            return new SaveResult(SaveOutcomeKind.NameCollision, stored.Entry.Id, FreeName(name));
        }
        // Creates the default source if it is missing, since the provider needs it to know the
        // folder.
        EnsureDefaultSource();
        var source = Source(DefaultSourceId)!;
        await _providers[source.Kind].SaveAsync(source, file, ct);
        // The record's provider id is taken as the name plus the folder provider's sequence
        // extension.
        var providerId = name + FolderSourceProvider.SequenceExtension;
        // An existing local record keeps its id, notes and AddedAt. A forced save over a locked
        // record unlocks it.
        var entry = local.Entry ?? new LibraryCatalogEntry
        {
            Id = DefaultSourceId + "/" + providerId, SourceId = DefaultSourceId, ProviderId = providerId, AddedAt = Now(),
        };
        entry.Name = name;
        entry.Locked = false;
        _catalog.Upsert(entry);
        // The held file is set directly instead of reloading the folder.
        _held[entry.Id] = (entry, file);
        Rebuild();
        return new SaveResult(SaveOutcomeKind.Ok, entry.Id);
    }

    /// <summary>
    /// Leading 'v's are trimmed and both versions must parse: incoming "v1.2" against stored "1.10"
    /// is older, because 2 &lt; 10. "2" alone does not parse, since Version needs two parts, so it
    /// is never older.
    /// </summary>
    private static bool IsOlder(string? incoming, string? stored)
        => Version.TryParse(incoming?.TrimStart('v'), out var a) && Version.TryParse(stored?.TrimStart('v'), out var b) && a < b;

    /// <summary>
    /// Appends 2, 3 and so on until no held record in any source has the name: with "Area" and
    /// "Area2" held, the result is "Area3".
    /// </summary>
    private string FreeName(string name)
    {
        for (var n = 2; ; n++)
            if (!_held.Values.Any(h => h.Entry.Name == name + n))
                return name + n;
    }

    public async Task<bool> RenameAsync(string id, string newName, CancellationToken ct)
    {
        // Only an unlocked local record can be renamed, and only to a name no source holds.
        if (!_held.TryGetValue(id, out var h) || h.Entry.SourceId != DefaultSourceId || h.Entry.Locked
            || _held.Values.Any(o => o.Entry.Name == newName))
            return false;
        // The old record is deleted before the save. If the save is refused, as for a reserved
        // name, the sequence is no longer held and false is returned. The held file object itself
        // is renamed.
        await DeleteAsync(id, ct);
        h.File.Sequence.Name = newName;
        var result = await SaveToLibraryAsync(h.File, SaveOptions.Default, ct);
        // The new record gets a fresh catalog entry, so notes are copied across by hand; the lock
        // is already known to be off.
        if (result.Id is { } newId && h.Entry.Notes is { } notes)
            SetNotes(newId, notes);
        return result.Outcome == SaveOutcomeKind.Ok;
    }

    /// <summary>Deletes a record of the local library; a locked one stays.</summary>
    public Task<bool> DeleteAsync(string id, CancellationToken ct)
    {
        if (!_held.TryGetValue(id, out var h) || h.Entry.SourceId != DefaultSourceId || h.Entry.Locked)
            return Task.FromResult(false);
        // The file is looked up in the local folder by provider id. File.Delete does not throw
        // when the file is already gone.
        File.Delete(Path.Combine(_localFolder, h.Entry.ProviderId));
        _held.Remove(id);
        _catalog.Delete(id);
        Rebuild();
        return Task.FromResult(true);
    }

    /// <summary>An unlocked copy in the local library under a free name.</summary>
    public async Task<bool> DuplicateAsEditableAsync(string id, CancellationToken ct)
    {
        if (GetSequenceFile(id) is not { } file)
            return false;
        // A JSON round trip gives a deep copy, so renaming it leaves the held file untouched.
        var copy = (CatenaSequenceFile)IrJson.Deserialize<IrDocument>(IrJson.Serialize(file))!;
        copy.Sequence.Name = FreeName(file.Sequence.Name);
        return (await SaveToLibraryAsync(copy, SaveOptions.Default, ct)).Outcome == SaveOutcomeKind.Ok;
    }

    // -- Packs -------------------------------------------------------------

    /// <summary>A pack of the records; those whose provider id is locked against re-export are left out.</summary>
    public Task<byte[]> ExportBundleAsync(IReadOnlyList<string> ids, bool executable, CancellationToken ct)
    {
        // Ids that are not held are skipped. A lock applies by provider id, so it covers a record
        // with that provider id in any source. The query runs inside Write.
        var files = ids.Where(id => _held.ContainsKey(id) && !_locks.IsLocked(_held[id].Entry.ProviderId))
            .Select(id => _held[id].File);
        return Task.FromResult(LibraryPack.Write(files, executable));
    }

    /// <summary>
    /// Imports a plain pack into a source. An executable pack is refused here: it installs only
    /// after <see cref="InspectBundleAsync"/> gives a trusted verdict.
    /// </summary>
    public async Task<ImportResult> ImportBundleAsync(Stream bundle, string targetSourceId, CancellationToken ct)
    {
        // A file that is not a pack is refused with no lines.
        if (LibraryPack.Read(bundle) is not { } pack)
            return new ImportResult([], "This file is not a library pack.");
        if (LibraryPack.IsExecutable(pack))
            return new ImportResult([], "An executable pack installs only after its publisher's signature is verified.");
        var lines = new List<ImportLine>();
        foreach (var file in LibraryPack.Sequences(pack))
        {
            // Entries that are not sequence files, or that have blank or reserved names, are
            // reported and skipped; the rest still import.
            if (file is null || string.IsNullOrWhiteSpace(file.Sequence.Name) || SequenceNameRules.IsReserved(file.Sequence.Name))
            {
                lines.Add(new ImportLine(file?.Sequence.Name ?? "?", LibraryImportStatus.Warn, "Not a valid sequence; not imported"));
                continue;
            }
            var name = file.Sequence.Name;
            // Only the target source is checked for a duplicate. When none is found, same is the
            // default tuple and its File is null.
            var same = _held.Values.FirstOrDefault(h => h.Entry.Name == name && h.Entry.SourceId == targetSourceId);
            if (same.File is not null)
            {
                // A held record is never overwritten: identical JSON or an older incoming version
                // is skipped, and anything else is warned about.
                if (IrJson.Serialize(same.File.Sequence) == IrJson.Serialize(file.Sequence))
                    lines.Add(new ImportLine(name, LibraryImportStatus.Skip, "Already in the library"));
                else if (IsOlder(file.Sequence.Metadata?.Version, same.File.Sequence.Metadata?.Version))
                    lines.Add(new ImportLine(name, LibraryImportStatus.Skip, "A newer version is in the library"));
                else
                    lines.Add(new ImportLine(name, LibraryImportStatus.Warn,
                        same.Entry.Locked ? "A protected record has this name; not imported" : "Another sequence has this name; not imported"));
                continue;
            }
            // For the local library the save goes through SaveToLibraryAsync with default options.
            // For another source the provider writes the file and the whole source is reloaded
            // after each sequence.
            if (targetSourceId == DefaultSourceId)
                await SaveToLibraryAsync(file, SaveOptions.Default, ct);
            else if (Source(targetSourceId) is { } source)
            {
                await _providers[source.Kind].SaveAsync(source, file, ct);
                await RefreshSourceAsync(targetSourceId, ct);
            }
            lines.Add(new ImportLine(name, LibraryImportStatus.Ok, "Imported"));
        }
        return new ImportResult(lines);
    }

    /// <summary>
    /// The verdict on an executable pack. No publisher key is held here, so no signature can be
    /// verified and the verdict is never trusted: the pack is refused.
    /// </summary>
    public Task<ExecPackInfo> InspectBundleAsync(Stream bundle, string fileName, CancellationToken ct)
    {
        if (LibraryPack.Read(bundle) is not { } pack)
            return Task.FromResult(new ExecPackInfo(fileName, false, false, false, false, [], "This file is not a library pack."));
        // Entries that are not sequence files are listed as "?".
        var exports = LibraryPack.Sequences(pack).Select(f => f?.Sequence.Name ?? "?").ToList();
        if (!LibraryPack.IsExecutable(pack))
            return Task.FromResult(new ExecPackInfo(fileName, true, false, false, false, exports, "A plain pack: it holds no executable code."));
        // The verdict depends on the digest alone; SignatureVerified is false, so Trusted is false
        // in every branch.
        var digest = LibraryPack.DigestMatches(pack);
        return Task.FromResult(new ExecPackInfo(fileName, true, true, digest, false, exports, digest
            ? "The pack's publisher signature cannot be verified, so it is not installed."
            : "The pack was changed after it was made: its digest does not match."));
    }

    public async Task<Value> RunSequenceAsync(string sequenceName, CancellationToken ct)
    {
        // Only registered names can run, so a name held by several sources runs the one Rebuild
        // chose, and an unknown name throws KeyNotFoundException.
        if (!_registry.TryGet(sequenceName, out var file))
            throw new KeyNotFoundException(sequenceName);
        // Each run gets fresh function and unit registries.
        var outcome = await new SequenceRunner().RunAsync(file!, new RunContext(new NumericFunctionRegistry(), new UnitRegistry()), ct);
        // A run with no result throws, using the error code or else the run status as the message.
        return outcome.Result ?? throw new InvalidOperationException(outcome.Error?.Code ?? outcome.Status.ToString());
    }

    /// <summary>Registers each name once: the local library's record first, then the other sources' in order.</summary>
    private void Rebuild()
    {
        // The local library sorts first with -1. Other sources follow in store order, and a source
        // id missing from the store also gets -1. OrderBy is stable, so ties keep their held
        // order. When local and a folder source both hold "Area", the local record is registered;
        // reserved names are never registered.
        var registry = new InMemorySequenceRegistry();
        var order = _sources.GetAll().Select(s => s.Id).ToList();
        foreach (var (entry, file) in _held.Values.OrderBy(h => h.Entry.SourceId == DefaultSourceId ? -1 : order.IndexOf(h.Entry.SourceId)))
            if (!registry.TryGet(entry.Name, out _) && !SequenceNameRules.IsReserved(entry.Name))
                registry.Register(file);
        _registry = registry;
    }

    /// <summary>
    /// Round-trip UTC text, the same form IsDue parses from LastChecked.
    /// </summary>
    private static string Now() => DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
}
