/*
 * Contract for one kind of library source: it reports its kind, loads a given source, and saves a
 * sequence file into one.
 */
using Meldero.Desktop.Settings;
using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Desktop.Library;

public interface ILibrarySourceProvider
{
    LibrarySourceKind Kind { get; }
    Task<SourceLoadResult> LoadAsync(LibrarySource source, CancellationToken ct);
    Task SaveAsync(LibrarySource source, CatenaSequenceFile file, CancellationToken ct);
}
