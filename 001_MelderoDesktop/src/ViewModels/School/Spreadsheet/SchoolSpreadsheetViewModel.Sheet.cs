/*
 * Turns the active sheet of a workbook into what the spreadsheet screen shows, and turns the
 * screen's actions back into edits on that workbook. These actions are selecting cells, typing in
 * the formula bar, switching sheet tabs, sorting, inserting or deleting rows, and copy and paste.
 * All of them share the workbook, the active sheet index, the selection anchor and the formula bar
 * text. An edit writes to the sheet, then MarkChanged marks it dirty, schedules an autosave and
 * calls Reproject to rebuild the rendered cells. OnActiveCellMoved then reloads the formula bar,
 * the status line and the working rows for the active cell. A guard flag lets code set the formula
 * bar text without the screen switching into editing mode.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Controls.Spreadsheet;
using Meldero.Desktop.Input;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Spreadsheet;
using Meldero.Desktop.Tape;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.Charts;
using Meldero.Engine.Spreadsheet.Edits;
using Meldero.Engine.Spreadsheet.Exact;
using Meldero.Engine.Spreadsheet.Formula;
using Meldero.Engine.Spreadsheet.Functions;
using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Spreadsheet.Recalc;
using Meldero.Engine.Spreadsheet.StoreRecall;

namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

/// <summary>One coloured part of the formula bar's formula.</summary>
public sealed class FormulaRun(string text, FormulaRunKind kind)
{
    /// <summary>
    /// Empty for the caret marker run that RebuildFormulaRuns places at the caret position.
    /// </summary>
    public string Text { get; } = text;
    public FormulaRunKind Kind { get; } = kind;
}

/// <summary>
/// The School spreadsheet over 004's <see cref="Workbook"/>: the cells of the active sheet, the
/// formula bar, sheet tabs and the edits the ribbon offers.
/// </summary>
public sealed partial class SchoolSpreadsheetViewModel
{
    /// <summary>The size of every sheet the surface makes.</summary>
    public const int SheetColumns = 26;
    /// <summary>
    /// SelectCell clamps every move to these bounds, and Reproject visits every cell of the active
    /// sheet, which is 2600 cells at this size.
    /// </summary>
    public const int SheetRows = 100;

    /// <summary>
    /// Matches A1 references with optional $ signs, one to three letters and a row number, with an
    /// optional second end, so "$B$2:C10" is a single match. It also matches names such as LOG10,
    /// which RebuildFormulaRuns filters out by looking at the characters around each match.
    /// </summary>
    private static readonly Regex ReferencePattern = new(@"\$?[A-Za-z]{1,3}\$?\d+(:\$?[A-Za-z]{1,3}\$?\d+)?", RegexOptions.Compiled);
    /// <summary>
    /// Applied to the text before the caret to find the function name being typed: "=SU" gives
    /// "SU", while "=A1" gives no match because the text ends in a digit.
    /// </summary>
    private static readonly Regex FunctionPrefixPattern = new(@"[A-Za-z]+$", RegexOptions.Compiled);

    private readonly DesktopTapeSession _session;
    private readonly SheetNumberFormatter _formatter;
    private readonly ExactFractionProjector _projector = new();
    private readonly SpreadsheetFileServices? _files;
    private readonly IVariableStore _variables;
    /// <summary>
    /// Starts as a new workbook of the fixed sheet size; ActiveSheet always reads it through
    /// _activeSheetIndex.
    /// </summary>
    private Workbook _workbook = new(SheetColumns, SheetRows);
    private int _activeSheetIndex;
    /// <summary>
    /// The fixed corner of a range selection; SelectCell moves it only when the selection is not
    /// being extended.
    /// </summary>
    private int _anchorColumn = 1;
    private int _anchorRow = 1;
    /// <summary>
    /// Set around assignments to EditText made by code, so that OnEditTextChanged does not treat
    /// them as typing and start editing mode.
    /// </summary>
    private bool _loadingEditText;
    /// <summary>
    /// Only the range is stored, so the contents are read from the active sheet when PasteSpecial
    /// runs, not when Copy runs.
    /// </summary>
    private CellRange? _copied;

    public SchoolSpreadsheetViewModel(DesktopTapeSession session, DisplayFormatSettings format,
        SpreadsheetFileServices? files = null, IVariableStore? variables = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _formatter = new SheetNumberFormatter(format);
        _files = files;
        // Without a supplied store, variables live in the tape session's context.
        _variables = variables ?? new SessionVariableStore(session.Context);
        _saveErrorMessage = string.Empty;
        _renameBuffer = string.Empty;
        _deleteSheetName = string.Empty;
        _dispersionSampleFn = "STDEV";
        _dispersionPopulationFn = "STDEVP";
        _dispersionSampleValue = string.Empty;
        _dispersionPopulationValue = string.Empty;
        _exactVsDisplayedText = string.Empty;
        // InitialiseExtras runs before the first Reproject and OnActiveCellMoved, because those
        // also refresh the variables, rule cards, working rows and overlays.
        InitialiseExtras();
        RefreshTabs();
        Reproject();
        OnActiveCellMoved();
    }

    /// <summary>The workbook the surface edits.</summary>
    public Workbook Workbook => _workbook;

    /// <summary>The sheet the grid shows.</summary>
    public SheetModel ActiveSheet => _workbook.SheetAt(_activeSheetIndex);

    /// <summary>
    /// One-based, like ActiveRow, so A1 is column 1, row 1.
    /// </summary>
    [ObservableProperty]
    private int _activeColumn = 1;

    [ObservableProperty]
    private int _activeRow = 1;

    /// <summary>
    /// Either a single address such as "B3" or a range such as "B2:D5"; SelectedRange parses it
    /// back into a CellRange.
    /// </summary>
    [ObservableProperty]
    private string? _selectionRange = "A1";

    /// <summary>
    /// A position in EditText; RebuildFormulaRuns and AcceptHelper clamp it to the text's length
    /// before using it.
    /// </summary>
    [ObservableProperty]
    private int _caretIndex;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private string _editText = string.Empty;

    /// <summary>
    /// -1 means nothing is highlighted in the autocomplete list.
    /// </summary>
    [ObservableProperty]
    private int _helperSelectedIndex = -1;

    /// <summary>Whether exact results show as fractions (1/3) rather than rounded decimals.</summary>
    [ObservableProperty]
    private bool _fractionDisplay = true;

    [ObservableProperty]
    private string _statusText = string.Empty;

    partial void OnFractionDisplayChanged(bool value) => Reproject();

    /// <summary>
    /// Any change the user makes puts the bar into editing mode and recolours it; changes made
    /// under _loadingEditText do neither.
    /// </summary>
    partial void OnEditTextChanged(string value)
    {
        if (_loadingEditText) return;
        IsEditing = true;
        RebuildFormulaRuns();
    }

    partial void OnIsEditingChanged(bool value)
    {
        // Leaving editing mode hides the coloured runs and closes the autocomplete list.
        if (!value)
        {
            FormulaRuns.Clear();
            HelperFunctions.Clear();
            HelperSelectedIndex = -1;
        }
    }

    /// <summary>The rendered cells of the active sheet (empty cells are left out).</summary>
    public IReadOnlyList<SheetCellVisual> Cells { get; private set; } = [];

    public ObservableCollection<SheetTabViewModel> Tabs { get; } = new();

    public ObservableCollection<FormulaRun> FormulaRuns { get; } = new();

    /// <summary>The autocomplete list for the function name before the caret.</summary>
    public ObservableCollection<SheetFunctionRow> HelperFunctions { get; } = new();

    /// <summary>
    /// Derived from the collection, so RefreshHelpers and AcceptHelper raise its change notice by
    /// hand.
    /// </summary>
    public bool HasHelperFunctions => HelperFunctions.Count > 0;

    public int FunctionCount => SheetFunctionCatalog.TotalFunctionCount;

    public string ActiveAddress => new CellAddress(ActiveColumn, ActiveRow).ToA1();

    public string ActiveSheetName => ActiveSheet.Name;

    /// <summary>
    /// The sheet number is one-based: the second of three sheets shows as "Sheet 2 of 3".
    /// </summary>
    public string SheetTabMeta => RenamingSheetName is { } renaming
        ? StringTranslate.Tr("Renaming {0}", renaming)
        : StringTranslate.Tr("Sheet {0} of {1}", _activeSheetIndex + 1, _workbook.SheetCount);

    // ---------------------------------------------------------------------
    // ISheetEditTarget: the grid's selection and editing
    // ---------------------------------------------------------------------

    public void SelectCell(int column, int row, bool extend)
    {
        // Clamping keeps arrow moves at the edge in place: MoveActive(-1, 0) at column 1 asks for
        // column 0 and stays at column 1.
        column = Math.Clamp(column, 1, SheetColumns);
        row = Math.Clamp(row, 1, SheetRows);
        // A pending edit is written to the cell being left; a (0, 0) step makes CommitEdit refresh
        // in place instead of calling back into SelectCell.
        if (IsEditing) CommitEdit(0, 0);
        if (!extend)
        {
            _anchorColumn = column;
            _anchorRow = row;
        }
        ActiveColumn = column;
        ActiveRow = row;
        // With anchor B2 and an extended click on D5, this gives "B2:D5"; when the anchor is the
        // clicked cell, it gives the single address.
        SelectionRange = (_anchorColumn, _anchorRow) == (column, row)
            ? new CellAddress(column, row).ToA1()
            : new CellRange(new CellAddress(_anchorColumn, _anchorRow), new CellAddress(column, row)).ToA1();
    }

    public void MoveActive(int columns, int rows, bool extend) => SelectCell(ActiveColumn + columns, ActiveRow + rows, extend);

    public void BeginEdit(string? seed)
    {
        // A seed, such as a typed character, replaces the bar text without the guard letting it
        // count as typing; a null seed keeps the current text.
        if (seed is not null)
        {
            _loadingEditText = true;
            EditText = seed;
            _loadingEditText = false;
        }
        // The caret goes to the end so that typing continues after the seed.
        CaretIndex = EditText.Length;
        IsEditing = true;
        RebuildFormulaRuns();
    }

    /// <summary>Writes the formula bar into the active cell, recalculates and moves by the given step.</summary>
    public void CommitEdit(int columns, int rows)
    {
        if (IsEditing)
        {
            var address = new CellAddress(ActiveColumn, ActiveRow);
            // The raw bar text goes to the sheet, which decides whether it is a formula, a number
            // or a label.
            ActiveSheet.SetCell(address, EditText);
            // Turned off before MarkChanged so the coloured runs and helpers are cleared before
            // the cells are rebuilt.
            IsEditing = false;
            MarkChanged();
        }
        // With a step, the selection moves and no second commit happens, because IsEditing is
        // already false; without a step, the formula bar and status are reloaded for the same
        // cell.
        if (columns != 0 || rows != 0)
            MoveActive(columns, rows, false);
        else
            OnActiveCellMoved();
    }

    public void CancelEdit()
    {
        // The typed text is dropped by reloading the bar from the cell's stored input.
        IsEditing = false;
        OnActiveCellMoved();
    }

    public void ClearSelection()
    {
        // Nothing happens when the selection text cannot be parsed.
        if (SelectedRange() is not { } range) return;
        ActiveSheet.ClearContent(range);
        MarkChanged();
        OnActiveCellMoved();
    }

    /// <summary>
    /// Enter writes the edit and moves one row down.
    /// </summary>
    [RelayCommand]
    private void Commit() => CommitEdit(0, 1);

    [RelayCommand]
    private void Cancel() => CancelEdit();

    /// <summary>The selection as a range (a single cell is a 1x1 range).</summary>
    public CellRange? SelectedRange()
    {
        var text = SelectionRange;
        if (string.IsNullOrEmpty(text)) return null;
        // A range is tried first; a single address such as "B3" becomes the 1x1 range B3:B3, and
        // anything else gives null.
        if (CellRange.TryParse(text, out var range, out _)) return range;
        return CellAddress.TryParse(text, out var cell, out _) ? new CellRange(cell, cell) : null;
    }

    /// <summary>The text the formula bar shows for a cell: its formula or what was typed.</summary>
    public string RawInput(CellAddress address) => ActiveSheet.GetCellContent(address) switch
    {
        Engine.Spreadsheet.Model.CellContent.FormulaContent f => "=" + f.RawText,
        Engine.Spreadsheet.Model.CellContent.ConstantContent c => c.RawInput,
        Engine.Spreadsheet.Model.CellContent.TextContent t => t.Label,
        _ => string.Empty,
    };

    /// <summary>What the grid shows in a cell, as text (the fraction as n/d).</summary>
    public string DisplayText(string a1)
    {
        // A linear search over the rendered cells by A1 text; empty cells are never rendered, so
        // they give an empty string.
        var cell = Cells.FirstOrDefault(c => new CellAddress(c.Column, c.Row).ToA1() == a1);
        if (cell is null) return string.Empty;
        // Fractions come back as numerator and denominator, for example "1/3", with the
        // formatter's minus sign on a negative numerator.
        return cell.FractionNumerator is { } n ? n + "/" + cell.FractionDenominator : cell.Text;
    }

    private void OnActiveCellMoved()
    {
        var address = new CellAddress(ActiveColumn, ActiveRow);
        OnPropertyChanged(nameof(ActiveAddress));
        if (!IsEditing)
        {
            // The bar shows the cell's stored input, but only while not editing, so a pending edit
            // is not overwritten.
            _loadingEditText = true;
            EditText = RawInput(address);
            _loadingEditText = false;
        }
        IsPushedToTape = false;
        var error = ActiveSheet.GetCellError(address);
        // The status line shows the cell error's symbol and its translated message, or stays empty
        // when the cell has no error.
        StatusText = error is null ? string.Empty : error.Symbol + " · " + StringTranslate.Tr(error.Message);
        // A name suggestion is added only for name errors, using the first function name in the
        // formula that SheetNameSuggestion resolves.
        if (error?.Code == CellErrorCode.Name && NameSuggestion(EditText) is { } meant)
            StatusText += " " + StringTranslate.Tr("Did you mean {0}?", meant);
        Working.Clear();
        // The working rows are rebuilt from the formula step-through only when the active cell
        // holds a formula; other cells leave the list empty.
        if (ActiveSheet.GetCellContent(address).Kind == CellContentKind.Formula)
        {
            foreach (var step in Engine.Spreadsheet.StepThrough.FormulaStepThrough.ForCell(ActiveSheet, address).Steps)
                Working.Add(new SheetWorkingRow(step.Substituted, step.ResultText));
        }
        RefreshDependencyOverlay();
        RefreshExactVsDisplayed();
    }

    /// <summary>The function a misspelt name in the formula most likely meant.</summary>
    private static string? NameSuggestion(string formula)
        => Regex.Matches(formula, @"([A-Za-z]+)\s*\(").Select(m => SheetNameSuggestion.Suggest(m.Groups[1].Value)).FirstOrDefault(s => s is not null);

    /// <summary>After every edit: dirty, autosaved, redrawn.</summary>
    private void MarkChanged()
    {
        // Every edit path goes through here, so the dirty flag, autosave and redraw stay together.
        IsDirty = true;
        // While the last session's autosave is still on offer, it is not overwritten.
        if (RecoveryItems.Count == 0) _files?.AutoSave.Schedule(_workbook);
        Reproject();
    }

    // ---------------------------------------------------------------------
    // Projection
    // ---------------------------------------------------------------------

    /// <summary>Rebuilds the rendered cells of the active sheet from the engine.</summary>
    private void Reproject()
    {
        var sheet = ActiveSheet;
        var cells = new List<SheetCellVisual>();
        // Row by row over the whole sheet; empty cells are skipped, so Cells holds only occupied
        // ones.
        for (int row = 1; row <= sheet.Rows; row++)
        {
            for (int column = 1; column <= sheet.Columns; column++)
            {
                var address = new CellAddress(column, row);
                var content = sheet.GetCellContent(address);
                if (content.Kind == CellContentKind.Empty) continue;
                cells.Add(Visual(sheet, address, content));
            }
        }
        Cells = cells;
        OnPropertyChanged(nameof(Cells));
        // The variables and rule cards are refreshed from the same pass; the chart is rebuilt only
        // while its pane is open.
        ReprojectVariables();
        RefreshRuleCards();
        if (IsChartPaneOpen) RebuildChart();
    }

    private SheetCellVisual Visual(SheetModel sheet, CellAddress address, Engine.Spreadsheet.Model.CellContent content)
    {
        var format = ConditionalFormatFor(sheet, address);
        var state = sheet.GetCellState(address);
        // An error takes priority over the cell's content kind and shows only its symbol.
        if (state.Error is { } error)
            return new SheetCellVisual(address.Column, address.Row, SheetCellKind.Error, error.Symbol, conditionalFormat: format);
        switch (content)
        {
            case Engine.Spreadsheet.Model.CellContent.TextContent text:
                return new SheetCellVisual(address.Column, address.Row, SheetCellKind.Text, text.Label, conditionalFormat: format);
            case Engine.Spreadsheet.Model.CellContent.ConstantContent:
            {
                // The negative flag is read from the formatted text, not from the value.
                var shown = _formatter.FormatConstant(state.Value);
                return new SheetCellVisual(address.Column, address.Row, SheetCellKind.Constant, shown,
                    SheetNumberFormatter.IsNegative(shown), conditionalFormat: format);
            }
            case Engine.Spreadsheet.Model.CellContent.FormulaContent formula:
            {
                // A fraction is shown only when FractionDisplay is on and the projection really is
                // a fraction; otherwise the formatted decimal result is shown.
                if (FractionDisplay && ExactFraction(formula.RawText, state.Value) is { Kind: ExactProjectionKind.Fraction } exact)
                {
                    return new SheetCellVisual(address.Column, address.Row, SheetCellKind.Fraction, exact.Text,
                        exact.Numerator.Sign < 0, BigIntegerText(exact.Numerator), exact.Denominator.ToString(CultureInfo.InvariantCulture), format);
                }
                // A formula with no value yet renders as empty text.
                var shown = state.HasValue ? _formatter.FormatFormulaResult(state.Value) : string.Empty;
                return new SheetCellVisual(address.Column, address.Row, SheetCellKind.Formula, shown,
                    SheetNumberFormatter.IsNegative(shown), conditionalFormat: format);
            }
            default:
                // Any other content kind gives an empty visual with no conditional format.
                return new SheetCellVisual(address.Column, address.Row, SheetCellKind.Empty, string.Empty);
        }
    }

    private static string BigIntegerText(System.Numerics.BigInteger value)
        => value.Sign < 0 ? SheetNumberFormatter.MinusSign + (-value).ToString(CultureInfo.InvariantCulture) : value.ToString(CultureInfo.InvariantCulture);

    /// <summary>The exact form of a formula's value, when the formula reads no cell (the CAS has no cells).</summary>
    private ExactProjection? ExactFraction(string body, Value value)
    {
        var parse = FormulaParser.ParseBody(body);
        // A formula that fails to parse or reads any cell or range, on this or another sheet, is
        // projected without its expression, and only when the value is already rational; for
        // example, =A1/3 can still show as a fraction.
        if (!parse.IsSuccess || parse.Cells.Count > 0 || parse.Ranges.Count > 0
            || parse.QualifiedCells.Count > 0 || parse.QualifiedRanges.Count > 0)
            return value.Kind is ValueKind.Rational ? _projector.TryProject(null, value) : null;
        // Any exception from the projector falls back to the decimal display instead of breaking
        // the redraw.
        try
        {
            return _projector.TryProject(parse.Expression, value);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ---------------------------------------------------------------------
    // Formula bar: coloured runs and autocomplete
    // ---------------------------------------------------------------------

    private void RebuildFormulaRuns()
    {
        FormulaRuns.Clear();
        var text = EditText ?? string.Empty;
        // Text that does not start with '=' gets no runs, and RefreshHelpers is called with active
        // false, which empties the list and sets the highlight to -1.
        if (!text.StartsWith('='))
        {
            RefreshHelpers(string.Empty, false);
            return;
        }
        int caret = Math.Clamp(CaretIndex, 0, text.Length);
        // Position 0 is always '=' here; positions not marked as a reference keep the enum's
        // default kind.
        var kinds = new FormulaRunKind[text.Length];
        kinds[0] = FormulaRunKind.Equals;
        foreach (Match match in ReferencePattern.Matches(text))
        {
            // A name such as LOG10( is a function, not a reference.
            int end = match.Index + match.Length;
            // A match followed by '(' or a letter, or preceded by a letter, is part of a name: in
            // "=LOG10(A1)" the match "LOG10" is skipped and only A1 is coloured.
            if (end < text.Length && (text[end] == '(' || char.IsLetter(text[end]))) continue;
            if (match.Index > 0 && char.IsLetter(text[match.Index - 1])) continue;
            for (int i = match.Index; i < end; i++) kinds[i] = FormulaRunKind.Reference;
        }
        int start = 0;
        // A run ends where the kind changes, at the end of the text, or at the caret, where an
        // empty caret run is added. For "=A1+2" with the caret at 3, this gives "=", "A1", the
        // caret, then "+2".
        for (int i = 1; i <= text.Length; i++)
        {
            // The order of the tests matters: when i equals the text length, the earlier tests are
            // true, so kinds[i] is never read past the end.
            if (i == caret && caret > start || i == text.Length || kinds[i] != kinds[start])
            {
                if (i > start) FormulaRuns.Add(new FormulaRun(text[start..i], kinds[start]));
                if (i == caret) FormulaRuns.Add(new FormulaRun(string.Empty, FormulaRunKind.Caret));
                start = i;
            }
        }
        var prefix = FunctionPrefixPattern.Match(text[..caret]);
        // Autocomplete is active only when letters end right at the caret.
        RefreshHelpers(prefix.Success ? prefix.Value : string.Empty, prefix.Success);
    }

    private void RefreshHelpers(string prefix, bool active)
    {
        HelperFunctions.Clear();
        if (active)
        {
            // At most eight catalogue matches are listed, and the first is highlighted.
            foreach (var entry in SheetFunctionCatalog.Filter(prefix).Take(8))
                HelperFunctions.Add(new SheetFunctionRow(entry.Name, entry.Hint));
        }
        HelperSelectedIndex = HelperFunctions.Count > 0 ? 0 : -1;
        OnPropertyChanged(nameof(HasHelperFunctions));
    }

    /// <summary>Moves the autocomplete highlight (Up/Down in the formula bar).</summary>
    public void MoveHelper(int step)
    {
        if (HelperFunctions.Count == 0) return;
        // Wraps in both directions: with five entries, step -1 from index 0 goes to 4.
        HelperSelectedIndex = (HelperSelectedIndex + step + HelperFunctions.Count) % HelperFunctions.Count;
    }

    /// <summary>Replaces the name before the caret with the chosen function and an opening bracket.</summary>
    public bool AcceptHelper(string? name = null)
    {
        // Without an explicit name, the highlighted entry is used; with no valid highlight,
        // nothing changes.
        name ??= HelperSelectedIndex >= 0 && HelperSelectedIndex < HelperFunctions.Count ? HelperFunctions[HelperSelectedIndex].Name : null;
        if (name is null) return false;
        var text = EditText ?? string.Empty;
        int caret = Math.Clamp(CaretIndex, 0, text.Length);
        var prefix = FunctionPrefixPattern.Match(text[..caret]);
        int from = prefix.Success ? prefix.Index : caret;
        var inserted = name + "(";
        // "=su" with the caret at 3 and SUM chosen becomes "=SUM(" with the caret at 5; text after
        // the caret is kept.
        EditText = text[..from] + inserted + text[caret..];
        CaretIndex = from + inserted.Length;
        RebuildFormulaRuns();
        HelperFunctions.Clear();
        OnPropertyChanged(nameof(HasHelperFunctions));
        return true;
    }

    // ---------------------------------------------------------------------
    // Sheets
    // ---------------------------------------------------------------------

    private void RefreshTabs()
    {
        Tabs.Clear();
        for (int i = 0; i < _workbook.SheetCount; i++)
        {
            var name = _workbook.SheetAt(i).Name;
            // Tabs are rebuilt from scratch; the renaming mark matches names without regard to
            // case.
            Tabs.Add(new SheetTabViewModel(name, i == _activeSheetIndex,
                string.Equals(name, RenamingSheetName, StringComparison.OrdinalIgnoreCase), SheetTabDot.None));
        }
        OnPropertyChanged(nameof(ActiveSheetName));
        OnPropertyChanged(nameof(SheetTabMeta));
    }

    [RelayCommand]
    private void SelectSheet(string? name)
    {
        if (name is null) return;
        // Committed before the index changes, because CommitEdit writes to ActiveSheet.
        if (IsEditing) CommitEdit(0, 0);
        for (int i = 0; i < _workbook.SheetCount; i++)
        {
            // Names match without regard to case; an unknown name leaves everything as it was.
            if (!string.Equals(_workbook.SheetAt(i).Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            _activeSheetIndex = i;
            RefreshTabs();
            Reproject();
            // Moving to A1 also resets the anchor, so no range is carried over to the new sheet.
            SelectCell(1, 1, false);
            OnActiveCellMoved();
            return;
        }
    }

    [RelayCommand]
    private void AddSheet()
    {
        // Adding stops once the workbook's sheet limit is reached.
        if (_workbook.SheetCount >= Workbook.MaxSheets) return;
        int n = _workbook.SheetCount + 1;
        while (_workbook.GetSheet(Workbook.DefaultSheetName + n) is not null) n++;
        _workbook.AddSheet(Workbook.DefaultSheetName + n);
        // Marked dirty directly rather than through MarkChanged, so adding a sheet schedules no
        // autosave; SelectSheet does the redraw.
        IsDirty = true;
        SelectSheet(Workbook.DefaultSheetName + n);
    }

    [RelayCommand]
    private void BeginRename()
    {
        RenameBuffer = ActiveSheetName;
        // RenamingSheetName marks the tab being renamed, and RenameBuffer holds the text being
        // typed.
        RenamingSheetName = ActiveSheetName;
        RefreshTabs();
    }

    [RelayCommand]
    private void CommitRename()
    {
        if (RenamingSheetName is not { } old) return;
        var name = (RenameBuffer ?? string.Empty).Trim();
        SaveErrorMessage = string.Empty;
        // An empty or unchanged name just ends renaming; the comparison is case-sensitive, so
        // changing only the case is still attempted.
        if (name.Length > 0 && !string.Equals(name, old, StringComparison.Ordinal))
        {
            try
            {
                _workbook.RenameSheet(old, name);
                IsDirty = true;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                // Rejected names are reported through SaveErrorMessage, and the sheet keeps its
                // old name.
                SaveErrorMessage = StringTranslate.Tr("Cannot rename to \"{0}\": {1}", name, ex.Message);
            }
        }
        RenamingSheetName = null;
        RefreshTabs();
        Reproject();
    }

    [RelayCommand]
    private void CancelRename()
    {
        RenamingSheetName = null;
        RefreshTabs();
    }

    [RelayCommand]
    private void RequestDeleteSheet()
    {
        // The last remaining sheet cannot be deleted; otherwise a confirmation opens for the
        // active sheet.
        if (_workbook.SheetCount <= 1) return;
        DeleteSheetName = ActiveSheetName;
        IsDeleteSheetConfirmOpen = true;
    }

    [RelayCommand]
    private void ConfirmDeleteSheet()
    {
        IsDeleteSheetConfirmOpen = false;
        // Checked again on confirm, since the sheet count or name may have changed while the
        // dialog was open.
        if (_workbook.SheetCount <= 1 || _workbook.GetSheet(DeleteSheetName) is null) return;
        _workbook.DeleteSheet(DeleteSheetName);
        // Keeps the index valid: deleting the last of three sheets at index 2 moves to index 1.
        _activeSheetIndex = Math.Min(_activeSheetIndex, _workbook.SheetCount - 1);
        IsDirty = true;
        SelectSheet(_workbook.SheetAt(_activeSheetIndex).Name);
    }

    [RelayCommand]
    private void CancelDeleteSheet() => IsDeleteSheetConfirmOpen = false;

    // ---------------------------------------------------------------------
    // Sort, rows, copy and paste special
    // ---------------------------------------------------------------------

    [RelayCommand]
    private void ToggleDropdown(SheetDropdownKind kind)
        => OpenDropdown = OpenDropdown == kind ? SheetDropdownKind.None : kind;

    [RelayCommand]
    private void Sort(bool ascending)
    {
        // Every ribbon action here first closes any open dropdown.
        OpenDropdown = SheetDropdownKind.None;
        if (SelectedRange() is not { } range) return;
        // The sort key is the active column clamped into the range: for B2:D9 with the active cell
        // in column A, column B is used.
        int key = Math.Clamp(ActiveColumn, range.Start.Column, range.End.Column);
        ActiveSheet.Sort(range, key, ascending);
        MarkChanged();
        OnActiveCellMoved();
    }

    [RelayCommand]
    private void InsertRow()
    {
        OpenDropdown = SheetDropdownKind.None;
        // Rows are inserted and deleted at the active row.
        ActiveSheet.InsertRows(ActiveRow);
        MarkChanged();
        OnActiveCellMoved();
    }

    [RelayCommand]
    private void DeleteRow()
    {
        OpenDropdown = SheetDropdownKind.None;
        ActiveSheet.DeleteRows(ActiveRow);
        MarkChanged();
        OnActiveCellMoved();
    }

    [RelayCommand]
    public void Copy()
    {
        _copied = SelectedRange();
        OnPropertyChanged(nameof(HasCopied));
    }

    public bool HasCopied => _copied is not null;

    [RelayCommand]
    public void Paste() => PasteSpecial(PasteMode.Normal);

    [RelayCommand]
    private void PasteSpecial(PasteMode mode)
    {
        OpenDropdown = SheetDropdownKind.None;
        // Paste does nothing until something has been copied.
        if (_copied is not { } source) return;
        var target = new CellAddress(ActiveColumn, ActiveRow);
        try
        {
            // A paste that would run past the sheet's edge is reported in the status line, and the
            // sheet is not marked as changed.
            ActiveSheet.PasteSpecial(source, target, mode);
        }
        catch (ArgumentOutOfRangeException ex)
        {
            StatusText = ex.Message;
            return;
        }
        MarkChanged();
        OnActiveCellMoved();
    }
}
