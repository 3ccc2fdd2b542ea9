using MagicWand.Core.Models;

namespace Meldero.Desktop.Updater;

/// <summary>
/// Which kind of download the notice's resolution implies once it stops
/// self-updating (Debian's listed five only).
/// MagicWand 2.1.0 defines no format enum, so GetFeed.PackageFormat stays
/// its <c>string</c> field untouched.
/// </summary>
public enum UpdatePackageFormat
{
    /// <summary>
    /// Unknown is member zero, so an unset format reads as Unknown.
    /// </summary>
    Unknown,
    WindowsInstaller,
    MicrosoftStore,
    MacAppStore,
    MacDmg,
    LinuxFlatpak,
    LinuxAppImage,
    LinuxDebian,
    LinuxTarGz,
}
