/*
 * Contract for a language-model backend named by ProviderId, offering one-shot completion, chunked
 * streaming of the same request type, and a health check.
 */
using Meldero.Engine.Connectors.Registry;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Meldero.Engine.Connectors.Llm;

public interface ILlmProvider
{
    string ProviderId { get; }

    Task<LlmCompletion> CompleteAsync ( LlmRequest req, CancellationToken ct );

    IAsyncEnumerable<LlmStreamingChunk> StreamAsync ( LlmRequest req, CancellationToken ct );

    Task<HealthStatus> CheckHealthAsync ( CancellationToken ct );
}
