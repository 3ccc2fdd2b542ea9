namespace Meldero.Engine.Spreadsheet.Functions.Currency;

/// <summary>
/// The spreadsheet's currency source, consulted by currency conversion.
/// </summary>
public interface ISpreadsheetCurrencyProvider
{
    /// <summary>
    /// Resolves the exchange rate from <paramref name="from"/> to <paramref name="to"/>, optionally as of
    /// a date.</summary>
    SpreadsheetRateOutcome GetRate(string from, string to, DateOnly? asof);
}
