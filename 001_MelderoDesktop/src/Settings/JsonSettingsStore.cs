using Meldero.Desktop.Input;
using Meldero.Desktop.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Meldero.Desktop.Settings;

/// <summary>The user's settings as stored in settings.json.</summary>
public sealed class SettingsRoot
{
    /// <summary>Schema version "major.minor" of the stored document.</summary>
    public string Version { get; set; } = JsonSettingsStore.CurrentVersion;

    /// <summary>Catalog id of the mode the app starts in.</summary>
    public string DefaultMode { get; set; } = ModeCatalog.IdFor(CalculatorMode.Simple);

    /// <summary>Catalog ids of the modes shown as tabs; empty shows all.</summary>
    public List<string> EnabledModes { get; set; } = ModeCatalog.DefaultEnabled.Select(ModeCatalog.IdFor).ToList();

    public DisplayFormatSettings NumberFormat { get; set; } = new();

    /// <summary>"light", "dark" or "follow-system".</summary>
    public string Theme { get; set; } = "follow-system";

    /// <summary>Base address of the currency rate host (the rates stand-in in stubs/ by default).</summary>
    public string CurrencyRateHost { get; set; } = "http://127.0.0.1:5180/";

    /// <summary>Base address of each LLM provider's host, by provider id (the LLM stand-in in stubs/ by default).</summary>
    public Dictionary<string, string> LlmHosts { get; set; }
        = Meldero.Engine.Connectors.Llm.LlmModelCatalog.Default.ProviderIds.ToDictionary(id => id, _ => "http://127.0.0.1:5181/");
    /// <summary>Index into <see cref="ViewModels.Settings.AccentPalette.Accents"/>.</summary>
    public int Accent { get; set; }

    public Resources.ButtonShape ButtonShape { get; set; } = Resources.ButtonShape.Squircle;

    public bool KeyFeedback { get; set; } = true;

    /// <summary>Language code of the user interface.</summary>
    public string Language { get; set; } = "en";

    /// <summary>"degrees", "radians" or "grads".</summary>
    public string AngleMode { get; set; } = "degrees";

    /// <summary>Decimal places of School mode; significant digits of Engineer mode's CAS decimal readings (Simple's are NumberFormat.FixDigits).</summary>
    public int SchoolPrecision { get; set; } = 10;

    public int EngineerPrecision { get; set; } = 10;

    public bool UserFriendlyArithmetics { get; set; } = true;

    public bool GridCommitOnCellChange { get; set; }

    /// <summary>Tape conversions use cached rates without asking the rate provider.</summary>
    public bool OfflineCurrency { get; set; }

    /// <summary>Checks for an update at start.</summary>
    public bool UpdaterAutoCheck { get; set; } = true;

    /// <summary>Where the updater reads its manifest: the update server stand-in on this machine.</summary>
    public string UpdateManifestUrl { get; set; } = "http://127.0.0.1:8765/manifest.json";

    /// <summary>"concise" or "verbose".</summary>
    public string MathVocalisation { get; set; } = "concise";

    /// <summary>"off", "function-keys" or "all-keys".</summary>
    public string TooltipDisplay { get; set; } = "function-keys";

    /// <summary>"short" or "verbose".</summary>
    public string TooltipVerbosity { get; set; } = "short";

    /// <summary>Linux secret backend: "secret-service", the one the secret store reads.</summary>
    public string SecretBackend { get; set; } = "secret-service";

    /// <summary>Cached currency rates answer while fresh (the Connectors pane's switch).</summary>
    public bool CurrencyCache { get; set; } = true;
}

/// <summary>The skin the user picked, kept in its own file.</summary>
public sealed class SkinReference
{
}

/// <summary>How the stored settings document was taken.</summary>
public sealed record SettingsLoadResult(SettingsCompatibility Compatibility);

/// <summary><see cref="ISettingsStore"/> over JSON files in the user's configuration folder.</summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    public const string CurrentVersion = "1.0";

    private readonly string _settingsPath;
    private readonly string _skinPath;

    public JsonSettingsStore(string folder)
    {
        Folder = folder;
        _settingsPath = Path.Combine(folder, "settings.json");
        _skinPath = Path.Combine(folder, "skin.json");
    }

    /// <summary>Meldero's folder under the user's configuration folder.</summary>
    public static string DefaultFolder
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "Meldero");

    /// <summary>The folder of settings.json, where the program keeps its other data too.</summary>
    public string Folder { get; }

    public SettingsRoot Settings { get; private set; } = new();
    public SkinReference SkinReference { get; private set; } = new();
    public bool WasFirstRun { get; private set; }

    public SettingsLoadResult Load()
    {
        WasFirstRun = !File.Exists(_settingsPath);
        try
        {
            return Read();
        }
        // A damaged file counts as absent: the defaults stay and the next save replaces it.
        catch (Exception e) when (e is JsonException or FormatException or ArgumentException or OverflowException)
        {
            return new SettingsLoadResult(SettingsCompatibility.Accept);
        }
    }

    private SettingsLoadResult Read()
    {
        if (File.Exists(_skinPath))
            SkinReference = JsonConvert.DeserializeObject<SkinReference>(File.ReadAllText(_skinPath)) ?? new();
        if (WasFirstRun)
            return new SettingsLoadResult(SettingsCompatibility.Accept);

        var document = JObject.Parse(File.ReadAllText(_settingsPath));
        var stored = Version.Parse((string?)document[nameof(SettingsRoot.Version)] ?? CurrentVersion);
        var current = Version.Parse(CurrentVersion);
        // A newer major version is refused: its meaning is unknown, so the defaults stay.
        if (stored.Major > current.Major)
            return new SettingsLoadResult(SettingsCompatibility.RefuseHigherMajor);

        // Replace, so stored lists are not appended to the defaults.
        Settings = document.ToObject<SettingsRoot>(JsonSerializer.Create(
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })) ?? new();
        return new SettingsLoadResult(stored.Minor > current.Minor
            ? SettingsCompatibility.AcceptWithHigherMinorWarning
            : SettingsCompatibility.Accept);
    }

    public void Save() => Write(_settingsPath, Settings);

    public void SaveSkinReference() => Write(_skinPath, SkinReference);

    private static void Write(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
    }
}
