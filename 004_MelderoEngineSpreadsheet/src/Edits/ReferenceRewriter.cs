using Meldero.Engine.Spreadsheet.Formula;
using Meldero.Engine.Spreadsheet.Model;

namespace Meldero.Engine.Spreadsheet.Edits;

/// <summary>
/// Rewrites the cell and range references in a formula body when a structural edit moves
/// or invalidates the cells they point at.
/// </summary>
/// <remarks>
/// Three mechanics, all token-driven over Meldero's own <c>FormulaTokenizer</c> so
/// punctuation-named accessors (<c>#n# .#a1#</c>) and name-referenced functions are
/// never misread as identifiers or calls:
/// <list type="bullet">
/// <item><description>
/// <b>Relative-reference tracking.</b> Each A1 reference carries a column-absolute flag
/// (<c>$A1</c>) and a row-absolute flag (<c>$A$1</c>). A copy/paste offset shifts only
/// the un-anchored axes.
/// </description></item>
/// <item><description>
/// <b>Structural rewrites.</b> Row/column insert/delete shift references at or past the
/// edit boundary and invalidate references in a deleted band.
/// </description></item>
/// <item><description>
/// <b>Qualified references.</b> A <c>FormulaTokenKind.QualifiedCellRef</c> or
/// <c>FormulaTokenKind.QualifiedRange</c> token whose sheet part names the current
/// sheet (case-insensitively) has its inner reference rewritten like an unqualified one
/// and keeps its sheet part; every other qualified token, including references
/// qualified with a different sheet, passes through verbatim. The current sheet is the
/// name <see cref="RewriteBody"/> is given.
/// </description></item>
/// </list>
/// </remarks>
internal static class ReferenceRewriter
{
    /// <summary>
    /// Maps one parsed endpoint to its rewritten form. Every structural edit and copy offset is
    /// expressed as one of these.
    /// </summary>
    internal delegate RewriteResult TransformCell(CellAddress address);

    /// <summary>
    /// The rewrite of a single address, plus whether the address sat in a
    /// deleted band (whole-range edits clamp the surviving endpoint to the band edge
    /// rather than reporting <c>#REF!</c> per endpoint).
    /// </summary>
    internal readonly struct RewriteResult
    {
        private RewriteResult(CellAddress address, bool isRef, bool inDeletedBand)
        {
            this.Address = address;
            this.IsReferenceError = isRef;
            this.IsInDeletedBand = inDeletedBand;
        }

        public CellAddress Address
        {
            get;
        }

        public bool IsReferenceError
        {
            get;
        }

        public bool IsInDeletedBand
        {
            get;
        }

        public static RewriteResult Ok(CellAddress address) =>
            new(address, isRef: false, inDeletedBand: false);

        public static RewriteResult InDeletedBand(CellAddress clampEdge) =>
            new(clampEdge, isRef: false, inDeletedBand: true);

        /// <summary>
        /// Dead carries a default address, so callers must test IsReferenceError before reading
        /// Address.
        /// </summary>
        public static RewriteResult Dead { get; } = new(default, isRef: true, inDeletedBand: false);
    }

    /// <summary>
    /// Applies <paramref name="transform"/> to every cell and range reference found in
    /// <paramref name="body"/>, preserving the rest of the source text. A body that does
    /// not tokenize is returned verbatim. <paramref name="currentSheetName"/> names the sheet
    /// the body belongs to; when null, sheet-qualified references pass through verbatim.
    /// </summary>
    public static string RewriteBody(string body, TransformCell transform, string? currentSheetName = null, bool rewriteRanges = true)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(transform);

        List<FormulaToken> tokens;
        try
        {
            // Rewriting is driven by tokens, so a reference-shaped string inside text or an
            // accessor is never changed.
            tokens = new FormulaTokenizer(body).Tokenize();
        }
        catch (FormulaLexException)
        {
            // The lexer could not tokenize the body: return it verbatim.
            return body;
        }

        var sb = new System.Text.StringBuilder(body.Length);
        int cursor = 0;

        foreach (FormulaToken token in tokens)
        {
            // A null replacement leaves the token's source text in place. Only reference tokens
            // are spliced; everything between them is copied verbatim, whitespace included.
            string? replacement = RewriteToken(token, transform, currentSheetName, rewriteRanges);
            if (replacement is null)
            {
                continue;
            }

            // token.Position indexes into the source body.
            if (token.Position > cursor)
            {
                _ = sb.Append(body, cursor, token.Position - cursor);
            }
            _ = sb.Append(replacement);
            cursor = token.End; // exclusive end
        }

