/*
 * Drives Programming mode around one Church text buffer, Listing.Text: each change to that text is
 * reparsed to refresh the header, the recorder and the block tree. Block operations never change
 * blocks directly; they reparse the text, edit the statement list and write the round-tripped text
 * back, which sets off the same refresh. Runs go through Runner with the recorder's test inputs,
 * the debugger as observer and the debugger's cancellation token, and Finish writes output and
 * status to the debugger console. Surface and EditorView together decide which panes show through
 * the derived Show flags, and a library view model exists only when a library service was given.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Library;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Connectors.Registry;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Language.Church;
using Meldero.Language.Church.Ast;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>The rail's surfaces.</summary>
public enum ProgrammingSurface { Programs, Library, Learn, Debug }

/// <summary>
/// Programming mode: the rail (Programs, Library, Learn, Debug, Settings), the program's one
/// Church buffer shown as recorder steps, listing or blocks, and its runs and debug runs.
/// </summary>
public partial class ProgrammingViewModel : ObservableObject, IBlockActions
{
    private readonly Action? _openSettings;
    /// <summary>
    /// Church text of the last copied statement; null until a copy, and read both by paste after a
    /// block and by paste at the end.
    /// </summary>
    private string? _clipboard;
    /// <summary>
    /// The form of the block under edit; it and _editIndex are set by RequestEditBlock and used by
    /// ApplyBlockEdit.
    /// </summary>
    private BlockEditForm? _editForm;
    private int _editIndex;

    public ProgrammingViewModel(IConnectorRegistry? connectors, IConnectorContext? connectorContext = null,
        IStringProvider? strings = null, Action? openSettings = null, ILibraryService? library = null)
    {
        _openSettings = openSettings;
        Strings = strings;
        // The listing needs the debugger and the recorder takes this view model, so these are made
        // in this order before anything reads them.
        Runner = new CatenaProgramRunner(connectors, connectorContext);
        Debugger = new DebuggerViewModel();
        Listing = new CatenaListingViewModel(Debugger);
        Recorder = new RecorderViewModel(this);
        BlockGroups = CatenaBlockBuilder.Palette();
        // Attached after the recorder and palette exist, since the handler rebuilds the recorder
        // and the blocks.
        Listing.PropertyChanged += OnListingChanged;
        if (library is not null)
        {
            Library = new LibraryViewModel(library, OpenInEditor);
            // Any change on the dialog host is relayed so the view re-reads ShowLibraryDialogHost.
            Library.Dialogs.PropertyChanged += (_, _) => OnPropertyChanged(nameof(ShowLibraryDialogHost));
        }
    }

    /// <summary>The sequence library; null when the program made none.</summary>
    public LibraryViewModel? Library { get; }

    /// <summary>The monospace face of the listing, console and debugger panes.</summary>
    public static FontFamily MonoFont { get; } = new("Cascadia Mono, Consolas, DejaVu Sans Mono, monospace");

    public CatenaProgramRunner Runner { get; }
    public DebuggerViewModel Debugger { get; }
    public CatenaListingViewModel Listing { get; }
    public RecorderViewModel Recorder { get; }
    public IReadOnlyList<BlockPaletteGroup> BlockGroups { get; }
    public IStringProvider? Strings { get; }

    /// <summary>The run that goes now (a test, a plain or a debug run), if any.</summary>
    public Task<CatenaRunResult>? CurrentRun { get; private set; }

    // -- Rail and panes ----------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProgramsSelected), nameof(IsLibrarySelected), nameof(IsLearnSelected), nameof(IsDebugSelected),
        nameof(ShowProgramming), nameof(ShowDebugPanes), nameof(ShowEditor), nameof(ShowListingSidePane), nameof(ShowLibrary), nameof(IsCatenaConnected))]
    private ProgrammingSurface _surface = ProgrammingSurface.Programs;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRecorderActive), nameof(IsListingActive), nameof(IsBlocksActive), nameof(ShowsRunButton),
        nameof(ShowProgramming), nameof(ShowDebugPanes), nameof(ShowEditor), nameof(ShowListingSidePane))]
    private ProgrammingEditorView _editorView = ProgrammingEditorView.Recorder;

    public bool IsProgramsSelected => Surface == ProgrammingSurface.Programs;
    public bool IsLibrarySelected => Surface == ProgrammingSurface.Library;
    public bool IsLearnSelected => Surface == ProgrammingSurface.Learn;
    public bool IsDebugSelected => Surface == ProgrammingSurface.Debug;

    public bool IsRecorderActive => EditorView == ProgrammingEditorView.Recorder;
    public bool IsListingActive => EditorView == ProgrammingEditorView.Listing;
    public bool IsBlocksActive => EditorView == ProgrammingEditorView.Blocks;

    /// <summary>
    /// Programs with Recorder shows the recorder; Programs with Listing, or the Debug surface,
    /// shows the debug panes and side pane; Programs with Blocks shows the block editor; Library
    /// shows only the library.
    /// </summary>
    public bool ShowProgramming => IsProgramsSelected && IsRecorderActive;
    public bool ShowDebugPanes => (IsProgramsSelected && IsListingActive) || IsDebugSelected;
    public bool ShowEditor => IsProgramsSelected && IsBlocksActive;
    public bool ShowListingSidePane => ShowDebugPanes;
    public bool ShowLibrary => IsLibrarySelected;
    /// <summary>
    /// False both when there is no library and when no dialog is open.
    /// </summary>
    public bool ShowLibraryDialogHost => Library?.Dialogs.IsOpen == true;

    /// <summary>True on the Debug surface: the side pane holds the debugger instead of the console.</summary>
    public bool IsCatenaConnected => IsDebugSelected;

    [RelayCommand]
    private void SelectPrograms() => Surface = ProgrammingSurface.Programs;

    /// <summary>
    /// The library's surface, listed afresh (Programming+ saves into the same library); its rail item is
    /// off when the program made no library.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasLibrary))]
    private void SelectLibrary()
    {
        Surface = ProgrammingSurface.Library;
        // The command can't run without a library, so Library is non-null here.
        Library!.Reload();
    }

    /// <summary>
    /// Virtual so a subclass can override it; the library, save and Programming+ save commands use
    /// it as their CanExecute.
    /// </summary>
    protected virtual bool HasLibrary() => Library is not null;

    /// <summary>Learn has no surface: its rail item stays disabled.</summary>
    [RelayCommand(CanExecute = nameof(HasLearn))]
    private void SelectLearn() => Surface = ProgrammingSurface.Learn;

    private static bool HasLearn() => false;

    [RelayCommand]
    private void SelectDebug() => Surface = ProgrammingSurface.Debug;

    [RelayCommand(CanExecute = nameof(CanSwitchToSettings))]
    private void SwitchToSettings() => _openSettings?.Invoke();

    /// <summary>
    /// Settings stays disabled when no callback was given.
    /// </summary>
    private bool CanSwitchToSettings() => _openSettings is not null;

    // -- Header --------------------------------------------------------------

    [ObservableProperty]
    private string _sequenceName = Loc.Get("programming.header.untitled");

    /// <summary>
    /// Rebuilt from the parameters and prompts on each text change; stays () for a program with
    /// neither.
    /// </summary>
    [ObservableProperty]
    private string _headerParams = "()";

    public string SaveTooltip => Loc.Get("programming.header.save.tooltip");

    public bool ShowsRunButton => !IsRecorderActive;

    [RelayCommand]
    private void ShowRecorder() => EditorView = ProgrammingEditorView.Recorder;

    [RelayCommand]
    private void ShowListing() => EditorView = ProgrammingEditorView.Listing;

    [RelayCommand]
    private void ShowBlocks() => EditorView = ProgrammingEditorView.Blocks;

    /// <summary>Opens Save to Library for the program; a program with an error goes to the console instead.</summary>
    [RelayCommand(CanExecute = nameof(HasLibrary))]
    private void SaveSequence()
    {
        // The current text is parsed afresh; on its first error the message goes to the console,
        // the listing marks the error's line and no dialog opens.
        var doc = Runner.Parse(Listing.Text);
        if (Runner.FirstError(doc) is { } error)
        {
            Debugger.WriteLine(error.Message, DebugConsoleLineKind.StatusFail);
            Listing.ErrorLine = error.Line;
            return;
        }
        Library!.OpenSave((CatenaSequenceFile)Runner.Church.EmitToObject(doc, new EmitOptions()));
    }

    /// <summary>A library program replaces the buffer and shows in the listing.</summary>
    public void OpenInEditor(CatenaSequenceFile file)
    {
        // Setting the text reparses it and rebuilds header, recorder and blocks before the view
        // switches to the listing.
        Listing.Text = Runner.Church.RenderCatena(file);
        Surface = ProgrammingSurface.Programs;
        EditorView = ProgrammingEditorView.Listing;
    }

    [RelayCommand]
    private Task Run() => RunProgramAsync(debug: false);

    /// <summary>Go: releases a held debug run, or starts one.</summary>
    [RelayCommand]
    private void DebugGo()
    {
        // A paused debug run (PausedLine above zero) is released; otherwise a new debug run starts
        // only when none is under way, and a running unpaused one is left alone.
        if (Debugger.PausedLine > 0)
            Debugger.Go();
        else if (CurrentRun is null || CurrentRun.IsCompleted)
            _ = RunProgramAsync(debug: true);
    }

    /// <summary>Runs the program, answering its prompts from the recorder's test inputs; output goes to the console.</summary>
    public Task<CatenaRunResult> RunProgramAsync(bool debug)
    {
        // Test inputs are keyed by name for the runner to answer prompts with.
        var inputs = Recorder.TestInputs.ToDictionary(t => t.Name, t => t.Text);
        // Begin comes before the console is cleared and the call line written, and gives the token
        // the run is cancelled through.
        var ct = Debugger.Begin(debug, SequenceName);
        Debugger.VisibleConsoleLines.Clear();
        Debugger.WriteLine(SequenceName + HeaderParams, DebugConsoleLineKind.Call);
        // Clears the error mark of any earlier run.
        Listing.ErrorLine = 0;
        // CurrentRun holds the finishing task rather than the raw run, so DebugGo treats the run
        // as going until output and status are written.
        return CurrentRun = Finish(Runner.RunAsync(Listing.Text, inputs, Debugger, ct));
    }

    private async Task<CatenaRunResult> Finish(Task<CatenaRunResult> run)
    {
        // Output lines are written only after the run completes, in order, followed by one status
        // line.
        var result = await run;
        foreach (var line in result.Output)
            Debugger.WriteLine(line, DebugConsoleLineKind.Output);
        // A value that RETURN gave shows on the success line.
        var done = result.Returned ? Loc.Get("programming.run.returned", result.Value!) : Loc.Get("programming.run.done");
        if (result.Failed)
        {
            Debugger.WriteLine(result.Error!, DebugConsoleLineKind.StatusFail);
            // Only a Faulted failure marks an error line; other failures clear the mark to zero.
            Listing.ErrorLine = result.Status == RunStatus.Faulted ? result.ErrorLine : 0;
        }
        else
        {
            Debugger.WriteLine(done, DebugConsoleLineKind.StatusOk);
        }
        // The debugger ends with the error text on failure and the success text otherwise.
        Debugger.End(result.Failed ? result.Error! : done);
        return result;
    }

    // -- The buffer and its views ----------------------------------------------

    private void OnListingChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any property other than Text returns at once.
        if (e.PropertyName != nameof(CatenaListingViewModel.Text))
            return;
        var doc = Runner.Parse(Listing.Text);
        SequenceName = doc.SequenceName ?? Loc.Get("programming.header.untitled");
        // Parameters come first, then prompt names, duplicates dropped; parameters rate and years
        // with a prompt rate give (rate, years).
        var names = doc.Parameters.Select(p => p.Name).Concat(CatenaProgramRunner.PromptNames(doc)).Distinct();
        HeaderParams = "(" + string.Join(", ", names) + ")";
        Recorder.Rebuild(doc);
        // The block tree is rebuilt whole, so block view models are replaced on each text change.
        Listing.Blocks.Clear();
        foreach (var block in CatenaBlockBuilder.Build(doc, this))
            Listing.Blocks.Add(block);
    }

    public void SelectBlock(BlockNodeViewModel block)
    {
        // Walks every nested block, selecting only the given one and clearing all others.
        foreach (var b in All(Listing.Blocks))
            b.IsSelected = b == block;
    }

    /// <summary>
    /// Depth-first, each parent before its children.
    /// </summary>
    private static IEnumerable<BlockNodeViewModel> All(IEnumerable<BlockNodeViewModel> blocks)
        => blocks.SelectMany(b => new[] { b }.Concat(All(b.Children)));

    /// <summary>Changes the statement a block stands for; the listing follows through Church's round trip.</summary>
    private bool EditStatement(int index, Func<List<CalcStatement>, int, bool> edit)
    {
        // Finds the statement by its block index in a fresh parse; the text is rewritten only when
        // the edit returns true, so edits that return false only read.
        var doc = Runner.Parse(Listing.Text);
        if (!BlockNavigation.TryLocate(doc, index, out var parent, out var i) || !edit(parent, i))
            return false;
        // Writing Text fires OnListingChanged, which rebuilds the header, recorder and blocks from
        // the new text.
        Listing.Text = Runner.Church.RoundTrip(doc, RoundTripOptions.Default);
        return true;
    }

    /// <summary>
    /// Renders one statement by wrapping it in a one-statement document.
    /// </summary>
    private string Source(CalcStatement statement)
        => Runner.Church.RoundTrip(new CalcDocument { Body = [statement] }, RoundTripOptions.Default);

    public void MoveBlockUp(BlockNodeViewModel block) => EditStatement(block.StatementIndex, (parent, i) =>
    {
        // The first statement of its list can't move up: with i = 0 the text stays unchanged.
        if (i == 0) return false;
        (parent[i - 1], parent[i]) = (parent[i], parent[i - 1]);
        return true;
    });

    public void MoveBlockDown(BlockNodeViewModel block) => EditStatement(block.StatementIndex, (parent, i) =>
    {
        // The last statement of its list can't move down: with three statements, i = 2 stops here.
        if (i >= parent.Count - 1) return false;
        (parent[i + 1], parent[i]) = (parent[i], parent[i + 1]);
        return true;
    });

    public void DeleteBlock(BlockNodeViewModel block) => EditStatement(block.StatementIndex, (parent, i) =>
    {
        parent.RemoveAt(i);
        return true;
    });

    public Task CopyBlock(BlockNodeViewModel block)
    {
        EditStatement(block.StatementIndex, (parent, i) =>
        {
            // Returning false keeps the text; EditStatement only serves to find the statement
            // here.
            _clipboard = Source(parent[i]);
            return false;
        });
        return Task.CompletedTask;
    }

    public async Task CutBlock(BlockNodeViewModel block)
    {
        // Copy runs first, reading the statement before the same index deletes it.
        await CopyBlock(block);
        DeleteBlock(block);
    }

    public Task PasteAfterBlock(BlockNodeViewModel block)
    {
        // The clipboard text is reparsed; an empty body pastes nothing, otherwise all its
        // statements go right after the block's own, in the same parent list.
        if (_clipboard is not null && Runner.Parse(_clipboard).Body is { Count: > 0 } pasted)
            EditStatement(block.StatementIndex, (parent, i) =>
            {
                parent.InsertRange(i + 1, pasted);
                return true;
            });
        return Task.CompletedTask;
    }

    /// <summary>The blocks' background menu: the copied block goes at the end of the program.</summary>
    [RelayCommand]
    private void PasteBlockAtPointer()
    {
        // Trailing newlines are trimmed and one newline joins the two; a buffer of only whitespace
        // gets no separator.
        if (_clipboard is not null)
            Listing.Text = Listing.Text.TrimEnd('\n') + (Listing.Text.Trim().Length > 0 ? "\n" : string.Empty) + _clipboard;
    }

    // -- Block edit form -------------------------------------------------------

    public ObservableCollection<BlockEditFieldViewModel> EditFields { get; } = new();

    [ObservableProperty]
    private string _editTitle = string.Empty;

    [ObservableProperty]
    private string? _editError;

    [ObservableProperty]
    private bool _isEditingBlock;

    public void RequestEditBlock(BlockNodeViewModel block)
    {
        // EditStatement is used only to find the statement and describe it.
        EditStatement(block.StatementIndex, (parent, i) =>
        {
            _editForm = BlockEditForms.Describe(parent[i]);
            return false;
        });
        if (_editForm is null)
            return;
        // The index is kept rather than the block, since blocks are replaced whenever the text
        // changes.
        _editIndex = block.StatementIndex;
        EditTitle = _editForm.Title;
        EditError = null;
        EditFields.Clear();
        foreach (var field in _editForm.Fields)
            EditFields.Add(new BlockEditFieldViewModel(field.Label, field.Value));
        IsEditingBlock = true;
    }

    [RelayCommand]
    private void ApplyBlockEdit()
    {
        if (_editForm is null)
            return;
        // An expression field must parse with no diagnostics to exactly one expression statement,
        // and a statement field to any clean body; anything else gives null for the form to
        // handle.
        var services = new BlockEditServices
        {
            ParseExpression = text => Runner.Parse(text) is { ParseDiagnostics.Count: 0, Body: [ExpressionStmt single] } ? single.Expression : null,
            ParseStatements = text => Runner.Parse(text) is { ParseDiagnostics.Count: 0 } doc ? doc.Body : null,
        };
        string? error = null;
        // Apply returns an error text or null; only null counts as success and lets EditStatement
        // write the new text.
        EditStatement(_editIndex, (parent, i) => (error = _editForm.Apply(parent, i, EditFields.Select(f => f.Value).ToList(), services)) is null);
        EditError = error;
        // On success the form closes; on error it stays open with EditError shown.
        if (error is null)
            CancelBlockEdit();
    }

    [RelayCommand]
    private void CancelBlockEdit()
    {
        // Clearing the form also makes a later ApplyBlockEdit return at once.
        IsEditingBlock = false;
        _editForm = null;
        EditFields.Clear();
    }
}
