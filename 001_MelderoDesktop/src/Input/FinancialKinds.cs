/*
 * Names for the financial mode's value registers, tape batch types and worksheet targets.
 */
namespace Meldero.Desktop.Input;

public enum FinancialRegisterKind
{
    /// <summary>
    /// Seven registers; their ordinal values follow this declaration order.
    /// </summary>
    N, InterestPerYear, PresentValue, Payment, FutureValue, PaymentsPerYear, CompoundingPerYear
}
public enum FinancialTapeBatchKind { Receipt, Printing, CloseCard }
public enum FinancialWorksheetTarget
{
    CashFlow, Amortization, Bond, Depreciation, Breakeven, ProfitMargin, InterestConversion,
    TaxRates, Date, PercentChange, Statistics
}
