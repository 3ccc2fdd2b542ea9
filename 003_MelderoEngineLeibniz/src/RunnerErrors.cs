using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Engine.Leibniz;

/// <summary>
/// The typed-IR evaluator's error factory — the §5 constructors it needs, pinned to their
/// <c>api-spec.md</c> code strings. Kept out of the evaluator so its branches construct an
/// <see cref="EngineError"/> by a named verb rather than by a literal code.
/// </summary>
internal static class RunnerErrors
{
    /// <summary>
    /// Marks errors raised by the runner; SequenceErrors uses its own source so the two subsystems
    /// stay distinguishable.
    /// </summary>
    public const string Source = "leibniz.runner";

    // The literal codes pinned in the api spec §5, duplicated rather than referenced from a
    // shared registry so a registry edit cannot silently change the wire contract.
    public const string UseBeforeAssignmentCode = "E1001-USE-BEFORE-ASSIGNMENT";
    /// <summary>
    /// These strings are wire contract; changing one changes what hosts match on.
    /// </summary>
    public const string UnknownFunctionCode = "E1002-UNKNOWN-FUNCTION";
    public const string CrossDomainCoercion = "E2001-CROSS-DOMAIN-COERCION";
    public const string DivByZero = "E3005-DIV-BY-ZERO";
    public const string DomainError = "E3006-DOMAIN-ERROR";
    public const string DimensionMismatch = "E7001-DIMENSION-MISMATCH";
    public const string IndexOutOfRange = "E7006-INDEX-OUT-OF-RANGE";
    public const string KeyNotFound = "E7007-KEY-NOT-FOUND";
    /// <summary>
    /// The code is E4003 even though the constant sits among other families; SequenceFunctionSource
    /// also reuses it.
    /// </summary>
    public const string Cancelled = "E4003-CANCELLED";
    public const string MalformedIr = "E9003-MALFORMED-IR";
    public const string Internal = "E4004-INTERNAL";

    /// <summary><c>E1001</c>.</summary>
    public static EngineError UseBeforeAssignment(string name) =>
        new(UseBeforeAssignmentCode, ErrorSeverity.Error, new Dictionary<string, object?>
        {
            ["name"] = name, ["suggestion"] = name,
        }, Source);

    /// <summary><c>E1002</c>.</summary>
    public static EngineError UnknownFunction(string name) =>
        new(UnknownFunctionCode, ErrorSeverity.Error, new Dictionary<string, object?>
        {
            ["name"] = name, ["suggestion"] = name,
        }, Source);

    /// <summary><c>E2001</c>, naming the operator and both operand kinds.</summary>
    public static EngineError CrossDomain(string op, ValueKind left, ValueKind right) =>
        new(CrossDomainCoercion, ErrorSeverity.Error, new Dictionary<string, object?>
        {
            ["op"] = op, ["leftType"] = left.ToString(), ["rightType"] = right.ToString(),
        }, Source);

    /// <summary>A divide whose divisor is zero: the engine's <c>E3005</c> error.</summary>
    public static EngineError DivideByZero(string expression) =>
        new(DivByZero, ErrorSeverity.Error, new Dictionary<string, object?> { ["expression"] = expression }, Source);

    /// <summary><c>E3006</c>, for an out-of-domain argument.</summary>
    public static EngineError Domain(string function, string input) =>
        new(DomainError, ErrorSeverity.Error, new Dictionary<string, object?> { ["function"] = function, ["input"] = input }, Source);

    /// <summary><c>E7001</c>.</summary>
    public static EngineError Dimension(string detail) =>
        new(DimensionMismatch, ErrorSeverity.Error, new Dictionary<string, object?> { ["detail"] = detail }, Source);

    /// <summary><c>E7006</c>.</summary>
    public static EngineError IndexRange(int index, int length) =>
        new(IndexOutOfRange, ErrorSeverity.Error, new Dictionary<string, object?>
        {
            ["index"] = index,
            ["kind"] = nameof(ValueKind.Bag),
            ["length"] = length,
        }, Source);

    /// <summary><c>E7007</c>.</summary>
    public static EngineError KeyMissing(string key) =>
        new(KeyNotFound, ErrorSeverity.Error, new Dictionary<string, object?> { ["key"] = key }, Source);

    /// <summary><c>E4003</c>.</summary>
    public static EngineError CancelledError() =>
        new(Cancelled, ErrorSeverity.Error, Source);

    /// <summary><c>E9003</c>, wrapping the decode problem's own reason verbatim.</summary>
    public static EngineError Malformed(string reason) =>
        new(MalformedIr, ErrorSeverity.Error, new Dictionary<string, object?> { ["reason"] = reason }, Source);
}
