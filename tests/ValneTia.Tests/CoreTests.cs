using System.Text.Json;
using ValneTia.Services;
using ValneTia.Services.Mesh;
using ValneTia.Services.Plugins;
using Xunit;

namespace ValneTia.Tests;

/// <summary>
/// Being in the same collection as InstallerTests keeps tests that write the same user folders from
/// running in parallel.
/// </summary>
[Collection("mesh-prefs")]
public class CoreTests
{
    [Fact]
    public void ManagerConfig_SavesAndReadsBack_AndBadFileReadsAsNull()
    {
        var token = ManagerConfig.NewServerToken();
        // 64 characters from the URL-safe base64 alphabet.
        Assert.Matches("^[A-Za-z0-9_-]{64}$", token);
        ManagerConfig.Save(new ManagerConfig.Schema { ServerToken = token, Version = "1.0" });
        ManagerConfig.UpdateGitSha("abc1234");
        var read = ManagerConfig.TryRead()!;
        // The port was never set, so 28184 is the default.
        Assert.Equal((28184, token, "abc1234"), (read.Port, read.ServerToken, read.GitSha));

        File.WriteAllText(ManagerConfig.ConfigPath, "{not json");
        Assert.Null(ManagerConfig.TryRead());
        File.Delete(ManagerConfig.ConfigPath);
        // UpdateGitSha does not create the config file when none exists.
        ManagerConfig.UpdateGitSha("x");
        Assert.False(File.Exists(ManagerConfig.ConfigPath));
    }

    [Fact]
    public void MeshPrefs_PersistAcrossInstances()
    {
        // Setters persist at once, so a new instance reads them back. An empty pubkey reads back
        // as null.
        var p = new MeshPrefs { IsExitNode = true, AdvertisedRoutes = "10.0.0.0/24", SelectedPeerPubkey = "" };
        var again = new MeshPrefs();
        Assert.True(again.IsExitNode);
        Assert.Equal("10.0.0.0/24", again.AdvertisedRoutes);
        Assert.Null(again.SelectedPeerPubkey);
        again.ClearAll();
        Assert.False(new MeshPrefs().IsExitNode);
    }

    [Fact]
    public void PluginStorage_SetGetListDelete_PerScope()
    {
        var v = JsonDocument.Parse("{\"n\":1}").RootElement;
        PluginStorage.Set("plug/a", "k1", v);
        PluginStorage.Set("plug/a", "k2", v);
        Assert.Equal(1, PluginStorage.Get("plug/a", "k1")!.Value.GetProperty("n").GetInt32());
        Assert.Null(PluginStorage.Get("plug/b", "k1"));
        Assert.Equal(new[] { "k1", "k2" }, PluginStorage.List("plug/a").OrderBy(x => x));
        // Setting a JSON null removes the key, as Delete does.
        PluginStorage.Set("plug/a", "k2", JsonDocument.Parse("null").RootElement);
        PluginStorage.Delete("plug/a", "k1");
        Assert.Empty(PluginStorage.List("plug/a"));
    }

    [Fact]
    public void LogService_KeepsRecentEntries_RaisesEvent_AndWritesFile()
    {
        LogEntry? seen = null;
        void On(LogEntry e) { if (e.Message.StartsWith("probe-")) seen = e; }
        LogService.LogAdded += On;
        LogService.Error("probe-error", new InvalidOperationException("boom"));
        LogService.LogAdded -= On;
        Assert.Equal(LogLevel.Error, seen!.Level);
        Assert.Contains("boom", seen.Formatted);
        Assert.Contains(LogService.GetRecentLogs(), e => e.Message.StartsWith("probe-error"));
        Assert.Contains("probe-error", File.ReadAllText(Directory.GetFiles(LogService.LogDir).Single()));
        LogService.ClearBuffer();
        Assert.DoesNotContain(LogService.GetRecentLogs(), e => e.Message.StartsWith("probe-error"));
    }

    [Fact]
    public async Task BrowserBridgeClient_HealthNeedsLiteralTrue_AndWrapsNonJson()
    {
        string health = "{\"ok\":\"true\"}";
        var (l, _) = TestEnv.Serve(ctx => TestEnv.Reply(ctx,
            ctx.Request.Url!.AbsolutePath == "/browsers/health" ? health : "plain text", 500), 28184);
        using var _l = l;
        var client = new BrowserBridgeClient();
        Assert.False(await client.IsHealthyAsync());
        health = "{\"ok\":true}";
        Assert.True(await client.IsHealthyAsync());
        var raw = await client.PostJsonAsync("other", new { a = 1 });
        // A non-JSON body comes back wrapped as {"raw": body}, even with status 500.
        Assert.Equal("plain text", raw.GetProperty("raw").GetString());
    }
}
