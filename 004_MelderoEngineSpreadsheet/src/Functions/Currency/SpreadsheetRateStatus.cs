namespace Meldero.Engine.Spreadsheet.Functions.Currency;

/// <summary>
/// The outcome of one <see cref="ISpreadsheetCurrencyProvider.GetRate"/> call.
/// </summary>
public enum SpreadsheetRateStatus
{
    /// <summary>
    /// The requested rate was found.</summary>
    Found,
    /// <summary>
    /// The requested currency code isn't recognized.</summary>
    UnknownCurrency,
    /// <summary>
    /// No rate exists for the requested pair.</summary>
    NoRate,
    /// <summary>
    /// The rate source failed, not the request itself.</summary>
    SourceFailure,
}
