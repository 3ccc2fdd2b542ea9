/*
 * Declares the operations callers use to read cast sessions from a stream or a path and to open an
 * append writer for live recording.
 */
namespace Meldero.Engine.Tape.Persistence;

/// <summary>File I/O gateway (spec, Persistence gateway).</summary>
public interface ITapePersistence
{
    Task<TapeReadResult> LoadAsync(Stream stream, CancellationToken ct = default);

    Task<TapeReadResult> LoadFileAsync(string castPath, CancellationToken ct = default);

    NDJsonAppendWriter OpenWriter(string castPath, TapePersistenceOptions? options = null);
}
