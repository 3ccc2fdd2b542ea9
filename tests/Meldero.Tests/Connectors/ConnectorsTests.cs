using System.Net;
using System.Text;
using Meldero.Engine.Connectors.Currency;
using Meldero.Engine.Connectors.Llm;
using Meldero.Engine.Connectors.Registry;
using Xunit;

namespace Meldero.Tests.Connectors;

public class CurrencyCacheTests
{
    private static string TempDir() => Directory.CreateTempSubdirectory("meldero-ccy").FullName;

    [Fact]
    public void FileStore_SavesAndLoadsLatestAndDatedEntries()
    {
        var store = new FileCurrencyCacheStore(TempDir());
        var entry = new CurrencyCacheEntry { BaseCurrency = "usd", QuoteCurrency = "eur", Rate = 0.91m, FetchedAt = DateTimeOffset.Now };
        store.Save(entry);
        store.Save(new CurrencyCacheEntry { BaseCurrency = "USD", QuoteCurrency = "EUR", Rate = 0.85m }, new DateOnly(2024, 1, 2));

        Assert.Equal(0.91m, store.Load("USD", "EUR")!.Rate);
        Assert.Equal(0.85m, store.Load("usd", "eur", new DateOnly(2024, 1, 2))!.Rate);
        Assert.Null(store.Load("USD", "EUR", new DateOnly(2024, 1, 3)));
        Assert.Null(store.Load("GBP", "JPY"));
    }

    [Fact]
    public void Cache_ReadsFreshEntryAndFlagsOldOneStale()
    {
        var store = new FileCurrencyCacheStore(TempDir());
        store.Save(new CurrencyCacheEntry { BaseCurrency = "USD", QuoteCurrency = "EUR", Rate = 0.9m, FetchedAt = DateTimeOffset.Now });
        store.Save(new CurrencyCacheEntry { BaseCurrency = "USD", QuoteCurrency = "GBP", Rate = 0.8m, FetchedAt = DateTimeOffset.Now.AddDays(-2) });
        var cache = new CurrencyCache(store);

        var fresh = cache.Read("USD", "EUR")!;
        Assert.Equal(0.9m, fresh.Rate);
        Assert.False(fresh.StaleCache);
        Assert.True(cache.Read("USD", "GBP")!.StaleCache);
        Assert.Null(cache.Read("USD", "JPY"));
    }
}

public class LlmTests
{
    [Fact]
    public void ModelCatalog_ResolvesDefaultsAndOverrides()
    {
        Assert.Equal("claude-opus-5", LlmModelCatalog.Default.Resolve("llm.anthropic", LlmEffort.Epic).Model);
        Assert.Null(LlmModelCatalog.Default.Resolve("llm.unknown", LlmEffort.Low));

        var custom = LlmModelCatalog.Default.WithOverrides(new Dictionary<string, string> { ["llm.openai:low"] = "gpt-x|high", ["bad"] = "ignored" });
        var tier = custom.Resolve("llm.openai", LlmEffort.Low);
        Assert.Equal(("gpt-x", "high"), (tier.Model, tier.ReasoningEffort));
        Assert.Equal("gpt-5.4-mini", LlmModelCatalog.Default.Resolve("llm.openai", LlmEffort.Low).Model);
    }

    [Fact]
    public async Task ProviderBase_CompletesAndStreamsOverTransport()
    {
        var transport = new CannedTransport();
        var provider = new EchoProvider(transport);

        transport.Body = "hello";
        var completion = await provider.CompleteAsync(new LlmRequest("m", [new LlmMessage(LlmRole.User, "hi")]), CancellationToken.None);
        Assert.Equal("hello", completion.Text);

        transport.Body = "data: a\n\ndata: b\ndata: [DONE]\ndata: ignored\n";
        var parts = new List<string>();
        await foreach (var chunk in provider.StreamAsync(new LlmRequest("m", []), CancellationToken.None))
        {
            parts.Add(chunk.TextDelta);
        }
        Assert.Equal(["a", "b", ""], parts);
    }

    [Fact]
    public async Task ProviderBase_InvokeMapsUnknownFunctionAndTransportFailure()
    {
        var transport = new CannedTransport { Status = HttpStatusCode.InternalServerError };
        var provider = new EchoProvider(transport);

        var unknown = await provider.InvokeAsync("nope", [], new Context(transport));
        Assert.Equal(ConnectorErrorCodes.ConnectorFunctionUnknown, unknown.Error!.Code);

        var failed = await provider.InvokeAsync(LlmProviderBase.CompleteFunction, [ConnectorValue.Text("m"), ConnectorValue.Text("p")], new Context(transport));
        Assert.Equal(ConnectorErrorCodes.ConnectorTransientFailure, failed.Error!.Code);

        var health = await provider.InvokeAsync(LlmProviderBase.HealthFunction, [], new Context(transport));
        Assert.False(health.Value!.AsBool());
    }

    private sealed class CannedTransport : IConnectorTransport
    {
        public string Body { get; set; } = string.Empty;

        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(Status) { Content = new StringContent(Body, Encoding.UTF8) });

        public Task<HttpResponseMessage> SendStreamingAsync(HttpRequestMessage request, CancellationToken ct) => SendAsync(request, ct);
    }

    private sealed class EchoProvider(IConnectorTransport transport) : LlmProviderBase(transport)
    {
        public override string ProviderId => "llm.test";

        protected override HttpRequestMessage BuildCompletionRequest(LlmRequest req, bool streaming) => new(HttpMethod.Post, "http://127.0.0.1/complete");

        protected override HttpRequestMessage BuildHealthRequest() => new(HttpMethod.Get, "http://127.0.0.1/health");

        protected override LlmCompletion ParseCompletion(string body) => new(body);

        protected override bool TryParseStreamChunk(string line, out LlmStreamingChunk chunk)
        {
            chunk = null!;
            if (!line.StartsWith("data: ", StringComparison.Ordinal))
            {
                return false;
            }
            string data = line["data: ".Length..];
            chunk = data == "[DONE]" ? new LlmStreamingChunk("", isFinal: true) : new LlmStreamingChunk(data);
            return true;
        }
    }

    private sealed class Context(IConnectorTransport transport) : IConnectorContext
    {
        public CancellationToken CancellationToken => CancellationToken.None;

        public IConnectorTransport Transport => transport;

        public event EventHandler<RecoveryRequestedEventArgs>? RecoveryRequested;

        public RecoveryRequestedEventArgs RaiseRecovery(ConnectorError error)
        {
            var args = new RecoveryRequestedEventArgs(error);
            RecoveryRequested?.Invoke(this, args);
            return args;
        }
    }
}
