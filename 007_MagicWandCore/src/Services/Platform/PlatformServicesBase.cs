/*
 * Holds the platform services shared by every OS: temp and backup locations, a file-lock probe,
 * script execution with a timeout, and a PATH search. Subclasses decide how a script is started
 * through CreateScriptStartInfo. ExecuteScriptAsync then sets the working directory and output
 * redirection on what they return.
 */
using System.Diagnostics;
using MagicWand.Core.Models;
using Microsoft.Extensions.Logging;

namespace MagicWand.Core.Services.Platform;

/// <summary>
/// What Windows and Linux do alike; each subclass adds its shell, 7-Zip lookup and file names.
/// </summary>
internal abstract class PlatformServicesBase : IPlatformServices
{
    protected readonly ILogger _logger;

    protected PlatformServicesBase(ILogger logger)
    {
        _logger = logger;
    }

    public string GetTempDirectory() => Path.Combine(Path.GetTempPath(), "MagicWand");

    /// <summary>
    /// Outside the install directory, so a backup never archives itself.
    /// </summary>
    public string GetDefaultBackupDirectory(string installDirectory)
    {
        // Trimming the trailing separator first makes "/opt/app/" yield "app" rather than an empty
        // name, so it maps to LocalApplicationData/MagicWand/backups/app.
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory)));
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MagicWand", "backups", name);
    }

    public bool IsFileLocked(string filePath)
    {
        try
        {
            // Opens the file for read and write with no sharing. Any IOException, including a
            // missing file, counts as locked; other exceptions propagate.
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    public async Task<ScriptResult> ExecuteScriptAsync(string scriptPath, string workingDirectory, TimeSpan timeout, CancellationToken ct)
    {
        var psi = CreateScriptStartInfo(scriptPath);
        psi.WorkingDirectory = workingDirectory;
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;

        _logger.LogInformation("Running script {Script} in {Dir}", scriptPath, workingDirectory);
        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException($"Failed to start script: {scriptPath}");
        // Both streams are drained as soon as the process starts, before the wait, so a child
        // blocked on a full pipe cannot stall the wait.
        var output = process.StandardOutput.ReadToEndAsync(ct);
        var error = process.StandardError.ReadToEndAsync(ct);

        // The linked source fires on either the caller's token or the timeout, and the filter
        // tells the two apart. Only the timeout kills the process tree and becomes
        // TimeoutException; a caller's cancellation propagates unchanged.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException($"Script {scriptPath} did not finish within {timeout}.");
        }

        // Output is all of stdout followed by all of stderr, not interleaved.
        return new ScriptResult { ExitCode = process.ExitCode, Output = await output + await error };
    }

    /// <summary>
    /// Looks for the first of the names in each PATH folder.
    /// </summary>
    protected static string? FindOnPath(params string[] names)
    {
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        // Folders are searched in PATH order, with the names tried in order inside each folder, so
        // an earlier folder beats an earlier name. Returns null when nothing matches or PATH is
        // unset.
        return folders.SelectMany(folder => names.Select(name => Path.Combine(folder, name))).FirstOrDefault(File.Exists);
    }

    protected abstract ProcessStartInfo CreateScriptStartInfo(string scriptPath);
    public abstract void SetExecutablePermission(string filePath);
    public abstract bool Is7ZipAvailable(out string? executablePath);
    public abstract string GetAutoexecScriptName();
    public abstract string GetHelperFileName();
}
