using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Engine.Leibniz;

/// <summary>
/// The sequence subsystem's error factory — the constructors it needs, as the
/// <see cref="EngineError"/>s every other subsystem already constructs by literal code. Kept
/// out of <see cref="SequenceRunner"/> so its statement branches construct an error by a named
/// verb rather than by code.
/// </summary>
public static class SequenceErrors
{
    /// <summary>
    /// Marks errors from the sequence subsystem, as distinct from the runner's source.
    /// </summary>
    public const string Source = "leibniz.sequence";
    public const string UnknownSequenceCode = "E1003-UNKNOWN-SEQUENCE";
    public const string ReservedKeywordCode = "E1005-RESERVED-KEYWORD";
    /// <summary>
    /// Same string as RunnerErrors.DomainError; arity and missing-return failures share the code
    /// with math domain errors.
    /// </summary>
    public const string DomainErrorCode = "E3006-DOMAIN-ERROR";
    public const string DepthLimitCode = "E4002-DEPTH-LIMIT";

    /// <summary><c>E1003</c> — a <c>PROCESS</c>/<c>RUN</c> named a sequence no host registry returned.</summary>
    public static EngineError UnknownSequence(string name) =>
        new(UnknownSequenceCode, ErrorSeverity.Error, new Dictionary<string, object?> { ["name"] = name }, Source);

    /// <summary>
    /// Carries only the name; callers choose where to raise E1005.
    /// </summary>
    public static EngineError ReservedName(string name) =>
        new(ReservedKeywordCode, ErrorSeverity.Error, new Dictionary<string, object?> { ["name"] = name }, Source);

    /// <summary><c>E3006</c> — a call whose arguments do not fit the sequence's declared parameters.</summary>
    public static EngineError Arity(string name, string detail) =>
        new(DomainErrorCode, ErrorSeverity.Error, new Dictionary<string, object?> { ["function"] = name, ["input"] = detail }, Source);

    /// <summary>
    /// Reuses the function/input detail shape of Arity, so hosts read both with the same keys.
    /// </summary>
    public static EngineError NoReturn(string name) =>
        new(DomainErrorCode, ErrorSeverity.Error,
            new Dictionary<string, object?> { ["function"] = name, ["input"] = "the sequence completed without a RETURN; a sequence used as a function must RETURN a value" }, Source);

    /// <summary><c>E4002</c> — recursion accumulates a .NET stack frame per invocation, which is
    /// exactly what the limit guards.</summary>
    public static EngineError DepthLimit(int depth, int limit) =>
        new(DepthLimitCode, ErrorSeverity.Error, new Dictionary<string, object?> { ["depth"] = depth, ["limit"] = limit }, Source);
}
