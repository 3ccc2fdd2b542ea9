/*
 * Bond worksheet that solves either price from yield or yield from price, as SolvePrice chooses,
 * through the engine's bond functions, then adds the accrued interest to give clean, accrued and
 * dirty figures. Both directions share one term list of redemption date, settlement date, coupon
 * frequency, redemption value and day count, passed after the coupon and the price or yield. The
 * solved value is written back into its own entry field, so a later solve in the other direction
 * starts from it. An error clears HasPriceBasis.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Financial;

namespace Meldero.Desktop.ViewModels.Financial;

/// <summary>Bond price from yield, or yield from price, with the accrued interest, by a day count.</summary>
public sealed partial class BondWorksheetViewModel(FinancialFunctionRegistry functions) : FinancialWorksheetViewModel(functions)
{
    /// <summary>The day-count conventions the engine's bond functions take by name.</summary>
    public IReadOnlyList<string> DayCounts { get; } = ["ACT/ACT", "30/360", "ACT/360", "ACT/365"];

    [ObservableProperty] private string _selectedDayCount = "ACT/ACT";
    [ObservableProperty] private string _settlementText = string.Empty;
    [ObservableProperty] private string _maturityText = string.Empty;
    [ObservableProperty] private string _couponText = string.Empty;
    [ObservableProperty] private string _yieldText = string.Empty;
    [ObservableProperty] private string _priceText = string.Empty;
    [ObservableProperty] private string _redemptionText = "100";
    /// <summary>
    /// IsAnnual and SolveYield are computed from these flags, so each flag also announces its
    /// mirror whenever it changes.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsAnnual))] private bool _isSemiannual = true;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SolveYield))] private bool _solvePrice = true;
    [ObservableProperty] private bool _hasPriceBasis;
    [ObservableProperty] private string _cleanPriceText = string.Empty;
    [ObservableProperty] private string _accruedInterestText = string.Empty;
    [ObservableProperty] private string _dirtyPriceText = string.Empty;

    public bool IsAnnual => !IsSemiannual;

    public bool SolveYield => !SolvePrice;

    [RelayCommand] private void SetAnnual() => IsSemiannual = false;
    [RelayCommand] private void SetSemiannual() => IsSemiannual = true;
    [RelayCommand] private void SetSolvePrice() => SolvePrice = true;
    [RelayCommand] private void SetSolveYield() => SolvePrice = false;

    protected override void Solve()
    {
        // The coupon is read first, so a bad coupon is reported before any date problem.
        var cpn = Value.Decimal(Number(CouponText, "CPN"));
        // The engine takes the redemption date before the settlement date.
        Value[] terms =
        [
            FinancialText.DateValue(Date(MaturityText, "RDT")), FinancialText.DateValue(Date(SettlementText, "SDT")),
            Value.Decimal(IsSemiannual ? 2 : 1), Value.Decimal(Number(RedemptionText, "RV")), Value.Text(SelectedDayCount),
        ];
        decimal price;
        if (SolvePrice)
        {
            // The arguments are the coupon, then the yield, then the shared terms spread in order.
            price = CallNumber("bond_price", [cpn, Value.Decimal(Number(YieldText, "YLD")), .. terms]);
            // The solved price goes back into PriceText through FinancialText.Entry with 4, so
            // switching to solve-yield reuses it.
            PriceText = FinancialText.Entry(price, 4);
            ShowResult(Loc.Get("financial.bond.priceResult"), FinancialText.Plain(price), Loc.Get("financial.bond.priceMeta", SelectedDayCount));
        }
        else
        {
            // In the yield direction, the price is the typed PRI value and the solved yield is
            // written back into YieldText.
            price = Number(PriceText, "PRI");
            var yld = CallNumber("bond_yield", [cpn, Value.Decimal(price), .. terms]);
            YieldText = FinancialText.Entry(yld, 4);
            ShowResult(Loc.Get("financial.bond.yieldResult"), FinancialText.Plain(yld) + " %", Loc.Get("financial.bond.priceMeta", SelectedDayCount));
        }
        // Accrued interest takes only the coupon and the terms, so it is the same in both
        // directions. The dirty price is clean plus accrued: 98.5 + 1.25 gives 99.75.
        var accrued = CallNumber("bond_ai", [cpn, .. terms]);
        CleanPriceText = FinancialText.Plain(price);
        AccruedInterestText = FinancialText.Plain(accrued);
        DirtyPriceText = FinancialText.Plain(price + accrued);
        // Set only after every call has succeeded, so a failure in any call leaves the basis
        // hidden.
        HasPriceBasis = true;
    }

    protected override void ShowError(string text)
    {
        base.ShowError(text);
        // Hides the clean, accrued and dirty figures so old values do not stay beside the error.
        HasPriceBasis = false;
    }
}
