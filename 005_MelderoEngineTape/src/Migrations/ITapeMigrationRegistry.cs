namespace Meldero.Engine.Tape.Migrations;

/// <summary>
/// Spec, Persistence gateway: <c>MigrateForward</c>. Meta-record only until v1 ships (design decision #7).
/// </summary>
public interface ITapeMigrationRegistry
{
    /// <summary>
    /// Steps must strictly advance the version, and each source version can have only one step.
    /// </summary>
    void Register(string fromVersion, string toVersion, Action<Newtonsoft.Json.Linq.JObject> migration);

    /// <summary>
    /// The document is changed in place and also returned.
    /// </summary>
    Newtonsoft.Json.Linq.JObject MigrateForward(Newtonsoft.Json.Linq.JObject document);
}
