using Meldero.Engine.Connectors.Registry;
using Meldero.Engine.Leibniz.Operators;

namespace Meldero.Desktop.Connectors;

/// <summary>A rate as the currency connector gave it; StaleCache marks a cached rate given while the host was unreachable.</summary>
public sealed record CachedRate(decimal Rate, bool StaleCache);

/// <summary>
/// The tape's exchange rates, asked of the <c>currency.cbi</c> connector through the registry
/// (the rate of one unit of the base currency). With "offline currency" on, the connector answers from its cache only.
/// </summary>
public sealed class CurrencyRateService
{
    private readonly CurrencyConvertOperator _convert;

    public CurrencyRateService(IConnectorRegistry registry, IConnectorContext context)
        => _convert = new CurrencyConvertOperator(registry, context);

    /// <summary>Throws when the connector has no rate; the tape then shows "—" for the target.</summary>
    public async Task<CachedRate> GetRateAsync(string baseCurrency, string targetCurrency)
    {
        var outcome = await _convert.GetRateAsync(baseCurrency, 1m, targetCurrency).ConfigureAwait(false);
        if (!outcome.IsSuccess)
            throw new InvalidOperationException(outcome.Error?.Code);
        return new CachedRate(outcome.Rate, outcome.Warning is not null);
    }
}
