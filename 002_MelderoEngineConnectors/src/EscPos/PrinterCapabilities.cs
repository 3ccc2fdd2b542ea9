namespace Meldero.Engine.Connectors.EscPos;

/// <summary>
/// What a probed printer reports: the characters that fit on one line.
/// </summary>
public sealed record PrinterCapabilities(int Columns);
