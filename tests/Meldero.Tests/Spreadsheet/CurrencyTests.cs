/*
 * Saves exchange rates into a file-backed currency cache in a temporary directory and calls the
 * CONVERT and RATE cell functions through CurrencyCellFunctionSource. It checks a successful
 * conversion, a failure for a missing pair, and a failure when the date text is written day first.
 * The finally block removes the directory even when an assertion fails.
 */
using Meldero.Engine.Connectors.Currency;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.Functions.Currency;
using Xunit;

namespace Meldero.Tests.Spreadsheet;

public class CurrencyTests
{
    [Fact]
    public void ConvertReadsTheCachedRateAndAMissingRateFails()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var store = new FileCurrencyCacheStore(dir);
        store.Save(new CurrencyCacheEntry { BaseCurrency = "EUR", QuoteCurrency = "USD", Rate = 1.085m, FetchedAt = DateTimeOffset.Now });
        var source = new CurrencyCellFunctionSource(new CurrencyCacheRateProvider(new CurrencyCache(store)));
        try
        {
            // The currency code "eur" is given in lower case and still matches the saved EUR
            // entry. 100 × 1.085 = 108.5.
            Assert.True(source.TryInvoke("CONVERT", [Value.Decimal(100), Value.Text("eur"), Value.Text("USD")], default, out var converted));
            Assert.Equal(108.5m, converted.Value.AsDecimal);
            // TryInvoke returns true because RATE exists. The missing EUR/GBP pair shows up only
            // as a failed result.
            Assert.True(source.TryInvoke("RATE", [Value.Text("EUR"), Value.Text("GBP")], default, out var missing));
            Assert.False(missing.IsSuccess);
            // Day-first text is refused rather than read month-first as 3 December.
            store.Save(new CurrencyCacheEntry { BaseCurrency = "EUR", QuoteCurrency = "USD", Rate = 1.2m, FetchedAt = DateTimeOffset.Now }, new DateOnly(2025, 12, 3));
            Assert.True(source.TryInvoke("RATE", [Value.Text("EUR"), Value.Text("USD"), Value.Text("12/03/2025")], default, out var dayFirst));
            Assert.False(dayFirst.IsSuccess);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
