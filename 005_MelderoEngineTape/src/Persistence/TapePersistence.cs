/*
 * Reads cast files into a TapeReadResult and opens append writers for them. Both load paths parse
 * with NDJsonReader and then check the meta record's schema version. An accepted version passes
 * through unchanged, a higher minor adds a warning diagnostic, a higher major throws, and an older
 * version is migrated through the injected registry. Loading from a path also checks the SHA-256
 * sidecar when the default options enable it, and it records a mismatch as a diagnostic rather
 * than failing.
 */
using Meldero.Build;
using Meldero.Engine.Tape.Migrations;
using Meldero.Engine.Tape.Session;

namespace Meldero.Engine.Tape.Persistence;

/// <summary>The persistence gateway. Reactive sessions are written live via the
/// <see cref="NDJsonAppendWriter"/> returned from <see cref="OpenWriter"/>; non-reactive step-log sessions are
/// one-shot write-then-close and use <see cref="LoadFileAsync"/> to read back (spec, Persistence gateway).</summary>
[ReactorObfuscation(Exclude = true)]
public sealed class TapePersistence : ITapePersistence
{
    private readonly ITapeMigrationRegistry _migrations;
    private readonly TapePersistenceOptions _defaultOptions;

    /// <summary>
    /// Both dependencies are optional: without them the default linear registry and the shared
    /// default options are used, and the options chosen here also control sidecar checking on load.
    /// </summary>
    public TapePersistence(ITapeMigrationRegistry? migrations = null, TapePersistenceOptions? defaultOptions = null)
    {
        _migrations = migrations ?? new TapeMigrationRegistry();
        _defaultOptions = defaultOptions ?? TapePersistenceOptions.Default;
    }

    public Task<TapeReadResult> LoadAsync(Stream stream, CancellationToken ct = default)
    {
        // Cancellation is checked once, before parsing; the read itself is synchronous and its
        // result is wrapped in a completed task.
        ct.ThrowIfCancellationRequested();
        var result = NDJsonReader.Read(stream);
        result = ApplyMetaMigration(result);
        return Task.FromResult(result);
    }

    public async Task<TapeReadResult> LoadFileAsync(string castPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(castPath);
        ct.ThrowIfCancellationRequested();
        TapeReadResult result;
        // ReadWrite sharing lets the file be opened while another handle, such as an append
        // writer, still has it open for writing; the stream is closed before migration runs.
        await using (var stream = new FileStream(castPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            result = NDJsonReader.Read(stream);
        }
        result = ApplyMetaMigration(result);

        if (_defaultOptions.SidecarEnabled && Sha256Sidecar.Validate(castPath) is { } match && !match)
        {
            // Spec: sidecar is a cache. A checksum mismatch is non-fatal; annotate the result so callers can
            // distinguish it from a genuinely corrupt file.
            result = WithExtraDiagnostic(result, new TapeReadDiagnostic(
                TapeReadDiagnosticKind.ChecksumMismatch,
                0,
                "Session checksum mismatch; loaded anyway."));
        }
        return result;
    }

    public NDJsonAppendWriter OpenWriter(string castPath, TapePersistenceOptions? options = null)
        => new(castPath, options ?? _defaultOptions);

    private TapeReadResult ApplyMetaMigration(TapeReadResult result)
    {
        // A file with no parseable meta line has nothing to version-check, so it is returned as
        // read.
        if (result.Meta is null)
            return result;

        var compat = TapeSchema.Compare(result.Meta.SchemaVersion);
        switch (compat)
        {
            case SchemaCompatibility.Accept:
                return result;
            case SchemaCompatibility.AcceptWithWarningHigherMinor:
                return WithExtraDiagnostic(result, new TapeReadDiagnostic(
                    TapeReadDiagnosticKind.SchemaHigherMinor,
                    0,
                    "This file was written by a newer version; some features may not display correctly."));
            case SchemaCompatibility.RefuseHigherMajor:
                // Unlike the salvage diagnostics, a newer major version aborts the whole load with
                // an exception.
                throw new InvalidOperationException("This file was written by a newer version; please upgrade Meldero.");
            case SchemaCompatibility.MigrateForward:
                // Migrate the meta record forward, then rebuild a typed record so downstream callers see the
                // current shape.
                var migratedMeta = MigrateMeta(result.Meta);
                // Only the meta record is replaced; the entries, the clean-close flag and the
                // existing diagnostics carry over unchanged.
                return new TapeReadResult(migratedMeta, result.Entries, result.CleanClose, result.Diagnostics);
            default:
                return result;
        }
    }

    private TapeMetaRecord MigrateMeta(TapeMetaRecord meta)
    {
        // The typed record is turned into a JObject with the same serializer used for cast JSON,
        // so migrations operate on the stored property names and the result is read back the same
        // way.
        var obj = Newtonsoft.Json.Linq.JObject.FromObject(meta, CastJson.SharedSerializer);
        obj = _migrations.MigrateForward(obj);
        return obj.ToObject<TapeMetaRecord>(CastJson.SharedSerializer)
            ?? throw new InvalidOperationException("Migrated meta record deserialised to null.");
    }

    private static TapeReadResult WithExtraDiagnostic(TapeReadResult result, TapeReadDiagnostic extra)
    {
        // Copies the existing diagnostics into a new list and appends one, building a new result
        // instead of changing the one passed in.
        var list = new List<TapeReadDiagnostic>(result.Diagnostics) { extra };
        return new TapeReadResult(result.Meta, result.Entries, result.CleanClose, list);
    }
}
