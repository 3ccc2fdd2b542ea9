namespace Meldero.Desktop.Updater;

/// <summary>
/// What this build still does about an update:
/// self-update where UpdaterProtocolClient still owns it (Mac
/// signed-feed, Linux native/tar.gz until flip timeguard), notify-only on
/// Flatpak/Mac-App-Store/WindowsReactor/Microsoft Store, none where nothing
/// applies (Flatpak exec-mode regardless of a captured helper; non-store
/// build without a feed key).
/// </summary>
public enum UpdateCapability
{
    /// <summary>
    /// No update action at all, as on Flatpak exec-mode or a non-store build without a feed key.
    /// </summary>
    None,
    SelfUpdate,
    NotifyOnly,
}
