using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using ValneTia.Services.Browser;
using Xunit;

namespace ValneTia.Tests;

public class BrowserBridgeTests
{
    private static (BrowserBridgeServer Server, HttpClient Http, string Url) StartBridge(ChromeProcessManager chrome)
    {
        var port = TestEnv.FreePort();
        var server = new BrowserBridgeServer(chrome, port, "tok");
        server.Start();
        return (server, new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") }, $"127.0.0.1:{port}");
    }

    [Fact]
    public async Task HealthIsOpen_OtherRoutesNeedTheToken_AndARefusedLaunchAnswersItsError()
    {
        var (server, http, _) = StartBridge(new ChromeProcessManager("/nonexistent/chromium"));
        // Health answers without the token.
        Assert.Equal("{\"ok\":true}", await http.GetStringAsync("browsers/health"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsync("browsers/sessions", null)).StatusCode);

        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "tok");
        var resp = await http.PostAsync("browsers/sessions", null);
        // The launch fails because the Chromium path does not exist, and the bridge answers 503
        // with that error code.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, resp.StatusCode);
        Assert.Equal("browser_not_found", JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.GetProperty("error_code").GetString());
        server.Stop();

        // A program that exits without opening its DevTools port is refused too.
        var ex = await Assert.ThrowsAsync<LauncherBlockedException>(() => new ChromeProcessManager("/bin/true").StartSessionAsync());
        Assert.Equal("browser_no_devtools", ex.Err.ErrorCode);
    }

    [Fact]
    public async Task CdpRoute_RelaysToTheSessionsDevTools_404ForUnknown_502WhenSilent()
    {
        // A loopback DevTools endpoint: /json/version names its websocket, which echoes each message.
        var (devtools, _) = TestEnv.Serve(async ctx =>
        {
            if (!ctx.Request.IsWebSocketRequest)
            {
                // Authority keeps this listener's own host and port, so the websocket URL points
                // back here.
                await TestEnv.Reply(ctx, $"{{\"webSocketDebuggerUrl\":\"ws://{ctx.Request.Url!.Authority}/devtools/browser/x\"}}");
                return;
            }
            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            var buf = new byte[4096];
            // Each frame is echoed with the same message type until the client sends Close.
            for (var r = await ws.ReceiveAsync(buf, default); r.MessageType != WebSocketMessageType.Close; r = await ws.ReceiveAsync(buf, default))
                await ws.SendAsync(buf.AsMemory(0, r.Count), r.MessageType, true, default);
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", default);
        });
        using var _d = devtools;
        var chrome = new ChromeProcessManager("/nonexistent/chromium");
        var live = chrome.Add(devtools.Prefixes.Select(p => new Uri(p).Port).Single());
        // Nothing listens on this free port, so relaying to it gives 502.
        var silent = chrome.Add(TestEnv.FreePort());
        var (server, http, authority) = StartBridge(chrome);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "tok");

        using var client = new ClientWebSocket();
        // The websocket upgrade needs the token as well.
        client.Options.SetRequestHeader("Authorization", "Bearer tok");
        await client.ConnectAsync(new Uri($"ws://{authority}/browsers/sessions/{live.Id}/cdp"), default);
        var msg = Encoding.UTF8.GetBytes("{\"id\":1,\"method\":\"Browser.getVersion\"}");
        await client.SendAsync(msg, WebSocketMessageType.Text, true, default);
        var back = new byte[4096];
        var got = await client.ReceiveAsync(back, default);
        // The echo shows the message went through the bridge to DevTools and back unchanged.
        Assert.Equal(msg, back[..got.Count]);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", default);

        var unknown = await http.GetAsync("browsers/sessions/nope/cdp");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Contains("unknown session_id nope", await unknown.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadGateway, (await http.GetAsync($"browsers/sessions/{silent.Id}/cdp")).StatusCode);
        server.Stop();
    }
}
