using MagicWand.Core.Configuration;
using MagicWand.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace MagicWand.Core.Services;

/// <summary>
/// JSON-file backed implementation of <see cref="IUpdatePreferencesStore"/> using Newtonsoft.Json.
/// <para>
/// Preferences are stored as indented JSON in <c>{InstallDirectory}/.magicwand-preferences.json</c>.
/// </para>
/// <para>
/// Read failures (corrupt JSON, missing file) are treated as "no preferences saved yet" and return
/// a default-constructed <see cref="UpdatePreferences"/>. Write failures throw normally — save
/// failure is a real error and should surface to the caller.
/// </para>
/// </summary>
internal sealed class JsonFilePreferencesStore : IUpdatePreferencesStore
{
    private readonly string _filePath;
    private readonly ILogger<JsonFilePreferencesStore> _logger;

    public JsonFilePreferencesStore(
        IOptions<MagicWandOptions> options,
        ILogger<JsonFilePreferencesStore> logger)
    {
        _logger = logger;
        // The file sits inside the install directory, so it is caught by backups unless excluded.
        _filePath = Path.Combine(options.Value.InstallDirectory, ".magicwand-preferences.json");
    }

    public async Task<UpdatePreferences> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_filePath))
        {
            _logger.LogDebug("Preferences file not found at {Path}; using defaults", _filePath);
            return new UpdatePreferences();
        }

        try
        {
            var json = await File.ReadAllTextAsync(_filePath, ct);
            // Literal JSON "null" deserialises to null and is handled below.
            var preferences = JsonConvert.DeserializeObject<UpdatePreferences>(json);
            if (preferences is null)
            {
                _logger.LogWarning(
                    "Preferences file at {Path} deserialized to null; using defaults",
                    _filePath);
                return new UpdatePreferences();
            }

            return preferences;
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex,
                "Preferences file at {Path} contains invalid JSON; using defaults",
                _filePath);
            return new UpdatePreferences();
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex,
                "Failed to read preferences file at {Path}; using defaults",
                _filePath);
            return new UpdatePreferences();
        }
    }

    public async Task SaveAsync(UpdatePreferences preferences, CancellationToken ct = default)
    {
        // Written to a temp file, then moved over the real one, so readers see either the old or
        // the whole new file.
        var tmpPath = _filePath + ".tmp";
        var json = JsonConvert.SerializeObject(preferences, Formatting.Indented);

        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (directory is not null)
            {
                Directory.CreateDirectory(directory);
            }

            await File.WriteAllTextAsync(tmpPath, json, ct);
            // Overwrite is required because the target usually exists after the first save.
            File.Move(tmpPath, _filePath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save preferences to {Path}", _filePath);
            throw;
        }
        finally
        {
            // Best-effort cleanup of the temp file if the move didn't happen
            try
            {
                // After a successful move the temp file no longer exists, so this only removes
                // leftovers from a failed save.
                if (File.Exists(tmpPath))
                {
                    File.Delete(tmpPath);
                }
            }
            catch (IOException) { /* best effort */ }
        }
    }
}
