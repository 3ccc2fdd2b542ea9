using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Financial;

namespace Meldero.Desktop.ViewModels.Financial;

/// <summary>One named tax rate in percent.</summary>
public sealed partial class TaxRateRowViewModel : ObservableObject
{
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _rateText = string.Empty;
    [ObservableProperty] private bool _isActive;
}

/// <summary>
/// Named tax rates, one of them active: add, delete, activate, and restore the presets (none ship). The active
/// rate's summary shows the engine's tax on 100.
/// </summary>
public sealed partial class TaxRatesWorksheetViewModel : FinancialWorksheetViewModel
{
    public TaxRatesWorksheetViewModel(FinancialFunctionRegistry functions) : base(functions)
    {
        RestorePresets();
    }

    public ObservableCollection<TaxRateRowViewModel> Rows { get; } = new();

    [ObservableProperty] private string _activeSummary = string.Empty;

    public bool TaxRatesHasError => HasError;
    public string TaxRatesErrorText => ErrorText;

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName is nameof(HasError) or nameof(ErrorText))
            OnPropertyChanged("TaxRates" + e.PropertyName);
    }

    public TaxRateRowViewModel? Active => Rows.FirstOrDefault(r => r.IsActive);

    [RelayCommand]
    public void Activate(TaxRateRowViewModel row)
    {
        foreach (var r in Rows)
            r.IsActive = r == row;
        Compute();
    }

    [RelayCommand]
    public void AddRow()
    {
        Add(Loc.Get("financial.taxrates.newName", Rows.Count + 1), "0");
        Compute();
    }

    [RelayCommand]
    public void DeleteRow(TaxRateRowViewModel row)
    {
        Rows.Remove(row);
        if (row.IsActive && Rows.Count > 0)
            Rows[0].IsActive = true;
        Compute();
    }

    [RelayCommand]
    public void RestorePresets()
    {
        // No preset rates ship with the program (the engine's jurisdiction rate table behind tax_rate is
        // not wired), so the list restores empty.
        Rows.Clear();
        Compute();
    }

    private void Add(string name, string rate)
    {
        var row = new TaxRateRowViewModel { Name = name, RateText = rate };
        row.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(TaxRateRowViewModel.Name) or nameof(TaxRateRowViewModel.RateText))
                Compute();
        };
        Rows.Add(row);
    }

    /// <summary>Checks every rate with the engine and sums up the active one.</summary>
    protected override void Solve()
    {
        foreach (var row in Rows)
            CallNumber("tax_amount", Value.Decimal(100), Value.Decimal(Number(row.RateText, row.Name)));
        if (Active is not { } active)
        {
            ActiveSummary = Loc.Get("financial.taxrates.none");
            return;
        }
        var rate = Value.Decimal(Number(active.RateText, active.Name));
        var gross = CallNumber("add_tax", Value.Decimal(100), rate);
        ActiveSummary = Loc.Get("financial.taxrates.summary", active.Name, FinancialText.Plain(rate.AsDecimal), FinancialText.Money(gross));
        ShowResult(active.Name, FinancialText.Plain(rate.AsDecimal) + " %");
    }
}
