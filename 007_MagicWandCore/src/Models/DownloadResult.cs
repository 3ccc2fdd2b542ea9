namespace MagicWand.Core.Models;

/// <summary>
/// Outcome of a download; Download is set only on success.
/// </summary>
public sealed class DownloadResult
{
	public bool Success { get; set; }
	public DownloadedUpdate? Download { get; set; }
	public string? ErrorMessage { get; set; }
}

public sealed class DownloadedUpdate
{
	/// <summary>
	/// The archive file, or for a differential update the folder holding the fetched files.
	/// </summary>
	public string LocalPath { get; set; } = "";
	public UpdateInfo Update { get; set; } = new();
	public UpdateSourceType SourceType { get; set; }
}

public sealed class DownloadedFile
{
	/// <summary>
	/// Empty for a Delete action.
	/// </summary>
	public string LocalPath { get; set; } = "";
	public string OriginalRelativePath { get; set; } = "";
	public FileAction Action { get; set; }
}

public sealed class FileDownloadRequest
{
	public string Url { get; set; } = "";
	public string DestinationPath { get; set; } = "";
	public long? ExpectedSize { get; set; }
	public string? ExpectedChecksum { get; set; }
}
