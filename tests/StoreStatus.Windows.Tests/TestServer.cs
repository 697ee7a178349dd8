/*
 * Binds an HttpListener to a free loopback port and starts a background loop. For each request,
 * the loop logs the method, raw path, Authorization header and body, then answers with the fixed
 * status, a JSON content type and the fixed body. Dispose closes the listener, which ends the
 * loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StoreStatus.Windows.Tests;

/// <summary>
/// The test's own server on 127.0.0.1: answers every request with one status and body, and keeps
/// what it was sent.
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public List<(string Method, string Path, string? Authorization, string Body)> Requests { get; } = new();

    public TestServer(int status, string body)
    {
        // Port 0 makes the system pick a free port; it is read here and released so the listener
        // can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/"; probe.Stop();
        _listener.Prefixes.Add(Url); _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContextAsync throw, which returns from the loop.
                try { context = await _listener.GetContextAsync(); } catch { return; }
                using var reader = new StreamReader(context.Request.InputStream);
                // The entry is logged before the response is written, so it is already there when
                // the client's call completes.
                Requests.Add((context.Request.HttpMethod, context.Request.RawUrl!, context.Request.Headers["Authorization"], await reader.ReadToEndAsync()));
                context.Response.StatusCode = status; context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
