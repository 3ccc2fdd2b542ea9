/*
 * Records a calculator program as lines of Church text in the owner's listing and shows them back
 * as coloured step cards. Keys reach it through its RecorderMachine: EXE commits the entry line as
 * a calculation, and statement keys open a pending entry that ConfirmPending turns into one
 * PROMPT, DISPLAY, PRINT, STO or CHECKPOINT line, while RCL puts a variable back into the entry
 * line. Record appends each line to the listing. Rebuild parses the program into step cards and
 * keeps one test input per parameter or prompt name; the values of these inputs answer prompts
 * when a calculation is shown or the program is test-run.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Input;
using Meldero.Desktop.Localisation;
using Meldero.Language.Church.Ast;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>The statement a statement key opens an entry for.</summary>
public enum RecorderPendingKind { Prompt, Display, Print, Store, Recall, Label }

/// <summary>One piece of a step card's text.</summary>
public sealed record RecorderStepPart(string Text, RecorderStepPartKind Kind)
{
    public bool IsKeyword => Kind == RecorderStepPartKind.Keyword;
    public bool IsText => Kind == RecorderStepPartKind.Text;
    public bool IsQuotedString => Kind == RecorderStepPartKind.QuotedString;
    public bool IsOperator => Kind == RecorderStepPartKind.Operator;
    public bool IsChip => Kind == RecorderStepPartKind.Chip;
}

/// <summary>One recorded step: a coloured card over one statement of the program.</summary>
public sealed record RecorderStepViewModel(int Index, RecorderStepCategory Category, IReadOnlyList<RecorderStepPart> Parts, bool IsNew)
{
    public bool IsPrompt => Category == RecorderStepCategory.Prompt;
    public bool IsCalc => Category is RecorderStepCategory.Calc or RecorderStepCategory.Control;
    public bool IsStore => Category == RecorderStepCategory.Store;
    public bool IsAmberTint => Category == RecorderStepCategory.Display;
}

/// <summary>One run of the entry line's echo.</summary>
public sealed record RecorderEchoRun(string Text, bool IsOperator);

/// <summary>A value the test run answers a PROMPT with.</summary>
public sealed partial class RecorderTestInput(string name) : ObservableObject
{
    public string Name { get; } = name;

    [ObservableProperty]
    private string _text = string.Empty;
}

/// <summary>
/// The keystroke recorder: while it records, the calculator's keys and statement keys become
/// statements of the program, shown as step cards; a test run answers the prompts from the
/// test inputs.
/// </summary>
public sealed partial class RecorderViewModel : ObservableObject
{
    /// <summary>
    /// Used both to check names typed into the pending entry and to pick out variable chips on
    /// cards.
    /// </summary>
    private static readonly Regex Identifier = new("^[A-Za-z_][A-Za-z0-9_]*$");
    /// <summary>
    /// Splits a rendered statement into card parts: a quoted string, a name with an optional
    /// opening parenthesis, a number, the arrow "-&gt;", or any other single non-space character;
    /// whitespace between matches is dropped.
    /// </summary>
    private static readonly Regex Token = new("\"[^\"]*\"|[A-Za-z_][A-Za-z0-9_]*\\(?|\\d+(?:\\.\\d+)?|->|\\S");
    private readonly ProgrammingViewModel _owner;
    private RecorderPendingKind _pendingKind;
    private string _pendingExpression = string.Empty;
    /// <summary>
    /// True when the pending statement took its expression from the last calculation because the
    /// entry line was empty.
    /// </summary>
    private bool _pendingFromLast;

    public RecorderViewModel(ProgrammingViewModel owner)
    {
        _owner = owner;
        Machine = new RecorderMachine(this);
    }

    public RecorderMachine Machine { get; }

    public ObservableCollection<RecorderEchoRun> Echo { get; } = new();
    public ObservableCollection<RecorderStepViewModel> Steps { get; } = new();
    public ObservableCollection<RecorderTestInput> TestInputs { get; } = new();

    [ObservableProperty]
    private bool _isRecording;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecBadgeText))]
    private int _recordingSeconds;

    /// <summary>
    /// Passes minutes and zero-padded seconds, so 75 seconds gives 1 and "15".
    /// </summary>
    public string RecBadgeText => Loc.Get("programming.recorder.badge", RecordingSeconds / 60, (RecordingSeconds % 60).ToString("00"));

    [ObservableProperty]
    private string _displayAnnotation = string.Empty;

    [ObservableProperty]
    private string _displayResult = string.Empty;

    [ObservableProperty]
    private string? _testResult;

    [ObservableProperty]
    private bool _testResultIsError;

    [ObservableProperty]
    private bool _isPendingEntryOpen;

    [ObservableProperty]
    private string _pendingTitle = string.Empty;

    [ObservableProperty]
    private bool _pendingNeedsPromptText;

    [ObservableProperty]
    private string _pendingPromptText = string.Empty;

    [ObservableProperty]
    private string _pendingArgument = string.Empty;

    [ObservableProperty]
    private string _pendingArgumentLabel = string.Empty;

    [RelayCommand]
    private void StartRecording()
    {
        RecordingSeconds = 0;
        IsRecording = true;
        // Numbers the step about to be recorded, one past the cards already shown.
        DisplayAnnotation = Loc.Get("programming.recorder.annotation.step", Steps.Count + 1);
    }

    [RelayCommand]
    private void StopRecording()
    {
        // A half-filled statement entry is dropped, then the listing is parsed again so the cards
        // show what was recorded.
        CancelPending();
        IsRecording = false;
        DisplayAnnotation = string.Empty;
        Rebuild(_owner.Runner.Parse(_owner.Listing.Text));
    }

    [RelayCommand]
    private async Task RunTest()
    {
        var result = await _owner.RunProgramAsync(debug: false);
        TestResultIsError = result.Failed;
        // An error comes first; otherwise a returned value, then the last output line, then the
        // final value, and an empty string if none of these is set.
        TestResult = result.Error ?? (result.Returned ? result.Value : result.Output.LastOrDefault() ?? result.Value) ?? string.Empty;
    }

    [RelayCommand]
    private void OpenInEditor()
    {
        StopRecording();
        _owner.ShowListingCommand.Execute(null);
    }

    /// <summary>A statement key: opens the entry that asks for its name or text.</summary>
    public void OpenPending(RecorderPendingKind kind)
    {
        // Only RCL works outside recording, because it only feeds the entry line and records
        // nothing.
        if (!IsRecording && kind != RecorderPendingKind.Recall)
            return;
        _pendingKind = kind;
        // DISPLAY, PRINT and STO consume the entry line, or the last calculation when that line is
        // empty, as their expression; PROMPT, LBL and RCL take none.
        _pendingExpression = kind is RecorderPendingKind.Display or RecorderPendingKind.Print or RecorderPendingKind.Store
            ? Machine.TakeExpression(out _pendingFromLast)
            : string.Empty;
        PendingTitle = Loc.Get("programming.recorder.pending." + kind.ToString().ToLowerInvariant(), _pendingExpression);
        PendingNeedsPromptText = kind is RecorderPendingKind.Prompt or RecorderPendingKind.Display or RecorderPendingKind.Print;
        PendingArgumentLabel = Loc.Get(kind is RecorderPendingKind.Display or RecorderPendingKind.Print
            ? "programming.recorder.pending.valueLabel"
            : kind == RecorderPendingKind.Label ? "programming.recorder.pending.labelLabel" : "programming.recorder.pending.variableLabel");
        PendingPromptText = string.Empty;
        // DISPLAY and PRINT prefill the editable value with that expression, while STO keeps it
        // fixed and asks only for the variable.
        PendingArgument = kind is RecorderPendingKind.Display or RecorderPendingKind.Print ? _pendingExpression : string.Empty;
        IsPendingEntryOpen = true;
    }

    [RelayCommand]
    public void ConfirmPending()
    {
        if (!IsPendingEntryOpen)
            return;
        var argument = PendingArgument.Trim();
        // Double quotes in the caption become single quotes, so the caption cannot end the quoted
        // string early.
        var caption = PendingPromptText.Replace("\"", "'");
        string? statement;
        switch (_pendingKind)
        {
            case RecorderPendingKind.Display or RecorderPendingKind.Print:
                // An empty DISPLAY or PRINT is refused and the entry stays open; otherwise caption
                // Area with value r^2 gives DISPLAY "Area" r^2.
                if (argument.Length == 0 && caption.Length == 0)
                    return;
                statement = _pendingKind.ToString().ToUpperInvariant()
                    + (caption.Length > 0 ? $" \"{caption}\"" : string.Empty) + (argument.Length > 0 ? " " + argument : string.Empty);
                break;
            default:
                // Every other kind needs a single identifier, or the entry stays open.
                if (!Identifier.IsMatch(argument))
                    return;
                // STO with no expression, and RCL, give no statement; LBL is recorded as
                // CHECKPOINT.
                statement = _pendingKind switch
                {
                    RecorderPendingKind.Prompt => caption.Length > 0 ? $"PROMPT \"{caption}\" -> {argument}" : $"PROMPT -> {argument}",
                    RecorderPendingKind.Store when _pendingExpression.Length > 0 => $"STO {_pendingExpression} -> {argument}",
                    RecorderPendingKind.Label => $"CHECKPOINT {argument}",
                    _ => null,
                };
                break;
        }
        IsPendingEntryOpen = false;
        // The entry closes even when no statement results. RCL inserts the typed name. A statement
        // built from the last calculation replaces that calculation's line, so EXE on 2 + 3
        // followed by DISPLAY with an empty entry leaves DISPLAY 2 + 3 in place of 2 + 3.
        if (_pendingKind == RecorderPendingKind.Recall)
            Machine.InsertVariable(argument);
        else if (statement is not null)
            Record(statement, replaceLastCalculation: _pendingFromLast && _pendingExpression.Length > 0);
    }

    [RelayCommand]
    public void CancelPending() => IsPendingEntryOpen = false;

    /// <summary>EXE: the entry line becomes a calculation step, and its value shows with the test inputs.</summary>
    public void CommitCalculation(string expression)
    {
        if (IsRecording)
            Record(expression, replaceLastCalculation: false);
        // The value is shown whether or not recording is on, and the task is not awaited, so the
        // key press returns at once.
        _ = ShowValueAsync(expression);
    }

    public void OnEntryChanged()
    {
        // The echo is rebuilt from scratch on each change, one run per token, with operator glyphs
        // swapped in.
        Echo.Clear();
        foreach (var token in Machine.Tokens)
            Echo.Add(new RecorderEchoRun(Glyphs(token.Text), token.Kind == EchoTokenKind.Operator));
    }

    /// <summary>The step cards and test inputs of the program's current text.</summary>
    public void Rebuild(CalcDocument document)
    {
        Steps.Clear();
        // Nested bodies are flattened and comments skipped, so cards number the remaining
        // statements from 1; while recording, the last card is marked new.
        var all = CatenaProgramRunner.Flatten(document.Body).Where(s => s is not CommentStmt).ToList();
        for (var i = 0; i < all.Count; i++)
            Steps.Add(Card(i + 1, all[i], IsRecording && i == all.Count - 1));
        // Names that left the program lose their input and new names gain an empty one, while
        // existing inputs keep their typed text; Distinct keeps a parameter that is also prompted
        // to a single input.
        var names = document.Parameters.Select(p => p.Name).Concat(CatenaProgramRunner.PromptNames(document)).Distinct().ToList();
        foreach (var stale in TestInputs.Where(t => !names.Contains(t.Name)).ToList())
            TestInputs.Remove(stale);
        foreach (var name in names.Where(n => TestInputs.All(t => t.Name != n)))
            TestInputs.Add(new RecorderTestInput(name));
        if (IsRecording)
            DisplayAnnotation = Loc.Get("programming.recorder.annotation.step", Steps.Count + 1);
    }

    private void Record(string statement, bool replaceLastCalculation)
    {
        // The trailing newline is trimmed first, so splitting gives no empty last line; an empty
        // listing splits to one empty string, which is removed so the first statement lands on the
        // first line.
        var lines = _owner.Listing.Text.TrimEnd('\n').Split('\n').ToList();
        if (lines is [""])
            lines.Clear();
        // Only a last line that parses to a lone expression statement is replaced, so a DISPLAY or
        // STO already there is kept.
        if (replaceLastCalculation && lines.Count > 0 && _owner.Runner.Parse(lines[^1]).Body is [ExpressionStmt])
            lines.RemoveAt(lines.Count - 1);
        lines.Add(statement);
        // The listing is always written back ending in a newline.
        _owner.Listing.Text = string.Join('\n', lines) + "\n";
    }

    private async Task ShowValueAsync(string expression)
    {
        // Names are unique because Rebuild adds each name once; ToDictionary would throw on a
        // duplicate.
        var inputs = TestInputs.ToDictionary(t => t.Name, t => t.Text);
        // Each test input with text becomes a PROMPT line ahead of the DISPLAY, so x set to 4 runs
        // PROMPT -> x then DISPLAY x + 1; blank inputs are not prompted.
        var prompts = string.Concat(inputs.Where(i => i.Value.Length > 0).Select(i => $"PROMPT -> {i.Key}\n"));
        var result = await _owner.Runner.RunAsync(prompts + "DISPLAY " + expression, inputs, null, CancellationToken.None);
        // A failed run shows its error where the value would, as the other calculators do: the code after the console's "Line N: ".
        DisplayResult = result.Error?.Split(": ") is [_, var code, ..] ? code : result.Error ?? result.Output.LastOrDefault() ?? string.Empty;
    }

    private static RecorderStepViewModel Card(int index, CalcStatement statement, bool isNew)
    {
        var text = CatenaBlockBuilder.RenderStatementLabel(statement);
        // Any statement type not listed here, such as a checkpoint, falls to Control, which the
        // card tints like a calculation.
        var category = statement switch
        {
            PromptStmt => RecorderStepCategory.Prompt,
            OutputStmt => RecorderStepCategory.Display,
            AssignmentStmt or StoStmt or RclStmt => RecorderStepCategory.Store,
            ExpressionStmt => RecorderStepCategory.Calc,
            _ => RecorderStepCategory.Control,
        };
        var parts = new List<RecorderStepPart>();
        foreach (Match m in Token.Matches(text))
        {
            var t = m.Value;
            // Cases are tried in order: quoted text first, then a name ending in "(" as plain text
            // so calls are not chips, then keywords ahead of identifiers so they are not chips,
            // then the remaining identifiers as chips, and last the operators.
            var kind = t switch
            {
                _ when t.StartsWith('"') => RecorderStepPartKind.QuotedString,
                _ when t.EndsWith('(') => RecorderStepPartKind.Text,
                _ when Meldero.Language.Church.Tokenizer.ReservedWords.Keywords.Contains(t) => RecorderStepPartKind.Keyword,
                _ when Identifier.IsMatch(t) => RecorderStepPartKind.Chip,
                "+" or "-" or "*" or "/" or "^" or "->" => RecorderStepPartKind.Operator,
                _ => RecorderStepPartKind.Text,
            };
            // Only operators get display glyphs; quoted strings keep their ASCII text.
            parts.Add(new RecorderStepPart(kind == RecorderStepPartKind.Operator ? Glyphs(t) : t, kind));
        }
        return new RecorderStepViewModel(index, category, parts, isNew);
    }

    /// <summary>
    /// "-&gt;" is replaced before "-", or the arrow would become "−&gt;".
    /// </summary>
    private static string Glyphs(string text) => text.Replace("->", "→").Replace("*", "×").Replace("/", "÷").Replace("-", "−");
}
