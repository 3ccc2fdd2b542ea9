// STAND-IN servers for the outside hosts the connectors call. Start one with
//   dotnet run --project stubs/StandIns -- rates [port]   (the currency rate host, default port 5180)
//   dotnet run --project stubs/StandIns -- llm [port]     (the LLM host, default port 5181)
//   dotnet run --project stubs/StandIns -- api [port]     (a custom API, default port 5182)
// and stop it with Ctrl+C.
using Meldero.StandIns;

string kind = args.Length > 0 ? args[0] : string.Empty;
int port = args.Length > 1 ? int.Parse(args[1]) : kind == "llm" ? 5181 : kind == "api" ? 5182 : 5180;
using StandInServer server = kind switch
{
    "rates" => new RatesServer(port, RatesServer.DefaultDataFile),
    "llm" => new LlmServer(port),
    "api" => new CustomApiServer(port),
    _ => throw new ArgumentException("usage: rates|llm|api [port]"),
};
Console.WriteLine($"{kind} stand-in listening on {server.Address}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
