/*
 * Adapts an IEscPosTransport to the connector interface. Print writes the document bytes between
 * two fixed byte sequences as one buffer. Probe reads the transport's PrinterCapabilities and
 * returns Columns as a number. The try covers both functions, so an IOException from either
 * becomes a transient-failure result, while any other exception propagates. An unknown function
 * name returns a function-unknown failure without touching the transport.
 */
using Meldero.Engine.Connectors.Registry;

namespace Meldero.Engine.Connectors.EscPos;

/// <summary>
/// The <c>print.escpos</c> connector over an <see cref="IEscPosTransport"/>. <c>print(document)</c>
/// sends the document as one ESC/POS job (initialise, the document, feed, partial cut) and answers
/// true once the printer took it; <c>probe()</c> answers the printer's columns.
/// </summary>
public sealed class EscPosPrinterConnector(IEscPosTransport transport) : IConnector
{
    public const string ConnectorId = "print.escpos";
    public const string PrintFunction = "print";
    public const string ProbeFunction = "probe";

    /// <summary>
    /// These shared arrays are only read: the spread below copies them into each new job buffer.
    /// </summary>
    private static readonly byte[] Initialise = [0x1B, 0x40];
    private static readonly byte[] FeedAndCut = [0x1B, 0x64, 0x03, 0x1D, 0x56, 0x01];

    private readonly IEscPosTransport _transport = transport ?? throw new ArgumentNullException(nameof(transport));

    public static ConnectorCapabilityDocument Capability { get; } = new()
    {
        ConnectorId = ConnectorId,
        DisplayName = "Receipt printer (ESC/POS)",
        Version = "1.0",
        Functions =
        [
            new ConnectorFunction
            {
                Name = PrintFunction,
                Description = "Print a document on the receipt printer.",
                Params = [new ConnectorParameter { Name = "document", Type = ConnectorTypeName.Any }],
                Returns = new ConnectorReturn { Type = ConnectorTypeName.Bool },
                Errors = [new ConnectorErrorSpec { Code = ConnectorErrorCodes.ConnectorTransientFailure, Recovery = ConnectorRecoveryMode.StopRetryEnterValue }],
            },
            new ConnectorFunction
            {
                Name = ProbeFunction,
                Description = "The characters that fit on one printed line.",
                Returns = new ConnectorReturn { Type = ConnectorTypeName.Num },
            },
        ],
    };

    public async Task<ConnectorResult> InvokeAsync(string function, IReadOnlyList<ConnectorValue> args, IConnectorContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        try
        {
            switch (function)
            {
                case PrintFunction:
                    // A new array is built for every job, so the prefix, the document and the
                    // suffix go out in a single WriteAsync. True is returned only after that write
                    // completes without throwing.
                    await _transport.WriteAsync([.. Initialise, .. args[0].AsBytes(), .. FeedAndCut], context.CancellationToken).ConfigureAwait(false);
                    return ConnectorResult.Ok(ConnectorValue.Bool(true));
                case ProbeFunction:
                    PrinterCapabilities capabilities = await _transport.ProbeAsync(context.CancellationToken).ConfigureAwait(false);
                    // The printer's integer column count is returned as a decimal number value.
                    return ConnectorResult.Ok(ConnectorValue.Decimal(capabilities.Columns));
                default:
                    return Fail(ConnectorErrorCodes.ConnectorFunctionUnknown, new() { ["connector"] = ConnectorId, ["function"] = function });
            }
        }
        catch (IOException e)
        {
            // Only IOException is mapped here, carrying its message as the reason; cancellation is
            // not caught.
            return Fail(ConnectorErrorCodes.ConnectorTransientFailure, new() { ["connector"] = ConnectorId, ["reason"] = e.Message });
        }
    }

    /// <summary>
    /// Every failure is tagged with this connector's id.
    /// </summary>
    private static ConnectorResult Fail(string code, Dictionary<string, object?> slots) =>
        ConnectorResult.Fail(new ConnectorError(code, ConnectorId, slots));
}
