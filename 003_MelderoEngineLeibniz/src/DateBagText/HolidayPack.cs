using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.DateBagText;

/// <summary>
/// A named set of holiday rules for business-day arithmetic, read from JSON. Packs bundled with
/// the engine are embedded resources named <c>Meldero.Engine.Leibniz.HolidayPacks.*.json</c>.
/// </summary>
public sealed record HolidayPack(string PackId, string Name, IReadOnlyList<Holiday> Holidays)
{
    private const string BundledPrefix = "Meldero.Engine.Leibniz.HolidayPacks.";

    public static HolidayPack LoadFromJson(string json) =>
        JsonConvert.DeserializeObject<HolidayPack>(json)
        ?? throw new InvalidOperationException("The holiday pack JSON is empty.");

    public static IEnumerable<HolidayPack> LoadBundled()
    {
        var assembly = typeof(HolidayPack).Assembly;
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith(BundledPrefix, StringComparison.Ordinal)))
        {
            using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
            yield return LoadFromJson(reader.ReadToEnd());
        }
    }
}

/// <summary>
/// One holiday: a fixed <see cref="Month"/>/<see cref="Day"/>, or the <see cref="Nth"/>
/// <see cref="Weekday"/> of the month (-1 for the last), with an optional weekend shift and the
/// years it applies to.
/// </summary>
public sealed record Holiday(
    string Name,
    int Month,
    int? Day,
    DayOfWeek? Weekday,
    int? Nth,
    ObservedShift? Observed,
    DateRange? Valid);
