using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Input;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Tape;
using Meldero.Desktop.Controls.Keypad.Layouts;
using Meldero.Desktop.Tape;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Units;

namespace Meldero.Desktop.ViewModels.Engineer;

public sealed partial class EngineerCalculateViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Set by the first Dispose call so that later calls return at once and do not unsubscribe or
    /// dispose the display and machine a second time.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Invoked on every read of PaperTape rather than once; when no factory is given, PaperTape
    /// stays null.
    /// </summary>
    private readonly Func<ExpandedTapeViewModel>? _paperTape;

    public ObservableCollection<EngineerVariableRowViewModel> VariableRows { get; } = new();

    [ObservableProperty]
    private string _assignName = string.Empty;

    public EngineerCalculateViewModel(
        DesktopTapeSession session,
        IFunctionRegistry functions,
        IUnitRegistry units,
        DisplayFormatSettings format,
        IStringProvider? strings = null,
        TapeVisibilityState? tapeChrome = null,
        Func<ExpandedTapeViewModel>? paperTape = null)
    {
        // Only these four dependencies are required; the string provider, tape chrome and paper
        // tape factory may be null.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(functions);
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(format);
        Strings = strings;
        TapeChrome = tapeChrome;
        _paperTape = paperTape;
        Formatter = new DisplayNumberFormatter(format);
        // The evaluator always starts in degree mode, and the machine combines it with the shared
        // formatter and a SchoolExactEvaluator.
        var evaluator = EngineerEvaluator.Create(session, functions, units, AngleMode.Degrees);
        Machine = new EngineerCalculatorMachine(evaluator, Formatter, new SchoolExactEvaluator());
        // The display wraps the machine, so the machine has to be built first.
        Display = new Display.EngineerDisplayViewModel(Machine);
        SciKeys = EngineerKeypad.Sci();
        NumKeys = EngineerKeypad.Num();
        DecimalSeparator = format.DecimalSeparator;
        PasteAsExpression = format.PasteAsExpression;
        // The handler is attached before the first rebuild, and the first rebuild fills the rows
        // for variables that already exist.
        Machine.Variables.CollectionChanged += OnVariablesChanged;
        RebuildVariableRows();
    }

    public EngineerCalculatorMachine Machine { get; }
    public Display.EngineerDisplayViewModel Display { get; }
    public TapeVisibilityState? TapeChrome { get; }

    /// <summary>Shared expanded tape panel.</summary>
    public ExpandedTapeViewModel? PaperTape => _paperTape?.Invoke();

    public IReadOnlyList<Controls.Keypad.KeyDef> SciKeys { get; }
    public IReadOnlyList<Controls.Keypad.KeyDef> NumKeys { get; }

    public ObservableCollection<EngineerHistoryEntry> History => Machine.History;

    private void OnVariablesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        RebuildVariableRows();

    /// <summary>
    /// Every change to the machine's variables, of any kind, clears the list and makes a new row
    /// for each variable, so row objects do not survive a change.
    /// </summary>
    private void RebuildVariableRows()
    {
        VariableRows.Clear();
        foreach (var variable in Machine.Variables)
            VariableRows.Add(new EngineerVariableRowViewModel(variable, Machine));
    }

    public DisplayNumberFormatter Formatter { get; }
    public string DecimalSeparator { get; }
    public bool PasteAsExpression { get; }

    public IStringProvider? Strings { get; }

    [RelayCommand]
    private void RecallHistory(EngineerHistoryEntry? entry)
    {
        // A null entry from the view is ignored.
        if (entry is not null)
            Machine.RecallHistory(entry);
    }

    [RelayCommand]
    private void AssignVariable()
    {
        // A blank or whitespace-only name falls back to "C"; any other name is trimmed, so "  x "
        // assigns to "x".
        var name = string.IsNullOrWhiteSpace(AssignName) ? "C" : AssignName.Trim();
        Machine.AssignVariable(name);
        // Clearing the name after the assignment empties the input for the next one.
        AssignName = string.Empty;
    }

    public void Dispose()
    {
        // Handlers are detached before the display and machine are disposed, so variable changes
        // no longer rebuild rows.
        if (_disposed)
            return;
        _disposed = true;
        Machine.Variables.CollectionChanged -= OnVariablesChanged;
        Display.Dispose();
        Machine.Dispose();
    }
}

