/*
 * Amortization worksheet that reads the loan from the TVM view model's registers and the period
 * range from the P1 and P2 texts. Solve gets the range totals from the engine's amort function and
 * also builds the per-period schedule with AmortizationSchedule.TryBuild, then fills both the
 * summary texts and the schedule card. When an error is shown, the override also empties the
 * schedule rows so old rows do not stay beside the error message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Input;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Financial;

namespace Meldero.Desktop.ViewModels.Financial;

/// <summary>One period of the amortization schedule.</summary>
public sealed record FinancialAmortScheduleRow(string PeriodText, string PrincipalText, string InterestText, string BalanceText);

/// <summary>The schedule card: the rows of P1..P2 and their totals.</summary>
public sealed partial class FinancialAmortSchedule : ObservableObject
{
    /// <summary>
    /// Setting Rows also announces HasRows, because HasRows is computed from it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasRows))] private IReadOnlyList<FinancialAmortScheduleRow> _rows = [];
    [ObservableProperty] private string _totalPrincipalText = string.Empty;
    [ObservableProperty] private string _totalInterestText = string.Empty;
    [ObservableProperty] private string _totalBalanceText = string.Empty;

    public bool HasRows => Rows.Count > 0;

    public string AmortEmptyHint => Loc.Get("financial.amortization.emptyHint");
}

/// <summary>Amortization of the TVM loan (PV, I/Y, PMT, P/Y, C/Y) over periods P1 to P2.</summary>
public sealed partial class AmortizationWorksheetViewModel : FinancialWorksheetViewModel
{
    private readonly FinancialViewModel _tvm;

    public AmortizationWorksheetViewModel(FinancialFunctionRegistry functions, FinancialViewModel tvm) : base(functions)
    {
        _tvm = tvm ?? throw new ArgumentNullException(nameof(tvm));
    }

    [ObservableProperty] private string _p1Text = "1";
    [ObservableProperty] private string _p2Text = "12";
    [ObservableProperty] private string _rangeLabel = string.Empty;
    [ObservableProperty] private string _balanceText = string.Empty;
    [ObservableProperty] private string _principalText = string.Empty;
    [ObservableProperty] private string _interestText = string.Empty;

    public FinancialAmortSchedule Schedule { get; } = new();

    protected override void Solve()
    {
        // P1 and P2 are read as decimals under their labels; the schedule build casts P2 to int,
        // so 12.7 builds 12 periods.
        var p1 = Number(P1Text, "P1");
        var p2 = Number(P2Text, "P2");
        // The loan terms are read from the TVM registers at solve time, so a change there shows at
        // the next solve.
        var pv = _tvm.RegisterValue(FinancialRegisterKind.PresentValue);
        var iy = _tvm.RegisterValue(FinancialRegisterKind.InterestPerYear);
        var pmt = _tvm.RegisterValue(FinancialRegisterKind.Payment);
        var py = _tvm.RegisterValue(FinancialRegisterKind.PaymentsPerYear);
        var cy = _tvm.RegisterValue(FinancialRegisterKind.CompoundingPerYear);
        // amort answers [balance after P2, principal over P1..P2, interest over P1..P2].
        var totals = Call("amort", Value.Decimal(pv), Value.Decimal(iy), Value.Decimal(pmt), Value.Decimal(p1),
            Value.Decimal(p2), Value.Decimal(py), Value.Decimal(cy)).AsBag;
        // The schedule is built from period 1 up to P2 and then filtered to P1 and later, because
        // each balance depends on all earlier periods. For P1 = 3 and P2 = 5, periods 1 to 5 are
        // built and rows 3, 4 and 5 are kept. A failed build throws FinancialInputException with
        // the builder's error.
        if (!AmortizationSchedule.TryBuild(pv, iy, pmt, (int)p2, py, cy, false, out var periods, out var error))
            throw new FinancialInputException(error!);
        var rows = periods.Where(p => p.Period >= p1).ToList();
        Schedule.Rows = rows.Select(p => new FinancialAmortScheduleRow(p.Period.ToString(),
            FinancialText.Money(p.Principal), FinancialText.Money(p.Interest), FinancialText.Money(p.Balance))).ToList();
        Schedule.TotalPrincipalText = FinancialText.Money(rows.Sum(p => p.Principal));
        Schedule.TotalInterestText = FinancialText.Money(rows.Sum(p => p.Interest));
        // rows[^1] is the last kept period, which is P2, so the balance total is the balance after
        // P2 and not a sum of balances.
        Schedule.TotalBalanceText = FinancialText.Money(rows[^1].Balance);
        RangeLabel = Loc.Get("financial.amortization.range", p1, p2);
        // The summary texts take the engine totals in the order balance, principal, interest,
        // while the card totals are summed from the local rows.
        BalanceText = FinancialText.Money(totals[0].AsDecimal);
        PrincipalText = FinancialText.Money(totals[1].AsDecimal);
        InterestText = FinancialText.Money(totals[2].AsDecimal);
        ShowResult(RangeLabel, BalanceText);
    }

    protected override void ShowError(string text)
    {
        base.ShowError(text);
        // Empties the schedule so HasRows turns false after a failed solve.
        Schedule.Rows = [];
    }
}
