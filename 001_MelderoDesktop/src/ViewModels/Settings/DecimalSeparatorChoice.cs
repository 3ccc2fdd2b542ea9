namespace Meldero.Desktop.ViewModels.Settings;

/// <summary>The settings-driven decimal-mark override [D3]; left unset, the culture's own mark
/// stays the default, so a plain install renders exactly as before.</summary>
public enum DecimalSeparatorChoice { Point, Comma }
