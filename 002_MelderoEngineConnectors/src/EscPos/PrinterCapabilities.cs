namespace Meldero.Engine.Connectors.EscPos;

/// <summary>
/// What a probed printer reports.
/// </summary>
public sealed record PrinterCapabilities;
