/*
 * Answers currency rates for the connector registry by joining a CurrencyCache read, a fetch
 * through the context's transport, and a write of that result back to the store. InvokeAsync first
 * reads the cache. If the entry is missing or stale, it calls FetchAsync and saves the result; if
 * the fetch fails, it falls back to the entry read at the start. The same store instance backs
 * both the reads through _cache and the writes through _store. Answer and Fail shape every
 * successful and failed result.
 */
using System.Globalization;
using Meldero.Engine.Connectors.Registry;
using Newtonsoft.Json.Linq;

namespace Meldero.Engine.Connectors.Currency;

/// <summary>
/// The <c>currency.cbi</c> connector. <c>convert(from, amount, to[, asof])</c> answers the
/// <c>[rate, fetchedAt, staleCache]</c> Bag of one unit of <c>from</c> in <c>to</c>. A rate still fresh
/// in the cache answers at once; otherwise the rate host is asked over the context's transport
/// (<c>GET rates?base=EUR&amp;quote=USD[&amp;date=yyyy-MM-dd]</c>, answering <c>{"rate": 1.08}</c>)
/// and its answer is cached. When the host cannot answer, the cached rate answers, marked stale;
/// with no cached rate the call fails with E7003. While <c>offline</c> answers true, no host is asked.
/// </summary>
public sealed class CurrencyRateConnector(Uri rateHost, ICurrencyCacheStore store, Func<bool>? offline = null) : IConnector
{
    /// <summary>
    /// ConnectorId also tags each ConnectorError and appears in the unknown-function slots.
    /// </summary>
    public const string ConnectorId = "currency.cbi";
    public const string ConvertFunction = "convert";

    /// <summary>
    /// The same format parses the asof argument and writes the date query parameter, so both use
    /// yyyy-MM-dd in the invariant culture.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    private readonly Uri _rateHost = rateHost ?? throw new ArgumentNullException(nameof(rateHost));
    private readonly ICurrencyCacheStore _store = store ?? throw new ArgumentNullException(nameof(store));
    /// <summary>
    /// Wraps the constructor's store. If store is null, the _store initializer above has already
    /// thrown.
    /// </summary>
    private readonly CurrencyCache _cache = new(store);

    /// <summary>
    /// The asof parameter is listed like the other three, but InvokeAsync reads it only when
    /// exactly four arguments arrive.
    /// </summary>
    public static ConnectorCapabilityDocument Capability { get; } = new()
    {
        ConnectorId = ConnectorId,
        DisplayName = "Currency reference rates (CBI)",
        Version = "1.0",
        RequiresNetwork = true,
        Functions =
        [
            new ConnectorFunction
            {
                Name = ConvertFunction,
                Description = "The rate of one unit of a currency in another, optionally as of a date.",
                Params =
                [
                    new ConnectorParameter { Name = "from", Type = ConnectorTypeName.Text },
                    new ConnectorParameter { Name = "amount", Type = ConnectorTypeName.Num },
                    new ConnectorParameter { Name = "to", Type = ConnectorTypeName.Text },
                    new ConnectorParameter { Name = "asof", Type = ConnectorTypeName.Date },
                ],
                Returns = new ConnectorReturn { Type = ConnectorTypeName.Bag },
                Errors =
                [
                    new ConnectorErrorSpec { Code = ConnectorErrorCodes.CurrencyNoRate, Recovery = ConnectorRecoveryMode.StopOrEnterValue },
                ],
            },
        ],
    };

