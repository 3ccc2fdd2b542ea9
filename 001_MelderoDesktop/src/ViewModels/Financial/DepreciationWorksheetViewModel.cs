/*
 * Computes depreciation by the selected method through one engine function per method, and
 * recomputes on every entry change. The constructor hooks PropertyChanged, so edits to cost,
 * salvage, life, DB%, year or method call Compute. Changes to the base class's result and error
 * properties are raised again under the Depreciation-prefixed names the view binds. Solve calls
 * the engine once for the chosen year and once for each schedule year, and builds rows that point
 * back to the worksheet. Selecting a row sets YearText, which triggers a recompute.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Financial;

namespace Meldero.Desktop.ViewModels.Financial;

/// <summary>One year of the depreciation schedule; selecting it loads its year into YR.</summary>
public sealed partial class DepreciationScheduleRowViewModel(DepreciationWorksheetViewModel owner, int year) : ObservableObject
{
    public int Year { get; } = year;
    public string YearText => Year.ToString();
    public string DepreciationText { get; init; } = string.Empty;
    public string BookValueText { get; init; } = string.Empty;
    public string DepreciableText { get; init; } = string.Empty;

    /// <summary>
    /// Set when the row is built; it is true only for the row whose year matches the year being
    /// solved.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    [RelayCommand]
    private void Select() => owner.YearText = YearText;
}

/// <summary>The depreciation methods of the worksheet, each an engine function.</summary>
public enum DepreciationMethod { StraightLine, SumOfYears, DecliningBalance, DecliningBalanceCrossover }

/// <summary>
/// Depreciation by SL, SYD, DB or DB with the switch to SL: the year's amount, book value and
/// depreciable value, and the schedule over the life. It recomputes as the entries change.
/// </summary>
public sealed partial class DepreciationWorksheetViewModel : FinancialWorksheetViewModel
{
    public DepreciationWorksheetViewModel(FinancialFunctionRegistry functions) : base(functions)
    {
        // Without this subscription the worksheet would not recompute on edits, and result changes
        // would not reach the Depreciation-prefixed names the view binds.
        PropertyChanged += OnEntryChanged;
    }

    [ObservableProperty] private string _costText = string.Empty;
    [ObservableProperty] private string _salvageText = string.Empty;
    [ObservableProperty] private string _lifeText = string.Empty;
    /// <summary>
    /// Read only for the two declining-balance methods.
    /// </summary>
    [ObservableProperty] private string _dbPercentText = "200";
    [ObservableProperty] private string _yearText = "1";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStraightLine), nameof(IsSumOfYears), nameof(IsDecliningBalance), nameof(IsDecliningBalanceCrossover), nameof(ShowDbPercent))]
    private DepreciationMethod _method;

    [ObservableProperty] private IReadOnlyList<DepreciationScheduleRowViewModel> _rows = [];

    public bool IsStraightLine => Method == DepreciationMethod.StraightLine;
    public bool IsSumOfYears => Method == DepreciationMethod.SumOfYears;
    public bool IsDecliningBalance => Method == DepreciationMethod.DecliningBalance;
    public bool IsDecliningBalanceCrossover => Method == DepreciationMethod.DecliningBalanceCrossover;
    public bool ShowDbPercent => IsDecliningBalance || IsDecliningBalanceCrossover;

    // The view names the shared result card after the worksheet.
    public bool DepreciationHasResult => HasResult;
    public bool DepreciationHasError => HasError;
    public string DepreciationErrorText => ErrorText;
    public string DepreciationResultLabel => ResultLabel;
    public string DepreciationResultText => ResultText;
    public string DepreciationResultMeta => ResultMeta;

    [RelayCommand] private void SetStraightLine() => Method = DepreciationMethod.StraightLine;
    [RelayCommand] private void SetSumOfYears() => Method = DepreciationMethod.SumOfYears;
    [RelayCommand] private void SetDecliningBalance() => Method = DepreciationMethod.DecliningBalance;
    [RelayCommand] private void SetDecliningBalanceCrossover() => Method = DepreciationMethod.DecliningBalanceCrossover;

    /// <summary>
    /// Rows and the result and error fields are absent from this list, so the writes made by Solve
    /// and ShowError do not start another Compute.
    /// </summary>
    private static readonly string[] Entries =
        [nameof(CostText), nameof(SalvageText), nameof(LifeText), nameof(DbPercentText), nameof(YearText), nameof(Method)];

    private void OnEntryChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (Entries.Contains(e.PropertyName))
        {
            Compute();
        }
        else if (e.PropertyName is nameof(HasResult) or nameof(HasError) or nameof(ErrorText) or nameof(ResultLabel)
                 or nameof(ResultText) or nameof(ResultMeta))
        {
            // Turns a change to, e.g., ResultText into a change to DepreciationResultText.
            OnPropertyChanged("Depreciation" + e.PropertyName);
        }
    }

    /// <summary>
    /// Anything other than the three named methods maps to dep_dbx; Solve strips the "dep_" prefix,
    /// so the result label reads SL, SYD, DB or DBX.
    /// </summary>
    private string Function => Method switch
    {
        DepreciationMethod.StraightLine => "dep_sl",
        DepreciationMethod.SumOfYears => "dep_syd",
        DepreciationMethod.DecliningBalance => "dep_db",
        _ => "dep_dbx",
    };

    /// <summary>One year's [DEP, RBV, RDV] from the engine.</summary>
    private IReadOnlyList<Value> YearRow(Value cost, Value salvage, Value life, int year) => Call(Function,
        ShowDbPercent
            ? [cost, salvage, life, Value.Decimal(year), Value.Decimal(Number(DbPercentText, "DB%"))]
            : [cost, salvage, life, Value.Decimal(year)]).AsBag;

    protected override void Solve()
    {
        var cost = Value.Decimal(Number(CostText, "CST"));
        var salvage = Value.Decimal(Number(SalvageText, "SAL"));
        var lifeYears = Number(LifeText, "LIF");
        var life = Value.Decimal(lifeYears);
        // Truncated, so an entry of 2.7 solves year 2.
        var year = (int)Number(YearText, "YR");
        // The chosen year is requested first, so if the engine refuses it, Solve ends before any
        // schedule row is built.
        var row = YearRow(cost, salvage, life, year);
        var rows = new List<DepreciationScheduleRowViewModel>();
        // One row per started year: a life of 5.5 gives Math.Ceiling 6, so years 1 to 6, each a
        // separate engine call.
        for (var y = 1; y <= (int)Math.Ceiling(lifeYears); y++)
        {
            var r = YearRow(cost, salvage, life, y);
            rows.Add(new DepreciationScheduleRowViewModel(this, y)
            {
                DepreciationText = FinancialText.Money(r[0].AsDecimal),
                BookValueText = FinancialText.Money(r[1].AsDecimal),
                DepreciableText = FinancialText.Money(r[2].AsDecimal),
                IsSelected = y == year,
            });
        }
        Rows = rows;
        ShowResult(Loc.Get("financial.depreciation.result", year, Function[4..].ToUpperInvariant()),
            FinancialText.Money(row[0].AsDecimal),
            Loc.Get("financial.depreciation.meta", FinancialText.Money(row[1].AsDecimal), FinancialText.Money(row[2].AsDecimal)));
    }

    protected override void ShowError(string text)
    {
        base.ShowError(text);
        // Clearing Rows keeps a schedule built from earlier inputs from showing beside the error.
        Rows = [];
    }
}
