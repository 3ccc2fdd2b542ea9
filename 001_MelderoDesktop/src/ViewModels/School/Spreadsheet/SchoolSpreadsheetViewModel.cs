/*
 * View models for a spreadsheet screen: chips for picking a chart type, read-only cards that
 * describe a conditional formatting rule, name/value rows for the variables list, and the sheet
 * view model's property-change hooks. When a CommunityToolkit observable field changes, the
 * toolkit calls the matching On...Changed method. Most hooks just raise change notifications for
 * computed properties that read the field. Others rerun work such as rebuilding the chart,
 * reprojecting variables, refreshing the sequence preview or relocking the regression gate.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Avalonia.Threading;
using Meldero.Build;
using Meldero.Desktop.Controls.Spreadsheet;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Spreadsheet;
using Meldero.Engine.Spreadsheet.Charts;
using Meldero.Engine.Spreadsheet.Conditional;
using Meldero.Engine.Spreadsheet.StoreRecall;
using Meldero.Language.Church;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

#pragma warning disable CA1873
#pragma warning disable CA1849
[ReactorObfuscation(Exclude = true)]
public sealed partial class ChartTypeChip : ObservableObject
{
    /// <summary>
    /// The only mutable state of a chip; Type, Label and IsEnabled are fixed at construction.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public ChartTypeChip(ChartType type, string label, bool isEnabled, bool isSelected)
    {
        Type = type;
        Label = label;
        IsEnabled = isEnabled;
        // Assigns the backing field directly, so constructing a chip raises no PropertyChanged.
        _isSelected = isSelected;
    }

    public ChartType Type { get; }
    public string Label { get; }
    public bool IsEnabled { get; }
}

[ReactorObfuscation(Exclude = true)]
public sealed partial class ConditionalRuleCardViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isExpanded;

    public string MinLabel { get; } = StringTranslate.Tr("auto · 0");
    public string MaxLabel { get; } = StringTranslate.Tr("auto · 100");

    /// <summary>
    /// Takes a snapshot of the rule: the scope text and display name are computed once here, so a
    /// card shows the rule as it was when the card was built.
    /// </summary>
    public ConditionalRuleCardViewModel(ConditionalRule rule, bool isExpanded)
    {
        Id = rule.Id;
        Type = rule.Type;
        Scope = rule.Scope.ToA1();
        // Set through the field so building the card raises no change notification.
        _isExpanded = isExpanded;

        Name = DescribeName(rule);
    }

    public string Id { get; }
    public ConditionalRuleType Type { get; }
    public string Scope { get; }
    public string Name { get; }

    /// <summary>
    /// At most one of these flags is true, and a rule type outside these three leaves all of them
    /// false.
    /// </summary>
    public bool IsDataBar => Type == ConditionalRuleType.DataBar;
    public bool IsColorScale => Type == ConditionalRuleType.ColorScale;
    public bool IsThreshold => Type == ConditionalRuleType.Threshold;

    /// <summary>
    /// Any type other than ColorScale or DataBar falls through to the threshold description, not
    /// just Threshold itself.
    /// </summary>
    private static string DescribeName(ConditionalRule rule) => rule.Type switch
    {
        ConditionalRuleType.ColorScale => DescribeScale(rule),
        ConditionalRuleType.DataBar => StringTranslate.Tr("Data bars"),
        _ => DescribeThreshold(rule)
    };

    private static string DescribeScale(ConditionalRule rule)
    {
        // A null point list counts as zero. Two points give "2-colour scale", and three or more
        // give "3-colour scale".
        return (rule.ScalePoints?.Count ?? 0) >= 3
            ? StringTranslate.Tr("3-colour scale")
            : StringTranslate.Tr("2-colour scale");
    }

    private static string DescribeThreshold(ConditionalRule rule)
    {
        // Symbols are shown untranslated and only the word operators go through translation; an
        // unknown comparison shows as "?".
        string op = rule.Comparison switch
        {
            ThresholdComparison.GreaterThan => ">",
            ThresholdComparison.LessThan => "<",
            ThresholdComparison.GreaterThanOrEqual => "≥",
            ThresholdComparison.LessThanOrEqual => "≤",
            ThresholdComparison.Equal => "=",
            ThresholdComparison.NotEqual => "≠",
            ThresholdComparison.Between => StringTranslate.Tr("between"),
            ThresholdComparison.NotBetween => StringTranslate.Tr("not between"),
            _ => "?"
        };
        // Invariant culture keeps the literal's decimal point fixed, so 2.5 shows as "2.5" in
        // every locale. A cell operand shows as its A1 text, e.g. a GreaterThan rule on B3 becomes
        // "Highlight > B3".
        string operand = rule.Value1.IsCellReference
            ? rule.Value1.Cell.ToA1()
            : rule.Value1.Literal.ToString(CultureInfo.InvariantCulture);
        return StringTranslate.Tr("Highlight {0} {1}", op, operand);
    }
}

[ReactorObfuscation(Exclude = true)]
public sealed partial class SchoolSpreadsheetViewModel : ObservableObject, ISheetEditTarget
{
    /// <summary>
    /// IsRightDockOpen also depends on the conditional-format dock, which is why both hooks notify
    /// it. IsRegressionGated reads both the pane state and the gate.
    /// </summary>
    partial void OnIsChartPaneOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(IsRightDockOpen));
        OnPropertyChanged(nameof(IsRegressionGated));
    }

    partial void OnChartTypeChanged(ChartType value)
    {
        OnPropertyChanged(nameof(IsHistogramChart));
        OnPropertyChanged(nameof(IsScatterChart));
        // Switching chart type relocks the regression gate, so an unlock does not carry over to a
        // different chart.
        ResetRegressionGate();
    }

    /// <summary>
    /// The chart is rebuilt on every bin count change, even when the pane is closed.
    /// </summary>
    partial void OnBinCountChanged(int value) => RebuildChart();

    partial void OnRegressionGateUnlockedChanged(bool value) => OnPropertyChanged(nameof(IsRegressionGated));

    partial void OnIsConditionalFormatDockOpenChanged(bool value) => OnPropertyChanged(nameof(IsRightDockOpen));

    /// <summary>
    /// Moving both row and column calls OnActiveCellMoved twice, once from each hook.
    /// </summary>
    partial void OnActiveColumnChanged(int value) => OnActiveCellMoved();

    partial void OnActiveRowChanged(int value) => OnActiveCellMoved();

    partial void OnSelectionRangeChanged(string? value)
    {
        // Variables follow every selection change, but the chart is only rebuilt while its pane is
        // visible.
        ReprojectVariables();
        if (IsChartPaneOpen) RebuildChart();
    }

    partial void OnCaretIndexChanged(int value)
    {
        // Formula runs depend on the caret only while a cell is being edited.
        if (IsEditing) RebuildFormulaRuns();
    }

    partial void OnHelperSelectedIndexChanged(int value)
    {
        // Leaves at most one helper selected. An index outside the list, e.g. -1, clears every
        // selection.
        for (int i = 0; i < HelperFunctions.Count; i++)
        {
            HelperFunctions[i].IsSelected = i == value;
        }
    }

    partial void OnFilePathChanged(string? value)
    {
        // DocumentName is derived from the path, so a Save As or a rename has to refresh it.
        OnPropertyChanged(nameof(DocumentName));
    }

    partial void OnIsDirtyChanged(bool value) => OnPropertyChanged(nameof(DocumentDirtyMarker));

    [ObservableProperty]
    private string _saveErrorMessage;

    [ObservableProperty]
    private string? _renamingSheetName;

    partial void OnRenamingSheetNameChanged(string? value)
    {
        // The tab metadata text reflects which sheet, if any, is being renamed.
        OnPropertyChanged(nameof(SheetTabMeta));
    }

    [ObservableProperty]
    private string _renameBuffer;

    [ObservableProperty]
    private bool _isDeleteSheetConfirmOpen;

    [ObservableProperty]
    private string _deleteSheetName;

    [ObservableProperty]
    private bool _trainingMode;

    /// <summary>
    /// Training mode changes what is shown: the gate is relocked, values are reprojected, and then
    /// the chart is rebuilt if its pane is open.
    /// </summary>
    partial void OnTrainingModeChanged(bool value)
    {
        OnPropertyChanged(nameof(TrainingFooterNote));
        ResetRegressionGate();
        Reproject();
        if (IsChartPaneOpen) RebuildChart();
    }

    [ObservableProperty]
    private SheetDependencyOverlay? _dependencyOverlay;

    [ObservableProperty]
    private bool _isDependencyLegendVisible;

    [ObservableProperty]
    private bool _isSampleVsPopCalloutOpen;

    [ObservableProperty]
    private string _dispersionSampleFn;

    [ObservableProperty]
    private string _dispersionPopulationFn;

    [ObservableProperty]
    private string _dispersionSampleValue;

    [ObservableProperty]
    private string _dispersionPopulationValue;

    [ObservableProperty]
    private bool _isDispersionSampleSelected;

    [ObservableProperty]
    private bool _isExactVsDisplayedOpen;

    [ObservableProperty]
    private string _exactVsDisplayedText;

    // ---------------------------------------------------------------------
    // Push to tape
    // ---------------------------------------------------------------------

    [ObservableProperty]
    private bool _isPushedToTape;

    /// <summary>
    /// A single dropdown kind drives several boolean flags, so each of them must be notified.
    /// IsPopupOpen also depends on the context menu.
    /// </summary>
    partial void OnOpenDropdownChanged(SheetDropdownKind value)
    {
        OnPropertyChanged(nameof(IsDropdownOpen));
        OnPropertyChanged(nameof(IsPopupOpen));
        OnPropertyChanged(nameof(IsPasteSpecialOpen));
        OnPropertyChanged(nameof(IsSortOpen));
        OnPropertyChanged(nameof(IsInsertDeleteOpen));
        OnPropertyChanged(nameof(IsCsvDropdownOpen));
    }

    /// <summary>
    /// As with dropdowns, one modal kind backs all the modal flags.
    /// </summary>
    partial void OnOpenModalChanged(SheetModalKind value)
    {
        OnPropertyChanged(nameof(IsModalOpen));
        OnPropertyChanged(nameof(IsSequenceOpen));
        OnPropertyChanged(nameof(IsStoreOpen));
        OnPropertyChanged(nameof(IsCsvOpen));
    }

    partial void OnIsContextMenuOpenChanged(bool value) => OnPropertyChanged(nameof(IsPopupOpen));

    /// <summary>
    /// Each of the six sequence inputs refreshes the preview, so the preview stays current while
    /// the user types.
    /// </summary>
    partial void OnSequenceExpressionChanged(string? value) => RefreshSequencePreview();

    partial void OnSequenceVariableChanged(string? value) => RefreshSequencePreview();

    partial void OnSequenceStartChanged(string? value) => RefreshSequencePreview();

    partial void OnSequenceEndChanged(string? value) => RefreshSequencePreview();

    partial void OnSequenceStepChanged(string? value) => RefreshSequencePreview();

    partial void OnSequenceAnchorChanged(string? value) => RefreshSequencePreview();

    /// <summary>
    /// One shape value backs the four radio-style flags.
    /// </summary>
    partial void OnStoreShapeChanged(StoreShape value)
    {
        OnPropertyChanged(nameof(IsStoreList));
        OnPropertyChanged(nameof(IsStoreVector));
        OnPropertyChanged(nameof(IsStoreMatrix));
        OnPropertyChanged(nameof(IsStoreAlpha));
    }

    partial void OnStoreNameChanged(string? value) => OnPropertyChanged(nameof(StorePreview));

    /// <summary>
    /// One delimiter value backs the three delimiter flags.
    /// </summary>
    partial void OnCsvDelimiterChanged(SheetCsvDelimiter value)
    {
        OnPropertyChanged(nameof(IsCsvComma));
        OnPropertyChanged(nameof(IsCsvTab));
        OnPropertyChanged(nameof(IsCsvSemicolon));
    }

    partial void OnCsvTextChanged(string? value) => OnPropertyChanged(nameof(CsvPreview));
}

[ReactorObfuscation(Exclude = true)]
public sealed class SheetVariableRow
{
    /// <summary>
    /// A null sub-label is stored as an empty string, so bindings to Sub never see null.
    /// </summary>
    public SheetVariableRow(string name, string value, string? sub = null)
    {
        Name = name;
        Value = value;
        Sub = sub ?? string.Empty;
    }

    public string Name { get; }
    public string Value { get; }
    public string Sub { get; }
}
