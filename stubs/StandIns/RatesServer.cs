using System.Globalization;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Meldero.StandIns;

/// <summary>
/// STAND-IN for the currency reference-rate host (ECB / CBI), which is not here. Serves the rates
/// of a data file (rates.json: units of each currency per one unit of its base, the latest set and
/// dated sets) as <c>GET rates?base=EUR&amp;quote=USD[&amp;date=yyyy-MM-dd]</c> → <c>{"base","quote","date","rate"}</c>.
/// </summary>
public sealed class RatesServer(int port, string dataFile) : StandInServer(port)
{
    private readonly JObject _data = JObject.Parse(File.ReadAllText(dataFile));

    public static string DefaultDataFile => Path.Combine(AppContext.BaseDirectory, "rates.json");

    protected override Task HandleAsync(HttpListenerContext context)
    {
        var query = context.Request.QueryString;
        string from = (query["base"] ?? string.Empty).ToUpperInvariant();
        string to = (query["quote"] ?? string.Empty).ToUpperInvariant();
        string? date = query["date"];
        var table = (JObject?)(date is null ? _data["rates"] : _data["history"]?[date]);
        decimal? perFrom = Units(table, from);
        decimal? perTo = Units(table, to);
        if (context.Request.Url?.AbsolutePath.TrimEnd('/') != "/rates" || perFrom is null || perTo is null)
        {
            return WriteAsync(context.Response, 404, "application/json", "{\"error\":\"no rate\"}");
        }

        var answer = new JObject
        {
            ["base"] = from,
            ["quote"] = to,
            ["date"] = date ?? (string?)_data["date"],
            ["rate"] = decimal.Round(perTo.Value / perFrom.Value, 6),
        };
        return WriteAsync(context.Response, 200, "application/json", answer.ToString(Formatting.None));
    }

    private decimal? Units(JObject? table, string currency) =>
        currency == (string?)_data["base"] ? 1m : table?.Value<decimal?>(currency);
}
