namespace Meldero.Desktop.Licensing;

/// <summary>Reads the current licence verdict.</summary>
public interface ILicenseVerdictReader
{
    /// <summary>
    /// Asynchronous, so callers await it; ct cancels a read still pending.
    /// </summary>
    Task<LicenseVerdict> ReadAsync(CancellationToken ct);
}

/// <summary>The channel this build is distributed through.</summary>
public enum DistributionChannel
{
    WindowsReactor,
    MacAppStore,
    FreeTierOnly,
    MicrosoftStore,
}
