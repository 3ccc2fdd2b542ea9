using System.Globalization;
using System.Net;

namespace Meldero.StandIns;

/// <summary>
/// STAND-IN for a user's own HTTP API (a custom API profile of the Connectors pane), which is not
/// here. It wants a key (an <c>X-API-Key</c> header, or <c>Authorization: Bearer …</c>) equal to
/// <see cref="Key"/> and answers two functions, by GET or POST:
/// <c>is-adult?age=N</c> → <c>true</c>/<c>false</c> and <c>age-in-days?age=N</c> → N × 365.
/// Without the key it answers 401.
/// </summary>
public sealed class CustomApiServer(int port) : StandInServer(port)
{
    public const string Key = "stand-in-key";

    protected override Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        string? key = request.Headers["X-API-Key"] ?? request.Headers["Authorization"]?.Replace("Bearer ", string.Empty);
        if (key != Key)
        {
            return WriteAsync(context.Response, 401, "text/plain", "missing or wrong key");
        }

        decimal.TryParse(request.QueryString["age"], NumberStyles.Float, CultureInfo.InvariantCulture, out decimal age);
        return request.Url?.AbsolutePath.TrimEnd('/') switch
        {
            "/is-adult" => WriteAsync(context.Response, 200, "text/plain", age >= 18 ? "true" : "false"),
            "/age-in-days" => WriteAsync(context.Response, 200, "text/plain", (age * 365).ToString(CultureInfo.InvariantCulture)),
            _ => WriteAsync(context.Response, 404, "text/plain", "no such function"),
        };
    }
}
