// STAND-IN for the licence server the Manager talks to; it is not the real service.
// It listens on the loopback address given as its argument, answers the reachability check
// (GET /ping) and refuses every activate, deactivate and heartbeat: it issues no token, ever.
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace LicenseServer;

public static class LicenseServerStub
{
    /// <summary>dotnet run --project stubs/LicenseServer -- http://127.0.0.1:8787/</summary>
    public static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: LicenseServer <prefix>, e.g. http://127.0.0.1:8787/");
            Environment.Exit(1);
        }
        string prefix = args[0];
        using var listener = Start(prefix);
        Console.WriteLine("Licence-server stand-in on " + prefix + " (refuses every licence operation). Ctrl+C stops it.");
        Task.Delay(-1).Wait();
    }

    /// <summary>Starts listening on <paramref name="prefix"/> and answers in the background.</summary>
    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch { return; }
                Answer(ctx);
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url?.AbsolutePath.Trim('/') ?? "";
        (int status, string body) = path switch
        {
            "ping" => (200, "{\"ok\":true}"),
            "activate" or "deactivate" or "heartbeat" => (403,
                "{\"ok\":false,\"error\":\"license_metadata_unavailable\"," +
                "\"message\":\"This licence server is a stand-in: it checks no licence and issues no token.\"}"),
            _ => (404, "{\"ok\":false,\"error\":\"bad_request\",\"message\":\"Unknown path.\"}"),
        };
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }
}
