using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Spreadsheet.Formula;
using Meldero.Engine.Spreadsheet.Functions;
using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Spreadsheet.Recalc;

namespace Meldero.Engine.Spreadsheet.StepThrough;

/// <summary>
/// Produces a <see cref="FormulaStepThroughResult"/> — the bottom-up sequence of sub-expressions a
/// formula cell's value is assembled from — for one of a sheet's formula cells.
/// <para>
/// This deliberately reuses the machinery a recalc pass evaluates with: the cell's
/// already-parsed <see cref="FormulaParseResult"/> (no re-parse), the shared
/// <see cref="SheetFunctionEvaluation"/> evaluator and a <see cref="SheetEvalContext"/> built from the
/// cell's grid, alpha bindings and sheet resolver.
/// A grid that also implements <see cref="ICellErrorGrid"/> supplies the stored cell errors: a
/// referenced cell holding an error is reported here as that error.
/// </para>
/// <para>
/// <strong>Pure / ephemeral.</strong> Nothing here is a mutation, an undo record, a signal or a
/// persisted artifact.
/// </para>
/// </summary>
public static class FormulaStepThrough
{
    /// <summary>
    /// Builds the step list for the content stored at <paramref name="cell"/> — resolving its value
    /// references through <paramref name="sheet"/>.
    /// Returns a <see cref="FormulaStepThroughKind.Blank"/> result for a blank cell, a single
    /// <see cref="FormulaStepThroughKind.Text"/> step for a text cell, a single
    /// <see cref="FormulaStepThroughKind.Constant"/> step for a non-formula constant cell, a
    /// <see cref="FormulaStepThroughKind.ParseError"/> result when the body did not parse, and
    /// the formula's reduction steps otherwise.
    /// </summary>
    public static FormulaStepThroughResult ForCell(
        SheetModel sheet, CellAddress cell)
    {
        // A default CellAddress is accepted as is; only the sheet is checked, because every branch
        // below reads from it.
        ArgumentNullException.ThrowIfNull(sheet);

        var content = sheet.GetCellContent(cell);

        switch (content.Kind)
        {
            // A blank cell yields no steps and an empty formula text, so HasSteps is false and
            // FinalError is null.
            case CellContentKind.Empty:
                return new FormulaStepThroughResult(
                    Array.Empty<FormulaStep>(), string.Empty, FormulaStepThroughKind.Blank);

            case CellContentKind.Text: // a text cell: the string itself is the value
                var text = ((CellContent.TextContent)content).Label;
                var tv = Value.Text(text);
                return new FormulaStepThroughResult(
                    new[] { FormulaStep.ForValue(text, text, StepValueFormatter.Format(tv), tv) }, text,
                    FormulaStepThroughKind.Text);

            case CellContentKind.Constant: // non-formula constant cell: the value, no expression
                return ForConstant((CellContent.ConstantContent)content, cell);

            case CellContentKind.Formula:
                var formula = (CellContent.FormulaContent)content;
                // The cell's own parse; fall back to a fresh parse when the sheet has none cached.
                var parse = sheet.GetParsedFormula(cell)
                    ?? FormulaParser.Parse("=" + formula.RawText);
                // Step through against the cell's sheet, its alpha bindings AND its cross-sheet resolver.
                var context = new StepContext(sheet, sheet.AlphaBindings, sheet.SheetResolver);
                return StepFormula(parse, formula.RawText, context);

            // Any content kind this switch does not know is shown as blank rather than throwing.
            default:
                return new FormulaStepThroughResult(
                    Array.Empty<FormulaStep>(), string.Empty, FormulaStepThroughKind.Blank);
        }
    }

    /// <summary>
    /// Builds the step list for an already-parsed <paramref name="parse"/> evaluated against
    /// <paramref name="grid"/> — the store-agnostic core of <see cref="ForCell"/>.
    /// <paramref name="formulaBody"/> is the display-form body the result echoes (the source with no
    /// leading <c>=</c>).
    /// </summary>
    public static FormulaStepThroughResult ForFormula(
        FormulaParseResult parse, ICellGrid grid, string formulaBody, IEvalContext? alphaBindings = null,
        ISheetResolver? sheets = null)
    {
        ArgumentNullException.ThrowIfNull(parse);
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(formulaBody);
        var context = new StepContext(grid, alphaBindings ?? EmptyAlpha.Instance, sheets);
        return StepFormula(parse, formulaBody, context);
    }

