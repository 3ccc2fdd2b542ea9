/*
 * Keeps holiday packs under exact, case-sensitive ids, starting with the bundled packs and letting
 * files add more. A pack whose id already exists replaces the stored one.
 */
namespace Meldero.Engine.Leibniz.DateBagText;

public sealed class HolidayPackRegistry
{
    private readonly Dictionary<string, HolidayPack> _packs = new(StringComparer.Ordinal);

    public HolidayPackRegistry()
    {
        foreach (var p in HolidayPack.LoadBundled()) _packs[p.PackId] = p;
    }

    public HolidayPack? TryGet(string packId) => _packs.TryGetValue(packId, out var v) ? v : null;

    public void AddFromFile(string filePath)
    {
        var pack = HolidayPack.LoadFromJson(File.ReadAllText(filePath));
        _packs[pack.PackId] = pack;
    }

    public IReadOnlyCollection<string> PackIds => _packs.Keys;
}
