/*
 * Four small worksheets that each solve one of several fields: each parses its typed fields, calls
 * named engine functions and fills the shared result card. Breakeven picks its path by whether Q
 * is blank. Profit margin and percent change solve whichever field the mode selects, and interest
 * conversion switches between nominal and effective. In all but breakeven, the solved value is
 * written back into its field in entry form, with two places for money and up to four otherwise,
 * so it can be used as an input.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Financial;

namespace Meldero.Desktop.ViewModels.Financial;

/// <summary>Breakeven: with no Q the breakeven quantity, with Q the profit at that quantity.</summary>
public sealed partial class BreakevenWorksheetViewModel(FinancialFunctionRegistry functions) : FinancialWorksheetViewModel(functions)
{
    [ObservableProperty] private string _fixedCostText = string.Empty;
    [ObservableProperty] private string _variableCostText = string.Empty;
    [ObservableProperty] private string _priceText = string.Empty;
    [ObservableProperty] private string _quantityText = string.Empty;

    protected override void Solve()
    {
        // FC, VC and P are read before the Q check, so a blank one fails either path.
        var fc = Value.Decimal(Number(FixedCostText, "FC"));
        var vc = Value.Decimal(Number(VariableCostText, "VC"));
        var p = Value.Decimal(Number(PriceText, "P"));
        // A blank or whitespace-only Q asks for the breakeven point; any other text is parsed as
        // Q, and text that is not a number is an error.
        if (QuantityText.Trim().Length == 0)
        {
            // Quantity and sales come from two separate engine calls on the same three inputs.
            var q = CallNumber("breakeven_q", fc, vc, p);
            var sales = CallNumber("breakeven_sales", fc, vc, p);
            ShowResult(Loc.Get("financial.breakeven.quantityResult"), FinancialText.Plain(q),
                Loc.Get("financial.breakeven.salesMeta", FinancialText.Money(sales)));
            // Returning here keeps the profit path from running when Q is blank.
            return;
        }
        var quantity = Number(QuantityText, "Q");
        // Arguments go price, quantity, fixed cost, variable cost, an order different from the
        // breakeven calls.
        var profit = CallNumber("profit", p, Value.Decimal(quantity), fc, vc);
        ShowResult(Loc.Get("financial.breakeven.profitResult"), FinancialText.Money(profit),
            Loc.Get("financial.breakeven.profitMeta", FinancialText.Plain(quantity)));
    }
}

/// <summary>Cost, selling price and gross margin: solves the one chosen from the other two.</summary>
public sealed partial class ProfitMarginWorksheetViewModel(FinancialFunctionRegistry functions) : FinancialWorksheetViewModel(functions)
{
    /// <summary>
    /// Names the field being solved; the other two are the inputs.
    /// </summary>
    public enum Field { Cost, SellingPrice, Margin }

    [ObservableProperty] private string _costText = string.Empty;
    [ObservableProperty] private string _sellText = string.Empty;
    [ObservableProperty] private string _marginText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SolveCost), nameof(SolveSellingPrice), nameof(SolveMargin))]
    private Field _solveField = Field.Margin;

    public bool SolveCost => SolveField == Field.Cost;
    public bool SolveSellingPrice => SolveField == Field.SellingPrice;
    public bool SolveMargin => SolveField == Field.Margin;

    [RelayCommand] private void SetSolveCost() => SolveField = Field.Cost;
    [RelayCommand] private void SetSolveSellingPrice() => SolveField = Field.SellingPrice;
    [RelayCommand] private void SetSolveMargin() => SolveField = Field.Margin;

    protected override void Solve()
    {
        // Solving one field reads only the other two, so the solved field's current text is
        // ignored and then overwritten.
        switch (SolveField)
        {
            case Field.Cost:
                var cost = CallNumber("cst_from_sel_mar", Value.Decimal(Number(SellText, "SEL")), Value.Decimal(Number(MarginText, "MAR")));
                // Written back with two places, e.g. 80.125 becomes "80.13" (rounded away from
                // zero), while the card shows the grouped money form.
                CostText = FinancialText.Entry(cost, 2);
                ShowResult(Loc.Get("financial.profitmargin.costResult"), FinancialText.Money(cost));
                break;
            case Field.SellingPrice:
                var sell = CallNumber("sel_from_cst_mar", Value.Decimal(Number(CostText, "CST")), Value.Decimal(Number(MarginText, "MAR")));
                SellText = FinancialText.Entry(sell, 2);
                ShowResult(Loc.Get("financial.profitmargin.priceResult"), FinancialText.Money(sell));
                break;
            default:
                var cst = Value.Decimal(Number(CostText, "CST"));
                var sel = Value.Decimal(Number(SellText, "SEL"));
                var margin = CallNumber("mar_from_cst_sel", cst, sel);
                // Kept to four places in the field, e.g. 33.333333 becomes "33.3333"; the card
                // adds a markup figure from a separate engine call on the same cost and price.
                MarginText = FinancialText.Entry(margin, 4);
                ShowResult(Loc.Get("financial.profitmargin.marginResult"), FinancialText.Plain(margin) + " %",
                    Loc.Get("financial.profitmargin.markupMeta", FinancialText.Plain(CallNumber("markup", cst, sel))));
                break;
        }
    }
}

/// <summary>Nominal and effective annual rates at C/Y compoundings a year.</summary>
public sealed partial class InterestConversionWorksheetViewModel(FinancialFunctionRegistry functions) : FinancialWorksheetViewModel(functions)
{
    [ObservableProperty] private string _nominalText = string.Empty;
    [ObservableProperty] private string _effectiveText = string.Empty;
    /// <summary>
    /// C/Y defaults to 12 and is read first in both directions, so an unreadable C/Y fails either
    /// one.
    /// </summary>
    [ObservableProperty] private string _compoundingText = "12";
    /// <summary>
    /// A single flag picks the direction; SolveNominal is only its inverse, for the view.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SolveNominal))] private bool _solveEffective = true;

    public bool SolveNominal => !SolveEffective;

    [RelayCommand] private void SetSolveEffective() => SolveEffective = true;
    [RelayCommand] private void SetSolveNominal() => SolveEffective = false;

    protected override void Solve()
    {
        var cy = Value.Decimal(Number(CompoundingText, "C/Y"));
        if (SolveEffective)
        {
            var eff = CallNumber("nom_to_eff", Value.Decimal(Number(NominalText, "NOM")), cy);
            EffectiveText = FinancialText.Entry(eff, 4);
            // The meta line gets C/Y as the parsed decimal, not the typed text.
            ShowResult(Loc.Get("financial.interest.effectiveResult"), FinancialText.Plain(eff) + " %", Loc.Get("financial.interest.meta", cy.AsDecimal));
        }
        else
        {
            var nom = CallNumber("eff_to_nom", Value.Decimal(Number(EffectiveText, "EFF")), cy);
            NominalText = FinancialText.Entry(nom, 4);
            ShowResult(Loc.Get("financial.interest.nominalResult"), FinancialText.Plain(nom) + " %", Loc.Get("financial.interest.meta", cy.AsDecimal));
        }
    }
}

/// <summary>Old value, new value and percent change over n periods (compounded): solves the chosen one.</summary>
public sealed partial class PercentChangeWorksheetViewModel(FinancialFunctionRegistry functions) : FinancialWorksheetViewModel(functions)
{
    public enum Field { Old, New, Percent }

    [ObservableProperty] private string _oldText = string.Empty;
    [ObservableProperty] private string _newText = string.Empty;
    [ObservableProperty] private string _percentText = string.Empty;
    /// <summary>
    /// Periods default to 1 and are read before the mode switch, so an unreadable #PD fails every
    /// mode.
    /// </summary>
    [ObservableProperty] private string _periodsText = "1";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SolveOldValue), nameof(SolveNewValue), nameof(SolvePercentChange))]
    private Field _solveField = Field.Percent;

    public bool SolveOldValue => SolveField == Field.Old;
    public bool SolveNewValue => SolveField == Field.New;
    public bool SolvePercentChange => SolveField == Field.Percent;

    [RelayCommand] private void SetSolveOldValue() => SolveField = Field.Old;
    [RelayCommand] private void SetSolveNewValue() => SolveField = Field.New;
    [RelayCommand] private void SetSolvePercentChange() => SolveField = Field.Percent;

    protected override void Solve()
    {
        var periods = Value.Decimal(Number(PeriodsText, "#PD"));
        switch (SolveField)
        {
            case Field.Old:
                var old = CallNumber("old_from_new_pct", Value.Decimal(Number(NewText, "NEW")), Value.Decimal(Number(PercentText, "%CH")), periods);
                // Old and new values are written back with up to four places, e.g. 1050.123456
                // becomes "1050.1235".
                OldText = FinancialText.Entry(old, 4);
                ShowResult(Loc.Get("financial.percentchange.oldResult"), FinancialText.Plain(old));
                break;
            case Field.New:
                var nw = CallNumber("new_from_old_pct", Value.Decimal(Number(OldText, "OLD")), Value.Decimal(Number(PercentText, "%CH")), periods);
                NewText = FinancialText.Entry(nw, 4);
                ShowResult(Loc.Get("financial.percentchange.newResult"), FinancialText.Plain(nw));
                break;
            default:
                // Only percent change gets " %" on the card and the period count in its meta line.
                var pct = CallNumber("pct_change", Value.Decimal(Number(OldText, "OLD")), Value.Decimal(Number(NewText, "NEW")), periods);
                PercentText = FinancialText.Entry(pct, 4);
                ShowResult(Loc.Get("financial.percentchange.pctResult"), FinancialText.Plain(pct) + " %",
                    Loc.Get("financial.percentchange.meta", periods.AsDecimal));
                break;
        }
    }
}
