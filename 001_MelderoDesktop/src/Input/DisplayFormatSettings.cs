namespace Meldero.Desktop.Input;

/// <summary>How numbers are shown: the number format part of the settings.</summary>
public sealed class DisplayFormatSettings
{
    public DisplayNumberMode Mode { get; set; } = DisplayNumberMode.Norm;

    /// <summary>Decimal places in Fix mode.</summary>
    public int FixDigits { get; set; } = 2;

    /// <summary>How the last shown digit is rounded.</summary>
    public Meldero.Engine.Leibniz.Display.RoundingMode RoundingMode { get; set; } = Meldero.Engine.Leibniz.Display.RoundingMode.HalfUp;

    public string DecimalSeparator { get; set; } = ".";

    public DigitGrouping Grouping { get; set; } = DigitGrouping.Comma;

    /// <summary>Digits per group.</summary>
    public int GroupingSize { get; set; } = 3;

    /// <summary>True to paste clipboard text as an expression rather than a number.</summary>
    public bool PasteAsExpression { get; set; }
}
