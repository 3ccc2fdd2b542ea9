using System.Collections.Generic;
using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Engine.Leibniz.Financial
{
    /// <summary>
    /// The currency category: the built-ins that need exchange rates from an
    /// external reference-rate service and therefore cannot be evaluated
    /// inside a function body. Each throws a
    /// <see cref="ConnectorRequiredException"/> carrying a request to the
    /// currency connector, of kind
    /// <see cref="ConnectorRequestKind.CurrencyConvert"/> or
    /// <see cref="ConnectorRequestKind.CurrencyExchangeRate"/>, for the host
    /// to resolve.
    /// </summary>
    internal static class Currency
    {
        /// <summary>Connector stem of the currency reference-rate source.</summary>
        private const string CurrencyConnector = "currency.cbi";

        /// <summary>
        /// <c>convert(...)</c>: resolved by the currency connector.
        /// </summary>
        public static EngineResult<Value> Convert(IReadOnlyList<Value> args)
        {
            // Throwing here hands the call to the host. The arguments are not evaluated or passed,
            // since the request carries an empty expression list.
            throw new ConnectorRequiredException(new ConnectorRequest(
                CurrencyConnector,
                "convert",
                System.Array.Empty<IrExpression>(),
                ConnectorRequestKind.CurrencyConvert));
        }

        /// <summary>
        /// <c>exchange_rate(...)</c>: resolved by the currency connector.
        /// </summary>
        public static EngineResult<Value> ExchangeRate(IReadOnlyList<Value> args)
        {
            // This reuses the "convert" operation name. The request kind is what tells an
            // exchange-rate lookup apart from a conversion.
            throw new ConnectorRequiredException(new ConnectorRequest(
                CurrencyConnector,
                "convert",
                System.Array.Empty<IrExpression>(),
                ConnectorRequestKind.CurrencyExchangeRate));
        }
    }
}
