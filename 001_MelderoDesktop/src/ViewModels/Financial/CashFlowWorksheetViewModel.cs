/*
 * Computes NPV and IRR for uneven cash flows, where each row carries an amount and how many times
 * it repeats, and the worksheet owns and renumbers the rows. ComputeIrr and ComputeNpv turn the
 * rows into nested engine bags and call the engine's irr and npv functions. Solve runs IRR first,
 * and then NPV. Both commands catch their own input errors through Run, so they behave the same
 * when invoked directly or from Compute.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Financial;

namespace Meldero.Desktop.ViewModels.Financial;

/// <summary>One cash flow CFj with the number of periods it repeats (Fj).</summary>
public sealed partial class CashFlowRowViewModel(CashFlowWorksheetViewModel owner) : ObservableObject
{
    [ObservableProperty] private string _indexLabel = string.Empty;
    [ObservableProperty] private string _amountText = string.Empty;
    /// <summary>
    /// Defaults to one period, so a row whose count is left alone counts once in Groups and in
    /// Periods.
    /// </summary>
    [ObservableProperty] private string _countText = "1";

    [RelayCommand]
    private void Remove() => owner.RemoveFlow(this);
}

/// <summary>Uneven cash flows: CF0, groups of flow × count, and a discount rate for NPV; IRR.</summary>
public sealed partial class CashFlowWorksheetViewModel : FinancialWorksheetViewModel
{
    public CashFlowWorksheetViewModel(FinancialFunctionRegistry functions) : base(functions)
    {
        // Starts with one row so the list is not empty when first shown; RemoveFlow can still
        // remove every row.
        AddFlow();
    }

    [ObservableProperty] private string _cf0Text = string.Empty;
    [ObservableProperty] private string _discountRateText = string.Empty;
    [ObservableProperty] private bool _hasNpv;
    [ObservableProperty] private string _npvText = string.Empty;
    [ObservableProperty] private bool _npvIsNegative;
    [ObservableProperty] private string _npvMeta = string.Empty;
    [ObservableProperty] private bool _hasIrr;
    [ObservableProperty] private string _irrText = string.Empty;
    [ObservableProperty] private string _irrMeta = string.Empty;

    public ObservableCollection<CashFlowRowViewModel> Flows { get; } = new();

    [RelayCommand]
    public void AddFlow()
    {
        Flows.Add(new CashFlowRowViewModel(this));
        Renumber();
    }

    public void RemoveFlow(CashFlowRowViewModel row)
    {
        Flows.Remove(row);
        Renumber();
    }

    /// <summary>
    /// Relabels every row after each add or remove, so labels follow list order; Groups and Periods
    /// build the count field's error name from the label, e.g. "CF3"[2..] gives "3", which makes
    /// "F3".
    /// </summary>
    private void Renumber()
    {
        for (var i = 0; i < Flows.Count; i++)
            Flows[i].IndexLabel = "CF" + (i + 1);
    }

    /// <summary>
    /// Each row becomes a two-item bag [amount, count], e.g. rows 100×3 and 50×1 give [[100, 3],
    /// [50, 1]].
    /// </summary>
    private Value Groups() => Value.Bag(Flows.Select(f => Value.Bag(
        [Value.Decimal(Number(f.AmountText, f.IndexLabel)), Value.Decimal(Number(f.CountText, "F" + f.IndexLabel[2..]))])).ToList());

    /// <summary>
    /// Sums the counts and truncates the total to int, e.g. counts 3 and 1 give 4 periods for the
    /// meta lines.
    /// </summary>
    private int Periods() => (int)Flows.Sum(f => Number(f.CountText, "F" + f.IndexLabel[2..]));

    [RelayCommand]
    public void ComputeNpv() => Run(() =>
    {
        var rate = Number(DiscountRateText, "I");
        var npv = CallNumber("npv", Value.Decimal(rate), Value.Decimal(Number(Cf0Text, "CF0")), Groups());
        NpvText = FinancialText.Money(npv);
        NpvIsNegative = npv < 0;
        NpvMeta = Loc.Get(npv < 0 ? "financial.cashflow.npvMetaNegative" : "financial.cashflow.npvMeta", FinancialText.Plain(rate), Periods());
        HasNpv = true;
    });

    [RelayCommand]
    public void ComputeIrr() => Run(() =>
    {
        var irr = CallNumber("irr", Value.Decimal(Number(Cf0Text, "CF0")), Groups());
        IrrText = FinancialText.Plain(irr) + " %";
        IrrMeta = Loc.Get("financial.cashflow.irrMeta", Periods());
        HasIrr = true;
    });

    /// <summary>Compute gives both figures; NPV needs the rate, IRR does not.</summary>
    protected override void Solve()
    {
        ComputeIrr();
        // ShowError sets HasError when IRR fails on a bad CF0 or flow, so NPV does not run and
        // report the same bad entry again.
        if (!HasError && DiscountRateText.Trim().Length > 0)
            ComputeNpv();
    }

    private void Run(Action action)
    {
        HasError = false;
        try
        {
            action();
        }
        catch (FinancialInputException ex)
        {
            ShowError(ex.Message);
        }
    }
}
