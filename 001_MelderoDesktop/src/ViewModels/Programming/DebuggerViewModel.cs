/*
 * Holds a running program between statements and shows its state while held. The runner calls
 * NotifyStepAsync before each statement; on a debug run, when step mode is on or the statement's
 * line has a breakpoint, it parks a TaskCompletionSource in _held and posts the held line, the
 * variables and one stack frame to the UI thread. It then returns that pending task. Step, Go and
 * Stop complete the task through Release with StepOver, Continue or Abort, and Stop also cancels
 * the token that Begin handed out. Begin starts a run, Attach gives the variables pane its context
 * and program, and End clears the held line and the stack.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Language.Church.Ast;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>One line of the console pane.</summary>
public sealed record DebugConsoleLine(string Text, DebugConsoleLineKind Kind)
{
    /// <summary>A failure shows in the console's <c>stderr</c> style.</summary>
    public bool IsFailure => Kind == DebugConsoleLineKind.StatusFail;
}

/// <summary>One variable the paused program holds.</summary>
public sealed record DebugVariableRow(string Name, string Value, string Type);

/// <summary>One frame of the call stack.</summary>
public sealed record DebugStackFrame(string Text);

/// <summary>One breakpoint, by its listing line.</summary>
public sealed record DebugBreakpointRow(int Line, string Description);

/// <summary>
/// The debugger: the runner asks it before every statement (<see cref="IDebugStepController"/>);
/// at a breakpoint, or after Step or Pause, it holds the run until Go, Step or Stop.
/// </summary>
public sealed partial class DebuggerViewModel : ObservableObject, IDebugStepController
{
    /// <summary>
    /// Taken at construction, so Post can return to the thread that built the view model and bound
    /// collections change there.
    /// </summary>
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    /// <summary>
    /// Guards _held, which the runner's thread sets and Release, called from the UI, takes and
    /// clears.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The decision the held run waits for; null while no statement is held.
    /// </summary>
    private TaskCompletionSource<DebugStepDecision>? _held;
    private CancellationTokenSource? _run;
    private RunContext? _context;
    private CalcDocument? _document;
    /// <summary>
    /// Set by Pause and Step, cleared by Go and Begin; while true every statement holds, not only
    /// the ones on breakpoint lines.
    /// </summary>
    private bool _stepMode;
    private string _sequenceName = string.Empty;

    public ObservableCollection<DebugConsoleLine> VisibleConsoleLines { get; } = new();
    public ObservableCollection<DebugVariableRow> VariableRows { get; } = new();
    public ObservableCollection<DebugStackFrame> StackFrameRows { get; } = new();
    public ObservableCollection<DebugBreakpointRow> BreakpointRows { get; } = new();

    /// <summary>The listing lines that hold a breakpoint.</summary>
    public HashSet<int> Breakpoints { get; } = new();

    [ObservableProperty]
    private string _statusText = Loc.Get("programming.debugger.status.idle");

    /// <summary>The line the run is held at; 0 when it is not held.</summary>
    [ObservableProperty]
    private int _pausedLine;

    /// <summary>True while a debug run goes; plain runs only pass the statements through.</summary>
    public bool IsDebugging { get; private set; }

    public bool StepMode => _stepMode;

    public event EventHandler<DebugStepEventArgs>? StepRequested;

    /// <summary>
    /// Forwards to the nullable public event, so handlers added through the interface are raised by
    /// the same Invoke.
    /// </summary>
    event EventHandler<DebugStepEventArgs> IDebugStepController.StepRequested
    {
        add => StepRequested += value;
        remove => StepRequested -= value;
    }

    /// <summary>
    /// Remove returns false when the line had no breakpoint, and then it is added. The rows are
    /// rebuilt in line order: only the toggled line carries its trimmed text, and the others lose
    /// their trailing spaces and '·'. With {3} set, toggling 7 gives rows 3 and 7; toggling 3 again
    /// leaves only 7.
    /// </summary>
    public void ToggleBreakpoint(int line, string text)
    {
        if (!Breakpoints.Remove(line))
            Breakpoints.Add(line);
        BreakpointRows.Clear();
        foreach (var l in Breakpoints.Order())
            BreakpointRows.Add(new DebugBreakpointRow(l, Loc.Get("programming.debugger.breakpoint", l, l == line ? text.Trim() : string.Empty).TrimEnd(' ', '·')));
    }

    /// <summary>Starts a run under this debugger; the token ends when Stop is pressed.</summary>
    public CancellationToken Begin(bool debugging, string sequenceName)
    {
        // Cancels any earlier run's token before its source is replaced, so at most one run
        // listens to Stop.
        _run?.Cancel();
        _run = new CancellationTokenSource();
        IsDebugging = debugging;
        // A new run holds only at breakpoints until Pause or Step.
        _stepMode = false;
        _sequenceName = sequenceName;
        VariableRows.Clear();
        StatusText = Loc.Get(debugging ? "programming.debugger.status.running" : "programming.debugger.status.idle");
        return _run.Token;
    }

    /// <summary>The run's context and program, for the variables pane.</summary>
    public void Attach(RunContext context, CalcDocument document)
    {
        _context = context;
        _document = document;
    }

    public void End(string status)
    {
        IsDebugging = false;
        PausedLine = 0;
        StatusText = status;
        StackFrameRows.Clear();
    }

    public void WriteLine(string text, DebugConsoleLineKind kind) => VisibleConsoleLines.Add(new DebugConsoleLine(text, kind));

    public Task<DebugStepDecision> NotifyStepAsync(IrStatement statement, CancellationToken ct)
    {
        // Plain runs never hold, and neither do comment statements (the runner lowers CHECKPOINT
        // to one); StepOver lets them pass.
        if (!IsDebugging || statement is CommentStatement)
            return Task.FromResult(DebugStepDecision.StepOver);
        // With no step mode and no breakpoint on this line, the run goes on without holding.
        if (!_stepMode && !Breakpoints.Contains(statement.SourceLine))
            return Task.FromResult(DebugStepDecision.Continue);
        // RunContinuationsAsynchronously keeps the runner's continuation off the thread that calls
        // TrySetResult, so Release on the UI thread does not run the program inline.
        var held = new TaskCompletionSource<DebugStepDecision>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
            _held = held;
        // Read on the runner's thread before posting, while the run is held, so the rows match
        // this statement.
        var rows = ReadVariables();
        var line = statement.SourceLine;
        Post(() =>
        {
            PausedLine = line;
            StatusText = Loc.Get("programming.debugger.status.paused", line);
            VariableRows.Clear();
            foreach (var row in rows)
                VariableRows.Add(row);
            StackFrameRows.Clear();
            StackFrameRows.Add(new DebugStackFrame(Loc.Get("programming.debugger.frame", _sequenceName, line)));
            StepRequested?.Invoke(this, new DebugStepEventArgs(statement, line));
        });
        // If the run's token is cancelled, the held task ends with Abort; TrySetResult does
        // nothing if Release already completed it.
        ct.Register(() => held.TrySetResult(DebugStepDecision.Abort));
        return held.Task;
    }

    [RelayCommand]
    private void Pause() => _stepMode = true;

    [RelayCommand]
    private void Step() => Release(DebugStepDecision.StepOver, step: true);

    /// <summary>Go: on to the next breakpoint or the end.</summary>
    public void Go() => Release(DebugStepDecision.Continue, step: false);

    [RelayCommand]
    private void Stop()
    {
        Release(DebugStepDecision.Abort, step: false);
        _run?.Cancel();
    }

    /// <summary>
    /// Takes and clears _held under the lock, so only one caller completes a held task. Step mode
    /// is set even when nothing is held: Step during a free run holds at the next statement, and Go
    /// turns holding off.
    /// </summary>
    private void Release(DebugStepDecision decision, bool step)
    {
        _stepMode = step;
        TaskCompletionSource<DebugStepDecision>? held;
        lock (_gate)
        {
            held = _held;
            _held = null;
        }
        if (held is null)
            return;
        PausedLine = 0;
        StatusText = Loc.Get("programming.debugger.status.running");
        held.TrySetResult(decision);
    }

    /// <summary>
    /// Names come from assignments, PROMPT targets, STO slots and RCL targets, in document order
    /// without repeats. Only names the context resolves become rows, and the list is empty before
    /// Attach.
    /// </summary>
    private List<DebugVariableRow> ReadVariables()
    {
        var rows = new List<DebugVariableRow>();
        if (_context is null || _document is null)
            return rows;
        var names = CatenaProgramRunner.Flatten(_document.Body).Select(s => s switch
        {
            AssignmentStmt a => a.Target.Name,
            PromptStmt p => p.Target.Name,
            StoStmt st => st.Slot,
            RclStmt { Target: { } t } => t.Name,
            _ => null,
        }).OfType<string>().Distinct();
        foreach (var name in names)
            if (_context.ResolveVariable(name) is { } value)
                rows.Add(new DebugVariableRow(name, CatenaProgramRunner.Format(value), value.Kind.ToString()));
        return rows;
    }

    /// <summary>
    /// Uses the captured context first, then Avalonia's UI dispatcher when an application exists,
    /// and otherwise runs the action inline.
    /// </summary>
    private void Post(Action action)
    {
        if (_ui is not null)
            _ui.Post(_ => action(), null);
        else if (Avalonia.Application.Current is not null)
            Avalonia.Threading.Dispatcher.UIThread.Post(action);
        else
            action();
    }
}
