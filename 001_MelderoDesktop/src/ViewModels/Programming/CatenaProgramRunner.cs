using System.Globalization;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Connectors.Registry;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Leibniz.Units;
using Meldero.Language.Church;
using Meldero.Language.Church.Ast;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>What one run of a program gave: its output lines, its last value (Returned when RETURN gave it) and its error, if any.</summary>
public sealed record CatenaRunResult(IReadOnlyList<string> Output, string? Value, string? Error, int ErrorLine, RunStatus Status, bool Returned = false)
{
    public bool Failed => Error is not null;
}

/// <summary>
/// Runs a program's Church source: parse, validate, <c>IrEmitter</c>, then Leibniz's
/// <see cref="SequenceRunner"/> in a <see cref="RunContext"/> that carries the connector registry.
/// PROMPT is answered from the given inputs; the statements the runner has no arm for (PROMPT,
/// STO, RCL, CHECKPOINT) are lowered to what they mean first.
/// </summary>
public sealed class CatenaProgramRunner
{
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en");
    private readonly NumericFunctionRegistry _functions = new();
    private readonly UnitRegistry _units = new();
    private readonly ChurchErrorMessageProvider _messages = new();
    private readonly IConnectorRegistry? _connectors;
    private readonly IConnectorContext? _connectorContext;

    public CatenaProgramRunner(IConnectorRegistry? connectors, IConnectorContext? connectorContext)
    {
        _connectors = connectors;
        _connectorContext = connectorContext;
        Church = new Church(_functions);
    }

    public Church Church { get; }

    public CalcDocument Parse(string source) => Church.Parse(source, new ParseOptions());

    /// <summary>The first error of a source with its line, in Church's English words; null when it is clean.</summary>
    public (string Message, int Line)? FirstError(CalcDocument doc)
    {
        var validation = Church.Validate(doc, new ValidationContext { Functions = _functions, Units = _units });
        var error = validation.Diagnostics.FirstOrDefault(d => d.IsError);
        return error is null ? null : (Loc.Get("programming.run.errorAtLine", error.Span.Line, _messages.Get(error, English)), error.Span.Line);
    }

    /// <summary>The names the program's PROMPT statements ask for, in order.</summary>
    public static IReadOnlyList<string> PromptNames(CalcDocument doc)
        => Flatten(doc.Body).OfType<PromptStmt>().Select(p => p.Target.Name).Distinct().ToList();

    /// <summary>Every statement, nested ones after their parent.</summary>
    public static IEnumerable<CalcStatement> Flatten(IEnumerable<CalcStatement> body)
        => body.SelectMany(s => new[] { s }.Concat(BlockNavigation.ChildLists(s).SelectMany(Flatten)));

    public async Task<CatenaRunResult> RunAsync(string source, IReadOnlyDictionary<string, string> inputs,
        IDebugStepController? debugger, CancellationToken ct)
    {
        var doc = Parse(source);
        if (FirstError(doc) is { } error)
            return new CatenaRunResult([], null, error.Message, error.Line, RunStatus.Faulted);
        var file = (CatenaSequenceFile)Church.EmitToObject(doc, new EmitOptions());
        var promptError = Lower(file.Sequence.Body, inputs);
        if (promptError is not null)
            return new CatenaRunResult([], null, promptError.Value.Message, promptError.Value.Line, RunStatus.Faulted);
        // The sequence's parameters take their values from the inputs, as PROMPT does, before its first line.
        foreach (var parameter in Enumerable.Reverse(doc.Parameters))
        {
            if (InputAssignment(parameter.Name, inputs) is not { } assignment)
                return new CatenaRunResult([], null, Loc.Get("programming.run.parameterNoInput", parameter.Name), 0, RunStatus.Faulted);
            file.Sequence.Body.Insert(0, assignment);
        }

        var output = new List<string>();
        var tracker = new StepTracker(debugger);
        var context = new RunContext(_functions, _units, _connectors, _connectorContext, debugger: tracker,
            tapeSink: entry =>
            {
                if (tracker.Current is DisplayStatement or PrintStatement or OutStatement)
                    output.Add(Format(entry.Value));
            });
        if (debugger is DebuggerViewModel watch)
            watch.Attach(context, doc);
        var outcome = await Task.Run(() => new SequenceRunner().RunAsync(file, context, ct), CancellationToken.None);
        if (outcome.Status == RunStatus.Completed)
            return new CatenaRunResult(output, outcome.Result is { } v ? Format(v) : null, null, 0, outcome.Status, outcome.Returned);
        var line = tracker.Current?.SourceLine ?? 0;
        var message = outcome.Status == RunStatus.Cancelled
            ? Loc.Get("programming.run.stopped")
            : Loc.Get("programming.run.errorAtLine", line, Describe(outcome.Error));
        return new CatenaRunResult(output, null, message, line, outcome.Status);
    }

