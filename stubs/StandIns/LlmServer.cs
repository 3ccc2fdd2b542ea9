using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Meldero.StandIns;

/// <summary>
/// STAND-IN for the LLM hosts, which are not here. Answers both wire formats the providers speak:
/// <c>POST v1/messages</c> (messages format) and <c>POST v1/chat/completions</c> (chat-completions
/// format, also used by the OpenAI-compatible vendors), whole or streamed as server-sent events, and
/// <c>GET v1/models</c> for the health probe. The reply is a short valid Church program built from
/// the last user message.
/// </summary>
public sealed class LlmServer(int port) : StandInServer(port)
{
    protected override async Task HandleAsync(HttpListenerContext context)
    {
        string path = context.Request.Url?.AbsolutePath.TrimEnd('/') ?? string.Empty;
        if (context.Request.HttpMethod == "GET" && path == "/v1/models")
        {
            await WriteAsync(context.Response, 200, "application/json", "{\"data\":[{\"id\":\"stand-in\"}]}");
            return;
        }

        bool messagesFormat = path == "/v1/messages";
        if (context.Request.HttpMethod != "POST" || !(messagesFormat || path == "/v1/chat/completions"))
        {
            await WriteAsync(context.Response, 404, "application/json", "{\"error\":\"not found\"}");
            return;
        }

        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var request = JObject.Parse(await reader.ReadToEndAsync());
        string model = (string?)request["model"] ?? "stand-in";
        string prompt = (string?)request["messages"]?.Last?["content"] ?? string.Empty;
        string[] lines = Reply(prompt).Split('\n').Select(l => l + "\n").ToArray();
        if (request.Value<bool?>("stream") != true)
        {
            string text = string.Concat(lines);
            JObject whole = messagesFormat
                ? new JObject { ["model"] = model, ["stop_reason"] = "end_turn", ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = text }) }
                : new JObject { ["model"] = model, ["choices"] = new JArray(new JObject { ["finish_reason"] = "stop", ["message"] = new JObject { ["role"] = "assistant", ["content"] = text } }) };
            await WriteAsync(context.Response, 200, "application/json", whole.ToString(Formatting.None));
            return;
        }

        // Streamed: one server-sent event a line, each sent as it is written.
        context.Response.StatusCode = 200;
        context.Response.ContentType = "text/event-stream";
        context.Response.SendChunked = true;
        foreach (string line in lines)
        {
            JObject delta = messagesFormat
                ? new JObject { ["type"] = "content_block_delta", ["index"] = 0, ["delta"] = new JObject { ["type"] = "text_delta", ["text"] = line } }
                : new JObject { ["choices"] = new JArray(new JObject { ["delta"] = new JObject { ["content"] = line } }) };
            await SendEventAsync(context.Response, delta.ToString(Formatting.None));
            // A pause between lines, so a stream can be watched (and stopped) as it comes in.
            await Task.Delay(StreamPause);
        }

        await SendEventAsync(context.Response, messagesFormat ? "{\"type\":\"message_stop\"}" : "[DONE]");
        context.Response.Close();
    }

    private static async Task SendEventAsync(HttpListenerResponse response, string data)
    {
        await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($"data: {data}\n\n"));
        await response.OutputStream.FlushAsync();
    }

    /// <summary>The pause between the lines of a streamed reply.</summary>
    private static readonly TimeSpan StreamPause = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// A request to explain (it starts with "Explain") is answered in words: the program's line count,
    /// first and last line. Any other prompt gets a Church sequence that multiplies its input by the prompt's
    /// word count and displays the prompt.
    /// </summary>
    public static string Reply(string prompt)
    {
        if (prompt.StartsWith("Explain", StringComparison.OrdinalIgnoreCase))
        {
            string[] program = prompt.Split('\n').Skip(1).Where(l => l.Trim().Length > 0).ToArray();
            return $"This program has {program.Length} lines. It starts with {program.FirstOrDefault()?.Trim() ?? "nothing"} and ends with {program.LastOrDefault()?.Trim() ?? "nothing"}.";
        }
        string words = string.Concat(prompt.Where(c => char.IsLetterOrDigit(c) || c == ' ')).Trim();
        int count = Math.Max(1, words.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
        return $"SEQUENCE generated(x)\nx * {count} -> result\nDISPLAY \"{words}\"\nRETURN result";
    }
}
