using System.Runtime.CompilerServices;
using System.Text;
using Meldero.Engine.Connectors.Registry;

namespace Meldero.Engine.Connectors.Llm;

/// <summary>
/// Common base for the LLM provider connectors: request serialization,
/// SSE payload accumulation, the three standard functions
/// (<c>complete</c>/<c>stream</c>/<c>health</c>), the capability document
/// and the single-in-flight-per-provider gate.
/// </summary>
/// <remarks>
/// One provider instance serves one prompt at a time (<c>_gate</c>);
/// concurrent callers wait until the gate is released.
/// </remarks>
public abstract class LlmProviderBase : ILlmProvider, IConnector
{
    /// <summary>Non-streaming completion function name.</summary>
    public const string CompleteFunction = "complete";

    /// <summary>Streaming completion function name.</summary>
    public const string StreamFunction = "stream";

    /// <summary>Health probe function name.</summary>
    public const string HealthFunction = "health";

    /// <summary>Provider id segment, the <c>&lt;provider&gt;</c> of the capability id.</summary>
    public abstract string ProviderId { get; }

    /// <summary>Builds the provider-specific request for a prompt.</summary>
    /// <param name="req">The prompt request.</param>
    /// <param name="streaming">Whether to request a token stream.</param>
    /// <returns>The request message (caller disposes).</returns>
    protected abstract HttpRequestMessage BuildCompletionRequest(LlmRequest req, bool streaming);

    /// <summary>Builds the provider-specific health probe request.</summary>
    /// <returns>The request message (caller disposes).</returns>
    protected abstract HttpRequestMessage BuildHealthRequest();

    /// <summary>Parses a provider completion body into the final shape.</summary>
    /// <param name="body">The response body.</param>
    /// <returns>The completion result with usage filled.</returns>
    protected abstract LlmCompletion ParseCompletion(string body);

    /// <summary>Parses one stream line; returns false when the line carries no chunk.</summary>
    /// <param name="line">One SSE <c>data:</c> payload line.</param>
    /// <param name="chunk">The chunk, on success.</param>
    /// <returns>True when the line carried a chunk.</returns>
    protected abstract bool TryParseStreamChunk(string line, out LlmStreamingChunk chunk);

    /// <summary>
    /// Initial and maximum count of one make this a mutex across complete, stream and health;
    /// because SemaphoreSlim is not reentrant, code running inside one of these calls must not call
    /// another on the same instance or it waits forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Initializes the provider over a transport.</summary>
    /// <param name="transport">The injected transport.</param>
    protected LlmProviderBase(IConnectorTransport transport)
    {
        // Null is rejected here so that every later Transport call can assume an instance.
        Transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    /// <summary>Gets the underlying transport.</summary>
    protected IConnectorTransport Transport { get; }

    /// <summary>Gets the capability document.</summary>
    public ConnectorCapabilityDocument Capability => BuildCapability(ProviderId);

    /// <summary>Generates a complete answer for one prompt.</summary>
    /// <param name="req">The prompt request.</param>
    /// <param name="ct">Cancellation.</param>
    /// <returns>The completion with usage.</returns>
    public async Task<LlmCompletion> CompleteAsync(LlmRequest req, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(req);
        // Waiting honours cancellation, so a cancelled waiter throws before entering the try and
        // never releases a slot it did not take.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The request and response are disposed before the gate is released, so the next
            // caller starts only after this exchange has been fully torn down.
            using var request = BuildCompletionRequest(req, streaming: false);
            using var response = await Transport.SendAsync(request, ct).ConfigureAwait(false);
            // A non-success status throws here before the body is read, so ParseCompletion only
            // ever sees success bodies.
            response.EnsureSuccessStatusCode();
            string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return ParseCompletion(body);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Streams an answer token by token; the final chunk carries usage.</summary>
    /// <param name="req">The prompt request.</param>
    /// <param name="ct">Cancellation.</param>
    /// <returns>The chunk stream.</returns>
    public async IAsyncEnumerable<LlmStreamingChunk> StreamAsync(
        LlmRequest req,
        [EnumeratorCancellation] CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(req);
        // The gate is taken on the first MoveNextAsync, not when StreamAsync is called, and stays
        // held for the whole enumeration, including time the consumer spends between chunks.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var request = BuildCompletionRequest(req, streaming: true);
            using var response = await Transport
                .SendStreamingAsync(request, ct)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var reader = new StreamReader(stream);
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                string? line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (line is null)
                {
                    break;
                }
                // Lines that carry no chunk (blank separators, keep-alives, non-data lines) are
                // skipped rather than ending the stream; only end of input or a final chunk stops
                // the loop.
                if (!TryParseStreamChunk(line, out LlmStreamingChunk? chunk))
                {
                    continue;
                }
                yield return chunk;
                // The final chunk is yielded before the loop exits, so callers always receive the
                // usage it carries; any lines after it are left unread.
                if (chunk.IsFinal)
                {
                    yield break;
                }
            }
        }
        finally
        {
            // In an async iterator this runs when enumeration completes, throws, or the consumer
            // disposes the enumerator early; a consumer that stops iterating without disposing
            // keeps the gate held and blocks every later call on this provider.
            _gate.Release();
        }
    }

