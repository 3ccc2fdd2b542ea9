/*
 * Adds the School spreadsheet's side features to the view model: the chart pane,
 * conditional-format rules, the precedent and dependent overlay, exact versus displayed values,
 * the selection's figures, fill sequences, store and recall through the shared variables, CSV
 * import and export, opening, saving, autosave recovery, and the tape. Each feature keeps its
 * state in observable fields, and Is* properties are derived from them for the view. Commands read
 * the active sheet and the current selection. A command that changes cells ends with MarkChanged
 * and, where cells moved, with OnActiveCellMoved. LoadWorkbook is the single point that swaps the
 * workbook and resets the state tied to it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Spreadsheet;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.Charts;
using Meldero.Engine.Spreadsheet.Conditional;
using Meldero.Engine.Spreadsheet.Functions;
using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Spreadsheet.Persistence;
using Meldero.Engine.Spreadsheet.Recalc;
using Meldero.Engine.Spreadsheet.StoreRecall;

namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

/// <summary>What the chart pane draws: histogram bars, or scatter points with an optional line.</summary>
public sealed record SheetChartData(
    ChartType Type,
    IReadOnlyList<(string Label, int Count)> Bars,
    IReadOnlyList<(double X, double Y)> Points,
    (double Slope, double Intercept)? Line);

/// <summary>An autosave the last session left behind, offered for recovery.</summary>
public sealed class SpreadsheetRecoveryItem(string displayName, string savedDescription, Action recover, Action discard)
{
    public string DisplayName { get; } = displayName;
    public string SavedDescription { get; } = savedDescription;
    /// <summary>
    /// Both commands wrap the callbacks given. InitialiseExtras passes RecoverAutosave and
    /// DiscardAutosave, and both clear RecoveryItems, so the offer goes away after either choice.
    /// </summary>
    public IRelayCommand RecoverCommand { get; } = new RelayCommand(recover);
    public IRelayCommand DiscardCommand { get; } = new RelayCommand(discard);
}

public sealed partial class SchoolSpreadsheetViewModel
{
    /// <summary>
    /// This fill is used for data bars and as the top end of the colour scale.
    /// </summary>
    private static readonly RgbColor BarColour = new(0x4C, 0x8D, 0xF6);
    /// <summary>
    /// This fill marks cells that meet a threshold rule.
    /// </summary>
    private static readonly RgbColor HighlightColour = new(0xF6, 0xC3, 0x4C);

    // ---------------------------------------------------------------------
    // State behind the fragment's handlers
    // ---------------------------------------------------------------------

    [ObservableProperty] private bool _isChartPaneOpen;
    [ObservableProperty] private ChartType _chartType = ChartType.Histogram;
    /// <summary>
    /// RebuildChart raises a bin count below 1 to 1 before asking for histogram bins.
    /// </summary>
    [ObservableProperty] private int _binCount = 4;
    [ObservableProperty] private bool _regressionGateUnlocked;
    [ObservableProperty] private bool _isConditionalFormatDockOpen;
    [ObservableProperty] private string? _filePath;
    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private SheetDropdownKind _openDropdown;
    [ObservableProperty] private SheetModalKind _openModal;
    [ObservableProperty] private bool _isContextMenuOpen;
    /// <summary>
    /// The expression and variable both start as "n", so a filled sequence writes the counter's own
    /// values. Start, end and step start empty, so TryReadSequence fails until the pupil fills them
    /// in.
    /// </summary>
    [ObservableProperty] private string? _sequenceExpression = "n";
    [ObservableProperty] private string? _sequenceVariable = "n";
    [ObservableProperty] private string? _sequenceStart;
    [ObservableProperty] private string? _sequenceEnd;
    [ObservableProperty] private string? _sequenceStep;
    [ObservableProperty] private string? _sequenceAnchor = "A1";
    [ObservableProperty] private string _sequencePreview = string.Empty;
    [ObservableProperty] private StoreShape _storeShape = StoreShape.List;
    [ObservableProperty] private string? _storeName = "L1";
    [ObservableProperty] private string _storeMessage = string.Empty;
    [ObservableProperty] private SheetCsvDelimiter _csvDelimiter = SheetCsvDelimiter.Comma;
    [ObservableProperty] private string? _csvText = string.Empty;
    [ObservableProperty] private SheetChartData? _chart;
    [ObservableProperty] private string _chartSummary = string.Empty;
    /// <summary>
    /// This stays text until AddThreshold parses it with the invariant culture.
    /// </summary>
    [ObservableProperty] private string _thresholdValue = "5";
    [ObservableProperty] private ThresholdComparison _thresholdComparison = ThresholdComparison.GreaterThan;

    public ObservableCollection<ChartTypeChip> ChartTypes { get; } = new();
    public ObservableCollection<ConditionalRuleCardViewModel> RuleCards { get; } = new();
    public ObservableCollection<SheetDependencyLegendRow> DependencyLegend { get; } = new();
    public ObservableCollection<SheetVariableRow> Variables { get; } = new();
    public ObservableCollection<SheetWorkingRow> Working { get; } = new();
    public ObservableCollection<SpreadsheetRecoveryItem> RecoveryItems { get; } = new();

    public IReadOnlyList<ThresholdComparison> ThresholdComparisons { get; } =
        [ThresholdComparison.GreaterThan, ThresholdComparison.LessThan, ThresholdComparison.GreaterThanOrEqual,
         ThresholdComparison.LessThanOrEqual, ThresholdComparison.Equal, ThresholdComparison.NotEqual];

    public bool IsRightDockOpen => IsChartPaneOpen || IsConditionalFormatDockOpen;
    public bool IsHistogramChart => ChartType == ChartType.Histogram;
    public bool IsScatterChart => ChartType == ChartType.Scatter;

    /// <summary>In training mode the scatter's regression line waits until the pupil asks for it.</summary>
    public bool IsRegressionGated => TrainingMode && IsChartPaneOpen && IsScatterChart && !RegressionGateUnlocked;

    public string DocumentName => FilePath is { } path ? Path.GetFileName(path) : StringTranslate.Tr("Untitled");
    public string DocumentDirtyMarker => IsDirty ? "•" : string.Empty;
    public string TrainingFooterNote => TrainingMode
        ? StringTranslate.Tr("Training mode: the regression line shows after you predict it.")
        : string.Empty;

    public bool IsDropdownOpen => OpenDropdown != SheetDropdownKind.None;
    public bool IsPopupOpen => IsDropdownOpen || IsContextMenuOpen;
    public bool IsPasteSpecialOpen => OpenDropdown == SheetDropdownKind.PasteSpecial;
    public bool IsSortOpen => OpenDropdown == SheetDropdownKind.Sort;
    public bool IsInsertDeleteOpen => OpenDropdown == SheetDropdownKind.InsertDelete;
    public bool IsCsvDropdownOpen => OpenDropdown == SheetDropdownKind.Csv;
    public bool IsModalOpen => OpenModal != SheetModalKind.None;
    public bool IsSequenceOpen => OpenModal == SheetModalKind.Sequence;
    public bool IsStoreOpen => OpenModal == SheetModalKind.Store;
    public bool IsCsvOpen => OpenModal == SheetModalKind.CsvImport;
    public bool IsStoreList => StoreShape == StoreShape.List;
    public bool IsStoreVector => StoreShape == StoreShape.Vector;
    public bool IsStoreMatrix => StoreShape == StoreShape.Matrix;
    public bool IsStoreAlpha => StoreShape == StoreShape.Alpha;
    /// <summary>
    /// ReprojectVariables raises a change notice for StorePreview whenever the selection figures
    /// are rebuilt.
    /// </summary>
    public string StorePreview => StringTranslate.Tr("{0} → {1}", SelectionRange ?? string.Empty, StoreName ?? string.Empty);
    public bool IsCsvComma => CsvDelimiter == SheetCsvDelimiter.Comma;
    public bool IsCsvTab => CsvDelimiter == SheetCsvDelimiter.Tab;
    public bool IsCsvSemicolon => CsvDelimiter == SheetCsvDelimiter.Semicolon;

    /// <summary>The first rows of the CSV to import, as they will be split.</summary>
    public string CsvPreview
    {
        get
        {
            var text = CsvText ?? string.Empty;
            if (text.Length == 0) return string.Empty;
            // The preview splits each of the first four lines only at the delimiter and trims a
            // trailing '\r'. For example, "a,b\r\n1,2" previews as "a | b" over "1 | 2". The
            // import itself goes through CsvImporter.
            var rows = text.Split('\n').Take(4).Select(r => string.Join(" | ", r.TrimEnd('\r').Split(Delimiter)));
            return string.Join(Environment.NewLine, rows);
        }
    }

    /// <summary>
    /// Any delimiter choice other than tab or semicolon falls back to a comma.
    /// </summary>
    private char Delimiter => CsvDelimiter switch
    {
        SheetCsvDelimiter.Tab => '\t',
        SheetCsvDelimiter.Semicolon => ';',
        _ => ',',
    };

    private void InitialiseExtras()
    {
        ChartTypes.Add(new ChartTypeChip(ChartType.Histogram, StringTranslate.Tr("Histogram"), true, true));
        ChartTypes.Add(new ChartTypeChip(ChartType.Scatter, StringTranslate.Tr("Scatter"), true, false));
        // Recovery is offered only when file services exist and an autosave is recoverable. The
        // saved time is shown in the current culture.
        if (_files?.Recovery is { HasRecoverable: true } recovery)
        {
            RecoveryItems.Add(new SpreadsheetRecoveryItem(StringTranslate.Tr("Unsaved spreadsheet"),
                StringTranslate.Tr("Autosaved {0}", recovery.SavedAt.ToString("g", CultureInfo.CurrentCulture)),
                RecoverAutosave, DiscardAutosave));
        }
    }

    // ---------------------------------------------------------------------
    // Charts
    // ---------------------------------------------------------------------

    [RelayCommand]
    private void ToggleChartPane()
    {
        IsChartPaneOpen = !IsChartPaneOpen;
        // The chart is rebuilt only when the pane opens, so a closed pane does no chart work.
        if (IsChartPaneOpen) RebuildChart();
    }

    /// <summary>Charts the selection as the given type.</summary>
    public void SelectChartType(ChartType type)
    {
        // Exactly one chip ends up selected: the chip whose type matches.
        foreach (var chip in ChartTypes) chip.IsSelected = chip.Type == type;
        ChartType = type;
        IsChartPaneOpen = true;
        RebuildChart();
    }

    [RelayCommand]
    private void UnlockRegression()
    {
        // With the gate open, IsRegressionGated is false, so the rebuild works out and shows the
        // line.
        RegressionGateUnlocked = true;
        RebuildChart();
    }

    private void ResetRegressionGate()
    {
        RegressionGateUnlocked = false;
        OnPropertyChanged(nameof(IsRegressionGated));
        if (IsChartPaneOpen) RebuildChart();
    }

    private void RebuildChart()
    {
        // Clearing first means that any early return below leaves an empty chart rather than a
        // stale one.
        Chart = null;
        ChartSummary = string.Empty;
        if (SelectedRange() is not { } range) return;
        // When the selection's shape does not suit the chart type, the summary explains which
        // shape each type needs and no chart is drawn.
        if (!ChartBindingStore.ValidChartTypes([range]).Contains(ChartType))
        {
            ChartSummary = ChartType == ChartType.Scatter
                ? StringTranslate.Tr("Select two columns (x and y) for a scatter chart.")
                : StringTranslate.Tr("Select one column of numbers for a histogram.");
            return;
        }
        try
        {
            // Histograms use the chosen bin count, and scatter charts pass the automatic options.
            var options = ChartType == ChartType.Histogram ? HistogramOptions.WithBinCount(Math.Max(1, BinCount)) : HistogramOptions.Auto;
            var data = ChartDatasetResolver.Resolve(ChartBinding.Create(range, ChartType, options), ActiveSheet);
            if (ChartType == ChartType.Histogram && data.Bins is { } bins)
            {
                Chart = new SheetChartData(ChartType,
                    bins.Select(b => (Fmt(b.Lower) + "–" + Fmt(b.Upper), b.Count)).ToList(), [], null);
                ChartSummary = StringTranslate.Tr("{0} values in {1} bins", bins.Sum(b => b.Count), bins.Count);
            }
            else if (data.XSeries is { } xs && data.YSeries is { } ys)
            {
                // X and y values are paired by position. Zip stops at the shorter series, and a
                // pair is dropped when either value is not a number.
                var points = xs.AsBag.Zip(ys.AsBag).Where(p => IsNumber(p.First) && IsNumber(p.Second))
                    .Select(p => ((double)ToDecimal(p.First), (double)ToDecimal(p.Second))).ToList();
                // While the gate is closed no line is computed, and the summary gives only the
                // point count.
                var line = IsRegressionGated ? null : Regression(points);
                Chart = new SheetChartData(ChartType, [], points, line);
                ChartSummary = line is { } l
                    ? StringTranslate.Tr("{0} points · y = {1}x + {2}", points.Count, Fmt((decimal)l.Slope), Fmt((decimal)l.Intercept))
                    : StringTranslate.Tr("{0} points", points.Count);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Argument and invalid-operation errors from resolving the data are shown as the
            // summary. Other exceptions are not caught.
            ChartSummary = ex.Message;
        }
    }

    /// <summary>
    /// This is a least-squares line through the mean point. For example, for (0,1), (1,3) and
    /// (2,5): mx=1, my=3, sxx=2, and the cross sum is 4, so the slope is 2 and the intercept is
    /// 3−2·1 = 1, giving y = 2x + 1. Fewer than two points, or all x equal (sxx = 0), give no line.
    /// </summary>
    private static (double Slope, double Intercept)? Regression(IReadOnlyList<(double X, double Y)> points)
    {
        if (points.Count < 2) return null;
        double mx = points.Average(p => p.X), my = points.Average(p => p.Y);
        double sxx = points.Sum(p => (p.X - mx) * (p.X - mx));
        if (sxx == 0) return null;
        double slope = points.Sum(p => (p.X - mx) * (p.Y - my)) / sxx;
        return (slope, my - slope * mx);
    }

    private static bool IsNumber(Value v) => v.Kind is ValueKind.Decimal or ValueKind.BigInteger or ValueKind.Rational;

    /// <summary>
    /// A rational becomes numerator divided by denominator in decimal. Any non-numeric kind becomes
    /// 0, which is what blank or text cells give in a stored matrix.
    /// </summary>
    private static decimal ToDecimal(Value v) => v.Kind switch
    {
        ValueKind.Decimal => v.AsDecimal,
        ValueKind.BigInteger => (decimal)v.AsBigInteger,
        ValueKind.Rational => (decimal)v.AsRational.Numerator / (decimal)v.AsRational.Denominator,
        _ => 0m,
    };

    private string Fmt(decimal value) => _formatter.FormatDecimal(value);

    // ---------------------------------------------------------------------
    // Conditional formats
    // ---------------------------------------------------------------------

    [RelayCommand]
    private void ToggleConditionalFormatDock() => IsConditionalFormatDockOpen = !IsConditionalFormatDockOpen;

    [RelayCommand]
    private void AddDataBar()
    {
        if (SelectedRange() is not { } range) return;
        ActiveSheet.ConditionalFormats.AddRule(ConditionalRule.DataBarRule(range, DataBarConfig.Auto(BarColour)));
        AfterRuleChange();
    }

    [RelayCommand]
    private void AddThreshold()
    {
        if (SelectedRange() is not { } range) return;
        // An unreadable limit sets the status text and adds no rule.
        if (!decimal.TryParse(ThresholdValue, NumberStyles.Number, CultureInfo.InvariantCulture, out var limit))
        {
            StatusText = StringTranslate.Tr("\"{0}\" is not a number.", ThresholdValue);
            return;
        }
        ActiveSheet.ConditionalFormats.AddRule(ConditionalRule.Threshold(range, ThresholdComparison,
            RuleValue.Number(limit), CellFormat.WithFill(HighlightColour)));
        AfterRuleChange();
    }

    [RelayCommand]
    private void AddColorScale()
    {
        if (SelectedRange() is not { } range) return;
        // The scale runs from a light tint at the range's minimum to BarColour at its maximum.
        ActiveSheet.ConditionalFormats.AddRule(ConditionalRule.ColorScale(range,
            [ScalePoint.AtMin(new RgbColor(0xE8, 0xF0, 0xFE)), ScalePoint.AtMax(BarColour)]));
        AfterRuleChange();
    }

    /// <summary>Opens or closes a rule card.</summary>
    public void ToggleRuleCard(string id)
    {
        // The cards work as an accordion: the clicked card flips, and every other card closes.
        // Clicking an open card closes it, which leaves all cards closed.
        foreach (var card in RuleCards) card.IsExpanded = card.Id == id && !card.IsExpanded;
    }

    public void RemoveRule(string id)
    {
        // A refresh follows only when a rule with that id was actually removed.
        if (ActiveSheet.ConditionalFormats.RemoveRule(id)) AfterRuleChange();
    }

    private void AfterRuleChange()
    {
        // The dock opens so the pupil sees the rule just added or removed.
        IsConditionalFormatDockOpen = true;
        MarkChanged();
    }

    private void RefreshRuleCards()
    {
        // Expanded cards are remembered by rule id, so rebuilding the list keeps open cards open.
        var expanded = RuleCards.Where(c => c.IsExpanded).Select(c => c.Id).ToHashSet();
        RuleCards.Clear();
        foreach (var rule in ActiveSheet.ConditionalFormats.Rules)
            RuleCards.Add(new ConditionalRuleCardViewModel(rule, expanded.Contains(rule.Id)));
    }

    /// <summary>
    /// This merges all verdicts for one cell into a single format. A later verdict of the same kind
    /// overwrites an earlier one.
    /// </summary>
    private static ConditionalCellFormat? ConditionalFormatFor(SheetModel sheet, CellAddress address)
    {
        if (sheet.ConditionalFormats.Rules.Count == 0) return null;
        var verdicts = sheet.ConditionalFormats.GetVerdicts(address);
        if (verdicts.Count == 0) return null;
        double? bar = null;
        int? scale = null;
        bool highlight = false;
        string cue = string.Empty;
        foreach (var verdict in verdicts)
        {
            switch (verdict.Kind)
            {
                case ConditionalVerdictKind.BarFraction:
                    bar = (double)Math.Clamp(verdict.Fraction, 0m, 1m);
                    break;
                case ConditionalVerdictKind.ScalePosition:
                    // The scale position is mapped to one of five steps, 0 to 4. For example, 0.6
                    // × 4 = 2.4 rounds to step 2, and positions outside 0–1 clamp to the end
                    // steps.
                    scale = (int)Math.Clamp(Math.Round(verdict.Position * 4m), 0m, 4m);
                    break;
                case ConditionalVerdictKind.ThresholdMatch:
                    highlight = true;
                    // Greater comparisons show ≥ and lesser ones show ≤. Every other comparison,
                    // Equal and NotEqual included, shows =.
                    cue = verdict.Rule.Comparison switch
                    {
                        ThresholdComparison.GreaterThan or ThresholdComparison.GreaterThanOrEqual => "≥",
                        ThresholdComparison.LessThan or ThresholdComparison.LessThanOrEqual => "≤",
                        _ => "=",
                    };
                    break;
            }
        }
        return new ConditionalCellFormat { BarFraction = bar, ScaleIndex = scale, ThresholdHighlight = highlight, Cue = cue };
    }

    // ---------------------------------------------------------------------
    // Precedents and dependents, exact versus displayed, selection figures
    // ---------------------------------------------------------------------

    [RelayCommand]
    private void ToggleDependencies()
    {
        IsDependencyLegendVisible = !IsDependencyLegendVisible;
        RefreshDependencyOverlay();
    }

    private void RefreshDependencyOverlay()
    {
        DependencyLegend.Clear();
        if (!IsDependencyLegendVisible)
        {
            DependencyOverlay = null;
            return;
        }
        var sheet = ActiveSheet;
        var cell = new CellAddress(ActiveColumn, ActiveRow);
        // Sheet names are compared ignoring case.
        bool Here(string name) => string.Equals(name, sheet.Name, StringComparison.OrdinalIgnoreCase);
        // A cell read through one of the formula's ranges is shown as part of that range.
        var readRanges = sheet.GetPrecedentRanges(cell);
        // InRange is an inclusive rectangle test on the same sheet.
        bool InRange(QualifiedCellReference p) => readRanges.Any(r => string.Equals(r.Sheet, p.Sheet, StringComparison.OrdinalIgnoreCase)
            && p.Address.Column >= r.Range.Start.Column && p.Address.Column <= r.Range.End.Column
            && p.Address.Row >= r.Range.Start.Row && p.Address.Row <= r.Range.End.Row);
        // A precedent that lies inside one of the read ranges is left out here, so the legend and
        // overlay show the range once instead of repeating its cells.
        var cells = sheet.GetPrecedents(cell).Where(p => !InRange(p)).ToList();
        // The overlay marks only references on the active sheet.
        var precedents = cells.Where(p => Here(p.Sheet)).Select(p => (p.Address.Column, p.Address.Row)).ToList();
        var ranges = readRanges.Where(p => Here(p.Sheet))
            .Select(p => new SheetOverlayRange(p.Range.Start.Column, p.Range.Start.Row, p.Range.End.Column, p.Range.End.Row)).ToList();
        var dependents = sheet.GetDependents(cell).Where(p => Here(p.Sheet)).Select(p => (p.Address.Column, p.Address.Row)).ToList();
        DependencyOverlay = new SheetDependencyOverlay(precedents, ranges, dependents);
        // The legend lists every read range, single precedent and dependent, including those on
        // other sheets.
        foreach (var p in readRanges)
            DependencyLegend.Add(new SheetDependencyLegendRow(SheetDependencyRole.Precedent, StringTranslate.Tr("Precedent"), p.ToText()));
        foreach (var p in cells)
            DependencyLegend.Add(new SheetDependencyLegendRow(SheetDependencyRole.Precedent, StringTranslate.Tr("Precedent"), p.ToText()));
        foreach (var d in sheet.GetDependents(cell))
            DependencyLegend.Add(new SheetDependencyLegendRow(SheetDependencyRole.Dependent, StringTranslate.Tr("Dependent"), d.ToText()));
    }

    [RelayCommand]
    private void ToggleExactVsDisplayed()
    {
        IsExactVsDisplayedOpen = !IsExactVsDisplayedOpen;
        RefreshExactVsDisplayed();
    }

    private void RefreshExactVsDisplayed()
    {
        var state = ActiveSheet.GetCellState(new CellAddress(ActiveColumn, ActiveRow));
        // Only numeric cells get the comparison. The grid's display text is shown beside the
        // formatter's full working form of the stored value.
        ExactVsDisplayedText = state.HasValue && IsNumber(state.Value)
            ? StringTranslate.Tr("Shown {0} · stored {1}", DisplayText(ActiveAddress), _formatter.FormatWorking(state.Value))
            : string.Empty;
    }

    [RelayCommand]
    private void ToggleSampleVsPopulation() => IsSampleVsPopCalloutOpen = !IsSampleVsPopCalloutOpen;

    [RelayCommand]
    private void ChooseDispersion(bool sample) => IsDispersionSampleSelected = sample;

    /// <summary>The selection's figures (n, Σ, mean, both standard deviations) for the side panel.</summary>
    private void ReprojectVariables()
    {
        Variables.Clear();
        OnPropertyChanged(nameof(StorePreview));
        // Figures appear only for a selection of more than one cell, and the list stays empty
        // otherwise.
        if (SelectedRange() is not { CellCount: > 1 } range) return;
        string a1 = range.ToA1();
        // Each figure is a sheet formula over the selection, such as "=SUM(B2:B9)". A failed
        // evaluation shows "—". COUNT uses the working format and the other figures use the
        // formula-result format.
        string Eval(string fn)
        {
            var result = SheetFunctionEvaluation.Evaluate("=" + fn + "(" + a1 + ")", ActiveSheet);
            return !result.IsSuccess ? "—" : fn == "COUNT" ? _formatter.FormatWorking(result.Value) : _formatter.FormatFormulaResult(result.Value);
        }
        var n = Eval("COUNT");
        // When nothing in the selection counts, or COUNT fails, no figures are listed.
        if (n is "0" or "—") return;
        Variables.Add(new SheetVariableRow("n", n, a1));
        Variables.Add(new SheetVariableRow("Σx", Eval("SUM")));
        Variables.Add(new SheetVariableRow("x̄", Eval("AVERAGE")));
        DispersionSampleValue = Eval(DispersionSampleFn);
        DispersionPopulationValue = Eval(DispersionPopulationFn);
        Variables.Add(new SheetVariableRow("sₓ", DispersionSampleValue, DispersionSampleFn));
        Variables.Add(new SheetVariableRow("σₓ", DispersionPopulationValue, DispersionPopulationFn));
    }

    // ---------------------------------------------------------------------
    // Fill sequence
    // ---------------------------------------------------------------------

    [RelayCommand]
    private void OpenSequence()
    {
        // The sequence is anchored at the active cell each time the dialog opens.
        SequenceAnchor = ActiveAddress;
        OpenModal = SheetModalKind.Sequence;
        RefreshSequencePreview();
    }

    [RelayCommand]
    private void CloseModal() => OpenModal = SheetModalKind.None;

    private bool TryReadSequence(out decimal start, out decimal end, out decimal step, out CellAddress anchor)
    {
        anchor = default;
        end = step = 0;
        // The non-short-circuit & makes every field parse on each call. After that, && requires a
        // non-zero step and non-blank expression and variable.
        return decimal.TryParse(SequenceStart, NumberStyles.Number, CultureInfo.InvariantCulture, out start)
            & decimal.TryParse(SequenceEnd, NumberStyles.Number, CultureInfo.InvariantCulture, out end)
            & decimal.TryParse(SequenceStep, NumberStyles.Number, CultureInfo.InvariantCulture, out step)
            & CellAddress.TryParse(SequenceAnchor ?? string.Empty, out anchor, out _)
            && step != 0 && !string.IsNullOrWhiteSpace(SequenceExpression) && !string.IsNullOrWhiteSpace(SequenceVariable);
    }

    private void RefreshSequencePreview()
    {
        if (!TryReadSequence(out var start, out var end, out var step, out var anchor))
        {
            SequencePreview = StringTranslate.Tr("Fill in start, end, step and a cell.");
            return;
        }
        // The count is floor((end − start) / step) + 1. For example, start 1, end 10, step 2 gives
        // floor(4.5) + 1 = 5 values (1, 3, 5, 7, 9). With step −1, the count is floor(−9) + 1 =
        // −8, so the preview says the step moves away from the end.
        var count = (int)Math.Floor((end - start) / step) + 1;
        SequencePreview = count < 1
            ? StringTranslate.Tr("The step does not move from {0} toward {1}.", start, end)
            : StringTranslate.Tr("{0} values from {1} down", count, anchor.ToA1());
    }

    [RelayCommand]
    private void SaveSequence()
    {
        if (!TryReadSequence(out var start, out var end, out var step, out var anchor)) return;
        try
        {
            // The sheet raises ArgumentException for a sequence it rejects. The message is then
            // shown in the preview, and the dialog stays open.
            ActiveSheet.Sequence(SequenceExpression!, SequenceVariable!, start, end, step, anchor);
        }
        catch (ArgumentException ex)
        {
            SequencePreview = ex.Message;
            return;
        }
        OpenModal = SheetModalKind.None;
        MarkChanged();
        OnActiveCellMoved();
    }

    // ---------------------------------------------------------------------
    // Store and recall through the shared variables
    // ---------------------------------------------------------------------

    [RelayCommand]
    private void OpenStore()
    {
        // The message from an earlier store or recall is cleared when the dialog opens.
        StoreMessage = string.Empty;
        OpenModal = SheetModalKind.Store;
    }

    [RelayCommand]
    private void ChooseStoreShape(StoreShape shape) => StoreShape = shape;

    /// <summary>Stores the selection under <see cref="StoreName"/> in the calculators' variables.</summary>
    [RelayCommand]
    private void CommitStore()
    {
        var name = (StoreName ?? string.Empty).Trim();
        // The same message covers a missing selection as well as a bad name.
        if (name.Length == 0 || !char.IsLetter(name[0]) || SelectedRange() is not { } range)
        {
            StoreMessage = StringTranslate.Tr("Give a name that starts with a letter.");
            return;
        }
        var sheet = ActiveSheet;
        Value stored;
        if (StoreShape == StoreShape.Alpha)
        {
            // Alpha stores only the top-left cell's value.
            stored = sheet.GetCellValue(range.Start);
        }
        else if (StoreShape == StoreShape.Matrix)
        {
            // The matrix takes rows × columns of the selection, with element (r, c) read from the
            // cell at that offset. Values that are not numbers become 0 through ToDecimal.
            var matrix = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(range.RowCount, range.ColumnCount,
                (r, c) => (double)ToDecimal(sheet.GetCellValue(new CellAddress(range.Start.Column + c, range.Start.Row + r))));
            stored = Value.Matrix(matrix);
        }
        else
        {
            // List and vector both store the cells in enumeration order, with empty (missing)
            // cells dropped.
            stored = Value.Bag(range.EnumerateCells().Select(sheet.GetCellValue).Where(v => v.Kind != ValueKind.Missing).ToList());
        }
        _variables.Set(name, stored);
        StoreMessage = StringTranslate.Tr("Stored {0} in {1}", range.ToA1(), name);
        OpenModal = SheetModalKind.None;
    }

    /// <summary>Writes the variable <see cref="StoreName"/> down a column from the active cell.</summary>
    [RelayCommand]
    private void Recall()
    {
        var name = (StoreName ?? string.Empty).Trim();
        if (_variables.Get(name) is not { } value)
        {
            StoreMessage = StringTranslate.Tr("No variable named {0}.", name);
            return;
        }
        // A stored bag is written item by item, and any other value as a single cell.
        var items = value.Kind == ValueKind.Bag ? value.AsBag : [value];
        int row = ActiveRow;
        foreach (var item in items)
        {
            // Writing stops at the sheet's last row.
            if (row > SheetRows) break;
            // Each item is written as typed text. The formatter's minus sign becomes '-', and
            // thousands separators are removed, so the cell reads the number back; for example,
            // 1,234.5 is written as 1234.5.
            ActiveSheet.SetCell(new CellAddress(ActiveColumn, row++), _formatter.FormatWorking(item).Replace(SheetNumberFormatter.MinusSign, '-').Replace(",", string.Empty));
        }
        StoreMessage = StringTranslate.Tr("Recalled {0} values from {1}", items.Count, name);
        OpenModal = SheetModalKind.None;
        MarkChanged();
        OnActiveCellMoved();
    }

    /// <summary>The names in the shared variables.</summary>
    public IReadOnlyCollection<string> VariableNames => _variables.Names;

    // ---------------------------------------------------------------------
    // CSV
    // ---------------------------------------------------------------------

    [RelayCommand]
    private void ChooseCsvDelimiter(SheetCsvDelimiter delimiter) => CsvDelimiter = delimiter;

    [RelayCommand]
    private void OpenCsvImport()
    {
        // Choosing import from the CSV dropdown closes the dropdown before the modal opens.
        OpenDropdown = SheetDropdownKind.None;
        OpenModal = SheetModalKind.CsvImport;
    }

    /// <summary>The active sheet as CSV text.</summary>
    public string ExportCsv() => CsvExporter.Export(ActiveSheet, new CsvOptions { Delimiter = Delimiter });

    [RelayCommand]
    private async Task ExportCsvFileAsync()
    {
        OpenDropdown = SheetDropdownKind.None;
        if (_files is null) return;
        // The suggested file name swaps the extension for .csv, so "Untitled" becomes
        // "Untitled.csv".
        var path = await _files.Picker.PickSaveAsync(Path.ChangeExtension(DocumentName, ".csv"));
        if (path is null) return;
        try
        {
            // The export uses the delimiter currently chosen for import. A write failure is
            // reported through SaveErrorMessage instead of the status text.
            await File.WriteAllTextAsync(path, ExportCsv());
            StatusText = StringTranslate.Tr("Exported {0}", Path.GetFileName(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SaveErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task LoadCsvFileAsync()
    {
        if (_files is null) return;
        var path = await _files.Picker.PickOpenAsync();
        if (path is null) return;
        try
        {
            // Loading only fills CsvText for the preview. Nothing reaches the sheet until
            // CommitCsvImport runs.
            CsvText = await File.ReadAllTextAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SaveErrorMessage = ex.Message;
        }
    }

    /// <summary>Imports <see cref="CsvText"/> with its top-left at the active cell.</summary>
    [RelayCommand]
    private void CommitCsvImport()
    {
        var text = CsvText ?? string.Empty;
        if (text.Length == 0) return;
        // The imported block's top-left corner lands on the active cell.
        CsvImporter.Import(ActiveSheet, text, new CsvOptions { Delimiter = Delimiter }, new CellAddress(ActiveColumn, ActiveRow));
        OpenModal = SheetModalKind.None;
        MarkChanged();
        OnActiveCellMoved();
    }

    // ---------------------------------------------------------------------
    // Files, autosave and recovery
    // ---------------------------------------------------------------------

    [RelayCommand]
    private void New()
    {
        LoadWorkbook(new Workbook(SheetColumns, SheetRows), null);
        // A new workbook also clears the pending autosave.
        _files?.AutoSave.Clear();
    }

    /// <summary>Asks for a file and opens it.</summary>
    public async Task OpenAsync()
    {
        if (_files is null) return;
        var path = await _files.Picker.PickOpenAsync();
        if (path is not null) OpenPath(path);
    }

    [RelayCommand]
    private Task Open() => OpenAsync();

    public WorkbookOpenOutcome OpenPath(string path)
    {
        if (_files is null) return WorkbookOpenOutcome.NotConfigured;
        // When the service returns no result, the current workbook stays loaded and only the error
        // is set.
        var (outcome, result) = WorkbookService.Open(_files.FileStore, path);
        if (result is null)
        {
            SaveErrorMessage = StringTranslate.Tr("Could not open {0}.", Path.GetFileName(path));
            return outcome;
        }
        LoadWorkbook(result.Workbook, path);
        // A warning open still loads the workbook and tells the pupil that stored results were
        // recalculated.
        SaveErrorMessage = outcome == WorkbookOpenOutcome.OpenedWithWarning
            ? StringTranslate.Tr("Opened; some stored results were recalculated.")
            : string.Empty;
        return outcome;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (_files is null) return;
        // Save reuses the known path. Only an untitled document asks for one, suggesting its name
        // plus the workbook extension.
        var path = FilePath ?? await _files.Picker.PickSaveAsync(DocumentName + WorkbookFileStore.Extension);
        if (path is not null) SavePath(path);
    }

    [RelayCommand]
    private async Task SaveAsAsync()
    {
        if (_files is null) return;
        var path = await _files.Picker.PickSaveAsync(DocumentName + WorkbookFileStore.Extension);
        if (path is not null) SavePath(path);
    }

    public WorkbookSaveOutcome SavePath(string path)
    {
        if (_files is null) return WorkbookSaveOutcome.NotConfigured;
        // An edit still in progress is committed first, so the saved file contains it.
        if (IsEditing) CommitEdit(0, 0);
        var outcome = WorkbookService.Save(_files.FileStore, _workbook, path);
        if (outcome == WorkbookSaveOutcome.Saved)
        {
            // Only a successful save records the path, clears the dirty flag and drops the
            // autosave. A failure leaves all three as they were.
            FilePath = path;
            IsDirty = false;
            SaveErrorMessage = string.Empty;
            _files.AutoSave.Clear();
        }
        else
        {
            SaveErrorMessage = StringTranslate.Tr("Could not save {0}.", Path.GetFileName(path));
        }
        return outcome;
    }

    private void LoadWorkbook(Workbook workbook, string? path)
    {
        // The workbook and the state tied to it are reset first: the sheet index, copied cells and
        // edit mode. Then the tabs and grid are rebuilt from the new workbook, and the selection
        // returns to the first cell.
        _workbook = workbook;
        _activeSheetIndex = 0;
        _copied = null;
        IsEditing = false;
        FilePath = path;
        IsDirty = false;
        RefreshTabs();
        Reproject();
        SelectCell(1, 1, false);
        OnActiveCellMoved();
    }

    private void RecoverAutosave()
    {
        RecoveryItems.Clear();
        // A recovery that returns nothing leaves the current workbook as it was.
        if (_files?.Recovery?.Recover() is not { } result) return;
        LoadWorkbook(result.Workbook, null);
        // IsDirty is set after LoadWorkbook, because LoadWorkbook clears it. A recovered workbook
        // has no path and still needs saving.
        IsDirty = true;
    }

    private void DiscardAutosave()
    {
        RecoveryItems.Clear();
        _files?.Recovery?.Discard();
    }

    // ---------------------------------------------------------------------
    // Tape
    // ---------------------------------------------------------------------

    /// <summary>Appends the active cell's value to the calculators' tape.</summary>
    [RelayCommand]
    private void PushToTape()
    {
        var address = new CellAddress(ActiveColumn, ActiveRow);
        var state = ActiveSheet.GetCellState(address);
        // An empty cell pushes nothing. Otherwise the tape gets the value, its display text and a
        // "Sheet!A1" style source.
        if (!state.HasValue) return;
        _session.Tape.AppendResult(state.Value, DisplayText(ActiveAddress), ActiveSheetName + "!" + address.ToA1());
        IsPushedToTape = true;
    }
}
