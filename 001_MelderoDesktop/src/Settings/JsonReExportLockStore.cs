using Newtonsoft.Json;

namespace Meldero.Desktop.Settings;

/// <summary>
/// Provider ids locked against re-export; Lock adds many at once, Unlock removes one.
/// (The same interface stands in ILibraryStores.cs, which waits for the library issue; when that
/// file joins, this repeat goes.)
/// </summary>
public interface IReExportLockStore
{
    IReadOnlyCollection<string> GetLocked();
    bool IsLocked(string providerId);
    void Lock(IEnumerable<string> providerIds);
    void Unlock(string providerId);
}

/// <summary><see cref="IReExportLockStore"/> over reexport-locks.json in the user's data folder.</summary>
public sealed class JsonReExportLockStore(string folder) : IReExportLockStore
{
    private readonly string _path = Path.Combine(folder, "reexport-locks.json");

    public IReadOnlyCollection<string> GetLocked()
        => File.Exists(_path) ? JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(_path)) ?? [] : [];

    public bool IsLocked(string providerId) => GetLocked().Contains(providerId);

    public void Lock(IEnumerable<string> providerIds) => Write(GetLocked().Union(providerIds));

    public void Unlock(string providerId) => Write(GetLocked().Where(id => id != providerId));

    private void Write(IEnumerable<string> ids)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonConvert.SerializeObject(ids.ToList()));
    }
}
