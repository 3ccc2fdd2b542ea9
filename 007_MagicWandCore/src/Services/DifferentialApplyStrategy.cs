/*
 * Chooses helper mode as soon as any file to be replaced exists and is locked; otherwise,
 * including when nothing needs downloading, the update applies in process.
 */
namespace MagicWand.Core.Services;

internal static class DifferentialApplyStrategy
{
    public static ApplyMode DetermineMode(DifferentialAnalysis analysis, string installDirectory, IPlatformServices platformServices)
    {
        foreach (var entry in analysis.ToDownload)
        {
            var localPath = Path.Combine(installDirectory, entry.Path);
            if (File.Exists(localPath) && platformServices.IsFileLocked(localPath))
                return ApplyMode.Helper;
        }
        return ApplyMode.InProcess;
    }
}