    /// <summary>
    /// Convenience overload: parses <paramref name="formula"/> (leading <c>=</c> accepted) with the
    /// <see cref="FormulaParser"/> and steps it against <paramref name="grid"/>.
    /// </summary>
    public static FormulaStepThroughResult ForFormula(
        string formula, ICellGrid grid, IEvalContext? alphaBindings = null, ISheetResolver? sheets = null)
    {
        ArgumentNullException.ThrowIfNull(formula);
        ArgumentNullException.ThrowIfNull(grid);
        var parse = FormulaParser.Parse(formula);
        // Only one leading '=' is stripped, so "==1" echoes "=1" as the body, while the parser is
        // given the full text.
        var body = formula.Length > 0 && formula[0] == '=' ? formula.Substring(1) : formula;
        return ForFormula(parse, grid, body, alphaBindings, sheets);
    }

    private static FormulaStepThroughResult ForConstant(
        CellContent.ConstantContent constant, CellAddress cell)
    {
        var value = constant.Value;
        var display = StepValueFormatter.Format(value);
        var step = FormulaStep.ForValue(constant.RawInput, constant.RawInput, display, value);
        return new FormulaStepThroughResult(
            new[] { step }, constant.RawInput, FormulaStepThroughKind.Constant);
    }

    private static FormulaStepThroughResult StepFormula(
        FormulaParseResult parse,
        string formulaBody,
        StepContext context)
    {
        if (!parse.IsSuccess)
        {
            // A malformed range maps to #VALUE!; every other parse failure is reported as #NAME?.
            var code = parse.Error.Cause == FormulaParseErrorCause.MalformedRange
                ? CellErrorCode.Value
                : CellErrorCode.Name;
            // A parse failure yields no steps at all, so FinalError is null and callers must read
            // ParseProblem instead.
            return new FormulaStepThroughResult(
                Array.Empty<FormulaStep>(),
                formulaBody,
                FormulaStepThroughKind.ParseError,
                new FormulaParseProblem(code, parse.Error.Message));
        }

        // A literal #REF! stops the reduction before any walk: the whole body becomes one error
        // step and nothing is evaluated.
        if (parse.HasReferenceError) // a formula already baked literally to #REF!
        {
            var error = CellError.Of(CellErrorCode.Reference, null, "a reference was deleted or shifted off the sheet");
            var step = FormulaStep.ForError(formulaBody, formulaBody, error);
            return new FormulaStepThroughResult(new[] { step }, formulaBody, FormulaStepThroughKind.Formula);
        }

        // Transparent cells are gathered before the walk because a predicate's arguments are
        // walked, and their errors checked, before the predicate call itself is reached.
        var transparent = TransparentCells.Collect(parse.Expression);
        var walker = new StepWalker(context, transparent);
        walker.Walk(parse.Expression);
        return new FormulaStepThroughResult(walker.Steps, formulaBody, FormulaStepThroughKind.Formula);
    }

    /// <summary>
    /// Cells read through a presence-test predicate (<c>ISERROR</c>, <c>ISERR</c>, <c>ISNA</c>,
    /// <c>ISBLANK</c>, <c>ISNUMBER</c>, <c>ISTEXT</c>, <c>ISLOGICAL</c>): a single-cell reference anywhere
    /// inside such a call is looked through rather than surfaced as the cell's stored error, so the
    /// steps do not contradict the value the predicate yields. References containing a range
    /// separator (<c>:</c>) are not collected.
    /// </summary>
    private static class TransparentCells
    {
        private static readonly HashSet<string> IsPredicateNames = new(StringComparer.Ordinal)
        {
            "ISERROR", "ISERR", "ISNA", "ISBLANK", "ISNUMBER", "ISTEXT", "ISLOGICAL",
        };

        public static HashSet<(int Col, int Row)> Collect(IrExpression root)
        {
            var transparent = new HashSet<(int Col, int Row)>();
            Walk(root, false, transparent);
            return transparent;
        }

        private static void Walk(IrExpression expr, bool insidePredicate, HashSet<(int Col, int Row)> transparent)
        {
            switch (expr)
            {
                // Only a parseable single-cell name counts; a name containing ':' is a range and
                // stays subject to error propagation.
                case VariableReference v:
                    if (insidePredicate && !v.Name.Contains(':') && CellAddress.TryParse(v.Name, out var addr, out _))
                    {
                        transparent.Add((addr.Column, addr.Row));
                    }
                    break;
                case FunctionCall call:
                    // Once inside a predicate, the flag stays set for every nested call, so in
                    // ISERROR(A1+SUM(B1)) both A1 and B1 are transparent.
                    var childPredicate = insidePredicate || IsPredicateNames.Contains(call.Name);
                    foreach (var argument in call.Args)
                    {
                        Walk(argument, childPredicate, transparent);
                    }
                    break;
                case BinaryOperator b:
                    Walk(b.Left, insidePredicate, transparent);
                    Walk(b.Right, insidePredicate, transparent);
                    break;
                case UnaryOperator u:
                    Walk(u.Operand, insidePredicate, transparent);
                    break;
                case IfExpression iff:
                    Walk(iff.Condition, insidePredicate, transparent);
                    Walk(iff.WhenTrue, insidePredicate, transparent);
                    Walk(iff.WhenFalse, insidePredicate, transparent);
                    break;
            }
        }
    }

