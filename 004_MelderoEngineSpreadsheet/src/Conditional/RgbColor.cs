namespace Meldero.Engine.Spreadsheet.Conditional;

/// <summary>
/// 8-bit RGB triple used for the fill of a <see cref="DataBarConfig"/> and the
/// colour of each <see cref="ScalePoint"/>.
/// </summary>
public readonly record struct RgbColor(byte R, byte G, byte B)
{
    /// <summary>Opaque black, <c>#000000</c>.</summary>
    public static RgbColor Black   => new(0x00, 0x00, 0x00);
    /// <summary>Opaque white, <c>#FFFFFF</c>.</summary>
    public static RgbColor White   => new(0xFF, 0xFF, 0xFF);
    /// <summary>Pure red, <c>#FF0000</c>.</summary>
    public static RgbColor Red     => new(0xFF, 0x00, 0x00);
    /// <summary>Pure green, <c>#00FF00</c>.</summary>
    public static RgbColor Green   => new(0x00, 0xFF, 0x00);
    /// <summary>Pure yellow, <c>#FFFF00</c>.</summary>
    public static RgbColor Yellow  => new(0xFF, 0xFF, 0x00);

    /// <summary>Upper-case <c>#RRGGBB</c> form.</summary>
    public override string ToString() => $"#{R:X2}{G:X2}{B:X2}";
}
