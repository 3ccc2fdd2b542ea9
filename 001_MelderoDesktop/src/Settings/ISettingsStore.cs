/*
 * Contracts for loading and saving settings and migrating older settings documents forward, plus
 * compatibility verdicts and auto-save policy.
 */
using Newtonsoft.Json.Linq;

namespace Meldero.Desktop.Settings;

public interface ISettingsStore
{
    SettingsRoot Settings { get; }
    SkinReference SkinReference { get; }
    bool WasFirstRun { get; }

    SettingsLoadResult Load();
    void Save();
    void SaveSkinReference();
}

public interface ISettingsMigrationRegistry
{
    /// <summary>
    /// The migration returns nothing, so it must rewrite the JSON object it receives from one
    /// version string to the next.
    /// </summary>
    void Register(string fromVersion, string toVersion, Action<JObject> migration);
    JObject MigrateForward(JObject document);
}

public enum SettingsCompatibility
{
    Accept,
    AcceptWithHigherMinorWarning,
    MigrateForward,
    RefuseHigherMajor,
}

public enum KeepAutoSavePolicy { Ask, Redirect, Stop }
