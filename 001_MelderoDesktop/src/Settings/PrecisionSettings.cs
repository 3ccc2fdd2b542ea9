namespace Meldero.Desktop.Settings;

/// <summary>The significant-digit setting of exact results' decimal readings.</summary>
public static class PrecisionSettings
{
    public const int MinSignificantDigits = 1;
    public const int MaxSignificantDigits = 64;

    /// <summary>A setting outside 1 to 64 digits comes back to the nearest end.</summary>
    public static int Clamp(int significantDigits) => Math.Clamp(significantDigits, MinSignificantDigits, MaxSignificantDigits);
}
