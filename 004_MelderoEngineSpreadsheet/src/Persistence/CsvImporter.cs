using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Spreadsheet.Recalc;

namespace Meldero.Engine.Spreadsheet.Persistence
{
    /// <summary>
    /// Imports RFC 4180 CSV into a sheet (§6.1): each non-empty field becomes a constant cell
    /// holding the parsed literal, or the field's text when it is not a literal. Bulk import
    /// recalculates once.
    /// </summary>
    public static class CsvImporter
    {
        /// <returns>The number of non-empty cells written.</returns>
        public static int Import(SheetModel sheet, string csv, CsvOptions? options = null,
            CellAddress? anchor = null)
        {
            ArgumentNullException.ThrowIfNull(sheet);
            ArgumentNullException.ThrowIfNull(csv);
            var opts = options ?? CsvOptions.Default;
            CellAddress origin = anchor ?? new CellAddress(1, 1);

            List<List<string>> rows = CsvFormat.Parse(csv, opts.Delimiter);
            // The header row is dropped, and the remaining rows shift up so that the first data
            // row lands on the anchor row.
            int firstDataRow = opts.HasHeaderRow ? 1 : 0;

            int written = 0;
            // Automatic recalculation is turned off so each write does not trigger a recalc. The
            // finally block restores the caller's setting even if a write throws, and one
            // Recalculate then runs after all writes.
            bool previousAutoRecalc = sheet.AutoRecalc;
            sheet.AutoRecalc = false;
            try
            {
                for (int r = firstDataRow; r < rows.Count; r++)
                {
                    List<string> fields = rows[r];
                    int targetRow = origin.Row + (r - firstDataRow);
                    // Rows and columns past the sheet's size are dropped without error. Breaking
                    // is enough because later indices only lie farther out.
                    if (targetRow > sheet.Rows) break;
                    for (int c = 0; c < fields.Count; c++)
                    {
                        int targetCol = origin.Column + c;
                        if (targetCol > sheet.Columns) break;
                        string field = fields[c];
                        // An empty field leaves the target cell as it was and is not counted in
                        // the return value.
                        if (field.Length == 0) continue;

                        var address = new CellAddress(targetCol, targetRow);
                        sheet.SetCellConstant(address, ParseField(field));
                        written++;
                    }
                }
            }
            finally
            {
                sheet.AutoRecalc = previousAutoRecalc;
            }
            // This runs only when every write succeeded, and after the flag is restored.
            sheet.Recalculate();
            return written;
        }

        /// <summary>
        /// Parse one CSV field into a literal <see cref="Value"/>, falling back to text.
        /// </summary>
        private static Value ParseField(string field)
        {
            // A field is tried as a literal first. Anything that does not parse as one is kept as
            // text.
            if (LiteralParser.TryParseLiteral(field, out Value parsed, out _))
            {
                return parsed;
            }
            return Value.Text(field);
        }
    }
}