    /// <summary>
    /// The per-step tree walker of the formula reduction the step-through displays:
    /// records a <see cref="FormulaStep"/> for every sub-expression node in bottom-up
    /// evaluation order, halting at the first error. Carries the cell's
    /// context only (no persisted state).
    /// </summary>
    private sealed class StepWalker
    {
        private readonly StepContext _context;
        private readonly HashSet<(int Col, int Row)> _transparentCells;
        private readonly List<FormulaStep> _steps = new();
        private readonly Dictionary<IrExpression, string> _reduced = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Set by the first error step; every later Walk call returns false at once, so at most one
        /// error step is ever recorded.
        /// </summary>
        private bool _halted;

        public StepWalker(StepContext context, HashSet<(int Col, int Row)> transparentCells)
        {
            _context = context;
            _transparentCells = transparentCells;
        }

        public IReadOnlyList<FormulaStep> Steps => _steps;

        /// <summary>Walk <paramref name="expr"/>; returns <see langword="false"/> once a step has errored.</summary>
        public bool Walk(IrExpression expr)
        {
            if (_halted)
            {
                return false;
            }

            switch (expr)
            {
                // Literals add no step of their own; their formatted value only feeds the
                // substituted text of the enclosing step.
                case NumberLiteral:
                case TextLiteral:
                case BoolLiteral:
                    // Literals are inlined into their parent step's source/reduced text.
                    return RecordLiteral(expr);

                case VariableReference v:
                    return EmitLeafEvaluation(v);

                case UnaryOperator u:
                    if (!Walk(u.Operand))
                    {
                        return false;
                    }
                    return EmitNodeEvaluation(expr);

                case BinaryOperator b:
                    // The right operand is walked only if the left succeeded, so an error on the
                    // left leaves the right absent from the steps.
                    if (!Walk(b.Left) || !Walk(b.Right))
                    {
                        return false;
                    }
                    return EmitNodeEvaluation(expr);

                case IfExpression iff:
                    return WalkIf(iff.Condition, iff.WhenTrue, iff.WhenFalse, expr);

                case FunctionCall call:
                    bool isIf =
                        string.Equals(call.Name, "IF", StringComparison.Ordinal)
                        || string.Equals(call.Name, "CellIf", StringComparison.Ordinal);
                    // Only the three-argument form gets branch selection; IF with two arguments
                    // falls through and walks every argument.
                    if (isIf && call.Args.Count == 3)
                    {
                        return WalkIf(call.Args[0], call.Args[1], call.Args[2], expr);
                    }
                    foreach (var argument in call.Args)
                    {
                        if (!Walk(argument))
                        {
                            return false;
                        }
                    }
                    return EmitNodeEvaluation(expr);

                default:
                    // Unknown node kinds, such as index expressions, are evaluated whole without
                    // stepping into their children.
                    return EmitNodeEvaluation(expr);
            }
        }

        private bool WalkIf(
            IrExpression condition, IrExpression whenTrue, IrExpression whenFalse, IrExpression ifNode)
        {
            // The condition selects the branch, evaluated with the same evaluator recalc uses.
            if (!Walk(condition))
            {
                return false;
            }

            // The condition is evaluated a second time after its own steps are recorded, because
            // Walk returns only success, not the value.
            var conditionValue = Evaluate(condition);
            if (!conditionValue.IsSuccess)
            {
                // An errored condition records the whole selection as one error step.
                EmitError(ifNode, conditionValue.Error);
                return false;
            }

            var selected = conditionValue.Value;
            if (selected.Kind != ValueKind.Bool)
            {
                // Not a boolean condition: evaluate the whole selection as one step.
                return EmitNodeEvaluation(ifNode);
            }

            var branch = selected.AsBool ? whenTrue : whenFalse;
            if (!Walk(branch)) // the un-taken branch is never walked — its leaves are absent, not faulted
            {
                return false;
            }

            return EmitNodeEvaluation(ifNode);
        }

        private bool RecordLiteral(IrExpression literal)
        {
            var evaluated = Evaluate(literal);
            if (!evaluated.IsSuccess)
            {
                EmitError(literal, evaluated.Error);
                return false;
            }

            _reduced[literal] = StepValueFormatter.Format(evaluated.Value);
            return true;
        }