    private string Describe(EngineError? error)
    {
        if (error is null)
            return string.Empty;
        var slots = error.Slots.ToDictionary(s => s.Key, s => Convert.ToString(s.Value, CultureInfo.InvariantCulture) ?? string.Empty);
        var text = _messages.Get(new Diagnostic(Severity.Error, error.Code, default, slots), English);
        return string.IsNullOrEmpty(text) || text == error.Code ? error.Code + (slots.Count == 0 ? "" : ": " + string.Join(", ", slots.Values)) : text;
    }

    /// <summary>A value as the console shows it.</summary>
    public static string Format(Value value) => value.Kind switch
    {
        ValueKind.Decimal => value.AsDecimal.ToString("G29", CultureInfo.InvariantCulture),
        ValueKind.BigInteger => value.AsBigInteger.ToString(CultureInfo.InvariantCulture),
        ValueKind.Text => value.AsText,
        ValueKind.Bool => value.AsBool ? "TRUE" : "FALSE",
        ValueKind.Bag => "(" + string.Join("; ", value.AsBag.Select(Format)) + ")",
        _ => value.Kind.ToString(),
    };

    /// <summary>
    /// PROMPT becomes an assignment of its input (or the run's error when none is given), STO and
    /// RCL the assignments they stand for, CHECKPOINT a comment.
    /// </summary>
    private (string Message, int Line)? Lower(List<IrStatement> body, IReadOnlyDictionary<string, string> inputs)
    {
        for (var i = 0; i < body.Count; i++)
        {
            var statement = body[i];
            IrStatement? lowered = statement switch
            {
                PromptStatement p => InputAssignment(p.Target.Name, inputs),
                StoStatement s => new AssignmentStatement { Target = new VariableReference { Name = s.Slot }, Expression = s.Expression },
                RclStatement { Target: { } target } r => new AssignmentStatement { Target = target, Expression = new VariableReference { Name = r.Slot } },
                RclStatement r => new ExpressionStatement { Expression = new VariableReference { Name = r.Slot } },
                CheckpointStatement c => new CommentStatement { Text = c.Label },
                _ => statement,
            };
            if (lowered is null)
            {
                var name = ((PromptStatement)statement).Target.Name;
                return (Loc.Get("programming.run.promptNoInput", statement.SourceLine, name), statement.SourceLine);
            }
            lowered.SourceLine = statement.SourceLine;
            body[i] = lowered;
            var nested = statement switch
            {
                IfStatement f => new[] { f.ThenBody, f.OtherwiseBody ?? new List<IrStatement>() },
                LoopStatement l => new[] { l.Body },
                RepeatStatement r => new[] { r.Body },
                _ => Array.Empty<List<IrStatement>>(),
            };
            foreach (var list in nested)
                if (Lower(list, inputs) is { } error)
                    return error;
        }
        return null;
    }

    private IrStatement? InputAssignment(string name, IReadOnlyDictionary<string, string> inputs)
    {
        if (!inputs.TryGetValue(name, out var text) || string.IsNullOrWhiteSpace(text))
            return null;
        var doc = Parse($"{text} -> {name}");
        if (doc.ParseDiagnostics.Any(d => d.IsError) || doc.Body.Count != 1)
            return null;
        return ((CatenaSequenceFile)Church.EmitToObject(doc, new EmitOptions())).Sequence.Body[0];
    }

    /// <summary>Keeps the statement about to run, so DISPLAY and PRINT values go to the console.</summary>
    private sealed class StepTracker(IDebugStepController? inner) : IDebugStepController
    {
        public IrStatement? Current { get; private set; }

        public bool StepMode => inner?.StepMode ?? false;

        public event EventHandler<DebugStepEventArgs> StepRequested
        {
            add { if (inner is not null) inner.StepRequested += value; }
            remove { if (inner is not null) inner.StepRequested -= value; }
        }

        public Task<DebugStepDecision> NotifyStepAsync(IrStatement statement, CancellationToken ct)
        {
            Current = statement;
            return inner?.NotifyStepAsync(statement, ct) ?? Task.FromResult(DebugStepDecision.StepOver);
        }
    }
}
