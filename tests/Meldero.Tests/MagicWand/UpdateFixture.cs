/*
 * Sets up a temporary install folder and a loopback HttpListener that answers each request from
 * the Files dictionary, keyed by path without the leading slash. Tests fill Files, usually through
 * ServeManifest and the static Zip and Sha256 helpers, before the code under test makes requests.
 * Configure and Services give the dependency-injection route the same settings that the builder
 * route uses. Dispose closes the listener, which ends the serving loop, and then deletes the whole
 * temporary root.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MagicWand.Core;
using MagicWand.Core.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Meldero.Tests.MagicWand;

/// <summary>
/// A temp install folder and an HttpListener on 127.0.0.1 that serves Files by path.
/// </summary>
public sealed class UpdateFixture : IDisposable
{
    private readonly HttpListener _listener = new();

    public UpdateFixture()
    {
        Root = Directory.CreateTempSubdirectory("magicwand-test-").FullName;
        InstallDir = Directory.CreateDirectory(Path.Combine(Root, "app")).FullName;
        // Binding a TcpListener to port 0 makes the OS choose a free port. The probe is then
        // stopped so HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The serving loop runs in the background and is not awaited.
        _ = Task.Run(ServeAsync);
    }

    public string Root { get; }
    public string InstallDir { get; }
    public string Url { get; }
    public Dictionary<string, byte[]> Files { get; } = new();

    public static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var buffer = new MemoryStream();
        // The archive has to be disposed before ToArray, because disposal writes the zip's central
        // directory.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Produces lowercase hex with a "sha256:" prefix. This is the form ServeFull embeds and the
    /// form that MagicWandTests slices at [7..].
    /// </summary>
    public static string Sha256(byte[] data) => "sha256:" + Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public void ServeManifest(string version, string filesJson) =>
        Files["manifest.json"] = Encoding.UTF8.GetBytes($$"""{"manifestVersion":1,"version":"{{version}}","files":{{filesJson}}}""");

    public void Configure(MagicWandOptions o, Version current)
    {
        o.ManifestUrl = Url + "manifest.json";
        o.CurrentVersion = current;
        o.InstallDirectory = InstallDir;
        o.AllowInsecureHttp = true;
        o.Backup.BackupDirectory = Path.Combine(Root, "backups");
    }

    public ServiceProvider Services(Version current) =>
        new ServiceCollection().AddMagicWand(o => Configure(o, current)).BuildServiceProvider();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // Once Dispose closes the listener, GetContextAsync throws, and the loop exits
                // through this catch.
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            // The leading slash is trimmed so that a request for "/files/a.txt" finds the key
            // "files/a.txt". Unknown paths get an empty 404.
            var body = Files.GetValueOrDefault(context.Request.Url!.AbsolutePath.TrimStart('/'));
            context.Response.StatusCode = body is null ? 404 : 200;
            if (body is not null)
                await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(Root, recursive: true);
    }
}
