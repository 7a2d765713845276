using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace SideLink.Tests;

/// <summary>
/// An HTTP listener on a free loopback port that records each request and answers 200.
/// </summary>
public sealed class LoopbackBackend : IDisposable
{
    private readonly HttpListener _listener = new();

    public string BaseUrl { get; } = $"http://127.0.0.1:{FreePort()}/";

    public BlockingCollection<(string Method, string Path, string Body)> Requests { get; } = new();

    public LoopbackBackend()
    {
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = ServeAsync();
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            using var reader = new StreamReader(context.Request.InputStream);
            Requests.Add((context.Request.HttpMethod, context.Request.Url!.AbsolutePath, await reader.ReadToEndAsync()));
            context.Response.StatusCode = 200;
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
