using MagicWand.Core;
using MagicWand.Core.Models;
using Meldero.Desktop.Settings;
using Meldero.Desktop.Updater;
using Meldero.Desktop.ViewModels;

namespace Meldero.Desktop;

/// <summary>The update check at start.</summary>
public partial class App
{
    /// <summary>When auto-update is on and the build can do something about an update, asks MagicWand
    /// for the manifest at the address the settings name and shows the notice in the main window.
    /// Returns the check's status, or null when no check ran.</summary>
    public static async Task<UpdateCheckStatus?> CheckForUpdateAsync(SettingsRoot settings, UpdateCapability capability,
        Version current, string installDirectory, MainWindowViewModel main)
    {
        if (!settings.UpdaterAutoCheck || capability == UpdateCapability.None)
            return null;
        var builder = new MagicWandBuilder()
            .WithManifestUrl(settings.UpdateManifestUrl)
            .WithCurrentVersion(current)
            .WithInstallDirectory(installDirectory);
        // The stand-in update server on this machine speaks plain http.
        if (Uri.TryCreate(settings.UpdateManifestUrl, UriKind.Absolute, out var address) && address.IsLoopback)
            builder.AllowInsecureHttp();
        var wand = builder.Build();
        var notice = new UpdateNoticeViewModel(wand, capability);
        main.UpdateNotice = notice;
        var result = await wand.CheckForUpdateAsync();
        if (result is { Status: UpdateCheckStatus.UpdateAvailable, Update: not null })
            ((IUpdateNoticePresenter)notice).ShowUpdateAvailable(result.Update);
        return result.Status;
    }
}
