using Meldero.Engine.Leibniz;

namespace Meldero.Engine.Spreadsheet.Model;

/// <summary>
/// A rectangular block of cells from <see cref="Start"/> (top-left) to <see cref="End"/>
/// (bottom-right), both inclusive; each endpoint keeps its absolute markers.
/// </summary>
public readonly record struct CellRange(CellAddress Start, CellAddress End)
{
    public int RowCount => End.Row - Start.Row + 1;

    public int ColumnCount => End.Column - Start.Column + 1;

    public int CellCount => RowCount * ColumnCount;

    /// <summary>Every cell of the range, row by row, as relative addresses.</summary>
    public IEnumerable<CellAddress> EnumerateCells()
    {
        for (int row = Start.Row; row <= End.Row; row++)
            for (int col = Start.Column; col <= End.Column; col++)
                yield return new CellAddress(col, row);
    }

    /// <summary>The range's cell values from <paramref name="grid"/>, row by row, as one bag.</summary>
    public Value Resolve(ICellGrid grid) => Value.Bag(EnumerateCells().Select(grid.GetCellValue).ToList());

    public CellRange AsRelative() => new(Start.AsRelative(), End.AsRelative());

    public string ToA1() => Start.ToA1() + ":" + End.ToA1();

    public override string ToString() => ToA1();

    /// <summary>Parse "A1:B3". Throws FormatException on bad input.</summary>
    public static CellRange Parse(string text) =>
        TryParse(text, out var range, out var error) ? range : throw new FormatException(error);

    /// <summary>
    /// TryParse "A1:B3" (with optional $ markers) without throwing. The start must not lie
    /// right of or below the end.
    /// </summary>
    public static bool TryParse(string text, out CellRange range, out string? error)
    {
        range = default;
        int colon = string.IsNullOrEmpty(text) ? -1 : text.IndexOf(':');
        if (colon < 0)
        {
            error = $"'{text}' is not a range (expected A1:B2).";
            return false;
        }
        if (!CellAddress.TryParse(text[..colon], out var start, out error)
            || !CellAddress.TryParse(text[(colon + 1)..], out var end, out error))
            return false;
        if (end.Column < start.Column || end.Row < start.Row)
        {
            error = $"'{text}' runs backwards; write the top-left cell first.";
            return false;
        }
        range = new CellRange(start, end);
        return true;
    }
}
