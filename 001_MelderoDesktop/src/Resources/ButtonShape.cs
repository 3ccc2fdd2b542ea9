namespace Meldero.Desktop.Resources;

/// <summary>The outline a calculator key is drawn with.</summary>
public enum ButtonShape { Round, Squircle, Square }
