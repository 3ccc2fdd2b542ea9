using System.Globalization;
using System.Text;

namespace Meldero.Engine.Spreadsheet.Model;

/// <summary>
/// A location inside a sheet: a 1-based column, a 1-based row, and per-axis
/// absolute markers (the markers decide how a reference moves when a formula
/// is copied).
///
/// An immutable value type: equality, hashing and comparison are by value, and
/// two references to the same cell are interchangeable.
///
/// <see cref="ToA1"/> / <see cref="Parse"/> are this application's display
/// format and round-trip.
/// </summary>
public readonly struct CellAddress : IEquatable<CellAddress>
{
    /// <summary>
    /// default(CellAddress) bypasses these checks and holds column 0 and row 0, outside both
    /// ranges; TryParse leaves that value in address on failure.
    /// </summary>
    public CellAddress(int column, int row,
        bool columnAbsolute = false, bool rowAbsolute = false)
    {
        if (!GridDimensions.IsColumnInRange(column))
            throw new ArgumentOutOfRangeException(
                nameof(column), column,
                "Column must be in [1, 18278].");
        if (!GridDimensions.IsRowInRange(row))
            throw new ArgumentOutOfRangeException(
                nameof(row), row,
                "Row must be in [1, 1048576].");

        Column = column;
        Row = row;
        ColumnAbsolute = columnAbsolute;
        RowAbsolute = rowAbsolute;
    }

    /// <summary>The 1b column index, ranging over [1, 18278].</summary>
    public int Column { get; }

    /// <summary>The 1b row index, ranging over [1, 1048576].</summary>
    public int Row { get; }

    /// <summary>Whether the column is pinned as absolute (fixed under copy). Equality-bearing.</summary>
    public bool ColumnAbsolute { get; }

    /// <summary>Whether the row is pinned as absolute (fixed under copy). Equality-bearing.</summary>
    public bool RowAbsolute { get; }

    /// <summary>Return a copy with both axes relative.</summary>
    public CellAddress AsRelative() => new(Column, Row);

    // ------------------------------------------------------------------
    // A1 column letters
    // ------------------------------------------------------------------

    /// <summary>
    /// Convert a 1-based column index to its A1 letters: 1 → "A", 26 → "Z",
    /// 27 → "AA", 702 → "ZZ", 703 → "AAA", 18278 ("column ZZZ") → "ZZZ".
    ///
    /// Bijective base 26, single-char alphabet.
    /// </summary>
    public static string ColumnToLetters(int column)
    {
        if (!GridDimensions.IsColumnInRange(column))
            throw new ArgumentOutOfRangeException(
                nameof(column), column,
                "Column must be in [1, 18278].");

        var buffer = new StringBuilder();
        // Subtracting 1 before both % and / makes this bijective, with no zero digit. For 28: 27 %
        // 26 gives 'B', n becomes 1, then 'A', giving "AB".
        for (int n = column; n > 0; n = (n - 1) / 26)
        {
            int remainder = (n - 1) % 26;
            buffer.Insert(0, (char)('A' + remainder));
        }
        return buffer.ToString();
    }

    /// <summary>
    /// Inverse of <see cref="ColumnToLetters"/>. Returns false on any character
    /// outside A-Z (case-insensitive).
    /// </summary>
    public static bool TryLettersToColumn(string letters, out int column)
    {
        column = 0;
        if (string.IsNullOrEmpty(letters)) return false;

        long acc = 0;
        foreach (char rawChar in letters)
        {
            char ch = char.ToUpperInvariant(rawChar);

            if (ch < 'A' || ch > 'Z') return false;
            acc = acc * 26 + (ch - 'A' + 1);
            // Stopping once past the largest column keeps acc bounded, so an arbitrarily long run
            // of letters cannot overflow.
            if (acc > 18278) return false;
        }
        if (acc < 1) return false;

        column = (int)acc;
        return true;
    }

    // ------------------------------------------------------------------
    // A1 string serialization — this application's display format
    // ------------------------------------------------------------------

    /// <summary>Serialize to an A1 token: optional $ markers around the column letters and the row digits.</summary>
    public string ToA1()
    {
        var buffer = new StringBuilder();
        if (ColumnAbsolute) buffer.Append('$');
        buffer.Append(ColumnToLetters(Column));
        if (RowAbsolute) buffer.Append('$');
        // Invariant culture keeps the row digits independent of the current culture, matching the
        // invariant parse.
        buffer.Append(Row.ToString(CultureInfo.InvariantCulture));
        return buffer.ToString();
    }

    /// <summary>Parse an A1 token (with optional leading or inner $ markers). Throws FormatException on bad input.</summary>
    public static CellAddress Parse(string text)
    {
        if (!TryParse(text, out var address, out var error))
            throw new FormatException(error ?? $"'{text}' is not a valid cell address.");
        return address;
    }

    /// <summary>
    /// TryParse an A1 token without throwing. Rejects any text outside the
    /// grid's column-letter and row ranges.
    /// </summary>
    public static bool TryParse(string text, out CellAddress address, out string? error)
    {
        address = default;
        error = null;
        if (string.IsNullOrEmpty(text))
        {
            error = "Cell address is empty.";
            return false;
        }

        int i = 0;
        bool columnAbs = false;
        bool rowAbs = false;

        // Only a '$' at the very start marks the column; "$$A1" fails below with no column
        // letters.
        if (text[i] == '$') { columnAbs = true; i++; }
        int lettersStart = i;
        while (i < text.Length && char.IsAsciiLetter(text[i])) i++;
        if (i == lettersStart)
        {
            error = $"'{text}' has no column letters.";
            return false;
        }
        string lettersText = text[lettersStart..i];
        // A '$' between the letters and the digits marks the row as absolute.
        if (i < text.Length && text[i] == '$') { rowAbs = true; i++; }
        int digitsStart = i;
        while (i < text.Length && char.IsAsciiDigit(text[i])) i++;
        if (i == digitsStart)
        {
            error = $"'{text}' has no row digits.";
            return false;
        }
        if (i != text.Length)
        {
            error = $"'{text}' has trailing characters after the row.";
            return false;
        }

        // Range checks run only after the shape is valid, so a malformed token reports its
        // structural error rather than a range error.
        if (!TryLettersToColumn(lettersText, out var col))
        {
            error = $"Column '{lettersText}' is out of range.";
            return false;
        }
        string digitsText = text[digitsStart..i];
        // NumberStyles.None rejects signs and spaces; since only digits remain, this fails only
        // when they overflow int. Leading zeros parse, so "A007" becomes row 7 and ToA1 writes
        // "A7".
        if (!int.TryParse(digitsText, NumberStyles.None, CultureInfo.InvariantCulture, out int row))
        {
            error = $"Row '{digitsText}' is not a valid number.";
            return false;
        }
        // Row 0 passes the digit check and is rejected here.
        if (!GridDimensions.IsRowInRange(row))
        {
            error = $"Row {row} is out of range [1, 1048576].";
            return false;
        }

        address = new CellAddress(col, row, columnAbs, rowAbs);
        return true;
    }

    /// <summary>
    /// The absolute markers take part in equality, so $A$1 and A1 differ; compare AsRelative()
    /// values to match locations only.
    /// </summary>
    public bool Equals(CellAddress other) =>
        Column == other.Column && Row == other.Row
        && ColumnAbsolute == other.ColumnAbsolute && RowAbsolute == other.RowAbsolute;

    public override bool Equals(object? obj) => obj is CellAddress other && Equals(other);

    /// <summary>
    /// Hashes the same four fields Equals compares, so equal values always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Column, Row, ColumnAbsolute, RowAbsolute);

    public override string ToString() => ToA1();

    public static bool operator ==(CellAddress left, CellAddress right) => left.Equals(right);

    public static bool operator !=(CellAddress left, CellAddress right) => !left.Equals(right);
}
