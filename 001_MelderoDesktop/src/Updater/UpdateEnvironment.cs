namespace Meldero.Desktop.Updater;

/// <summary>What kind of build this is and so what the update notice may do about an update.</summary>
public static class UpdateEnvironment
{
    /// <summary>The package this build came in, read from the environment it runs in.</summary>
    public static UpdatePackageFormat PackageFormat { get; } =
        Environment.GetEnvironmentVariable("FLATPAK_ID") is not null ? UpdatePackageFormat.LinuxFlatpak
        : Environment.GetEnvironmentVariable("APPIMAGE") is not null ? UpdatePackageFormat.LinuxAppImage
        : OperatingSystem.IsLinux() ? UpdatePackageFormat.LinuxTarGz
        : OperatingSystem.IsMacOS() ? UpdatePackageFormat.MacDmg
        : OperatingSystem.IsWindows() ? UpdatePackageFormat.WindowsInstaller
        : UpdatePackageFormat.Unknown;

    /// <summary>Self-update where the build owns its files (Linux tar.gz, Mac disk image); notify only
    /// where a store, package manager or installer owns them; none with no feed or on Flatpak.</summary>
    public static UpdateCapability CapabilityFor(UpdatePackageFormat format, string? manifestUrl)
        => string.IsNullOrWhiteSpace(manifestUrl) ? UpdateCapability.None : format switch
        {
            UpdatePackageFormat.LinuxTarGz or UpdatePackageFormat.MacDmg => UpdateCapability.SelfUpdate,
            UpdatePackageFormat.LinuxFlatpak or UpdatePackageFormat.Unknown => UpdateCapability.None,
            _ => UpdateCapability.NotifyOnly,
        };
}
