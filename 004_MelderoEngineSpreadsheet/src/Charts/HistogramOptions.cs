namespace Meldero.Engine.Spreadsheet.Charts;

/// <summary>
/// How a histogram's bins are chosen, as user intent — the binning itself is resolved later, against
/// the data's actual range (<see cref="HistogramBinResolver"/>).
/// </summary>
public readonly struct HistogramOptions
{
    private HistogramOptions(HistogramBinMode mode, int? binCount, decimal? binWidth)
    {
        Mode = mode;
        BinCount = binCount;
        BinWidth = binWidth;
    }

    /// <summary>
    /// Bin mode.</summary>
    public HistogramBinMode Mode { get; }

    /// <summary>
    /// Bin count.</summary>
    public int? BinCount { get; }

    /// <summary>
    /// Bin width.</summary>
    public decimal? BinWidth { get; }

    /// <summary>
    /// A fixed number of equal-width bins spanning the data's range.</summary>
    public static HistogramOptions WithBinCount(int count)
    {
        // Checked here so the resolver can read BinCount without guarding against zero or negative
        // counts.
        if (count < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(count), count, "A histogram needs at least one bin.");
        }

        return new HistogramOptions(HistogramBinMode.Count, count, null);
    }

    /// <summary>
    /// Bins of a fixed width, starting at the data's minimum: bin count follows from the range and
    /// the width, not chosen directly.</summary>
    public static HistogramOptions WithBinWidth(decimal width)
    {
        // A zero or negative width would make the resolver's bin count divide by zero or come out
        // negative.
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), width, "A histogram bin width must be positive.");
        }

        return new HistogramOptions(HistogramBinMode.Width, null, width);
    }

    /// <summary>
    /// No explicit choice — Sturges' rule for the bin count.</summary>
    public static HistogramOptions Auto { get; } = new(HistogramBinMode.Auto, null, null);
}
