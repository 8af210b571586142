// A stand-in for ChordPlayer's license server, for development and tests; not the real server. It listens on
// 127.0.0.1 and refuses every activate, verify and deactivate, naming the key it refuses. It issues no licenses.
//   dotnet run --project stubs/LicenseServer -- 8787
// then point ChordPlayer at it: CHORDPLAYER_LICENSE_SERVER=http://127.0.0.1:8787/
using System.Net;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 8787;
using var listener = LicenseServerStub.Start(port);
Console.WriteLine($"License server stand-in on http://127.0.0.1:{port}/ — it refuses everything. Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);

/// The stand-in's listener: every request gets a refusal worked out from what it asked.
public static class LicenseServerStub
{
    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(() => ServeAsync(listener));
        return listener;
    }

    private static async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }

            var key = "(none)";
            try
            {
                using var request = await JsonDocument.ParseAsync(context.Request.InputStream);
                key = request.RootElement.GetProperty("key").GetString() ?? key;
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }

            var action = context.Request.Url!.Segments[^1];
            var (status, error, message) = action switch
            {
                "activate" => (403, "unknown_key", $"The key {key} isn't a license this server issued, so it can't be activated."),
                "verify" => (403, "revoked", $"The activation of {key} isn't known to this server."),
                "deactivate" => (404, "not_found", $"This server has no activation of {key} to deactivate."),
                _ => (404, "unknown_request", $"This server doesn't answer \"{action}\"."),
            };
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new { ok = false, error, message }));
            context.Response.Close();
        }
    }
}
