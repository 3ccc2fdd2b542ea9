using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Spreadsheet.Formula;
using Meldero.Engine.Spreadsheet.Model;

namespace Meldero.Engine.Spreadsheet.Functions;

/// <summary>
/// The place where the spreadsheet layer gets a working Leibniz evaluator.
/// It combines the spreadsheet registry (<see cref="Functions"/>) with an
/// optional extra library (<see cref="AdditionalSource"/>) and optional sequence
/// functions (<see cref="SequenceRegistry"/>), in that order of precedence, so a
/// formula such as <c>=SUM(A, COMPOUND_GROW(A_seed, .., $t, ..))</c> can use all
/// of them through one evaluator.
/// </summary>
public static class SheetFunctionEvaluation
{
    /// <summary>
    /// The sequence functions (<c>COMPOUND_GROW</c>, …) layered after
    /// <see cref="Functions"/> and <see cref="AdditionalSource"/>. Set to
    /// <c>null</c> to leave them out.
    /// </summary>
    public static ISequenceRegistry? SequenceRegistry { get; set; }

    /// <summary>
    /// An extra spreadsheet-function library layered under the core.
    /// Precedence on a name collision: <c>Functions</c> → this → the sequence
    /// functions, so a layer can never hijack a core primitive.
    /// </summary>
    public static ILeibnizFunctionSource? AdditionalSource { get; set; }

    /// <summary>
    /// Whether the function named <paramref name="name"/> is refreshable.
    ///
    /// <para>Mirrors <see cref="CreateEvaluator"/>'s source order and precedence
    /// (<see cref="Functions"/> → <see cref="AdditionalSource"/> →
    /// <see cref="SequenceRegistry"/>). An <b>unknown</b> function is
    /// <b>non</b>-refreshable.</para>
    /// </summary>
    public static bool IsRefreshableFunction(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Same order CreateEvaluator uses.
        if (Functions.TryGet(name, out var fromOwn))
        {
            return fromOwn.IsRefreshable;
        }

        // Read the property once so a concurrent reassignment cannot slip between the null check
        // and the TryGet call.
        var extra = AdditionalSource;
        if (extra is not null && extra.TryGet(name, out var fromExtra))
        {
            return fromExtra.IsRefreshable;
        }

        // Sequence functions are checked last; a name defined in an earlier layer never reaches
        // here, matching the evaluator's precedence.
        return SequenceRegistry is { } reg && reg.TryGetDescriptor(name, out var d) && d.IsRefreshable;
    }

    /// <summary>A fresh evaluator over the full function surface.</summary>
    /// <remarks>
    /// Builds a new one per call from the already-built function sources.
    /// </remarks>
    public static ExpressionEvaluator CreateEvaluator()
    {
        // The core registry always goes first, so any extra layer shadowing a core name never
        // takes effect in dispatch.
        var sources = new List<ILeibnizFunctionSource> { Functions };
        // The static property is captured into a local so the null check and the Add see the same
        // instance.
        var extra = AdditionalSource;
        if (extra is not null)
        {
            sources.Add(extra);
        }

        var sequences = SequenceRegistry;
        if (sequences is not null)
        {
            // Sequence functions are wrapped as a function source on each call, so a registry
            // swapped in later is picked up by the next evaluator.
            sources.Add(new SequenceFunctionSource(sequences));
        }

        // The dispatcher gets the sources in list order, which sets the precedence that
        // IsRefreshableFunction mirrors.
        return new ExpressionEvaluator(new FunctionDispatcher(sources));
    }

    /// <summary>
    /// One formula evaluation's context.
    /// </summary>
    /// <remarks>
    /// Cells come from <paramref name="grid"/>, other sheets from
    /// <paramref name="sheets"/>; variables are looked up in
    /// <paramref name="alphaBindings"/>, whose function registry is replaced by
    /// the spreadsheet's <see cref="Functions"/>.
    /// </remarks>
    public static SheetEvalContext CreateContext(
        ICellGrid grid,
        IEvalContext alphaBindings,
        ISheetResolver? sheets = null) =>
        new(
            grid,
            new FunctionsOverride(alphaBindings, Functions),
            sheets);

