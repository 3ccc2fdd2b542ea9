using System.Text;

namespace Meldero.Engine.Spreadsheet.Model;

// Cross-sheet references.
//
// A qualified reference is a sheet name and a cell reference joined by
// SheetName.Separator, with the sheet name optionally wrapped in single
// quotes. The quoted form is the escape hatch for sheet names carrying
// a space or a reserved character.
//
// TrySplit never throws for malformed key shape — a null key does.
public static class QualifiedRef
{
    // True when `key` is a well-formed qualified reference; then `sheet`
    // is the sheet-name portion (unquoted) and `cellPart` the remainder
    // after the separator. Both out parameters null when false.
    public static bool TrySplit(string key, out string? sheet, out string? cellPart)
    {
        ArgumentNullException.ThrowIfNull(key);
        sheet = null;
        cellPart = null;

        // An empty key is malformed, not an error, so it returns false instead of throwing.
        if (key.Length == 0) return false;

        if (key[0] == '\'')
            return TrySplitQuoted(key, out sheet, out cellPart);

        // Unquoted form: split on the first `!`; both sides must be
        // non-empty.
        var bang = key.IndexOf(SheetName.Separator);
        // A leading `!` (empty sheet) or a trailing `!` (empty cell part) fails; only the first
        // `!` splits, so the cell part may itself hold `!`.
        if (bang <= 0 || bang == key.Length - 1) return false;
        sheet = key[..bang];
        cellPart = key[(bang + 1)..];
        return true;
    }

    private static bool TrySplitQuoted(string key, out string? sheet, out string? cellPart)
    {
        sheet = null;
        cellPart = null;
        var sb = new StringBuilder();
        var i = 1; // past the opening quote
        while (i < key.Length)
        {
            var c = key[i];
            if (c == '\'')
            {
                // `''` is an escaped single quote inside the name;
                // a bare `'` is the terminator — it must be followed by
                // `!` and at least one cell-ref character to count.
                if (i + 1 < key.Length && key[i + 1] == '\'')
                {
                    // Two quotes collapse to one, reversing the doubling done by SheetName.Quote.
                    sb.Append('\'');
                    i += 2;
                    continue;
                }
                if (i + 1 < key.Length && key[i + 1] == SheetName.Separator && i + 2 < key.Length)
                {
                    sheet = sb.ToString();
                    cellPart = key[(i + 2)..];
                    // `''!A1` is well-formed in shape but is refused, because an empty sheet name
                    // is not valid.
                    return sheet.Length > 0;
                }
                return false; // unterminated or empty cell ref
            }
            sb.Append(c);
            i++;
        }
        return false; // never saw the closing quote
    }
}
