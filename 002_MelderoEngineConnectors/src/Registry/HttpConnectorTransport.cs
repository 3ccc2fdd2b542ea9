/*
 * Maps both transport calls onto one HttpClient. The plain form reads the whole response content
 * before completing, while the streaming form completes once the headers are read, so the body can
 * be consumed as it arrives.
 */
namespace Meldero.Engine.Connectors.Registry;

/// <summary>
/// <see cref="IConnectorTransport"/> over one shared <see cref="HttpClient"/>.
/// </summary>
public sealed class HttpConnectorTransport(HttpClient client) : IConnectorTransport
{
    private readonly HttpClient _client = client ?? throw new ArgumentNullException(nameof(client));

    public HttpConnectorTransport()
        : this(new HttpClient())
    {
    }

    public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        _client.SendAsync(request, ct);

    public Task<HttpResponseMessage> SendStreamingAsync(HttpRequestMessage request, CancellationToken ct) =>
        _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
}
