using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace MagicWand.Core.Services.Platform;

/// <summary>
/// Scripts run under cmd.exe; 7-Zip is looked up in Program Files, then on PATH.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsPlatformServices : PlatformServicesBase
{
    public WindowsPlatformServices(ILogger<WindowsPlatformServices> logger) : base(logger)
    {
    }

    protected override ProcessStartInfo CreateScriptStartInfo(string scriptPath) => new("cmd.exe", ["/c", scriptPath]);

    /// <summary>
    /// Windows has no execute bit.
    /// </summary>
    public override void SetExecutablePermission(string filePath)
    {
    }

    public override bool Is7ZipAvailable(out string? executablePath)
    {
        var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "7-Zip", "7z.exe");
        executablePath = File.Exists(installed) ? installed : FindOnPath("7z.exe");
        return executablePath is not null;
    }

    public override string GetAutoexecScriptName() => "autoexec.cmd";

    /// <summary>
    /// A .cmd name, as the win-x64 helper in this build is a stand-in batch script.
    /// </summary>
    public override string GetHelperFileName() => "magicwand-helper.cmd";
}
