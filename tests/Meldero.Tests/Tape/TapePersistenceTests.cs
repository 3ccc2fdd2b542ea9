/*
 * Writes a tape to a temporary .cast file and loads it back, checking the clean-close flag, the
 * entry values and that an edited file is detected by checksum. It also tests the JSON patch
 * applier and forward migration of an older record schema.
 */
using Meldero.Engine.Tape.Migrations;
using Meldero.Engine.Tape.Persistence;
using Meldero.Engine.Tape.Session;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meldero.Tests.Tape;

public class TapePersistenceTests
{
    [Fact]
    public async Task SavedTape_LoadsBack_AndLaterChangeIsReported()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cast");
        var persistence = new TapePersistence();
        using (var writer = persistence.OpenWriter(path))
        {
            // The meta record goes first, then the tape entries. The close record is what makes
            // CleanClose true on load.
            writer.Append(new TapeMetaRecord());
            var tape = TapeSessionTests.NewTape(writer);
            tape.AppendInput("2+3");
            tape.AppendAnnotation("total");
            writer.Append(new TapeCloseRecord { ClosedAt = DateTimeOffset.UtcNow });
            writer.FlushSidecar();
        }

        var loaded = await persistence.LoadFileAsync(path);
        Assert.True(loaded.CleanClose);
        Assert.Empty(loaded.Diagnostics);
        Assert.Equal(5m, loaded.Entries[0].Value!.Value.AsDecimal);
        Assert.Equal("total", loaded.Entries[1].SourceText);

        // A single appended newline changes the file's bytes, so reloading must report a
        // ChecksumMismatch diagnostic.
        File.AppendAllText(path, "\n");
        var changed = await persistence.LoadFileAsync(path);
        Assert.Contains(changed.Diagnostics, d => d.Kind == TapeReadDiagnosticKind.ChecksumMismatch);
    }

    [Fact]
    public void JsonPatchApplier_AppliesPatchDocument()
    {
        var doc = JObject.Parse("""{"sourceText":"1+1","tags":["a"]}""");
        var patch = new JsonPatchDocument()
            .Replace("/sourceText", "2+2")
            .Add("/tags/-", "b");

        var result = patch.Apply(doc);

        Assert.Equal("2+2", (string?)result["sourceText"]);
        Assert.Equal(new[] { "a", "b" }, result["tags"]!.Values<string>());
    }

    [Fact]
    public void MigrationRegistry_UpgradesOlderRecord()
    {
        var registry = new TapeMigrationRegistry();
        registry.Register("0.9", "1.0", o => o["mode"] = o["calcMode"]);
        var record = JObject.Parse("""{"kind":"meta","schemaVersion":"0.9","calcMode":"simple"}""");

        // The record is changed in place, so the assertions read the same JObject that was passed
        // in.
        registry.MigrateForward(record);

        Assert.Equal("1.0", (string?)record["schemaVersion"]);
        Assert.Equal("simple", (string?)record["mode"]);
    }
}
