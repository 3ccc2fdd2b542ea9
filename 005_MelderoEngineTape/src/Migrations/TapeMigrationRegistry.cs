/*
 * Keeps a linear chain of schema migrations keyed by source version and replays them on a JSON
 * document until it reaches schema 1.0. Register compares the parsed major and minor numbers to
 * require that each step moves forward, and it allows one step per source version. MigrateForward
 * reads the document's schemaVersion and refuses a higher major. It then follows the registered
 * steps, running each migration on the same JObject and writing the step's target version after
 * it. The dictionary of steps is the only state the two methods share.
 */
using System.Collections.Generic;
using Meldero.Engine.Tape.Session;
using Newtonsoft.Json.Linq;

namespace Meldero.Engine.Tape.Migrations;

/// <summary>Default linear-chain registry; no migrations registered yet because only schema 1.0 exists.</summary>
public sealed class TapeMigrationRegistry : ITapeMigrationRegistry
{
    public void Register(string fromVersion, string toVersion, Action<Newtonsoft.Json.Linq.JObject> migration)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fromVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(toVersion);
        ArgumentNullException.ThrowIfNull(migration);

        var from = TapeSchema.Parse(fromVersion);
        var to = TapeSchema.Parse(toVersion);
        // Compares the major number first, then the minor; e.g. 1.2 -> 1.1 and 1.0 -> 1.0 are
        // rejected, while 1.9 -> 2.0 is accepted.
        if (Compare(to, from) <= 0)
            throw new ArgumentException($"Migration {fromVersion} -> {toVersion} does not move forward.", nameof(toVersion));

        // Keys are the raw version strings compared ordinally, so a source version can lead to
        // only one next version and the chain cannot branch.
        if (_stepsByFrom.ContainsKey(fromVersion))
            throw new InvalidOperationException($"A migration from version '{fromVersion}' is already registered (chain must be linear).");

        _stepsByFrom[fromVersion] = new MigrationStep(fromVersion, toVersion, migration);
    }

    public Newtonsoft.Json.Linq.JObject MigrateForward(Newtonsoft.Json.Linq.JObject document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var schemaProp = document["schemaVersion"]?.Value<string>();
        if (schemaProp is null)
            throw new InvalidOperationException("Document has no 'schemaVersion' to migrate from.");

        var current = schemaProp;
        var target = "1.0";

        var from = TapeSchema.Parse(current);
        var targetParsed = TapeSchema.Parse(target);
        // Only a higher major is refused here; a higher minor such as 1.3 passes this check and
        // then throws in the loop unless a step from '1.3' is registered.
        if (Compare(from, targetParsed) > 0 && from.Major > targetParsed.Major)
            throw new InvalidOperationException($"Document schema version '{current}' is newer than supported '{target}'.");

        var visited = new HashSet<string>();
        // Versions are compared as exact strings, so a document already at '1.0' is returned
        // unchanged without consulting the registry.
        while (!string.Equals(current, target, StringComparison.Ordinal))
        {
            // Stops a chain that comes back to a version it has already visited, instead of
            // looping forever.
            if (!visited.Add(current))
                throw new InvalidOperationException($"Migration chain loops at version '{current}'.");

            if (!_stepsByFrom.TryGetValue(current, out var step))
                throw new InvalidOperationException($"No migration registered from schema version '{current}' toward '{target}'.");

            // The migration edits the passed JObject in place; the version is then overwritten
            // with the step's target so the next lookup uses it, and the same instance is returned
            // at the end.
            step.Migration(document);
            document["schemaVersion"] = step.ToVersion;
            current = step.ToVersion;
        }

        return document;
    }

    private static int Compare((int Major, int Minor) a, (int Major, int Minor) b)
    {
        if (a.Major != b.Major)
            return a.Major.CompareTo(b.Major);
        return a.Minor.CompareTo(b.Minor);
    }

    private readonly Dictionary<string, MigrationStep> _stepsByFrom = new(StringComparer.Ordinal);

    private sealed record MigrationStep(string FromVersion, string ToVersion, Action<Newtonsoft.Json.Linq.JObject> Migration);
}
