using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Meldero.StandIns;

/// <summary>
/// STAND-IN: a small HTTP server on 127.0.0.1 in place of an outside host that is not here.
/// Port 0 picks a free port.
/// </summary>
public abstract class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();

    protected StandInServer(int port)
    {
        if (port == 0)
        {
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    /// <summary>The base address the connectors' settings point at.</summary>
    public Uri Address { get; }

    public void Dispose() => _listener.Close();

    protected abstract Task HandleAsync(HttpListenerContext context);

    protected static async Task WriteAsync(HttpListenerResponse response, int status, string contentType, string body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await HandleAsync(context);
                }
                catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException)
                {
                    // The client went away.
                }
            });
        }
    }
}
