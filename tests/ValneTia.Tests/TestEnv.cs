using System.Net;
using System.Runtime.CompilerServices;

namespace ValneTia.Tests;

internal static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "valnetia-tests-" + Environment.ProcessId);

    // The program keeps its files under the user's folders; point them at a scratch folder first.
    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath answers "" for a folder that does not exist, so both are made first.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", Path.Combine(Root, "claude"));
    }

    public static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start(); var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return port;
    }

    /// <summary>An HttpListener on a free loopback port; the handler answers each request.</summary>
    public static (HttpListener Listener, string Url) Serve(Func<HttpListenerContext, Task> handler, int port = 0)
    {
        if (port == 0) port = FreePort();
        var url = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    try { await handler(ctx); } catch { }
                    try { ctx.Response.Close(); } catch { }
                });
            }
        });
        return (listener, url);
    }

    public static async Task Reply(HttpListenerContext ctx, string body, int status = 200)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        var bytes = System.Text.Encoding.UTF8.GetBytes(body);
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }
}
