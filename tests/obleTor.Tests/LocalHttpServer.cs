/*
 * A minimal in-process HTTP server for tests. The constructor picks a free port, starts an
 * HttpListener on that base URL, and runs a background loop that answers each request from the
 * path-to-body dictionary. Dispose closes the listener, which makes the pending GetContextAsync
 * throw and ends the loop through its catch.
 */
using System.Net;
using System.Text;

namespace obleTor.Tests;

/// <summary>Serves fixed bodies by path on 127.0.0.1 for the duration of a test; other paths answer 404.</summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalHttpServer(Dictionary<string, string> bodies)
    {
        Port = LicenseTests.FreePort();
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                // The lookup uses only the absolute path, so a query string does not change the
                // body served; an unmatched path gets a 404 with an empty body.
                if (bodies.TryGetValue(context.Request.Url!.AbsolutePath, out string? body))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    await context.Response.OutputStream.WriteAsync(bytes);
                }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
    }

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    public void Dispose() => _listener.Close();
}
