// Stand-in for the licensing server, not the real service. It listens on 127.0.0.1 and answers
// every activation, validation, deactivation and coupon redemption with a refusal in the shape the
// program reads: {"success": false, "message": "..."}. It never grants a licence.
// Start: dotnet run --project stubs/LicensingServer -- [port]   (default 5080), then
// set OBLETOR_LICENSING_URL=http://127.0.0.1:5080 for the program.
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicensingServer;

public sealed class LicensingStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    public LicensingStandIn(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = ServeAsync();
    }

    public static string RefusalFor(string path) => path switch
    {
        "/api/coupon/redeem" => "This coupon cannot be redeemed.",
        "/api/license/deactivate" => "This device cannot be deactivated.",
        _ => "This licence key is not valid.",
    };

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }

            byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
            {
                success = false,
                message = RefusalFor(context.Request.Url!.AbsolutePath),
            }));
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        using var server = new LicensingStandIn(port);
        Console.WriteLine($"Licensing stand-in refusing every request on http://127.0.0.1:{port}/ (Enter quits)");
        Console.ReadLine();
    }
}
