/*
 * OS-specific operations: temp and default backup directories, script execution with a timeout,
 * executable permission, 7-Zip lookup, helper and autoexec file names, and file-lock checks.
 */
using MagicWand.Core.Models;

namespace MagicWand.Core.Services;

public interface IPlatformServices
{
	string GetTempDirectory();
	Task<ScriptResult> ExecuteScriptAsync( string scriptPath, string workingDirectory, TimeSpan timeout, CancellationToken ct );
	void SetExecutablePermission( string filePath );
	bool Is7ZipAvailable( out string? executablePath );
	string GetDefaultBackupDirectory( string installDirectory );
	string GetAutoexecScriptName();
	string GetHelperFileName();
	bool IsFileLocked( string filePath );
}
