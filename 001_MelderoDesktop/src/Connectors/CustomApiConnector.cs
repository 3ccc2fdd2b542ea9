/*
 * Turns a custom API profile into a connector. CapabilityOf advertises each profile function, and
 * InvokeAsync finds the function, formats its path with the escaped arguments, adds the key when
 * the profile uses auth, and sends the request through the context's transport. The trimmed body
 * is read as a decimal, then a bool, then text. Errors come back as failed ConnectorResults,
 * except a cancellation the caller's token asked for.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using Meldero.Desktop.Settings;
using Meldero.Engine.Connectors.Registry;
using Newtonsoft.Json;

namespace Meldero.Desktop.Connectors;

/// <summary>
/// A custom API profile as a connector, registered under the profile's name: each function calls
/// its path under the base URL (GET, or POST with the arguments as a JSON array), with the profile's
/// key (from the secret store), and answers the body as a number (or true/false, or text).
/// </summary>
public sealed class CustomApiConnector(CustomApiProfile profile, Func<CancellationToken, Task<string?>> key) : IConnector
{
    /// <summary>
    /// Declares each function as returning a number, and puts the function's path in its
    /// description.
    /// </summary>
    public static ConnectorCapabilityDocument CapabilityOf(CustomApiProfile profile) => new()
    {
        ConnectorId = profile.Name,
        DisplayName = profile.Name,
        Version = "1.0",
        RequiresNetwork = true,
        Functions = profile.Functions.Select(f => new ConnectorFunction
        {
            Name = f.Name,
            Description = f.Path,
            Returns = new ConnectorReturn { Type = ConnectorTypeName.Num },
        }).ToList(),
    };

    public async Task<ConnectorResult> InvokeAsync(string function, IReadOnlyList<ConnectorValue> args, IConnectorContext context)
    {
        // The function is found by exact, case-sensitive name; a name that is not in the profile
        // fails with E5002.
        var fn = profile.Functions.FirstOrDefault(f => f.Name == function);
        if (fn is null)
            return Fail("E5002-CONNECTOR-FUNCTION-UNKNOWN", "function", function);
        var values = args.Select(a => a.AsText()).ToArray();
        try
        {
            // The path is a composite format string filled with the URI-escaped arguments: path
            // "rate/{0}" with "EUR/USD" gives "rate/EUR%2FUSD". A placeholder without a matching
            // argument throws FormatException, which the catch below turns into a failure.
            string path = string.Format(CultureInfo.InvariantCulture, fn.Path, values.Select(Uri.EscapeDataString).ToArray<object>());
            // The trailing slash and the trimmed leading slash make the path resolve under the
            // base: without them, a base ending in "/api" would have "api" replaced by the path.
            var baseUrl = new Uri(profile.BaseUrl.EndsWith('/') ? profile.BaseUrl : profile.BaseUrl + "/");
            using var request = new HttpRequestMessage(profile.Method == CustomApiMethod.Post ? HttpMethod.Post : HttpMethod.Get,
                new Uri(baseUrl, path.TrimStart('/')));
            // For POST, the body is the arguments as a JSON array of strings.
            if (profile.Method == CustomApiMethod.Post)
                request.Content = new StringContent(JsonConvert.SerializeObject(values), Encoding.UTF8, "application/json");
            // The key is read only when the profile uses some form of auth.
            string? secret = profile.Auth == CustomApiAuth.None ? null : await key(context.CancellationToken).ConfigureAwait(false);
            // A null or empty key sends the request with no auth header.
            if (!string.IsNullOrEmpty(secret))
            {
                // Bearer auth uses the Authorization header; any other auth puts the raw key in
                // the profile's named header, skipping header validation.
                if (profile.Auth == CustomApiAuth.Bearer)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
                else
                    request.Headers.TryAddWithoutValidation(profile.KeyHeader, secret);
            }
            using var response = await context.Transport.SendAsync(request, context.CancellationToken).ConfigureAwait(false);
            string body = (await response.Content.ReadAsStringAsync(context.CancellationToken).ConfigureAwait(false)).Trim();
            // A non-success status puts the code and the body in the reason; with an empty body it
            // is just "HTTP 404", for example.
            if (!response.IsSuccessStatusCode)
                return Fail("E5003-CONNECTOR-TRANSIENT-FAILURE", "reason", $"HTTP {(int)response.StatusCode} {body}".Trim());
            // Parsing uses the invariant culture and allows exponents, so "1.5e3" becomes 1500;
            // "True" or "false" becomes a bool; anything else stays text.
            return ConnectorResult.Ok(
                decimal.TryParse(body, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? ConnectorValue.Decimal(number)
                : bool.TryParse(body, out var flag) ? ConnectorValue.Bool(flag)
                : ConnectorValue.Text(body));
        }
        catch (Exception e) when (e is HttpRequestException or FormatException or UriFormatException
            || (e is TaskCanceledException && !context.CancellationToken.IsCancellationRequested))
        {
            // A TaskCanceledException counts as transient only when the caller's token was not
            // cancelled; a cancellation the caller requested propagates as an exception.
            return Fail("E5003-CONNECTOR-TRANSIENT-FAILURE", "reason", e.Message);
        }
    }

    /// <summary>
    /// The error carries the profile's name, with details keyed "connector" and one named slot.
    /// </summary>
    private ConnectorResult Fail(string code, string slot, string value)
        => ConnectorResult.Fail(new ConnectorError(code, profile.Name,
            new Dictionary<string, object?> { ["connector"] = profile.Name, [slot] = value }));
}
