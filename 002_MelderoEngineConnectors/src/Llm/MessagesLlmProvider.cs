/*
 * Builds and parses the HTTP exchanges for a messages-style chat API on top of LlmProviderBase,
 * which supplies the transport and JSON helpers and calls these overrides. Completion requests
 * move system text out of the message list into a top-level system field. Health probes list the
 * models. Both kinds of request pass through Authorized, which adds the API key from the secret
 * store when a store is given and the key is non-empty. Replies are read either whole, by joining
 * the text blocks, or as server-sent event lines, where only text deltas and the stop event
 * produce chunks.
 */
using Meldero.Engine.Connectors.Registry;
using Newtonsoft.Json.Linq;

namespace Meldero.Engine.Connectors.Llm;

/// <summary>
/// The provider of the messages wire format (<c>llm.anthropic</c>): <c>POST v1/messages</c>, text
/// deltas as <c>content_block_delta</c> events ending with <c>message_stop</c>; health is
/// <c>GET v1/models</c>. The key the secret store holds as <c>llm.anthropic.apikey</c> goes in
/// the <c>x-api-key</c> header.
/// </summary>
public sealed class MessagesLlmProvider(IConnectorTransport transport, Uri baseAddress, ISecretStore? secrets = null) : LlmProviderBase(transport)
{
    /// <summary>
    /// Used when the request sets no MaxTokens, because the body always carries max_tokens.
    /// </summary>
    private const int DefaultMaxTokens = 4096;

    private readonly Uri _baseAddress = baseAddress ?? throw new ArgumentNullException(nameof(baseAddress));

    public override string ProviderId => "llm.anthropic";

    protected override HttpRequestMessage BuildCompletionRequest(LlmRequest req, bool streaming)
    {
        // Messages with the System role are left out here because they go into the top-level
        // system field. Every role other than User is sent as "assistant".
        var body = new Dictionary<string, object?>
        {
            ["model"] = req.Model,
            ["max_tokens"] = req.MaxTokens ?? DefaultMaxTokens,
            ["messages"] = req.Messages.Where(m => m.Role != LlmRole.System)
                .Select(m => new { role = m.Role == LlmRole.User ? "user" : "assistant", content = m.Content }).ToList(),
            ["stream"] = streaming,
        };
        // Joins req.System and the content of each System message with newlines, skipping null or
        // empty parts. For example, "Be brief" plus one system message "Use French" gives "Be
        // brief\nUse French". When every part is empty, the field is not added.
        string? system = string.Join("\n", new[] { req.System }.Concat(req.Messages.Where(m => m.Role == LlmRole.System).Select(m => m.Content)).Where(s => !string.IsNullOrEmpty(s)));
        if (!string.IsNullOrEmpty(system)) body["system"] = system;
        if (req.Temperature is { } temperature) body["temperature"] = temperature;
        // Sent nested as output_config.effort, and only when an effort is set.
        if (req.ReasoningEffort is { } effort) body["output_config"] = new { effort };
        var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseAddress, "v1/messages")) { Content = JsonContent(body) };
        request.Headers.Add("anthropic-version", "2023-06-01");
        return Authorized(request);
    }

    protected override HttpRequestMessage BuildHealthRequest() => Authorized(new(HttpMethod.Get, new Uri(_baseAddress, "v1/models")));

    private HttpRequestMessage Authorized(HttpRequestMessage request)
    {
        // The key name is the provider id plus ".apikey", read by waiting synchronously on the
        // store. With no store, or a null or empty key, the request goes out without x-api-key.
        if (secrets?.ReadAsync(ProviderId + ".apikey", CancellationToken.None).GetAwaiter().GetResult() is { Length: > 0 } key)
            request.Headers.Add("x-api-key", key);
        return request;
    }

    protected override LlmCompletion ParseCompletion(string body)
    {
        JObject json = ParseJson(body);
        // Only content blocks of type "text" are joined, in order; a missing content array gives
        // empty text.
        string text = string.Concat(json["content"]?.Where(b => (string?)b["type"] == "text").Select(b => (string?)b["text"]) ?? []);
        return new LlmCompletion(text, (string?)json["model"], (string?)json["stop_reason"]);
    }

    protected override bool TryParseStreamChunk(string line, out LlmStreamingChunk chunk)
    {
        chunk = null!;
        // Lines without the "data:" prefix, such as event names and blank separators, give no
        // chunk.
        if (!line.StartsWith("data:", StringComparison.Ordinal)) return false;
        JObject json = ParseJson(line["data:".Length..]);
        switch ((string?)json["type"])
        {
            // Only text_delta deltas carry text; other delta types fall through to default and are
            // skipped.
            case "content_block_delta" when (string?)json.SelectToken("delta.type") == "text_delta":
                chunk = new LlmStreamingChunk((string?)json["delta"]?["text"] ?? string.Empty);
                return true;
            case "message_stop":
                // The stop event becomes an empty chunk flagged final, which marks the end of the
                // stream.
                chunk = new LlmStreamingChunk(string.Empty, isFinal: true);
                return true;
            default:
                return false;
        }
    }
}
