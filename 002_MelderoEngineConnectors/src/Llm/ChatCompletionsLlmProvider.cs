/*
 * Supplies the wire details that LlmProviderBase asks for: how to build completion and health
 * requests against a base address, and how to read a whole completion body or a single streamed
 * line. Both request builders pass their message through Authorized. Authorized reads the
 * provider's key synchronously from the optional secret store and adds a bearer header only when
 * the key is non-empty. Stream parsing answers false for lines it cannot use, and a final chunk
 * for the end marker.
 */
using Meldero.Engine.Connectors.Registry;
using Newtonsoft.Json.Linq;

namespace Meldero.Engine.Connectors.Llm;

/// <summary>
/// The provider of the chat-completions wire format, which <c>llm.openai</c> and the compatible
/// vendors (<c>llm.deepseek</c>, <c>llm.qwen</c>) speak: <c>POST v1/chat/completions</c>, deltas as
/// <c>data:</c> lines ending with <c>data: [DONE]</c>; health is <c>GET v1/models</c>. The key the
/// secret store holds as <c>&lt;provider&gt;.apikey</c> goes as a bearer token.
/// </summary>
public sealed class ChatCompletionsLlmProvider(string providerId, IConnectorTransport transport, Uri baseAddress, ISecretStore? secrets = null) : LlmProviderBase(transport)
{
    private readonly Uri _baseAddress = baseAddress ?? throw new ArgumentNullException(nameof(baseAddress));

    public override string ProviderId { get; } = providerId ?? throw new ArgumentNullException(nameof(providerId));

    protected override HttpRequestMessage BuildCompletionRequest(LlmRequest req, bool streaming)
    {
        var messages = new List<object>();
        // A system message is sent first, and only when System is non-empty. Roles are the enum
        // names lower-cased, so User becomes "user".
        if (!string.IsNullOrEmpty(req.System)) messages.Add(new { role = "system", content = req.System });
        messages.AddRange(req.Messages.Select(m => new { role = m.Role.ToString().ToLowerInvariant(), content = m.Content }));
        var body = new Dictionary<string, object?> { ["model"] = req.Model, ["messages"] = messages, ["stream"] = streaming };
        // Optional settings are left out of the body entirely rather than sent as null.
        if (req.MaxTokens is { } maxTokens) body["max_tokens"] = maxTokens;
        if (req.Temperature is { } temperature) body["temperature"] = temperature;
        if (req.ReasoningEffort is { } effort) body["reasoning_effort"] = effort;
        // The relative path resolves against _baseAddress by Uri rules.
        return Authorized(new HttpRequestMessage(HttpMethod.Post, new Uri(_baseAddress, "v1/chat/completions")) { Content = JsonContent(body) });
    }

    protected override HttpRequestMessage BuildHealthRequest() => Authorized(new(HttpMethod.Get, new Uri(_baseAddress, "v1/models")));

    private HttpRequestMessage Authorized(HttpRequestMessage request)
    {
        // Blocks on the async store. For provider "llm.openai" the key name is
        // "llm.openai.apikey". With no store, or a null or empty key, the request goes out without
        // authorization.
        if (secrets?.ReadAsync(ProviderId + ".apikey", CancellationToken.None).GetAwaiter().GetResult() is { Length: > 0 } key)
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
        return request;
    }

    protected override LlmCompletion ParseCompletion(string body)
    {
        JObject json = ParseJson(body);
        // Only the first choice is read. Missing content becomes an empty string, while model and
        // finish_reason may be null.
        JToken? choice = json["choices"]?.FirstOrDefault();
        return new LlmCompletion((string?)choice?["message"]?["content"] ?? string.Empty, (string?)json["model"], (string?)choice?["finish_reason"]);
    }

    protected override bool TryParseStreamChunk(string line, out LlmStreamingChunk chunk)
    {
        chunk = null!;
        // Lines not starting with "data:", such as blank separators, return false so the caller
        // skips them.
        if (!line.StartsWith("data:", StringComparison.Ordinal)) return false;
        // The trim removes the optional space after "data:" and any trailing whitespace.
        string data = line["data:".Length..].Trim();
        if (data == "[DONE]")
        {
            chunk = new LlmStreamingChunk(string.Empty, isFinal: true);
            return true;
        }

        string? delta = (string?)ParseJson(data)["choices"]?.FirstOrDefault()?["delta"]?["content"];
        // A chunk whose first choice carries no delta content is skipped rather than turned into
        // an empty chunk.
        if (delta is null) return false;
        chunk = new LlmStreamingChunk(delta);
        return true;
    }
}
