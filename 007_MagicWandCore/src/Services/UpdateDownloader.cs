/*
 * Downloads update files over HTTP. DownloadFileAsync checks the URL through
 * ManifestProvider.ToAllowedUri, then calls DownloadPartAsync in a retry loop. DownloadPartAsync
 * streams the response into the ".part" file, appending when the server honours a Range request
 * for the bytes already there. After the loop the part's size is checked against the expected size
 * and the part is moved onto the destination. DownloadFilesAsync runs DownloadFileAsync for many
 * requests in parallel and reports a file count rather than bytes.
 */
using System.Net;
using System.Net.Http.Headers;
using MagicWand.Core.Configuration;
using MagicWand.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MagicWand.Core.Services;

/// <summary>
/// Downloads into "{destination}.part", resuming a left-over part when allowed, retrying with a
/// doubling delay, and moves the part into place once whole.
/// </summary>
internal sealed class UpdateDownloader : IUpdateDownloader
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly MagicWandOptions _options;
    private readonly ILogger<UpdateDownloader> _logger;

    public UpdateDownloader(IHttpClientFactory httpClientFactory, IOptions<MagicWandOptions> options, ILogger<UpdateDownloader> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<string> DownloadFileAsync(string url, string destinationPath, long? expectedSize, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        var uri = ManifestProvider.ToAllowedUri(url, _options.AllowInsecureHttp);
        var partPath = destinationPath + ".part";
        // The delay doubles after each failure. With an initial 1s and MaxRetries 3, there are
        // four attempts with waits of 1s, 2s and 4s, and the fourth failure propagates.
        var delay = _options.Download.InitialRetryDelay;
        // The loop has no bound of its own; it ends only through the break or an escaping
        // exception.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // When resuming is enabled, a retry continues from whatever bytes the failed
                // attempt already wrote.
                await DownloadPartAsync(uri, partPath, expectedSize, progress, ct);
                break;
            }
            catch (Exception ex) when ((ex is HttpRequestException or IOException) && attempt <= _options.Download.MaxRetries)
            {
                // Only HttpRequestException and IOException are retried; EnsureSuccessStatusCode
                // raises the former, so error statuses are retried too. Cancellation propagates at
                // once, including from Task.Delay.
                _logger.LogWarning(ex, "Download attempt {Attempt} of {Url} failed; retrying in {Delay}", attempt, url, delay);
                await Task.Delay(delay, ct);
                delay *= 2;
            }
        }

        var length = new FileInfo(partPath).Length;
        // With no expected size, any length is accepted.
        if (expectedSize is not null && length != expectedSize)
        {
            // Removing a part of the wrong size keeps a later call from resuming from it.
            File.Delete(partPath);
            throw new InvalidDataException($"Downloaded {length} bytes from {url}; expected {expectedSize}.");
        }
        File.Move(partPath, destinationPath, overwrite: true);
        return destinationPath;
    }

    public async Task<IReadOnlyList<DownloadedFile>> DownloadFilesAsync(IReadOnlyList<FileDownloadRequest> requests, int maxParallelism, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        var finished = 0;
        // Math.Max turns 0 or a negative value into 1, so -1 does not mean unlimited here.
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxParallelism), CancellationToken = ct };
        await Parallel.ForEachAsync(requests, parallel, async (request, token) =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(request.DestinationPath)!);
            // Byte progress is not passed down, so concurrent downloads do not interleave their
            // reports; the count report below replaces it.
            await DownloadFileAsync(request.Url, request.DestinationPath, request.ExpectedSize, null, token);
            // Interlocked is needed because the callbacks run concurrently; e.g. the 3rd finished
            // of 12 reports 25%.
            var count = Interlocked.Increment(ref finished);
            progress?.Report(new UpdateProgress
            {
                Phase = UpdatePhase.Downloading,
                PercentComplete = count * 100d / requests.Count,
                CurrentFile = request.DestinationPath,
                StatusMessage = $"Downloaded {count}/{requests.Count} files"
            });
        });

        // The list follows request order, not completion order. If any download throws,
        // ForEachAsync throws and nothing is returned.
        return requests.Select(r => new DownloadedFile { LocalPath = r.DestinationPath, Action = FileAction.Update }).ToList();
    }

    private async Task DownloadPartAsync(Uri uri, string partPath, long? expectedSize, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // A resume is tried only when it is enabled and a non-empty part file exists.
        var existing = _options.Download.EnableResumeableDownloads && File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
        if (existing > 0)
            request.Headers.Range = new RangeHeaderValue(existing, null);

        using var response = await _httpClientFactory.CreateClient("MagicWand")
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // A server that ignores the range sends the whole file, which then replaces the part.
        var done = response.StatusCode == HttpStatusCode.PartialContent ? existing : 0;
        // Precedence makes this expectedSize ?? ((done + ContentLength) ?? 0). E.g. 400 bytes
        // resumed plus a 600-byte body gives 1000; with neither known the total is 0, and the
        // percentage below stays 0.
        var total = expectedSize ?? done + response.Content.Headers.ContentLength ?? 0;
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        // Append only after a 206; otherwise Create truncates the part so the full body replaces
        // it. FileShare.None blocks a second writer on the same part.
        await using var target = new FileStream(partPath, done > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            // One report per buffer written, up to 81920 bytes each.
            progress?.Report(new UpdateProgress
            {
                Phase = UpdatePhase.Downloading,
                BytesDownloaded = done,
                TotalBytes = total,
                PercentComplete = total > 0 ? done * 100d / total : 0,
                CurrentFile = uri.AbsolutePath
            });
        }
    }
}