    public async Task<ConnectorResult> InvokeAsync(string function, IReadOnlyList<ConnectorValue> args, IConnectorContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (function != ConvertFunction)
        {
            return Fail(ConnectorErrorCodes.ConnectorFunctionUnknown, new() { ["connector"] = ConnectorId, ["function"] = function });
        }

        // Codes are upper-cased, so "eur" and "EUR" share one cache entry and one query. The
        // amount at args[1] is never read: the answer is always the rate for one unit.
        string from = args[0].AsText().ToUpperInvariant();
        string to = args[2].AsText().ToUpperInvariant();
        // ParseExact throws FormatException for any other date shape. That happens before the try
        // below, so this error reaches the caller instead of becoming CurrencyNoRate.
        DateOnly? asof = args.Count == 4 ? DateOnly.ParseExact(args[3].AsText(), DateFormat, CultureInfo.InvariantCulture) : null;

        // A dated read never reports stale, so any cached dated rate answers without a fetch. An
        // undated rate fetched at 23:50 local time yesterday is stale at 00:10 today, which
        // triggers a fetch.
        CurrencyCacheRead? cached = asof is { } day ? _cache.Read(from, to, day) : _cache.Read(from, to);
        if (cached is { StaleCache: false })
        {
            return Answer(cached.Rate, cached.FetchedAt, stale: false);
        }

        string reason;
        try
        {
            decimal rate = await FetchAsync(from, to, asof, context).ConfigureAwait(false);
            // FetchedAt is the moment of this fetch, and the fresh answer reports it.
            var entry = new CurrencyCacheEntry { BaseCurrency = from, QuoteCurrency = to, Rate = rate, FetchedAt = DateTimeOffset.Now };
            // The rate is saved through the overload matching the read above: dated when asof was
            // given, undated otherwise.
            if (asof is { } date)
            {
                _store.Save(entry, date);
            }
            else
            {
                _store.Save(entry);
            }

            return Answer(rate, entry.FetchedAt, stale: false);
        }
        catch (Exception e) when (e is HttpRequestException or FormatException or Newtonsoft.Json.JsonException
            || (e is TaskCanceledException && !context.CancellationToken.IsCancellationRequested))
        {
            reason = e.Message;
        }

        // The host could not answer: a cached rate still answers, marked stale.
        return cached is null
            ? Fail(ConnectorErrorCodes.CurrencyNoRate, new() { ["from"] = from, ["to"] = to, ["reason"] = reason })
            : Answer(cached.Rate, cached.FetchedAt, stale: true);
    }

    private async Task<decimal> FetchAsync(string from, string to, DateOnly? asof, IConnectorContext context)
    {
        // Offline mode throws the same exception type as a network failure, so it takes the cached
        // fallback without sending anything.
        if (offline?.Invoke() == true)
            throw new HttpRequestException("Offline currency is on.");
        // The relative query resolves against _rateHost by Uri rules. If the host's path lacks a
        // trailing slash, its last segment is replaced rather than extended.
        string query = $"rates?base={Uri.EscapeDataString(from)}&quote={Uri.EscapeDataString(to)}"
            + (asof is { } day ? "&date=" + day.ToString(DateFormat, CultureInfo.InvariantCulture) : string.Empty);
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_rateHost, query));
        using var response = await context.Transport.SendAsync(request, context.CancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException, which the caller turns into the stale
        // or CurrencyNoRate path.
        response.EnsureSuccessStatusCode();
        string body = await response.Content.ReadAsStringAsync(context.CancellationToken).ConfigureAwait(false);
        // A body of {"rate": 1.08} yields 1.08. A body without "rate" gives null, which becomes a
        // FormatException.
        return JObject.Parse(body).Value<decimal?>("rate") ?? throw new FormatException("The rate host answered no rate.");
    }

    /// <summary>
    /// The bag order is fixed: the rate, the fetch time as text to the minute in its own offset
    /// with seconds dropped, then the stale flag.
    /// </summary>
    private static ConnectorResult Answer(decimal rate, DateTimeOffset fetchedAt, bool stale) =>
        ConnectorResult.Ok(ConnectorValue.Bag(
        [
            ConnectorValue.Decimal(rate),
            ConnectorValue.Text(fetchedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)),
            ConnectorValue.Bool(stale),
        ]));

    private static ConnectorResult Fail(string code, Dictionary<string, object?> slots) =>
        ConnectorResult.Fail(new ConnectorError(code, ConnectorId, slots));
}
