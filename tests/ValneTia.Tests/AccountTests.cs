using System.Net;
using System.Text.Json;
using ValneTia.Helpers;
using ValneTia.Services;
using Xunit;

namespace ValneTia.Tests;

public class AccountTests
{
    /// <summary>
    /// Ann is pending with no expiry. Bob has no pending key, a non-boolean manage and a past
    /// expiry, so he reads as not pending, not a manager and expired.
    /// </summary>
    private const string Shares = """
        {"shares":[
          {"id":7,"email":"ann@example.com","pending":true,"permissions":{"screen_view":true,"input_control":true},"expiresAt":null},
          {"id":9,"email":"bob@example.com","permissions":{"run_plugin":true,"manage":"yes"},"expiresAt":"2001-01-01T00:00:00Z"}]}
        """;

    /// <summary>A loopback server that records each request and answers with the reply and status set.</summary>
    private sealed class Server : IDisposable
    {
        public int Status = 200;
        public string Reply = "{}";
        public readonly List<(string Request, string? Auth, string Body)> Seen = new();
        public readonly string Url;
        private readonly HttpListener _l;

        public Server()
        {
            (_l, Url) = TestEnv.Serve(async ctx =>
            {
                var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                lock (Seen) Seen.Add(($"{ctx.Request.HttpMethod} {ctx.Request.RawUrl}", ctx.Request.Headers["Authorization"], body));
                await TestEnv.Reply(ctx, Reply, Status);
            });
        }

        public void Dispose() => _l.Close();
    }

    [Fact]
    public async Task DeviceShareApi_ListsSharesGrantsAndRevokes()
    {
        using var s = new Server { Reply = Shares };
        var list = await DeviceShareApi.ListSharesAsync(s.Url, "key", "my pc");
        // The device name is percent-encoded into the path, so "my pc" becomes my%20pc.
        Assert.Equal(("GET /devices/my%20pc/shares", "Bearer key"), (s.Seen[0].Request, s.Seen[0].Auth));
        Assert.Equal([7, 9], list.Select(g => g.Id));
        var (ann, bob) = (list[0], list[1]);
        Assert.Equal(("ann@example.com", true, "View screen, Control (keyboard / mouse)", "never"),
            (ann.GranteeEmail, ann.Pending, ann.Permissions.Summary(), DeviceShareInfo.FmtExpiry(ann.ExpiresAt)));
        Assert.Equal((false, "Run plugins", "expired"),
            (bob.Pending, bob.Permissions.Summary(), DeviceShareInfo.FmtExpiry(bob.ExpiresAt)));

        // A reply with no shares array reads as an empty list, not an error.
        s.Reply = "{}";
        Assert.Empty(await DeviceShareApi.ListSharesAsync(s.Url, "key", "pc"));
        var perms = new SharePermissions { RunCommand = true };
        // 2_592_000 seconds is 30 days. A zero expiry on the next line leaves expiresInSeconds out
        // of the body.
        await DeviceShareApi.ShareAsync(s.Url, "key", "pc", "cy@example.com", perms, 2_592_000);
        await DeviceShareApi.ShareAsync(s.Url, "key", "pc", "cy@example.com", perms, 0);
        await DeviceShareApi.UnshareAsync(s.Url, "key", "pc", 7);
        // Skip(2) passes over the two list requests made above.
        Assert.Equal(["POST /devices/pc/shares", "POST /devices/pc/shares", "DELETE /devices/pc/shares/7"],
            s.Seen.Skip(2).Select(r => r.Request));
        var sent = JsonDocument.Parse(s.Seen[2].Body).RootElement;
        Assert.Equal("cy@example.com", sent.GetProperty("email").GetString());
        Assert.Equal(2_592_000, sent.GetProperty("expiresInSeconds").GetInt64());
        Assert.True(sent.GetProperty("permissions").GetProperty("run_command").GetBoolean());
        Assert.False(JsonDocument.Parse(s.Seen[3].Body).RootElement.TryGetProperty("expiresInSeconds", out _));
    }

    [Fact]
    public async Task DeviceShareApi_RefusalThrowsWithStatusAndBody()
    {
        using var s = new Server { Status = 403, Reply = """{"error":"not_owner"}""" };
        var list = await Assert.ThrowsAsync<Exception>(() => DeviceShareApi.ListSharesAsync(s.Url, "key", "pc"));
        // Errors carry the status and the server's body.
        Assert.Equal("""HTTP 403: {"error":"not_owner"}""", list.Message);
        var share = await Assert.ThrowsAsync<Exception>(() =>
            DeviceShareApi.ShareAsync(s.Url, "key", "pc", "a@b.c", new SharePermissions { Manage = true }, 60));
        Assert.StartsWith("HTTP 403: ", share.Message);
        s.Status = 404;
        var unshare = await Assert.ThrowsAsync<Exception>(() => DeviceShareApi.UnshareAsync(s.Url, "key", "pc", 3));
        // UnshareAsync reports only the status, although the server still sends the not_owner
        // body.
        Assert.Equal("HTTP 404", unshare.Message);
    }

    [Fact]
    public void SharePermissions_ToAndFromJson()
    {
        var perms = new SharePermissions { ScreenView = true, Manage = true };
        var json = JsonSerializer.Serialize(perms.ToJsonObject());
        // Every permission is written, false ones included, in this key order.
        Assert.Equal("""{"screen_view":true,"input_control":false,"run_command":false,"run_plugin":false,"manage":true}""", json);
        var back = SharePermissions.FromJson(JsonDocument.Parse(json).RootElement);
        Assert.Equal(json, JsonSerializer.Serialize(back.ToJsonObject()));

        // Only a JSON true grants; anything else, or no object at all, grants nothing.
        var none = SharePermissions.FromJson(JsonDocument.Parse("""{"screen_view":"true","manage":1}""").RootElement);
        Assert.False(none.Any());
        Assert.Equal("no permissions", none.Summary());
        Assert.False(SharePermissions.FromJson(JsonDocument.Parse("[]").RootElement).Any());
    }

    [Fact]
    public async Task HttpClientHelper_ReturnsTheBodyOfAnErrorStatus()
    {
        using var s = new Server { Status = 402, Reply = """{"error":"insufficient_pcn"}""" };
        // An error status does not throw here; the body comes back to the caller.
        var posted = await HttpClientHelper.PostJsonAsync(s.Url + "app/referral/convert?key=k", """{"amount_pcn":1.5}""", "k", 5);
        Assert.Equal("""{"error":"insufficient_pcn"}""", posted);
        Assert.Equal(("POST /app/referral/convert?key=k", "Bearer k", """{"amount_pcn":1.5}"""), s.Seen[0]);

        s.Status = 500;
        s.Reply = "oops";
        Assert.Equal("oops", await HttpClientHelper.GetJsonAsync(s.Url + "app/referral", "", 5));
        // An empty key sends no Authorization header at all.
        Assert.Null(s.Seen[1].Auth);
    }
}