    /// <summary>
    /// Evaluate cells formula source (e.g. <c>"AND(TRUE, OR(FALSE, TRUE))"</c>,
    /// <c>"COMPOUND_GROW(A_seed, A_r, $h, $a_aug, A_alpha)"</c>) against
    /// <paramref name="grid"/>.
    /// </summary>
    /// <param name="formula">Formula source.</param>
    /// <param name="grid">The spreadsheet's live cells; must not be null.</param>
    /// <param name="alphaBindings">
    /// Per-call optional variable bindings (e.g. <c>{"t": site_time}</c>). NULL ⇒ none.
    /// </param>
    /// <param name="sheets">Cross-sheet resolution; may be null.</param>
    /// <returns>
    /// A failed result (<c>E1001-PARSE-ERROR</c>) when the formula does not parse;
    /// otherwise the evaluator's result.
    /// </returns>
    public static EngineResult<Value> Evaluate(
        string formula,
        ICellGrid grid,
        IEvalContext? alphaBindings = null,
        ISheetResolver? sheets = null)
    {
        ArgumentNullException.ThrowIfNull(formula);
        ArgumentNullException.ThrowIfNull(grid);

        // Parse failures are not thrown here; they reach the overload below and come back as a
        // failed result.
        return Evaluate(FormulaParser.Parse(formula), grid, alphaBindings, sheets);
    }

    /// <summary>
    /// Evaluate an already-parsed formula, so a caller that has parsed the
    /// formula does not parse it again.
    /// </summary>
    public static EngineResult<Value> Evaluate(
        FormulaParseResult parse,
        ICellGrid grid,
        IEvalContext? alphaBindings = null,
        ISheetResolver? sheets = null)
    {
        ArgumentNullException.ThrowIfNull(parse);
        ArgumentNullException.ThrowIfNull(grid);

        // A failed parse becomes an E1001 result with the parser's message as "detail", so callers
        // see one result type for both failures.
        if (!parse.IsSuccess)
        {
            return EngineResult<Value>.Fail(new EngineError(
                "E1001-PARSE-ERROR",
                ErrorSeverity.Error,
                new Dictionary<string, object> { ["detail"] = parse.Error!.Message },
                "spreadsheet.formula"));
        }

        // A new evaluator per evaluation, so changes to AdditionalSource or SequenceRegistry apply
        // from the next call on.
        var evaluator = CreateEvaluator();
        // Without bindings, the shared EmptyAlpha supplies no variables but still exposes a unit
        // registry and the spreadsheet functions.
        var context = CreateContext(grid, alphaBindings ?? EmptyAlpha.Instance, sheets);

        return evaluator.Evaluate(parse.Expression, context);
    }

    /// <summary>
    /// The spreadsheet's <see cref="IFunctionRegistry"/> plane.
    /// </summary>
    public static SpreadsheetFunctionSource Functions { get; } = new();

    // Decorates an alpha context with the spreadsheet registry as its
    // Functions, passing variable and unit lookup through unchanged.
    private sealed class FunctionsOverride : IEvalContext
    {
        private readonly IEvalContext _inner;

        public FunctionsOverride(IEvalContext inner, IFunctionRegistry functions)
        {
            // Variable and unit lookups go to the inner context; only Functions is replaced.
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            Functions = functions ?? throw new ArgumentNullException(nameof(functions));
        }

        public IFunctionRegistry Functions { get; }

        public IUnitRegistry? Units => _inner.Units;

        public Value? ResolveVariable(string name) => _inner.ResolveVariable(name);
    }

    // A no-variable, spreadsheet-function context (no variables are in scope,
    // formulas are self-contained ranges/literals/functions).
    private sealed class EmptyAlpha : IEvalContext
    {
        public static EmptyAlpha Instance { get; } = new();

        /// <summary>
        /// A fresh unit registry owned by this singleton, shared by every evaluation that passes no
        /// bindings.
        /// </summary>
        private readonly Meldero.Engine.Leibniz.Units.UnitRegistry _units = new();

        public IFunctionRegistry Functions => SheetFunctionEvaluation.Functions;

        public IUnitRegistry? Units => _units;

        /// <summary>
        /// Every variable name resolves to null here, because no variables are in scope.
        /// </summary>
        public Value? ResolveVariable(string name) => null;
    }
}
