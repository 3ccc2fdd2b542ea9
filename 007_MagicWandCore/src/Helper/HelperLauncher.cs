/*
 * Starts the updater's native helper as a separate process. LaunchHelperAsync copies the helper
 * binary for the current OS (Windows or Linux x64) out of this assembly's embedded resources into
 * a new temp folder, and on non-Windows systems marks it executable. It then writes the
 * HelperConfig as indented JSON beside the binary and starts the helper, passing the config file's
 * quoted path as its only argument. The method returns the helper's process ID and does not wait
 * for the helper to exit.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using MagicWand.Core.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MagicWand.Core.Helper;

/// <summary>
/// Configuration passed to the native helper process via config file.
/// </summary>
public sealed class HelperConfig
{
	/// <summary>
	/// The JsonProperty names fix the camelCase keys written to the config file, so renaming a C#
	/// property does not change the JSON.
	/// </summary>
	[JsonProperty( "parentPid" )]
	public int ParentPid { get; set; }

	[JsonProperty( "stagingDir" )]
	public string StagingDir { get; set; } = "";

	[JsonProperty( "installDir" )]
	public string InstallDir { get; set; } = "";

	[JsonProperty( "executablePath" )]
	public string? ExecutablePath { get; set; }

	[JsonProperty( "restartArgs" )]
	public string? RestartArgs { get; set; }

	[JsonProperty( "waitTimeoutSeconds" )]
	public int WaitTimeoutSeconds { get; set; } = 60;

	[JsonProperty( "restartAfterUpdate" )]
	public bool RestartAfterUpdate { get; set; } = true;

	[JsonProperty( "backupPath" )]
	public string? BackupPath { get; set; }

	[JsonProperty( "logFilePath" )]
	public string? LogFilePath { get; set; }
}

/// <summary>
/// Contract for starting the helper; in HelperLauncher, the returned int is the process ID of the
/// started helper.
/// </summary>
public interface IHelperLauncher
{
	Task<int> LaunchHelperAsync( HelperConfig config, CancellationToken ct );
}

internal sealed class HelperLauncher : IHelperLauncher
{
	private readonly IPlatformServices _platformServices;
	private readonly ILogger<HelperLauncher> _logger;

	public HelperLauncher( IPlatformServices platformServices, ILogger<HelperLauncher> logger )
	{
		_platformServices = platformServices;
		_logger = logger;
	}

	/// <summary>
	/// Throws InvalidOperationException if the embedded resource for the OS is missing or if
	/// Process.Start returns no process.
	/// </summary>
	public async Task<int> LaunchHelperAsync( HelperConfig config, CancellationToken ct )
	{
		// 1. Extract embedded helper binary to temp
		string resourceName = OperatingSystem.IsWindows()
			? "MagicWand.Core.NativeHelper.win-x64.exe"
			: "MagicWand.Core.NativeHelper.linux-x64";

		// A fresh folder with an unpredictable name for each launch, so no earlier content is
		// reused.
		string helperDir = Path.Combine( Path.GetTempPath(), $"MagicWand-helper-{Guid.NewGuid():N}" );
		// The folder must exist before the FileStream below opens a file in it, because
		// FileMode.Create does not create missing directories.
		Directory.CreateDirectory( helperDir );

		string helperFileName = _platformServices.GetHelperFileName();
		string helperPath = Path.Combine( helperDir, helperFileName );

		_logger.LogInformation( "Extracting native helper to {HelperPath}", helperPath );

		// Copy helper binary from embedded resources
		var assembly = Assembly.GetExecutingAssembly();
		// GetManifestResourceStream returns null when no resource has that name; the check below
		// turns that into an explicit error.
		await using Stream? resourceStream = assembly.GetManifestResourceStream( resourceName );
		if ( resourceStream == null )
			throw new InvalidOperationException( $"Native helper resource not found: {resourceName}. Ensure the helper binary has been built." );

		// The scoped block closes the file before it is made executable and started. While the
		// FileShare.None handle is still open, any other attempt to open the file fails.
		await using ( FileStream fileStream = new( helperPath, FileMode.Create, FileAccess.Write, FileShare.None ) )
		{
			await resourceStream.CopyToAsync( fileStream, ct );
		}

		// 2. Set executable permission on Unix
		if ( !OperatingSystem.IsWindows() )
		{
			_platformServices.SetExecutablePermission( helperPath );
		}

		// 3. Write config JSON to temp
		string configPath = Path.Combine( helperDir, $"config-{Guid.NewGuid():N}.json" );
		string configJson = JsonConvert.SerializeObject( config, Formatting.Indented );
		await File.WriteAllTextAsync( configPath, configJson, ct );

		_logger.LogInformation( "Launching helper process: {HelperPath} with config {ConfigPath}", helperPath, configPath );

		// 4. Launch helper process
		ProcessStartInfo psi = new()
		{
			FileName = helperPath,
			Arguments = $"\"{configPath}\"",
			UseShellExecute = false,
			CreateNoWindow = true
		};

		Process helperProcess = Process.Start( psi )
			?? throw new InvalidOperationException( $"Failed to start helper process: {helperPath}" );

		_logger.LogInformation( "Helper process started with PID {HelperPid}", helperProcess.Id );

		return helperProcess.Id;
	}
}
