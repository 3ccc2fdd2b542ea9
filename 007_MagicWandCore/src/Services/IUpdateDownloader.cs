/*
 * Downloads a single file to a destination path with an optional expected size, or a batch of
 * requests with a caller-set maximum parallelism.
 */
using MagicWand.Core.Models;

namespace MagicWand.Core.Services;

public interface IUpdateDownloader
{
	Task<string> DownloadFileAsync( string url, string destinationPath, long? expectedSize, IProgress<UpdateProgress>? progress, CancellationToken ct );
	Task<IReadOnlyList<DownloadedFile>> DownloadFilesAsync( IReadOnlyList<FileDownloadRequest> requests, int maxParallelism, IProgress<UpdateProgress>? progress, CancellationToken ct );
}
