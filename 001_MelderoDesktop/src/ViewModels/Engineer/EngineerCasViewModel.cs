/*
 * Keeps a list of CAS cells, each an operation on typed input text with its own parameters. A cell
 * is re-evaluated through one shared evaluator whenever it is added, edited, duplicated, loaded or
 * has a parameter changed. One cell at a time may be in edit, tracked by _editing, and one
 * parameter chip at a time may be open. Notebooks are written and read as indented JSON with a
 * version number and each cell's operation name, input and parameters. Given a recovery folder,
 * each change to the cells and each run rewrites this session's backup there, and earlier
 * sessions' backups are offered for recovery.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Input;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Notebook;
using Meldero.Desktop.Settings;
using Meldero.Engine.Leibniz.Cas.Operations;

namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>
/// The CAS notebook: cells added from the palette over the typed input, run through the text→CAS
/// service; a cell's chips change its parameters and re-run it; cells are edited, moved,
/// duplicated and removed; results copy as value or LaTeX; notebooks open and save as .cas files.
/// </summary>
public sealed partial class EngineerCasViewModel : ObservableObject
{
    private readonly SettingsRoot _settings;
    /// <summary>
    /// One evaluator serves every cell, for free variables, input nodes and results.
    /// </summary>
    private readonly CasNotebookEvaluator _evaluator = new();
    private readonly ICasNotebookFilePicker? _openPicker;
    private readonly ICasNotebookSaveLocationPicker? _savePicker;
    /// <summary>
    /// The cell now in edit, or null; at most one cell edits at a time.
    /// </summary>
    private CasCellViewModel? _editing;
    /// <summary>
    /// Null without a recovery folder, which turns Backup into a no-op and skips every backup
    /// delete.
    /// </summary>
    private readonly string? _backupPath;

    public EngineerCasViewModel(ICasNotebookFilePicker? openPicker = null, ICasNotebookSaveLocationPicker? savePicker = null, string? recoveryFolder = null, SettingsRoot? settings = null)
    {
        // Without settings, a default SettingsRoot supplies the precision that results are shown
        // with.
        _settings = settings ?? new SettingsRoot();
        _openPicker = openPicker;
        _savePicker = savePicker;
        Sections = CasPaletteCatalog.Sections();
        if (recoveryFolder is null)
            return;
        Directory.CreateDirectory(recoveryFolder);
        // Backups are listed newest first; the folder is read before this session's backup name
        // exists, so the list never includes it.
        foreach (var path in Directory.GetFiles(recoveryFolder, "*.cas").OrderByDescending(File.GetLastWriteTimeUtc))
            Recoveries.Add(new CasRecoveryItemViewModel(this, path, Loc.Get("engineer.cas.recovery.designation", File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm")),
                Loc.Get("engineer.cas.recovery.measure", CellCount(path))));
        // A timestamp plus a GUID keeps apart the backup names of sessions started in the same
        // second.
        _backupPath = Path.Combine(recoveryFolder, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.cas");
        // The hook is added only with a recovery folder, so that adds, removes and moves keep the
        // backup current.
        Cells.CollectionChanged += (_, _) => Backup();
    }

    /// <summary>Unsaved notebooks of earlier sessions, kept as backups until recovered or discarded.</summary>
    public ObservableCollection<CasRecoveryItemViewModel> Recoveries { get; } = new();

    public ObservableCollection<CasCellViewModel> Cells { get; } = new();
    public IReadOnlyList<CasPaletteSectionViewModel> Sections { get; }
    public ObservableCollection<CasNotebookFileItemViewModel> Files { get; } = new();

    /// <summary>Where copied text goes; the view sets it to the clipboard.</summary>
    public Func<string, Task>? CopyText { get; set; }

    [ObservableProperty]
    private string _inputText = string.Empty;

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private string? _filePath;

    // ---- the parameter pop ----
    [ObservableProperty]
    private CasParameterChipViewModel? _parameterChip;

    [ObservableProperty]
    private string _parameterText = string.Empty;

    public ObservableCollection<CasPopItemViewModel> PopItems { get; } = new();

    public bool IsParameterOpen => ParameterChip is not null;

    partial void OnParameterChipChanged(CasParameterChipViewModel? value) => OnPropertyChanged(nameof(IsParameterOpen));

    public bool IsEditing => _editing is not null;

    [RelayCommand]
    private void InsertPaletteItem(CasPaletteItemViewModel? item)
    {
        // Null or unavailable palette items do nothing, which is how greyed operations stay inert.
        if (item is not { IsAvailable: true })
            return;
        if (string.IsNullOrWhiteSpace(InputText))
        {
            Status = StringTranslate.Tr("Type an expression, then pick an operation.");
            return;
        }
        // A new cell starts from the default parameters and is numbered, made the only active cell
        // and run before the input clears.
        var cell = new CasCellViewModel(item.Operation, InputText.Trim(), CasCellParameters.Default);
        Cells.Add(cell);
        Renumber();
        Activate(cell);
        Run(cell);
        InputText = string.Empty;
        Status = string.Empty;
    }

    /// <summary>Runs (or re-runs) a cell with its parameters.</summary>
    public void Run(CasCellViewModel cell)
    {
        var free = _evaluator.FreeVariables(cell.InputText);
        // The variable is the parameter if set, else the first free variable, else x; input with
        // no free variables and no parameter runs against x.
        var variable = cell.Parameters.Variable ?? free.FirstOrDefault() ?? "x";
        cell.InputNodes = _evaluator.InputNodes(cell.InputText);
        // The free variables go with the result so that the variable chip can offer them later.
        cell.ApplyResult(_evaluator.Evaluate(cell.Operation, cell.InputText, cell.Parameters, variable), variable, free, _settings.EngineerPrecision);
        // Every run rewrites the backup, since parameter changes and edits leave the collection
        // alone and raise no collection event.
        Backup();
    }

    public void Activate(CasCellViewModel? cell)
    {
        // Exactly one cell ends up active, or none when the argument is null.
        foreach (var c in Cells)
            c.IsActive = c == cell;
    }

    [RelayCommand]
    private void StartEdit(CasCellViewModel? cell)
    {
        if (cell is null)
            return;
        // The previously edited cell leaves edit mode so that only one cell shows as editing.
        if (_editing is not null)
            _editing.IsEditing = false;
        _editing = cell;
        cell.IsEditing = true;
        cell.EditNodes = _evaluator.InputNodes(cell.InputText);
        Activate(cell);
        // The input line takes the cell's text so that Enter can commit the edit.
        InputText = cell.InputText;
        OnPropertyChanged(nameof(IsEditing));
    }

    /// <summary>Enter in the input line: an edited cell takes the line and re-runs; otherwise nothing.</summary>
    [RelayCommand]
    private void CommitEdit()
    {
        if (_editing is not { } cell)
            return;
        // The trimmed line replaces the cell's input, and the edit state clears before the re-run.
        cell.InputText = InputText.Trim();
        cell.IsEditing = false;
        _editing = null;
        InputText = string.Empty;
        Run(cell);
        cell.FlashReran();
        OnPropertyChanged(nameof(IsEditing));
    }

    [RelayCommand]
    private void MoveCellUp(CasCellViewModel? cell) => Move(cell, -1);

    [RelayCommand]
    private void MoveCellDown(CasCellViewModel? cell) => Move(cell, +1);

    private void Move(CasCellViewModel? cell, int by)
    {
        if (cell is null)
            return;
        var index = Cells.IndexOf(cell);
        var to = index + by;
        // A cell not in the list, or a move past either end, is ignored; moving the first cell up
        // gives to = -1 and returns.
        if (index < 0 || to < 0 || to >= Cells.Count)
            return;
        Cells.Move(index, to);
        Renumber();
    }

    [RelayCommand]
    private void DuplicateCell(CasCellViewModel? cell)
    {
        if (cell is null)
            return;
        // The copy shares the immutable parameters record and lands right below the original
        // before it runs.
        var copy = new CasCellViewModel(cell.Operation, cell.InputText, cell.Parameters);
        Cells.Insert(Cells.IndexOf(cell) + 1, copy);
        Renumber();
        Run(copy);
    }

    [RelayCommand]
    private void RemoveCell(CasCellViewModel? cell)
    {
        if (cell is null)
            return;
        // Clearing the edit first keeps a later commit from writing into a removed cell.
        if (cell == _editing)
        {
            _editing = null;
            OnPropertyChanged(nameof(IsEditing));
        }
        Cells.Remove(cell);
        Renumber();
    }

    [RelayCommand]
    private async Task CopyCellValue(CasCellViewModel? cell)
    {
        if (cell is not { HasCopyableValue: true })
            return;
        // Without a copy sink, only LastCopied records the text.
        if (CopyText is not null)
            await CopyText(cell.CopyableValue);
        LastCopied = cell.CopyableValue;
        cell.FlashValueCopied();
    }

    [RelayCommand]
    private async Task CopyCellLatex(CasCellViewModel? cell)
    {
        // LaTeX copies for any result, while the value copy needs a copyable value.
        if (cell is not { HasResult: true })
            return;
        if (CopyText is not null)
            await CopyText(cell.Latex);
        LastCopied = cell.Latex;
        cell.FlashLatexCopied();
    }

    /// <summary>The text last put on the clipboard.</summary>
    public string LastCopied { get; private set; } = string.Empty;

    // ---- parameters ----

    [RelayCommand]
    private void OpenParameter(CasParameterChipViewModel? chip)
    {
        if (chip is null)
            return;
        Activate(chip.Cell);
        var p = chip.Cell.Parameters;
        // The text box opens with the current value: the order shown is SeriesOrder for a series
        // cell, else DerivativeOrder, and bounds with only a lower "0" show as "0, ".
        ParameterText = chip.Kind switch
        {
            CasParameterKind.Variable => p.Variable ?? chip.Cell.ResolvedVariable,
            CasParameterKind.Order => chip.Cell.Operation == CasOperation.Series ? p.SeriesOrder.ToString() : p.DerivativeOrder.ToString(),
            CasParameterKind.Bounds => p.LowerBound is null && p.UpperBound is null ? string.Empty : $"{p.LowerBound}, {p.UpperBound}",
            CasParameterKind.LimitTarget => p.LimitTarget,
            CasParameterKind.Centre => p.SeriesCentre,
            CasParameterKind.Against => p.SolveAgainst,
            _ => string.Empty,
        };
        PopItems.Clear();
        // Only the side and variable chips get a pop list; the others take typed text alone.
        if (chip.Kind == CasParameterKind.Direction)
        {
            PopItems.Add(new CasPopItemViewModel(StringTranslate.Tr("both"), "±", nameof(CasLimit.Direction.Both)) { On = p.LimitDirection == CasLimit.Direction.Both });
            PopItems.Add(new CasPopItemViewModel(StringTranslate.Tr("right"), "+", nameof(CasLimit.Direction.FromRight)) { On = p.LimitDirection == CasLimit.Direction.FromRight });
            PopItems.Add(new CasPopItemViewModel(StringTranslate.Tr("left"), "−", nameof(CasLimit.Direction.FromLeft)) { On = p.LimitDirection == CasLimit.Direction.FromLeft });
        }
        else if (chip.Kind == CasParameterKind.Variable)
        {
            // A cell with no free variables still offers x.
            foreach (var name in chip.Cell.FreeVariables.DefaultIfEmpty("x"))
                PopItems.Add(new CasPopItemViewModel(name, StringTranslate.Tr("variable"), name) { On = name == ParameterText });
        }
        // Setting the chip last opens the pop with its text and list already filled.
        ParameterChip = chip;
    }

    /// <summary>A choice from the pop list applies at once.</summary>
    [RelayCommand]
    private void Select(CasPopItemViewModel? item)
    {
        if (item is null)
            return;
        // Pop values are the direction's enum name or the variable name, which ApplyParameter
        // parses back.
        ParameterText = item.Value;
        ApplyParameter();
    }

    [RelayCommand]
    private void CloseParameter() => ParameterChip = null;

    /// <summary>
    /// Writes the typed value into the cell's parameters and re-runs it. A value that is not a
    /// whole number where one is needed leaves the parameters as they were and marks the chip.
    /// </summary>
    [RelayCommand]
    private void ApplyParameter()
    {
        if (ParameterChip is not { } chip)
            return;
        var cell = chip.Cell;
        var p = cell.Parameters;
        var text = ParameterText.Trim();
        // Null means the text was rejected: a non-integer order, an unparsed side or an unhandled
        // kind. Bounds split at the first comma only, so "0, pi" sets 0 and pi, "1,2,3" sets 1 and
        // "2,3", and "5" sets only the lower bound.
        CasCellParameters? next = chip.Kind switch
        {
            CasParameterKind.Variable => p with { Variable = text.Length == 0 ? null : text },
            CasParameterKind.Order when int.TryParse(text, out var order) =>
                cell.Operation == CasOperation.Series ? p with { SeriesOrder = order } : p with { DerivativeOrder = order },
            CasParameterKind.Order => null,
            CasParameterKind.Bounds => text.Length == 0
                ? p with { LowerBound = null, UpperBound = null }
                : text.Split(',', 2) is [var lower, var upper] ? p with { LowerBound = lower.Trim(), UpperBound = upper.Trim() } : p with { LowerBound = text, UpperBound = null },
            CasParameterKind.LimitTarget => p with { LimitTarget = text },
            CasParameterKind.Direction when Enum.TryParse<CasLimit.Direction>(text, out var side) => p with { LimitDirection = side },
            CasParameterKind.Centre => p with { SeriesCentre = text },
            CasParameterKind.Against => p with { SolveAgainst = text },
            _ => null,
        };
        // The pop closes whether or not the value was accepted.
        ParameterChip = null;
        if (next is null)
        {
            // A rejected value keeps the old parameters and marks the chip through the result's
            // invalid parameter.
            cell.ApplyResult(CasCellResult.Failure(StringTranslate.Tr("The value must be a whole number."), CasCellViewModel.MapParameterKey(chip.Key)),
                cell.ResolvedVariable, cell.FreeVariables);
            return;
        }
        // Parameters are replaced before the re-run, which then writes them to the backup.
        cell.SetParameters(next);
        Run(cell);
        cell.FlashReran();
    }

    // ---- files ----

    [RelayCommand]
    private async Task Open()
    {
        // A missing picker or a cancelled pick leaves the notebook as it is.
        if (_openPicker is null || await _openPicker.PickOpenAsync() is not { } path)
            return;
        Load(path);
    }

    [RelayCommand]
    private void OpenFile(CasNotebookFileItemViewModel? item)
    {
        if (item is not null)
            Load(item.Path);
    }

    [RelayCommand]
    private async Task Save()
    {
        var path = FilePath;
        if (path is null)
        {
            // An unsaved notebook asks for a location, suggesting notebook.cas; once saved, later
            // saves reuse FilePath without asking.
            if (_savePicker is null || await _savePicker.PickSaveAsync("notebook.cas") is not { } picked)
                return;
            path = picked;
        }
        SaveTo(path);
    }

    /// <summary>
    /// The file stores each cell's operation by enum name, which Load parses back.
    /// </summary>
    private sealed record CellFile(string Operation, string Input, CasCellParameters Parameters);

    private sealed record NotebookFile(int Version, List<CellFile> Cells);

    public void SaveTo(string path)
    {
        Write(path);
        // A saved notebook no longer needs its backup; File.Delete does nothing when the file is
        // absent.
        if (_backupPath is not null)
            File.Delete(_backupPath);
        FilePath = path;
        Remember(path);
        Status = StringTranslate.Tr("Saved.");
    }

    public void Load(string path)
    {
        NotebookFile? file;
        try
        {
            file = Read(path);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable or malformed file shows its error and leaves the current cells
            // untouched.
            Status = e.Message;
            return;
        }
        if (file?.Cells is null)
        {
            Status = StringTranslate.Tr("This is not a notebook.");
            return;
        }
        // Clearing the cells also ends any edit. Each clear or add fires the collection hook, and
        // the backup is deleted once loading ends.
        Cells.Clear();
        _editing = null;
        foreach (var c in file.Cells)
        {
            // Cells whose operation name is unknown are skipped rather than failing the load.
            if (!Enum.TryParse<CasOperation>(c.Operation, out var operation))
                continue;
            // A cell without parameters in the file falls back to the defaults.
            var cell = new CasCellViewModel(operation, c.Input, c.Parameters ?? CasCellParameters.Default);
            Cells.Add(cell);
            Run(cell);
        }
        if (_backupPath is not null)
            File.Delete(_backupPath);
        Renumber();
        FilePath = path;
        Remember(path);
        Status = string.Empty;
    }

    private void Write(string path)
    {
        var file = new NotebookFile(1, Cells.Select(c => new CellFile(c.Operation.ToString(), c.InputText, c.Parameters)).ToList());
        File.WriteAllText(path, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static NotebookFile? Read(string path) => JsonSerializer.Deserialize<NotebookFile>(File.ReadAllText(path));

    private static int CellCount(string path)
    {
        try
        {
            // An unreadable backup counts as zero cells rather than breaking the recovery list.
            return Read(path)?.Cells?.Count ?? 0;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>Keeps this session's notebook as a backup while it has cells; Save and Open drop it.</summary>
    private void Backup()
    {
        if (_backupPath is null)
            return;
        // An emptied notebook removes its backup instead of writing an empty one.
        if (Cells.Count == 0)
            File.Delete(_backupPath);
        else
            Write(_backupPath);
    }

    /// <summary>Opens an earlier session's backup as this notebook, unsaved, and drops it from the list.</summary>
    public void Recover(CasRecoveryItemViewModel item)
    {
        // Load deletes this session's backup and remembers the recovered path. That path then
        // leaves Files and FilePath is cleared so that Save asks for a location. Backup writes the
        // content under this session's own name.
        Load(item.Path);
        if (Files.FirstOrDefault(f => f.Path == item.Path) is { } remembered)
            Files.Remove(remembered);
        FilePath = null;
        Discard(item);
        Backup();
    }

    public void Discard(CasRecoveryItemViewModel item)
    {
        // The backup file is deleted before its card is removed.
        File.Delete(item.Path);
        Recoveries.Remove(item);
    }

    private void Remember(string path)
    {
        // A new path goes to the top of the file list; either way it becomes the only checked
        // file.
        if (Files.FirstOrDefault(f => f.Path == path) is not { } item)
            Files.Insert(0, item = new CasNotebookFileItemViewModel(path));
        foreach (var f in Files)
            f.IsChecked = f == item;
    }

    private void Renumber()
    {
        // Numbers are one-based positions, redone after each change to the cells' order.
        for (var i = 0; i < Cells.Count; i++)
            Cells[i].CellNumber = i + 1;
    }
}

/// <summary>An unsaved notebook of an earlier session, as the recovery card shows it.</summary>
public sealed partial class CasRecoveryItemViewModel(EngineerCasViewModel notebook, string path, string designation, string measure)
{
    public string Path { get; } = path;
    public string Designation { get; } = designation;
    public string Measure { get; } = measure;

    [RelayCommand]
    private void Recover() => notebook.Recover(this);

    [RelayCommand]
    private void DiscardBackup() => notebook.Discard(this);
}
