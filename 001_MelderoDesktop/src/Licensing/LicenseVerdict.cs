namespace Meldero.Desktop.Licensing;

/// <summary>The licence verdict of the current reconciliation.</summary>
public sealed record LicenseVerdict(LicenseTier Tier);