    /// <summary>Probes provider reachability.</summary>
    /// <param name="ct">Cancellation.</param>
    /// <returns>A health status.</returns>
    public async Task<HealthStatus> CheckHealthAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var request = BuildHealthRequest();
            using var response = await Transport.SendAsync(request, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? HealthStatus.Healthy($"{ProviderId} reachable")
                : HealthStatus.Unhealthy(
                    $"{ProviderId} returned HTTP {(int)response.StatusCode}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return HealthStatus.Unhealthy($"{ProviderId} unreachable: {ex.Message}");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Invokes one capability function with resolved value arguments.</summary>
    /// <param name="function">The function name.</param>
    /// <param name="args">The resolved arguments.</param>
    /// <param name="context">The invocation context (holds cancellation).</param>
    /// <returns>The result payload, or a process-matchable failure.</returns>
    public async Task<ConnectorResult> InvokeAsync(
        string function,
        IReadOnlyList<ConnectorValue> args,
        IConnectorContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        try
        {
            switch (function)
            {
                case CompleteFunction:
                    {
                        LlmRequest req = RequestFromArgs(args);
                        LlmCompletion completion = await CompleteAsync(req, context.CancellationToken)
                            .ConfigureAwait(false);
                        return ConnectorResult.Ok(ConnectorValue.Text(completion.Text));
                    }
                case HealthFunction:
                    {
                        HealthStatus status = await CheckHealthAsync(context.CancellationToken)
                            .ConfigureAwait(false);
                        // Health is reported as a boolean value rather than a failure, so an
                        // unreachable provider still yields Ok with false.
                        return ConnectorResult.Ok(ConnectorValue.Bool(status.IsHealthy));
                    }
                case StreamFunction:
                    {
                        LlmRequest req = RequestFromArgs(args);
                        var builder = new StringBuilder();
                        // The stream function drains the whole stream and returns only the joined
                        // text, so the host sees the same result shape as complete; usage from the
                        // final chunk is not returned.
                        await foreach (LlmStreamingChunk chunk in StreamAsync(req, context.CancellationToken)
                            .ConfigureAwait(false))
                        {
                            // Appending a null delta adds nothing, so chunks without text leave
                            // the result unchanged.
                            builder.Append(chunk.TextDelta);
                        }
                        return ConnectorResult.Ok(ConnectorValue.Text(builder.ToString()));
                    }
                // Unknown function names fail without taking the gate or touching the transport.
                default:
                    return ConnectorResult.Fail(new ConnectorError(
                        "E5002-CONNECTOR-FUNCTION-UNKNOWN",
                        ProviderId,
                        new Dictionary<string, object?>
                        {
                            ["connector"] = ProviderId,
                            ["function"] = function,
                        }));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ConnectorResult.Fail(new ConnectorError(
                "E5003-CONNECTOR-TRANSIENT-FAILURE",
                ProviderId,
                new Dictionary<string, object?>
                {
                    ["connector"] = ProviderId,
                    ["reason"] = ex.Message,
                }));
        }
    }

    private static LlmRequest RequestFromArgs(IReadOnlyList<ConnectorValue> args)
    {
        // Only the first two arguments are read; extra arguments are ignored, and fewer than two
        // throw, which the caller maps to the transient-failure code.
        if (args.Count < 2)
        {
            throw new ArgumentException("LLM invocation expects (model, prompt) args.");
        }
        string model = args[0].AsText();
        string prompt = args[1].AsText();
        // The prompt is sent as a single user message with no system message or history.
        return new LlmRequest(model, messages: [new LlmMessage(LlmRole.User, prompt)]);
    }

    /// <summary>Parses JSON text into a JObject.</summary>
    /// <param name="body">JSON text.</param>
    /// <returns>A JObject.</returns>
    protected static Newtonsoft.Json.Linq.JObject ParseJson(string body) =>
        Newtonsoft.Json.Linq.JObject.Parse(body);

    /// <summary>Builds a JSON HTTP content.</summary>
    /// <param name="payload">The payload.</param>
    /// <returns>HTTP content.</returns>
    protected static StringContent JsonContent(object payload) =>
        new(Newtonsoft.Json.JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

    /// <summary>
    /// A new document is built on every read of Capability; it takes only the provider id, so every
    /// provider derived from this base advertises the same three functions.
    /// </summary>
    private static ConnectorCapabilityDocument BuildCapability(string providerId)
    {
        ConnectorFunction completeFn = new()
        {
            Name = CompleteFunction,
            Description = "Generate a completion for a prompt.",
            Params =
            [
                new ConnectorParameter { Name = "model", Type = ConnectorTypeName.Text },
                new ConnectorParameter { Name = "prompt", Type = ConnectorTypeName.Text },
            ],
            Returns = new ConnectorReturn { Type = ConnectorTypeName.Text },
            Errors =
            [
                new ConnectorErrorSpec
                {
                    // Only complete declares its failure code and recovery mode, even though
                    // stream and health go through the same catch in InvokeAsync.
                    Code = "E5003-CONNECTOR-TRANSIENT-FAILURE",
                    Recovery = ConnectorRecoveryMode.StopRetryEnterValue,
                },
            ],
            Deterministic = false,
        };
        ConnectorFunction streamFn = new()
        {
            Name = StreamFunction,
            Description = "Stream a completion for a prompt.",
            Params =
            [
                new ConnectorParameter { Name = "model", Type = ConnectorTypeName.Text },
                new ConnectorParameter { Name = "prompt", Type = ConnectorTypeName.Text },
            ],
            Returns = new ConnectorReturn { Type = ConnectorTypeName.Text },
            Deterministic = false,
        };
        ConnectorFunction healthFn = new()
        {
            Name = HealthFunction,
            Description = "Check provider reachability.",
            Returns = new ConnectorReturn { Type = ConnectorTypeName.Bool },
            Deterministic = false,
        };
        return new ConnectorCapabilityDocument
        {
            SchemaVersion = "1.0",
            ConnectorId = providerId,
            DisplayName = $"LLM provider ({providerId})",
            Version = "1.0",
            RequiresNetwork = true,
            Functions = [completeFn, streamFn, healthFn],
        };
    }
}
