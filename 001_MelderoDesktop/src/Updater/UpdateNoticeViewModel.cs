/*
 * Shows an update notice while an update is held. When the capability is self-update, the notice
 * can also download and apply the update through the wand, reporting each stage in Status.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MagicWand.Core;
using MagicWand.Core.Models;
using Meldero.Desktop.Localisation;

namespace Meldero.Desktop.Updater;

/// <summary>The "update available" notice in the main window. Where the build updates itself its
/// action downloads and applies the update through MagicWand; elsewhere it only tells.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class UpdateNoticeViewModel(IMagicWand wand, UpdateCapability capability) : ObservableObject, IUpdateNoticePresenter
{
    /// <summary>
    /// Setting this opens or closes the notice, refreshes the title and re-queries whether the
    /// install command can run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpen), nameof(Title))]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    private UpdateInfo? _update;

    [ObservableProperty]
    private string? _status;

    public bool IsOpen => Update is not null;

    public string Title => Update is null ? string.Empty : Loc.Get("update.available", Update.Version.ToString(3));

    public bool CanInstall => capability == UpdateCapability.SelfUpdate;

    public void ShowUpdateAvailable(UpdateInfo update) => Update = update;

    [RelayCommand(CanExecute = nameof(CanRunInstall))]
    private async Task InstallAsync()
    {
        Status = Loc.Get("update.downloading");
        var download = await wand.DownloadUpdateAsync(Update!);
        // A failed download stops here with its error message, so nothing is applied.
        if (!download.Success || download.Download is null)
        {
            Status = Loc.Get("update.failed", download.ErrorMessage);
            return;
        }
        Status = Loc.Get("update.installing");
        var applied = await wand.ApplyUpdateAsync(download.Download);
        Status = applied.Success ? Loc.Get("update.installed") : Loc.Get("update.failed", applied.ErrorMessage);
    }

    /// <summary>
    /// Install needs both a self-updating build and an update on show, which is why Update! above
    /// is not null when the command runs.
    /// </summary>
    private bool CanRunInstall() => CanInstall && Update is not null;

    [RelayCommand]
    private void Dismiss() => Update = null;
}
