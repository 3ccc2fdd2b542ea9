using System.Net;
using System.Net.Http.Headers;
using Meldero.Desktop.Settings;
using Meldero.Engine.Leibniz.Ir;
using Newtonsoft.Json.Linq;

namespace Meldero.Desktop.Library;

/// <summary>
/// A folder of sequences: each .catena file is one sequence, each plain pack (.catpack) holds
/// several. Executable packs are never loaded from a folder: they go through the import's trust gate.
/// </summary>
public sealed class FolderSourceProvider(LibrarySourceKind kind) : ILibrarySourceProvider
{
    public const string SequenceExtension = ".catena";

    public LibrarySourceKind Kind { get; } = kind;

    public Task<SourceLoadResult> LoadAsync(LibrarySource source, CancellationToken ct)
    {
        // The local library's folder is made by its first save; any other missing folder is offline.
        if (!Directory.Exists(source.PathOrUrl))
            return Task.FromResult(new SourceLoadResult([], Offline: Kind != LibrarySourceKind.LocalDefault));
        var files = new List<(string, CatenaSequenceFile)>();
        foreach (var path in Directory.EnumerateFiles(source.PathOrUrl).Order(StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            var name = Path.GetFileName(path);
            if (name.EndsWith(SequenceExtension, StringComparison.OrdinalIgnoreCase))
            {
                if (LibraryPack.ReadFile(JToken.Parse(File.ReadAllText(path))) is { } file)
                    files.Add((name, file));
            }
            else if (name.EndsWith(LibraryPack.PlainExtension, StringComparison.OrdinalIgnoreCase))
            {
                using var stream = File.OpenRead(path);
                if (LibraryPack.Read(stream) is { } pack && !LibraryPack.IsExecutable(pack))
                    files.AddRange(LibraryPack.Sequences(pack).OfType<CatenaSequenceFile>()
                        .Select(f => (name + "/" + f.Sequence.Name, f)));
            }
        }
        return Task.FromResult(new SourceLoadResult(files));
    }

    public async Task SaveAsync(LibrarySource source, CatenaSequenceFile file, CancellationToken ct)
    {
        Directory.CreateDirectory(source.PathOrUrl);
        await File.WriteAllTextAsync(Path.Combine(source.PathOrUrl, file.Sequence.Name + SequenceExtension), IrJson.Serialize(file), ct);
    }
}

/// <summary>
/// A web share: a plain pack fetched over HTTP from the source's URL, asked again only when its
/// ETag changed. Read-only. When the host does not answer, the source is offline.
/// </summary>
public sealed class WebShareSourceProvider(HttpClient http) : ILibrarySourceProvider
{
    public LibrarySourceKind Kind => LibrarySourceKind.WebShare;

    public async Task<SourceLoadResult> LoadAsync(LibrarySource source, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, source.PathOrUrl);
        if (!string.IsNullOrEmpty(source.ETag))
            request.Headers.IfNoneMatch.Add(new EntityTagHeaderValue(source.ETag));
        try
        {
            using var response = await http.SendAsync(request, ct);
            if (response.StatusCode == HttpStatusCode.NotModified)
                return new SourceLoadResult([], NotModified: true, ETag: source.ETag);
            if (!response.IsSuccessStatusCode)
                return new SourceLoadResult([], Offline: true);
            await using var body = await response.Content.ReadAsStreamAsync(ct);
            if (LibraryPack.Read(body) is not { } pack || LibraryPack.IsExecutable(pack))
                return new SourceLoadResult([], Offline: true);
            var files = LibraryPack.Sequences(pack).OfType<CatenaSequenceFile>().Select(f => (f.Sequence.Name, f)).ToList();
            return new SourceLoadResult(files, ETag: response.Headers.ETag?.Tag);
        }
        catch (HttpRequestException)
        {
            return new SourceLoadResult([], Offline: true);
        }
    }

    public Task SaveAsync(LibrarySource source, CatenaSequenceFile file, CancellationToken ct)
        => throw new NotSupportedException("A web share is read-only.");
}
