using Meldero.Engine.Leibniz;

namespace Meldero.Engine.Spreadsheet.Model;

/// <summary>
/// A rectangular block of cells from <see cref="Start"/> (top-left) to <see cref="End"/>
/// (bottom-right), both inclusive; each coordinate keeps its absolute marker.
/// </summary>
public readonly record struct CellRange
{
    /// <summary>Corners given the other way round are put in top-left/bottom-right order.</summary>
    public CellRange(CellAddress start, CellAddress end)
    {
        var (left, right) = end.Column < start.Column ? (end, start) : (start, end);
        var (top, bottom) = end.Row < start.Row ? (end, start) : (start, end);
        Start = new CellAddress(left.Column, top.Row, left.ColumnAbsolute, top.RowAbsolute);
        End = new CellAddress(right.Column, bottom.Row, right.ColumnAbsolute, bottom.RowAbsolute);
    }

    public CellAddress Start { get; }

    public CellAddress End { get; }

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

    /// <summary>TryParse "A1:B3" (with optional $ markers) without throwing.</summary>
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
        range = new CellRange(start, end);
        return true;
    }
}