/// <summary>Constants catalogue picker.</summary>
public sealed partial class EngineerConstantsViewModel : ObservableObject
{
    /// <summary>
    /// When this callback is null, Insert does nothing.
    /// </summary>
    private readonly Action<string>? _insertConstant;
    /// <summary>
    /// Holds one card per catalogue constant, in catalogue order; Constants is the filtered copy
    /// that the view shows.
    /// </summary>
    private readonly System.Collections.Generic.List<ConstantCardViewModel> _all;

    [ObservableProperty]
    private string _searchText = string.Empty;

    public EngineerConstantsViewModel(Action<string>? insertConstant = null)
    {
        _insertConstant = insertConstant;
        _all = new System.Collections.Generic.List<ConstantCardViewModel>();
        foreach (var constant in ConstantsCatalog.All)
            _all.Add(new ConstantCardViewModel(constant));
        Constants = new ObservableCollection<ConstantCardViewModel>(_all);
    }

    public ObservableCollection<ConstantCardViewModel> Constants { get; }

    [RelayCommand]
    private void Insert(ConstantCardViewModel? card)
    {
        if (card is not null)
            _insertConstant?.Invoke(card.InsertToken);
    }

    /// <summary>
    /// The generated hook refills Constants from the full list on each edit; a blank query restores
    /// every card, while any other text is trimmed and keeps only matching cards, still in
    /// catalogue order.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        Constants.Clear();
        if (string.IsNullOrWhiteSpace(value))
        {
            foreach (var c in _all)
                Constants.Add(c);
            return;
        }

        var q = value.Trim();
        foreach (var c in _all)
        {
            if (c.Matches(q))
                Constants.Add(c);
        }
    }
}

/// <summary>
/// Copies a NamedConstant's display text into fixed strings once, at construction.
/// </summary>
public sealed class ConstantCardViewModel
{
    private readonly NamedConstant _constant;

    public ConstantCardViewModel(NamedConstant constant)
    {
        _constant = constant ?? throw new ArgumentNullException(nameof(constant));
        Symbol = constant.Symbol;
        Name = constant.Description;
        Value = FormatValue(constant);
        // A null unit expression becomes an empty string, so HasUnit is false for it.
        Unit = string.IsNullOrEmpty(constant.UnitExpression) ? string.Empty : constant.UnitExpression;
        // The token passed to the insert callback is the constant's name, not its symbol.
        InsertToken = constant.Name;
    }

    public string Symbol { get; }
    public string Name { get; }
    public string Value { get; }
    public string Unit { get; }
    /// <summary>
    /// The label is translated again on each read rather than stored.
    /// </summary>
    public string Category => _constant.IsMathematical ? StringTranslate.Tr("MATHEMATICAL") : StringTranslate.Tr("PHYSICAL");
    public bool HasUnit => !string.IsNullOrEmpty(Unit);
    public string InsertToken { get; }

    /// <summary>
    /// A card matches when the query is a case-insensitive substring of its symbol, its description
    /// or its constant name, so a query only has to hit one of the three.
    /// </summary>
    public bool Matches(string query) =>
        Symbol.Contains(query, StringComparison.OrdinalIgnoreCase)
        || Name.Contains(query, StringComparison.OrdinalIgnoreCase)
        || _constant.Name.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the constant's ValueText as it stands, with no number formatting.
    /// </summary>
    private static string FormatValue(NamedConstant constant) => constant.ValueText;
}