        if (cursor < body.Length)
        {
            _ = sb.Append(body, cursor, body.Length - cursor);
        }

        return sb.ToString();
    }

    private static string? RewriteToken(FormulaToken token, TransformCell transform, string? currentSheetName, bool rewriteRanges) =>
        token.Kind switch
        {
            FormulaTokenKind.Range or FormulaTokenKind.QualifiedRange when !rewriteRanges => null,
            FormulaTokenKind.CellRef => RewriteCellToken(token.Text, transform),
            FormulaTokenKind.Range => RewriteRangeToken(token.Text, transform),
            FormulaTokenKind.QualifiedCellRef or FormulaTokenKind.QualifiedRange
                => RewriteQualifiedToken(token, transform, currentSheetName),
            _ => null,
        };

    /// <summary>
    /// Rewrites a sheet-qualified cell or range token that names the current sheet,
    /// keeping its sheet part; tokens on other sheets (and every token when no current
    /// sheet is supplied) return null, i.e. pass through verbatim.
    /// </summary>
    private static string? RewriteQualifiedToken(FormulaToken token, TransformCell transform, string? currentSheetName)
    {
        if (currentSheetName is null)
        {
            return null;
        }
        if (!QualifiedRef.TrySplit(token.Text, out string sheetPart, out string refPart))
        {
            return null;
        }
        // A match is case-insensitive, but the original spelling of the sheet part is kept in the
        // output.
        if (!SheetName.Comparer.Equals(sheetPart, currentSheetName))
        {
            return null; // a reference to some other sheet's cells, untouched
        }

        string rewrittenPart = token.Kind == FormulaTokenKind.QualifiedCellRef
            ? RewriteCellToken(refPart, transform)
            : RewriteRangeToken(refPart, transform);
        // A dead inner reference drops its sheet qualifier, leaving a bare #REF! token.
        if (rewrittenPart == "#REF!")
        {
            return "#REF!"; // deleted: the whole reference is dead
        }
        // The sheet part is quoted again on output, so a name that needs quoting stays parseable.
        return SheetName.Quote(sheetPart) + '!' + rewrittenPart;
    }

    private static string RewriteCellToken(string refText, TransformCell transform)
    {
        CellAddress parsed = CellAddress.Parse(refText);
        RewriteResult result = transform(parsed);
        if (result.IsReferenceError || result.IsInDeletedBand)
        {
            // A single cell reference inside a deleted band is itself deleted; the band
            // clamp only applies to two-endpoint ranges, where the surviving end is
            // still meaningful.
            return "#REF!";
        }
        return result.Address.ToA1();
    }

    private static string RewriteRangeToken(string rangeText, TransformCell transform)
    {
        CellRange range = CellRange.Parse(rangeText);

        RewriteResult start = transform(range.Start);
        RewriteResult end = transform(range.End);

        // Either endpoint dead: the whole range is dead.
        if (start.IsReferenceError || end.IsReferenceError)
        {
            return "#REF!";
        }

        // A range with only one endpoint in the band survives, trimmed to the band edge. Only when
        // both endpoints fall inside is the range deleted. For example, deleting rows 2..3 turns
        // B2:B3 into #REF!.
        if (start.IsInDeletedBand && end.IsInDeletedBand)
        {
            return "#REF!";
        }

        CellAddress s = start.Address;
        CellAddress e = end.Address;
        if (end.IsInDeletedBand)
        {
            // An end endpoint in the band steps back to the last surviving row or column before it.
            RewriteResult above = e.Row > 1
                ? transform(new CellAddress(e.Column, e.Row - 1, e.ColumnAbsolute, e.RowAbsolute))
                : RewriteResult.Dead;
            e = !above.IsReferenceError && !above.IsInDeletedBand
                ? above.Address
                : new CellAddress(e.Column - 1, e.Row, e.ColumnAbsolute, e.RowAbsolute);
        }

        // The surviving endpoints form the rewritten range.
        var rewrittenRange = new CellRange(s, e);
        return rewrittenRange.ToA1();
    }

    // --- Named transform factories ---

    public static TransformCell Offset(int deltaCol, int deltaRow, int maxColumn, int maxRow) =>
        address =>
        {
            // Absolute axes stay fixed when copied. For example, copying $A1 with an offset of
            // (+2,+3) gives $A4.
            int col = address.ColumnAbsolute ? address.Column : address.Column + deltaCol;
            int row = address.RowAbsolute ? address.Row : address.Row + deltaRow;

            // A copy that moves a reference off the sheet kills it instead of clamping it. For
            // example, copying A1 with deltaRow -1 gives #REF!.
            if (col < 1 || col > maxColumn || row < 1 || row > maxRow)
            {
                return RewriteResult.Dead;
            }
            return RewriteResult.Ok(new CellAddress(col, row, address.ColumnAbsolute, address.RowAbsolute));
        };

    public static TransformCell InsertRows(int at, int count, int maxColumn, int maxRow) =>
        InsertAlong(Axis.Row, at, count, maxColumn, maxRow);

    public static TransformCell InsertColumns(int at, int count, int maxColumn, int maxRow) =>
        InsertAlong(Axis.Column, at, count, maxColumn, maxRow);

    public static TransformCell DeleteRows(int at, int count, int maxColumn, int maxRow) =>
        DeleteAlong(Axis.Row, at, count, maxColumn, maxRow);

    public static TransformCell DeleteColumns(int at, int count, int maxColumn, int maxRow) =>
        DeleteAlong(Axis.Column, at, count, maxColumn, maxRow);

    private enum Axis
    {
        Column,
        Row,
    }

    private static TransformCell InsertAlong(Axis axis, int at, int count, int maxColumn, int maxRow) =>
        address =>
        {
            // Cells at or past the inserted band shift by `count`; cells before the band
            // are unaltered. Absolute flags have no effect on insert and are kept.
            int col = address.Column;
            int row = address.Row;

            if (axis == Axis.Row)
            {
                // A reference exactly at `at` moves down as well. For example, inserting 2 rows at
                // 3 turns A3 into A5 and leaves A2 unchanged.
                if (row >= at)
                {
                    row += count;
                }
            }
            else
            {
                if (col >= at)
                {
                    col += count;
                }
            }

            // An insert that pushes a reference past the sheet's extent is dead.
            if (col < 1 || col > maxColumn || row < 1 || row > maxRow)
            {
                return RewriteResult.Dead;
            }
            return RewriteResult.Ok(new CellAddress(col, row, address.ColumnAbsolute, address.RowAbsolute));
        };

    private static TransformCell DeleteAlong(Axis axis, int at, int count, int maxColumn, int maxRow)
    {
        // The band is inclusive. For example, at=2 and count=2 cover rows 2..3, so bandEnd is 3.
        int bandEnd = at + count - 1;

        return address =>
        {
            int axisCoord = axis == Axis.Row ? address.Row : address.Column;

            // Reference inside the deleted band: the coordinate is clamped to the band's
            // start and flagged, so a lone reference becomes #REF! while a range with a
            // surviving endpoint keeps its share (deleting rows 2..3 turns B3:B5 into
            // B2:B3). Absolute flags on the endpoint are kept.
            if (axisCoord >= at && axisCoord <= bandEnd)
            {
                int col = address.Column;
                int row = address.Row;
                if (axis == Axis.Row)
                {
                    row = at;
                }
                else
                {
                    col = at;
                }

                // The clamp row or column is `at`, which can exceed the sheet extent when the band
                // starts past the edge. That case is reported as dead rather than in-band.
                if (col < 1 || col > maxColumn || row < 1 || row > maxRow)
                {
                    return RewriteResult.Dead;
                }
                return RewriteResult.InDeletedBand(new CellAddress(col, row, address.ColumnAbsolute, address.RowAbsolute));
            }

            // Past the band: shift back by `count`. Flags preserved on the
            // shifted coordinate.
            int shiftedCol = address.Column;
            int shiftedRow = address.Row;
            if (axis == Axis.Row)
            {
                // The shift applies only to coordinates past bandEnd; those before `at` stay the
                // same. For example, deleting rows 2..3 turns A5 into A3 and leaves A1 unchanged.
                if (shiftedRow > bandEnd)
                {
                    shiftedRow -= count;
                }
            }
            else
            {
                if (shiftedCol > bandEnd)
                {
                    shiftedCol -= count;
                }
            }

            // Bounds-check the resulting endpoint against the sheet's extent.
            if (shiftedCol < 1 || shiftedCol > maxColumn || shiftedRow < 1 || shiftedRow > maxRow)
            {
                return RewriteResult.Dead;
            }
            return RewriteResult.Ok(new CellAddress(shiftedCol, shiftedRow, address.ColumnAbsolute, address.RowAbsolute));
        };
    }
}
