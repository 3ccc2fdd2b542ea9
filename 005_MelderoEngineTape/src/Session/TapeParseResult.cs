namespace Meldero.Engine.Tape.Session;

using System.Collections.Generic;
using Meldero.Engine.Leibniz.Ir;

/// <summary>
/// Result of parsing one Input/Annotation line. May be a bare expression,
/// an assignment, a rule-parse, or a rule-check. Parse errors are returned
/// as Failed.
///
/// <para>
/// Rules are split from checks at parse time because their internal shapes
/// differ enough that conflating them would obscure the dispatch in
/// <see cref="TapeSession.SubmitInput(string, EntryKind)"/>:
/// </para>
///
/// <list type="bullet">
///   <item>
///     <b>Rule-parse</b> ("if X then Y"): carries the condition and the action
///     body as separate IR trees so the reducer can decide. Wrapped in
///     <see cref="TapeRuleParse"/>.
///   </item>
///   <item>
///     <b>Rule-check</b> ("&lt;rule&gt; check"): carries no expression; the
///     <see cref="CheckRuleName"/> string is enough to dispatch.
///   </item>
///   <item>
///     <b>Bare check</b> ("check"): no rule name, no condition; just an
///     "evaluate every rule and report satisfied/not" trigger.
///   </item>
/// </list>
/// </summary>
public sealed class TapeParseResult
{
    /// <summary>
    /// The constructor is private, so every instance comes from one of the four factories below.
    /// This keeps the combination of populated fields consistent for each kind of line.
    /// </summary>
    private TapeParseResult(
        bool success,
        IrExpression expression,
        IReadOnlyList<string> dependencies,
        string assignmentTarget,
        TapeRuleParse rule,
        string checkRuleName,
        bool isBareCheck,
        string errorMessage)
    {
        Success = success;
        Expression = expression;
        Dependencies = dependencies;
        AssignmentTarget = assignmentTarget;
        Rule = rule;
        CheckRuleName = checkRuleName;
        IsBareCheck = isBareCheck;
        ErrorMessage = errorMessage;
    }

    /// <summary>
    /// False only for results built by Error. Every other factory sets this to true.
    /// </summary>
    public bool Success { get; }

    /// <summary>
    /// The canonicalised expression to hand to BuildContext (or evaluate, for
    /// bare checks). Null on Failed and on rule-parse / check entries — the
    /// reducer / evaluator will use <see cref="Rule"/> / <see cref="CheckRuleName"/>
    /// instead.
    /// </summary>
    public IrExpression Expression { get; }

    /// <summary>
    /// Free variable names referenced by <see cref="Expression"/> (or, for
    /// rule-parses, the union of the condition and action dependencies).
    /// </summary>
    public IReadOnlyList<string> Dependencies { get; }

    /// <summary>
    /// Set when the line was an assignment ("x = expression"). The TapeSession
    /// will register <see cref="AssignmentTarget"/> as a model symbol when
    /// building the entry's BuildContext.
    /// </summary>
    public string AssignmentTarget { get; }

    /// <summary>
    /// Non-null when this result represents a rule-parse step. Carries the
    /// condition (boolean IR) and the action body (where-block decls followed
    /// by then-side statements). The reducer evaluates the condition against
    /// current symbol bindings and either applies the action (true) or leaves
    /// state unchanged (false) (Phase R6 — H25 / H26).
    /// </summary>
    public TapeRuleParse Rule { get; }

    /// <summary>
    /// Non-null when this result is a named user-invoked ESolve-style check
    /// ("&lt;rule&gt; check" — that one rule's condition is reported as a
    /// boolean). A bare "check" (no rule name, every rule reports raw
    /// satisfied/not) leaves this null and sets <see cref="IsBareCheck"/>.
    /// At most one of <see cref="Rule"/> or (<see cref="CheckRuleName"/> non-null /
    /// <see cref="IsBareCheck"/> true) should be populated.
    /// </summary>
    public string CheckRuleName { get; }

    /// <summary>
    /// True for the bare "check" trigger (no rule name). False for the
    /// named "&lt;rule&gt; check" form, which is synonymous with
    /// "&lt;rule&gt; reduce" (H30 / R12 widening).
    /// </summary>
    public bool IsBareCheck { get; }

    /// <summary>
    /// Non-null only on results from Error. The successful factories pass null.
    /// </summary>
    public string ErrorMessage { get; }

    /// <summary>
    /// AssignmentTarget defaults to null, which makes this a bare expression. Passing a name turns
    /// the line into an assignment of that name.
    /// </summary>
    public static TapeParseResult Ok(IrExpression expression, IReadOnlyList<string> dependencies, string assignmentTarget = null)
    {
        return new TapeParseResult(true, expression, dependencies, assignmentTarget, null, null, false, null);
    }

    public static TapeParseResult RuleParse(TapeRuleParse rule)
    {
        // Dependencies is an empty array rather than null here. The rule's own dependency lists
        // live on TapeRuleParse.
        return new TapeParseResult(true, null, System.Array.Empty<string>(), null, rule, null, false, null);
    }

    /// <summary>
    /// Build a check-trigger TapeParseResult. Pass <c>null</c> for
    /// <paramref name="ruleName"/> when the line was a bare "check"
    /// (and the <see cref="IsBareCheck"/> flag will be set). Pass a
    /// non-empty rule name when the line was "&lt;rule&gt; check"
    /// (H30 / R12 widening).
    /// </summary>
    public static TapeParseResult Check(string ruleName)
    {
        // Only null marks a bare check. An empty string is treated as a named check, so
        // IsBareCheck is false and CheckRuleName is "".
        return new TapeParseResult(true, null, System.Array.Empty<string>(), null, null, ruleName, ruleName == null, null);
    }

    public static TapeParseResult Error(string message)
    {
        // Failed results still carry an empty Dependencies array, so callers can enumerate it
        // without a null test.
        return new TapeParseResult(false, null, System.Array.Empty<string>(), null, null, null, false, message);
    }
}


/// <summary>
/// One parse of a rule-form ("if &lt;condition&gt; then &lt;action&gt;") line.
/// The condition and action are siblings: action free variables can live in
/// their own where-block (or any "anyArg where ..." form parsed by M0215's
/// ApplyWhereDeclaration path), so the action is captured here as an IR
/// sequence rather than collapsed into a single IrBlock.
/// </summary>
public sealed class TapeRuleParse
{
    /// <summary>
    /// The arguments are stored as given, with no null checks or copying. The caller's lists become
    /// this object's lists.
    /// </summary>
    public TapeRuleParse(
        IrExpression condition,
        IReadOnlyList<string> conditionDependencies,
        IReadOnlyList<IrStatement> action,
        string ruleName)
    {
        Condition = condition;
        ConditionDependencies = conditionDependencies;
        Action = action;
        RuleName = ruleName;
    }

    public IrExpression Condition { get; }
    public IReadOnlyList<string> ConditionDependencies { get; }
    public IReadOnlyList<IrStatement> Action { get; }

    /// <summary>
    /// The optional "name:" prefix from the source text. The parser strips
    /// the prefix before binding, so this is informational only — the
    /// reducer does not need it.
    /// </summary>
    public string RuleName { get; }
}
