/*
 * Supplies the Unix side of the platform services: a script starts as /bin/sh with its path as the
 * argument, files get execute bits, and 7-Zip is found by searching PATH.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace MagicWand.Core.Services.Platform;

/// <summary>
/// Every non-Windows OS: scripts run under /bin/sh, 7-Zip is looked up on PATH.
/// </summary>
[UnsupportedOSPlatform("windows")]
internal sealed class LinuxPlatformServices : PlatformServicesBase
{
    public LinuxPlatformServices(ILogger<LinuxPlatformServices> logger) : base(logger)
    {
    }

    protected override ProcessStartInfo CreateScriptStartInfo(string scriptPath) => new("/bin/sh", [scriptPath]);

    public override void SetExecutablePermission(string filePath)
    {
        // Adds execute for user, group and others on top of the file's current mode, leaving the
        // other bits as they are.
        File.SetUnixFileMode(filePath, File.GetUnixFileMode(filePath)
            | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }

    public override bool Is7ZipAvailable(out string? executablePath)
    {
        executablePath = FindOnPath("7zz", "7z", "7za");
        return executablePath is not null;
    }

    public override string GetAutoexecScriptName() => "autoexec.sh";

    public override string GetHelperFileName() => "magicwand-helper";
}
