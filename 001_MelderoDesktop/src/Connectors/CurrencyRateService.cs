using Meldero.Engine.Connectors.Registry;
using Meldero.Engine.Leibniz.Operators;

namespace Meldero.Desktop.Connectors;

/// <summary>A rate as the currency connector gave it; StaleCache marks a cached rate given while the host was unreachable.</summary>
public sealed record CachedRate(decimal Rate, bool StaleCache);

/// <summary>
/// The tape's exchange rates, asked of the <c>currency.cbi</c> connector through the registry
/// (the rate of one unit of the base currency).
/// </summary>
public sealed class CurrencyRateService
{
    private readonly CurrencyConvertOperator _convert;
    private readonly CurrencyConvertOperator _cachedOnly;
    private readonly Func<bool>? _offline;

    /// <param name="offline">While it answers true (the tape's "offline currency" setting), only cached rates answer.</param>
    public CurrencyRateService(IConnectorRegistry registry, IConnectorContext context, Func<bool>? offline = null)
    {
        _convert = new CurrencyConvertOperator(registry, context);
        _cachedOnly = new CurrencyConvertOperator(registry, new ConnectorContext(new OfflineTransport()));
        _offline = offline;
    }

    /// <summary>Throws when the connector has no rate; the tape then shows "—" for the target.</summary>
    public async Task<CachedRate> GetRateAsync(string baseCurrency, string targetCurrency)
    {
        var outcome = await (_offline?.Invoke() == true ? _cachedOnly : _convert).GetRateAsync(baseCurrency, 1m, targetCurrency).ConfigureAwait(false);
        if (!outcome.IsSuccess)
            throw new InvalidOperationException(outcome.Error?.Code);
        return new CachedRate(outcome.Rate, outcome.Warning is not null);
    }

    /// <summary>Asks no host: the connector answers from its cache, a rate past its day marked stale.</summary>
    private sealed class OfflineTransport : IConnectorTransport
    {
        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            throw new HttpRequestException("Offline currency is on.");

        public Task<HttpResponseMessage> SendStreamingAsync(HttpRequestMessage request, CancellationToken ct) => SendAsync(request, ct);
    }
}
