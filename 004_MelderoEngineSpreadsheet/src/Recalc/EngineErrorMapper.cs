using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.Formula;
using Meldero.Engine.Spreadsheet.Model;

namespace Meldero.Engine.Spreadsheet.Recalc;

/// <summary>
/// Translation layer between the engine's domain error taxonomy and Meldero's cell-error
/// surface: lifts an engine <see cref="EngineError"/> coming out of evaluation into a
/// cell error, and lowers a cell error back into an <see cref="EngineError"/> where a caller
/// needs the engine's vocabulary. The mapping is total; both directions are defined for
/// every code. Internal to the recalc layer: the host extension points speak in cell
/// errors, not engine errors.
/// </summary>
internal static class EngineErrorMapper
{
    /// <summary>
    /// Builds the cell-error detail from at most one slot, taken in a fixed priority order: detail,
    /// input, expression, name, function. The first slot that is present wins even when its value
    /// is null. A null value then leaves the detail as the bare code.
    /// </summary>
    private static string BuildDetail(EngineError error)
    {
        string? detail = null;
        if (error.Slots.TryGetValue("detail", out object? rawDetail))
        {
            detail = rawDetail?.ToString();
        }
        else if (error.Slots.TryGetValue("input", out object? rawInput))
        {
            detail = rawInput?.ToString();
        }
        else if (error.Slots.TryGetValue("expression", out object? rawExpression))
        {
            detail = rawExpression?.ToString();
        }
        else if (error.Slots.TryGetValue("name", out object? rawName))
        {
            detail = rawName?.ToString();
        }
        else if (error.Slots.TryGetValue("function", out object? rawFunction))
        {
            detail = rawFunction?.ToString();
        }

        // With no usable slot the detail is just the code, for example "E3005-DIV-BY-ZERO".
        // Otherwise it is code and value, as in "E1002-UNKNOWN-FUNCTION: FOO".
        return detail is null ? error.Code : $"{error.Code}: {detail}";
    }
    /// <summary>
    /// Classifies an engine error code into the cell-error taxonomy. Sequence and vector
    /// errors map onto the spreadsheet's own keys (<c>S3001-*</c>, <c>S3002-*</c>), which
    /// belong to no engine domain. Every other code falls into
    /// <see cref="CellErrorCode.Value"/>, with the kernel's small, stable vocabulary of
    /// divide-by-zero, name, and parse-class errors mapped exactly.
    /// </summary>
    private static CellErrorCode ClassifyCode(EngineError error) => error.Code switch
    {
        "S3001-EMPTY-AGGREGATE" => CellErrorCode.Empty,
        "S3002-MALFORMED-RANGE" => CellErrorCode.Range,
        "E3005-DIV-BY-ZERO" => CellErrorCode.DivideByZero,
        "E1002-UNKNOWN-FUNCTION" or
            "E1005-RESERVED-KEYWORD" or
            "E1003-UNKNOWN-SEQUENCE" or
            "E1006-PARSE-ERROR" or
            "E1004-MALFORMED-LITERAL" or
            "E1001-USE-BEFORE-ASSIGNMENT" => CellErrorCode.Name,
        "E3001-INT-OVERFLOW" or
            "E3002-DECIMAL-OVERFLOW" or
            "E3003-REAL-INVALID-INF" or
            "E3004-REAL-INVALID-NAN" or
            "E3007-NEGATIVE-IN-REAL-CONTEXT" => CellErrorCode.Number,
        "E7006-INDEX-OUT-OF-RANGE" => CellErrorCode.Reference,
        "E6001-CIRCULAR-REFERENCE" => CellErrorCode.Cycle,
        "E7007-KEY-NOT-FOUND" => CellErrorCode.NotAvailable,
        _ => CellErrorCode.Value,
    };

    /// <summary>
    /// Maps an engine error onto a cell error: classifies the code, carries the engine's
    /// human-readable message, and surfaces the code plus a recoverable detail (the code
    /// alone when the slot bag carries no detail, so nothing is lost) into the cell
    /// error's <see cref="CellError.Detail"/>. Never null: every engine error code has a
    /// mapping.
    /// </summary>
    public static CellError Map(EngineError error)
    {
        ArgumentNullException.ThrowIfNull(error);

        // The severity and source of the engine error play no part here. Only the code picks the
        // category, and any code not listed becomes Value.
        CellErrorCode code = ClassifyCode(error);
        string detail = BuildDetail(error);
        return CellError.Of(code, detail: detail);
    }

    /// <summary>
    /// Lowers a cell error into the engine's error vocabulary: the inverse of
    /// <see cref="Map"/>. The engine code and a guardian-visible detail come from the
    /// cell error's code; the cell's symbol and root coordinate ride along as slots so
    /// the round trip back through <see cref="Map"/> recovers the same error code. Never
    /// null: every cell error code has a mapping.
    /// </summary>
    public static EngineError ToEngineError(CellError cellError)
    {
        // NotAvailable is also handled by the branch below, so the "E7007" fallback in
        // EngineCodeFor is never reached for it.
        ArgumentNullException.ThrowIfNull(cellError);

        // NotAvailable has no dedicated engine code; it shares the engine key-not-found
        // code, which round-trips back through Map to NotAvailable.
        string code = cellError.Code == CellErrorCode.NotAvailable
            ? "E7007-KEY-NOT-FOUND"
            : EngineCodeFor(cellError.Code);
        // The detail slot comes first in BuildDetail's priority order. A later Map therefore
        // surfaces this cell's detail, or its message when the detail is null, rather than the
        // symbol.
        Dictionary<string, object?> slots = new()
        {
            ["symbol"] = cellError.Symbol,
            ["detail"] = cellError.Detail ?? cellError.Message,
        };
        // The root coordinate is recorded only when the cell error carries one. It is stored as A1
        // text, not as a CellAddress.
        if (cellError.RootCell is CellAddress root)
        {
            slots["rootCell"] = root.ToA1();
        }

        // The round trip keeps the category but not always the exact original code. For example,
        // "E1006-PARSE-ERROR" comes back as "E1002-UNKNOWN-FUNCTION", and both classify as Name.
        return new EngineError(code, ErrorSeverity.Error, slots, "spreadsheet.cell");
    }

    /// <summary>
    /// The reverse of <see cref="ClassifyCode"/> for cell errors that originated in
    /// Meldero itself (parse failures, cycles, name lookups): the canonical engine
    /// code each carries.
    /// </summary>
    private static string EngineCodeFor(CellErrorCode code) => code switch
    {
        CellErrorCode.DivideByZero => "E3005-DIV-BY-ZERO",
        CellErrorCode.Name => "E1002-UNKNOWN-FUNCTION",
        CellErrorCode.Value => "E3006-DOMAIN-ERROR",
        CellErrorCode.Reference => "E7006-INDEX-OUT-OF-RANGE",
        CellErrorCode.Number => "E3007-NEGATIVE-IN-REAL-CONTEXT",
        CellErrorCode.Range => "S3002-MALFORMED-RANGE",
        CellErrorCode.Empty => "S3001-EMPTY-AGGREGATE",
        CellErrorCode.Cycle => "E6001-CIRCULAR-REFERENCE",
        _ => "E3006-DOMAIN-ERROR",
    };
}
