using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Meldero.Desktop.Settings;

/// <summary>A saved currency profile of the tape: base currency, display and conversion targets.</summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class TapeProfile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string BaseCurrency { get; set; } = "EUR";
    public bool ShowSymbol { get; set; } = true;
    public int Decimals { get; set; } = 2;
    public string? LastUsedNote { get; set; }
    public List<TapeConversionTarget> Targets { get; set; } = new();
    public bool IsDefault { get; set; }

    internal TapeProfile Copy()
    {
        var copy = (TapeProfile)MemberwiseClone();
        copy.Targets = Targets.Select(t => new TapeConversionTarget
        {
            Currency = t.Currency,
            RateSource = t.RateSource,
            ManualRate = t.ManualRate,
        }).ToList();
        return copy;
    }
}

/// <summary>One currency a profile converts the grand total to.</summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class TapeConversionTarget
{
    public string Currency { get; set; } = string.Empty;

    [JsonConverter(typeof(StringEnumConverter))]
    public TapeRateSource RateSource { get; set; } = TapeRateSource.Auto;

    public decimal? ManualRate { get; set; }
}

/// <summary>Tape profiles as JSON: one profile is an object, several an array; Import reads both.</summary>
public static class TapeProfileTransfer
{
    public static string ExportOne(TapeProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return JsonConvert.SerializeObject(profile, Formatting.Indented);
    }

    public static string ExportAll(IReadOnlyList<TapeProfile> profiles)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        return JsonConvert.SerializeObject(profiles, Formatting.Indented);
    }

    /// <summary>Malformed text throws a <see cref="JsonException"/>.</summary>
    public static List<TapeProfile> Import(string json)
    {
        var token = JToken.Parse(json);
        return token switch
        {
            JArray array => array.ToObject<List<TapeProfile>>() ?? new List<TapeProfile>(),
            JObject one => [one.ToObject<TapeProfile>()!],
            _ => throw new JsonSerializationException("Tape profiles must be a JSON object or array."),
        };
    }
}

/// <summary>The tape profiles in <c>tape-profiles.json</c> beside the settings file.</summary>
public sealed class JsonTapeProfilesStore : ITapeProfilesStore
{
    private readonly string _path;
    private readonly List<TapeProfile> _profiles;

    public JsonTapeProfilesStore(string folder)
    {
        _path = Path.Combine(folder, "tape-profiles.json");
        _profiles = Read();
    }

    private List<TapeProfile> Read()
    {
        try
        {
            return File.Exists(_path) ? TapeProfileTransfer.Import(File.ReadAllText(_path)) : new List<TapeProfile>();
        }
        // A damaged file counts as empty; the next change replaces it.
        catch (JsonException)
        {
            return new List<TapeProfile>();
        }
    }

    private void Write()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, TapeProfileTransfer.ExportAll(_profiles));
    }

    public IReadOnlyList<TapeProfile> GetAll() => _profiles.Select(p => p.Copy()).ToList();

    /// <summary>The profile marked default, or null when none is.</summary>
    public TapeProfile GetDefault() => _profiles.FirstOrDefault(p => p.IsDefault)?.Copy()!;

    /// <summary>Stores a copy under a new id when the given one is empty or taken.</summary>
    public TapeProfile Add(TapeProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var stored = Named(profile.Copy());
        if (string.IsNullOrEmpty(stored.Id) || _profiles.Any(p => p.Id == stored.Id))
            stored.Id = Guid.NewGuid().ToString("N");
        if (stored.IsDefault)
            _profiles.ForEach(p => p.IsDefault = false);
        _profiles.Add(stored);
        Write();
        return stored.Copy();
    }

    /// <summary>Replaces the stored profile of the same id; its default mark stays.</summary>
    public bool Update(TapeProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var index = _profiles.FindIndex(p => p.Id == profile.Id);
        if (index < 0)
            return false;
        var stored = Named(profile.Copy());
        stored.IsDefault = _profiles[index].IsDefault;
        _profiles[index] = stored;
        Write();
        return true;
    }

    /// <summary>A blank name is kept as "Untitled profile", as the editor saves it.</summary>
    private static TapeProfile Named(TapeProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.Name))
            profile.Name = "Untitled profile";
        return profile;
    }

    public bool Delete(string id)
    {
        if (_profiles.RemoveAll(p => p.Id == id) == 0)
            return false;
        Write();
        return true;
    }

    /// <summary>A copy placed after the original, never the default.</summary>
    public TapeProfile? Duplicate(string id)
    {
        var index = _profiles.FindIndex(p => p.Id == id);
        if (index < 0)
            return null;
        var copy = _profiles[index].Copy();
        copy.Id = Guid.NewGuid().ToString("N");
        copy.Name += " (copy)";
        copy.IsDefault = false;
        _profiles.Insert(index + 1, copy);
        Write();
        return copy.Copy();
    }

    public bool SetDefault(string id)
    {
        if (_profiles.All(p => p.Id != id))
            return false;
        _profiles.ForEach(p => p.IsDefault = p.Id == id);
        Write();
        return true;
    }

    /// <summary>Profiles named in the list come first, in its order; the others keep theirs after them.</summary>
    public void Reorder(IReadOnlyList<string> orderedIds)
    {
        ArgumentNullException.ThrowIfNull(orderedIds);
        var ordered = orderedIds.Select(id => _profiles.FirstOrDefault(p => p.Id == id)).OfType<TapeProfile>().Distinct().ToList();
        ordered.AddRange(_profiles.Except(ordered));
        _profiles.Clear();
        _profiles.AddRange(ordered);
        Write();
    }

    public void ReplaceAll(IReadOnlyList<TapeProfile> profiles)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        _profiles.Clear();
        _profiles.AddRange(profiles.Select(p => p.Copy()));
        Write();
    }
}
