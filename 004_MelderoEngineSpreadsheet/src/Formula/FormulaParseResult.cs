/*
 * Carries the outcome of one formula parse. On success it holds an IR expression and the distinct
 * cell, range and cross-sheet references the formula mentions. On failure it holds a single error
 * and every list is empty. Instances come only from the two internal factories, so whether a
 * result succeeded depends solely on whether Error is null.
 */
using System.Collections.Generic;

using System.Linq;

using Meldero.Engine.Leibniz.Ir;

using Meldero.Engine.Spreadsheet.Model;

namespace Meldero.Engine.Spreadsheet.Formula;

public sealed class FormulaParseResult
{
    private FormulaParseResult(
        IrExpression? expression,
        IReadOnlyList<CellAddress> cells,
        IReadOnlyList<CellRange> ranges,
        IReadOnlyList<QualifiedCellReference> qualifiedCells,
        IReadOnlyList<QualifiedRangeReference> qualifiedRanges,
        bool hasReferenceError,
        FormulaParseError? error)
    {
        this.Expression = expression;
        this.Cells = cells;
        this.Ranges = ranges;
        this.QualifiedCells = qualifiedCells;
        this.QualifiedRanges = qualifiedRanges;
        this.HasReferenceError = hasReferenceError;
        this.Error = error;
    }

    /// <summary>
    /// A result that met a #REF! token still counts as a success here, so callers must also check
    /// HasReferenceError.
    /// </summary>
    public bool IsSuccess => this.Error == null;

    public IrExpression? Expression { get; }

    public IReadOnlyList<CellAddress> Cells { get; }

    public IReadOnlyList<CellRange> Ranges { get; }

    public IReadOnlyList<QualifiedCellReference> QualifiedCells { get; }

    public IReadOnlyList<QualifiedRangeReference> QualifiedRanges { get; }

    public bool HasReferenceError { get; }

    public FormulaParseError? Error { get; }

    internal static FormulaParseResult Success(
        IrExpression expression,
        IReadOnlyList<CellAddress> cells,
        IReadOnlyList<CellRange> ranges,
        IReadOnlyList<QualifiedCellReference> qualifiedCells,
        IReadOnlyList<QualifiedRangeReference> qualifiedRanges,
        bool hasReferenceError)
    {
        // ToArray copies each list, so later changes to the caller's working lists do not show
        // through this result.
        return new FormulaParseResult(
            expression,
            cells.ToArray(),
            ranges.ToArray(),
            qualifiedCells.ToArray(),
            qualifiedRanges.ToArray(),
            hasReferenceError,
            null);
    }

    internal static FormulaParseResult Failure(FormulaParseError error)
    {
        // Failure uses empty arrays rather than null, so callers can enumerate the reference lists
        // on either path without null checks.
        return new FormulaParseResult(
            null,
            System.Array.Empty<CellAddress>(),
            System.Array.Empty<CellRange>(),
            System.Array.Empty<QualifiedCellReference>(),
            System.Array.Empty<QualifiedRangeReference>(),
            false,
            error);
    }
}
