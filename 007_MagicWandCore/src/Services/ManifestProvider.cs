using System.Net;
using MagicWand.Core.Configuration;
using MagicWand.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace MagicWand.Core.Services;

/// <summary>
/// Fetches the JSON update manifest and differential manifests through the "MagicWand" client.
/// </summary>
internal sealed class ManifestProvider : IManifestProvider
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly MagicWandOptions _options;
    private readonly ILogger<ManifestProvider> _logger;

    public ManifestProvider(IHttpClientFactory httpClientFactory, IOptions<MagicWandOptions> options, ILogger<ManifestProvider> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Null on 304 Not Modified; HTTP errors throw HttpRequestException.
    /// </summary>
    public Task<UpdateManifest?> GetManifestAsync(CancellationToken ct = default) =>
        GetJsonAsync<UpdateManifest>(ToAllowedUri(_options.ManifestUrl, _options.AllowInsecureHttp), ct);

    /// <summary>
    /// A relative URL is taken against the update manifest's URL.
    /// </summary>
    public Task<DifferentialManifest?> GetDifferentialManifestAsync(string url, CancellationToken ct = default) =>
        GetJsonAsync<DifferentialManifest>(
            ToAllowedUri(new Uri(new Uri(_options.ManifestUrl), url).AbsoluteUri, _options.AllowInsecureHttp), ct);

    /// <summary>
    /// Rejects plain http unless AllowInsecureHttp is set.
    /// </summary>
    internal static Uri ToAllowedUri(string url, bool allowInsecureHttp)
    {
        var uri = new Uri(url);
        if (uri.Scheme == Uri.UriSchemeHttp && !allowInsecureHttp)
            throw new InvalidOperationException($"Insecure http URL not allowed: {url}");
        return uri;
    }

    private async Task<T?> GetJsonAsync<T>(Uri uri, CancellationToken ct) where T : class
    {
        _logger.LogDebug("Fetching {Url}", uri);
        using var response = await _httpClientFactory.CreateClient("MagicWand").GetAsync(uri, ct);
        if (response.StatusCode == HttpStatusCode.NotModified)
            return null;
        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync(ct));
    }
}
