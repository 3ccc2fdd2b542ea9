namespace Meldero.Engine.Spreadsheet.Model;

// Invariant: dimensions are constants, not per-sheet.
public static class GridDimensions
{
    // A.
    public const int MinColumn = 1;

    // ZZZ.
    public const int MaxColumn = 18_278;

    /// <summary>
    /// Rows and columns are 1-based; zero is out of range.
    /// </summary>
    public const int MinRow = 1;

    // MaxRow is 2^20.
    public const int MaxRow = 1_048_576;

    /// <summary>
    /// Both bounds inclusive: 1 and 18,278 (`ZZZ`, 26 + 26² + 26³) pass, 0 and 18,279 fail.
    /// </summary>
    public static bool IsColumnInRange(int col)
        => col >= MinColumn && col <= MaxColumn;

    public static bool IsRowInRange(int row)
        => row >= MinRow && row <= MaxRow;
}