        private bool EmitLeafEvaluation(VariableReference v)
        {
            // A referenced cell holding an error propagates to the referencing formula as that cell's error.
            if (TryPropagateReferencedError(v, out var referencedError))
            {
                // The reference itself is the error step: its source and reduced text are both the
                // reference name.
                _steps.Add(FormulaStep.ForError(v.Name, v.Name, referencedError));
                _halted = true;
                return false;
            }

            var evaluated = Evaluate(v);
            if (!evaluated.IsSuccess)
            {
                EmitError(v, evaluated.Error);
                return false;
            }

            var value = evaluated.Value;
            var display = StepValueFormatter.Format(value);
            _reduced[v] = display;
            _steps.Add(FormulaStep.ForValue(v.Name, v.Name, display, value));
            return true;
        }

        /// <summary>
        /// If the grid knows cell errors (<see cref="ICellErrorGrid"/>) and a cell the reference names
        /// holds one, surface that error: a single cell reports its own error, a range its first
        /// errored cell. Transparent cells are skipped — a presence-test predicate reads past them.
        /// </summary>
        private bool TryPropagateReferencedError(VariableReference v, out CellError error)
        {
            error = null!;
            // A grid without stored cell errors skips propagation, and the evaluator alone decides
            // what a reference yields.
            if (_context.Grid is not ICellErrorGrid errorGrid)
            {
                return false;
            }
            var row = v.Name;
            // A sheet-qualified reference is resolved by the evaluator, not looked up on this grid.
            if (row.Contains('!'))
            {
                return false;
            }
            // A range reports its first errored, non-transparent cell.
            if (CellRange.TryParse(row, out var rowRange, out _))
            {
                // Cells are checked in the range's enumeration order, so the reported error
                // depends on that order, not on severity.
                foreach (var cell in rowRange.EnumerateCells())
                {
                    if (_transparentCells.Contains((cell.Column, cell.Row)))
                    {
                        continue;
                    }
                    var cellError = errorGrid.GetCellError(cell);
                    if (cellError is not null)
                    {
                        error = cellError;
                        return true;
                    }
                }
                return false;
            }
            // A name that parses as neither a range nor a cell, such as an alpha binding, falls
            // through to ordinary evaluation.
            if (CellAddress.TryParse(row, out var address, out _)
                && !_transparentCells.Contains((address.Column, address.Row)))
            {
                var cellError = errorGrid.GetCellError(address);
                if (cellError is not null)
                {
                    error = cellError;
                    return true;
                }
            }
            return false;
        }

        private bool EmitNodeEvaluation(IrExpression node)
        {
            var evaluated = Evaluate(node);
            if (!evaluated.IsSuccess)
            {
                EmitError(node, evaluated.Error);
                return false;
            }

            var value = evaluated.Value;
            var display = StepValueFormatter.Format(value);
            var source = StepExpressionRenderer.RenderSource(node);
            // The text is rendered before this node's own entry is added, otherwise the node would
            // render as its own result.
            var reducedText = StepExpressionRenderer.RenderSubstituted(node, _reduced);
            _reduced[node] = display;
            _steps.Add(FormulaStep.ForValue(source, reducedText, display, value));
            return true;
        }

        private void EmitError(IrExpression node, EngineError error)
        {
            var source = StepExpressionRenderer.RenderSource(node);
            var reducedText = StepExpressionRenderer.RenderSubstituted(node, _reduced);
            var cellError = EngineErrorMapper.Map(error);
            _steps.Add(FormulaStep.ForError(source, reducedText, cellError));
            _halted = true;
        }

        private EngineResult<Value> Evaluate(IrExpression subTree)
        {
            // A fresh evaluator and context are built for every node, so sub-trees are
            // re-evaluated from their leaves each step; the cost grows with tree depth.
            var evaluator = SheetFunctionEvaluation.CreateEvaluator();
            var evalContext = SheetFunctionEvaluation.CreateContext(_context.Grid, _context.Alpha, _context.Sheets);
            return evaluator.Evaluate(subTree, evalContext);
        }
    }

    private sealed class StepContext
    {
        public StepContext(
            ICellGrid grid, IEvalContext alpha, ISheetResolver? sheets)
        {
            Grid = grid;
            Alpha = alpha;
            Sheets = sheets;
        }

        public ICellGrid Grid { get; }

        public IEvalContext Alpha { get; }

        public ISheetResolver? Sheets { get; }
    }

    private sealed class EmptyAlpha : IEvalContext
    {
        /// <summary>A shared alpha context that resolves no variables.</summary>
        public static EmptyAlpha Instance { get; } = new();

        /// <summary>
        /// Functions still resolve through the shared registry even though no variables do.
        /// </summary>
        public IFunctionRegistry? Functions => SheetFunctionEvaluation.Functions;

        private readonly Meldero.Engine.Leibniz.Units.UnitRegistry _units = new();
        public Meldero.Engine.Leibniz.IUnitRegistry? Units => _units;

        public Value? ResolveVariable(string name) => null;
    }
}
