/*
 * Adds credentials to each outgoing request of the named HttpClient before passing it down the
 * handler chain. The steps run in a fixed order: configured headers, then a Basic Authorization
 * header, then the caller's callback. Each later step can therefore replace what an earlier one
 * set.
 */
using System.Net.Http.Headers;
using System.Text;
using MagicWand.Core.Configuration;

namespace MagicWand.Core.Services;

internal sealed class AuthenticationHandler : DelegatingHandler
{
    private readonly AuthenticationOptions _authOptions;

    public AuthenticationHandler(AuthenticationOptions authOptions)
    {
        _authOptions = authOptions;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken ct)
    {
        // Apply custom headers
        foreach (var (key, value) in _authOptions.Headers)
        {
            request.Headers.TryAddWithoutValidation(key, value);
        }

        // Apply Basic auth
        if (_authOptions.BasicCredential is not null)
        {
            var base64 = Convert.ToBase64String(
                Encoding.UTF8.GetBytes($"{_authOptions.BasicCredential.UserName}:{_authOptions.BasicCredential.Password}"));
            // Assigning Authorization replaces any Authorization value added from Headers above.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", base64);
        }

        // Apply custom callback
        if (_authOptions.RequestCallback is not null)
        {
            await _authOptions.RequestCallback(request);
        }

        return await base.SendAsync(request, ct);
    }
}
