using Meldero.Engine.Connectors.Registry;

namespace Meldero.Engine.Leibniz.Operators;

/// <summary>
/// Operator-layer wrapper for the <c>print.escpos</c> connector — the
/// counterpart to <see cref="CurrencyConvertOperator"/>. Both calls go
/// through <see cref="ConnectorOperator.InvokeAsync"/>.
/// </summary>
public sealed class EscPosPrintOperator(IConnectorRegistry registry, IConnectorContext context) : ConnectorOperator(registry, context)
{
    public const string ConnectorName = "print.escpos";
    public const string PrintFunction = "print";
    public const string ProbeFunction = "probe";

    /// <summary>
    /// Reports whether <paramref name="document"/> was acknowledged by
    /// the printer — a <c>Bool</c> value.
    /// </summary>
    public async Task<EngineResult<Value>> PrintAsync(byte[] document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var result = await InvokeAsync(ConnectorName, PrintFunction, new[] { ConnectorValue.Bytes(document) }).ConfigureAwait(false);
        // Connector failures come back as a failed result carrying the same error rather than
        // being thrown.
        if (!result.IsSuccess)
        {
            return EngineResult<Value>.Fail(result.Error);
        }

        // A successful call can still carry false when the printer did not acknowledge, so callers
        // must read the Bool as well as the success.
        return EngineResult<Value>.Ok(Value.Bool(result.Value.AsBool()));
    }

    /// <summary>
    /// Reports the printer's probe result — a <c>Decimal</c> value.
    /// </summary>
    public async Task<EngineResult<Value>> ProbeAsync()
    {
        // Probe takes no arguments, and its decimal reply is passed on unchanged in meaning.
        var result = await InvokeAsync(ConnectorName, ProbeFunction, System.Array.Empty<ConnectorValue>()).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            return EngineResult<Value>.Fail(result.Error);
        }

        return EngineResult<Value>.Ok(Value.Decimal(result.Value.AsDecimal()));
    }
}
