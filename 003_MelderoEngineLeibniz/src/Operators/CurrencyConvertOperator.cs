/*
 * Asks the connector registered as "currency.cbi" to run its "convert" function through the
 * inherited InvokeAsync, passing the source currency, the amount, the target currency and, when
 * given, an as-of date. The connector's answer is unpacked into a rate, a fetch time and a
 * stale-cache flag, and wrapped in a CurrencyRateOutcome.
 */
using System.Globalization;
using Meldero.Engine.Connectors.Registry;

namespace Meldero.Engine.Leibniz.Operators;

public sealed class CurrencyConvertOperator(IConnectorRegistry registry, IConnectorContext context) : ConnectorOperator(registry, context)
{
    public const string ConnectorName = "currency.cbi";
    public const string ConvertFunction = "convert";
    public const string RateProvenanceSource = "CBI";

    private const string AsOfFormat = "yyyy-MM-dd";

    public async Task<CurrencyRateOutcome> GetRateAsync(
        string from,
        decimal amount,
        string to,
        DateTimeOffset? asof = null)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);

        // The as-of date is appended only when supplied. It is written in invariant culture so the
        // connector always receives yyyy-MM-dd digits, whatever the thread's culture.
        var result = await InvokeAsync(
            ConnectorName,
            ConvertFunction,
            asof is null
                ? [ConnectorValue.Text(from), ConnectorValue.Decimal(amount), ConnectorValue.Text(to)]
                : [ConnectorValue.Text(from), ConnectorValue.Decimal(amount), ConnectorValue.Text(to), ConnectorValue.Text(asof.Value.ToString(AsOfFormat, CultureInfo.InvariantCulture))]).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            return CurrencyRateOutcome.Fail(result.Error);
        }

        var convert = result.Value;
        // A non-Bag answer becomes an E5003 failure outcome instead of an exception.
        if (convert.Kind != ConnectorValueKind.Bag)
        {
            return CurrencyRateOutcome.Fail(new EngineError(
                "E5003-CONNECTOR-TRANSIENT-FAILURE",
                ErrorSeverity.Error,
                new Dictionary<string, object> { ["connector"] = ConnectorName, ["reason"] = $"convert returned a {convert.Kind}, expected a [rate, fetchedAt, staleCache] Bag" },
                OperatorSource));
        }

        var bag = convert.AsBag();
        // The Bag is read by position: index 0 is the rate, 1 is the fetch-time text, and 2 is the
        // stale flag.
        var rate = bag[0].AsDecimal();
        var fetchedAt = bag[1].AsText();
        var stale = bag[2].AsBool();
        var provenance = new Provenance($"{RateProvenanceSource} {fetchedAt}", stale);
        var value = Value.Decimal(rate, provenance);
        // A stale rate still returns Ok, with a W5001 warning attached.
        var warning = stale
            ? new EngineError("W5001-CURRENCY-STALE-CACHE", ErrorSeverity.Warning, new Dictionary<string, object> { ["fetchedAt"] = fetchedAt }, OperatorSource)
            : null;
        return CurrencyRateOutcome.Ok(value, rate, warning);
    }
}
