using System.Text;

using Meldero.Engine.Tape.Session;

namespace Meldero.Engine.Tape.Persistence;

/// <summary>
/// Append-only writer for a <c>.cast</c> file: one sealed
/// <see cref="CastRecord"/> per physical line, UTF-8 (no BOM), written via
/// <see cref="FileShare.Read"/> so another process can tail the stream while
/// a capture write is in progress.
/// </summary>
public sealed class NDJsonAppendWriter : IDisposable
{
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    private readonly string _filePath;
    private readonly TapePersistenceOptions _options;
    private readonly object _gate = new();
    private int _recordsSinceSidecar;
    private bool _disposed;

    public NDJsonAppendWriter(string filePath, TapePersistenceOptions? options = null)
    {
        _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        _options = options ?? TapePersistenceOptions.Default;

        var directory = Path.GetDirectoryName(Path.GetFullPath(_filePath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    /// <summary>The .cast file path this writer appends to.</summary>
    public string FilePath => _filePath;

    /// <summary>
    /// Seals and appends a record as exactly one physical line. The serialised
    /// record never carries a raw newline, so the one-record-per-line invariant
    /// holds by construction.
    /// </summary>
    public void Append(CastRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        ObjectDisposedException.ThrowIf(_disposed, this);

        var line = CastJson.SerializeRecord(record);
        // Checked before any byte is written, so a bad record leaves the file untouched rather
        // than half-framed.
        if (line.IndexOf('\n') >= 0 || line.IndexOf('\r') >= 0)
        {
            throw new InvalidOperationException("Serialised .cast record contains a raw newline; framing would break.");
        }

        var bytes = Utf8NoBom.GetBytes(line);

        // The lock keeps bytes and newline of one record contiguous between appends from this
        // writer and ties the counter to the file's state. Other writer instances on the same path
        // are not covered.
        lock (_gate)
        {
            // Opening per record means no handle outlives an append; FileShare.Read lets readers
            // tail while blocking other writers.
            using (var stream = new FileStream(_filePath, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.WriteByte((byte)'\n');
            }

            _recordsSinceSidecar++;
            if (_options.SidecarEnabled &&
                Sha256Sidecar.ShouldUpdate(_recordsSinceSidecar, _options.SidecarUpdateInterval))
            {
                // The digest is computed after the write completes, so it covers every record up
                // to this one.
                Sha256Sidecar.Write(_filePath);
                _recordsSinceSidecar = 0;
            }
        }
    }

    /// <summary>
    /// Forces an immediate sidecar refresh covering all records written so
    /// far, independent of the configured interval.
    /// </summary>
    public void FlushSidecar()
    {
        lock (_gate)
        {
            if (_options.SidecarEnabled && File.Exists(_filePath))
            {
                Sha256Sidecar.Write(_filePath);
                _recordsSinceSidecar = 0;
            }
        }
    }

    /// <summary>
    /// Releases the writer. The write path opens, appends, and closes per
    /// record, so no handle is held between appends; disposal is therefore a
    /// safe no-op beyond guarding against use after disposal.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
    }
}
