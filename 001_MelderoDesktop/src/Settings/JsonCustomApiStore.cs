using Newtonsoft.Json;

namespace Meldero.Desktop.Settings;

/// <summary>One function of a custom API: its name in programs and the path (with <c>{0}</c>,
/// <c>{1}</c>… for the arguments) it calls under the base URL.</summary>
public sealed record CustomApiFunction(string Name, string Path);

/// <summary>A custom API profile as customApis.json holds it; the key is in the secret store under
/// <see cref="SecretKey"/>, never in the file.</summary>
public sealed record CustomApiProfile
{
    public string Id { get; init; } = string.Empty;

    /// <summary>The connector name programs call it by (<c>API("name", "function", …)</c>).</summary>
    public string Name { get; init; } = string.Empty;

    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public CustomApiAuth Auth { get; init; }

    public string BaseUrl { get; init; } = string.Empty;

    /// <summary>The header the key goes in with <see cref="CustomApiAuth.ApiKey"/>.</summary>
    public string KeyHeader { get; init; } = "X-API-Key";

    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public CustomApiMethod Method { get; init; }

    public IReadOnlyList<CustomApiFunction> Functions { get; init; } = [];

    [JsonIgnore]
    public string SecretKey => $"customapi.{Id}.apikey";
}

/// <summary><see cref="ICustomApiStore"/> over customApis.json in the user's data folder.</summary>
public sealed class JsonCustomApiStore(string folder) : ICustomApiStore
{
    private readonly string _path = Path.Combine(folder, "customApis.json");
    private List<CustomApiProfile>? _profiles;

    private List<CustomApiProfile> Profiles
        => _profiles ??= File.Exists(_path)
            ? JsonConvert.DeserializeObject<List<CustomApiProfile>>(File.ReadAllText(_path)) ?? []
            : [];

    public IReadOnlyList<CustomApiProfile> GetAll() => Profiles.ToList();

    public CustomApiProfile? Get(string id) => Profiles.FirstOrDefault(p => p.Id == id);

    public CustomApiProfile Add(CustomApiProfile profile)
    {
        var added = profile with { Id = Guid.NewGuid().ToString("N") };
        Profiles.Add(added);
        Save();
        return added;
    }

    public bool Update(CustomApiProfile profile)
    {
        int index = Profiles.FindIndex(p => p.Id == profile.Id);
        if (index < 0)
            return false;
        Profiles[index] = profile;
        Save();
        return true;
    }

    public bool Delete(string id)
    {
        if (Profiles.RemoveAll(p => p.Id == id) == 0)
            return false;
        Save();
        return true;
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonConvert.SerializeObject(Profiles, Formatting.Indented));
    }
}
