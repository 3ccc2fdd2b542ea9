/*
 * Turns a sheet's evaluated cells into delimited text. The range overload walks a rectangle row by
 * row, asks the sheet for each cell's computed state, renders it as text and escapes it through
 * CsvFormat. The parameterless overload first sizes that rectangle from the cells the sheet yields
 * for persistence. CsvFormat also holds the tokenizer the importer uses, so a change to the
 * quoting rules affects both directions.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Spreadsheet.Recalc;

namespace Meldero.Engine.Spreadsheet.Persistence
{
    /// <summary>
    /// Serialises a <see cref="SheetModel"/> (or a sub-range of it) to RFC 4180 CSV, writing each
    /// cell's <b>evaluated value</b>.
    /// </summary>
    public static class CsvExporter
    {
        /// <summary>
        /// Both ends of the range are inclusive, and every row, including the last, ends with
        /// NewLine. Empty cells still emit their separator, so every row has the same field count.
        /// For A1:B2 holding 1 and a,b over an empty cell and TRUE, the output is 1,"a,b" CRLF
        /// ,TRUE CRLF.
        /// </summary>
        public static string Export(SheetModel sheet, CellRange range, CsvOptions? options = null)
        {
            ArgumentNullException.ThrowIfNull(sheet);
            var opts = options ?? CsvOptions.Default;
            var sb = new StringBuilder();
            for (int row = range.Start.Row; row <= range.End.Row; row++)
            {
                for (int col = range.Start.Column; col <= range.End.Column; col++)
                {
                    if (col > range.Start.Column) sb.Append(opts.Delimiter);
                    string cell = FormatCell(sheet, new CellAddress(col, row));
                    sb.Append(CsvFormat.EscapeField(cell, opts.Delimiter));
                }
                sb.Append(opts.NewLine);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Export the sheet's used range — the bounding box of every non-empty cell — or the
        /// empty string when the sheet holds no cells at all.
        /// </summary>
        public static string Export(SheetModel sheet, CsvOptions? options = null)
        {
            ArgumentNullException.ThrowIfNull(sheet);
            // The box always starts at A1, not at the first used cell. Cells at C2 and A5 give
            // A1:C5, so leading blank rows and columns are exported as empty fields.
            if (!TryGetUsedBounds(sheet, out int maxCol, out int maxRow))
            {
                return string.Empty;
            }
            var range = new CellRange(new CellAddress(1, 1), new CellAddress(maxCol, maxRow));
            return Export(sheet, range, options);
        }

        public static void ExportToFile(SheetModel sheet, string path, CsvOptions? options = null)
        {
            ArgumentNullException.ThrowIfNull(sheet);
            ArgumentException.ThrowIfNullOrEmpty(path);
            // An empty sheet writes an empty file, and File.WriteAllText replaces any existing
            // file.
            File.WriteAllText(path, Export(sheet, options));
        }

        // An evaluated Error carries no literal text; export its symbol (e.g. "#REF!").
        private static string FormatCell(SheetModel sheet, CellAddress address)
        {
            CellComputedState state = sheet.GetCellState(address);
            return state.IsError ? state.Error.Symbol : FormatValue(state.Value);
        }

        private static string FormatValue(Value value)
        {
            // Numbers use the invariant culture, so the decimal separator is a period on every
            // machine, and the BigInteger "R" format keeps every digit. A bag renders as [a, b],
            // with nested bags recursing through this method. Because that text contains commas,
            // EscapeField quotes it when the delimiter is a comma.
            return value.Kind switch
            {
                ValueKind.Missing => string.Empty,
                ValueKind.Decimal => value.AsDecimal.ToString(CultureInfo.InvariantCulture),
                ValueKind.BigInteger => value.AsBigInteger.ToString("R", CultureInfo.InvariantCulture),
                ValueKind.Rational => value.AsRational.ToString(),
                ValueKind.Text => value.AsText,
                ValueKind.Bool => value.AsBool ? "TRUE" : "FALSE",
                ValueKind.Bag => $"[{string.Join(", ", value.AsBag.Select(FormatValue))}]",
                _ => UnexpectedKind(value)
            };
        }

        private static string UnexpectedKind(Value value) => string.Empty;

        /// <summary>
        /// Keeps the largest column and row among the snapshot's cells. It returns false only when
        /// the snapshot is empty, and then both outputs stay 0.
        /// </summary>
        private static bool TryGetUsedBounds(SheetModel sheet, out int maxCol, out int maxRow)
        {
            maxCol = 0;
            maxRow = 0;
            bool any = false;
            foreach (SheetModel.PersistableCell cell in sheet.SnapshotForPersistence())
            {
                any = true;
                if (cell.Col > maxCol) maxCol = cell.Col;
                if (cell.Row > maxRow) maxRow = cell.Row;
            }
            return any;
        }
    }

    /// <summary>CSV formatting knobs (§6.1).</summary>
    public sealed class CsvOptions
    {
        /// <summary>Whether the first row of the data is a header row (skipped on import).</summary>
        public bool HasHeaderRow { get; init; }
        public char Delimiter { get; init; } = ',';
        public string NewLine { get; init; } = "\r\n";

        /// <summary>
        /// Shared instance used when a caller passes no options; the init-only properties keep it
        /// from being changed after construction.
        /// </summary>
        public static CsvOptions Default { get; } = new();
    }

    /// <summary>
    /// RFC 4180 CSV tokenising helpers shared by <see cref="CsvExporter"/> and
    /// <see cref="CsvImporter"/>.
    /// </summary>
    internal static class CsvFormat
    {
        /// <summary>
        /// Parse CSV <paramref name="text"/> into rows of fields per RFC 4180 (§6.1): quoted
        /// fields with internal commas/newlines, and <c>""</c> for a literal quote inside a
        /// quoted field.
        /// </summary>
        public static List<List<string>> Parse(string text, char delimiter)
        {
            // This is a character-by-character state machine. inQuotes decides whether delimiters
            // and line breaks count as data, while fieldDirty and fieldWasQuoted record whether
            // the current row has begun. For a,"b,c" CRLF CRLF d the result is [[a, b,c], [d]].
            var rows = new List<List<string>>();
            var field = new StringBuilder();
            var current = new List<string>();
            bool inQuotes = false;
            bool fieldWasQuoted = false;
            bool fieldDirty = false;

            int i = 0;
            while (i < text.Length)
            {
                char ch = text[i];
                if (inQuotes)
                {
                    if (ch == '"')
                    {
                        // Inside quotes, a doubled quote becomes one literal quote. Any other
                        // quote closes the quoted section, and later characters still append to
                        // the same field.
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            field.Append('"');
                            i += 2;
                            continue;
                        }
                        inQuotes = false;
                        i++;
                        continue;
                    }
                    field.Append(ch);
                    i++;
                    continue;
                }

                // A quote outside quotes opens a quoted section even in the middle of a field, so
                // ab"c" parses as abc.
                if (ch == '"')
                {
                    inQuotes = true;
                    fieldWasQuoted = true;
                    fieldDirty = true;
                    i++;
                    continue;
                }
                if (ch == delimiter)
                {
                    current.Add(field.ToString());
                    field.Clear();
                    fieldWasQuoted = false;
                    fieldDirty = true;
                    i++;
                    continue;
                }
                if (ch == '\r' || ch == '\n')
                {
                    // A line break with nothing yet in the row adds no row, so blank lines vanish.
                    // A line holding only delimiters still counts, because each delimiter sets
                    // fieldDirty.
                    bool rowHasContent = fieldDirty || fieldWasQuoted || field.Length > 0 || current.Count > 0;
                    if (rowHasContent)
                    {
                        current.Add(field.ToString());
                        field.Clear();
                        rows.Add(current);
                        current = new List<string>();
                    }
                    fieldWasQuoted = false;
                    fieldDirty = false;
                    // CRLF is consumed as one terminator, and a lone CR or LF also ends the row.
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i += 2;
                    else i++;
                    continue;
                }

                field.Append(ch);
                fieldDirty = true;
                fieldWasQuoted = true;
                i++;
            }

            // Text that does not end with a line break still yields its last row.
            if (fieldDirty || fieldWasQuoted || field.Length > 0 || current.Count > 0)
            {
                current.Add(field.ToString());
                rows.Add(current);
            }
            return rows;
        }

        /// <summary>Quote a field iff it contains the delimiter, a quote, or a newline.</summary>
        public static string EscapeField(string value, char delimiter)
        {
            // A value with none of these characters is written bare. Otherwise every quote is
            // doubled and the whole field wrapped, so He said "hi" becomes "He said ""hi""".
            if (value.IndexOf(delimiter) >= 0 || value.IndexOf('"') >= 0
                || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0)
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }
    }
}
