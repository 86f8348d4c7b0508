using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using ValneTia.Services;
using ValneTia.Services.Plugins;
using Xunit;

namespace ValneTia.Tests;

// The installers write under the user's folders (ManagerConfig too), as CoreTests does.
[Collection("mesh-prefs")]
public class InstallerTests
{
    /// <summary>A loopback server answering each path with the body set for it, 404 otherwise.</summary>
    private sealed class Server : IDisposable
    {
        public readonly Dictionary<string, byte[]> Files = new();
        public readonly List<string> Seen = new();
        public readonly ConfigService Config;
        private readonly HttpListener _l;

        public Server()
        {
            (_l, var url) = TestEnv.Serve(async ctx =>
            {
                lock (Seen) Seen.Add(ctx.Request.RawUrl!);
                // A known path gets its body with 200. Any other path gets an empty 404.
                ctx.Response.StatusCode = Files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body) ? 200 : 404;
                if (body != null) await ctx.Response.OutputStream.WriteAsync(body);
            });
            // The listener URL ends in a slash, so paths are appended without one.
            Config = new ConfigService { ServerUrl = url };
        }

        public void Json(string path, string json) => Files[path] = System.Text.Encoding.UTF8.GetBytes(json);
        public void Dispose() => _l.Close();
    }

    private sealed class Stages : IProgress<InstallProgress>
    {
        public readonly List<InstallProgress> Seen = new();
        public void Report(InstallProgress p) => Seen.Add(p);
    }

    /// <summary>
    /// The hex is upper-case, and the tests send it as the expected sha256.
    /// </summary>
    private static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b));

    private static byte[] Zip(params string[] names)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, and that dispose writes
        // the zip directory.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var n in names)
                using (var w = new StreamWriter(zip.CreateEntry(n).Open())) w.Write(n);
        return ms.ToArray();
    }

    [Fact]
    public async Task UpdateService_ChecksTheServer_AndDownloadsWithShaVerification()
    {
        using var s = new Server();
        var pkg = Zip("ValneTia.exe");
        s.Files["/pkg/ValneTia-Windows.zip"] = pkg;
        s.Json("/app/update/check", $$"""
            {"version":"9.9.9","file_size_mb":1.5,"changelog":"Fixes","download_url":"{{s.Config.ServerUrl}}pkg/ValneTia-Windows.zip","sha256":"{{Sha(pkg)}}"}
            """);
        var updates = new UpdateService(s.Config);
        var info = (await updates.CheckForUpdateAsync())!;
        Assert.Equal(("9.9.9", 1.5, "Fixes"), (info.Version, info.FileSizeMb, info.Changelog));
        // The check names the release channel and the running version.
        Assert.Equal($"/app/update/check?channel=release&version={UpdateService.CurrentVersion}", s.Seen[0]);

        var path = (await updates.DownloadUpdateAsync(info, null, default))!;
        Assert.Equal(pkg, File.ReadAllBytes(path));
        File.Delete(path);

        // 64 zeros has the right form but is not the package's hash.
        info.Sha256 = new string('0', 64);
        var bad = await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadUpdateAsync(info, null, default));
        Assert.StartsWith("SHA-256 mismatch", bad.Message);
        // InstallFromUrlAsync catches the mismatch and returns it as (false, message).
        Assert.Equal((false, bad.Message), await updates.InstallFromUrlAsync(info.DownloadUrl!, info.Sha256, null, default));
        // An empty hash is refused rather than skipping the check.
        Assert.False((await updates.InstallFromUrlAsync(info.DownloadUrl!, "", null, default)).ok);

        // Nothing offered: "available": false, a 404, or the dev build this program was built from.
        s.Json("/app/update/check", """{"available":false}""");
        Assert.Null(await updates.CheckForUpdateAsync());
        Assert.Null(await updates.CheckDevReleaseAsync());
        // A dev build with this program's own git sha is not offered.
        s.Json("/dev-release/windows/info", $$"""{"git_sha":"{{UpdateService.GitSha}}"}""");
        Assert.Null(await updates.CheckDevReleaseAsync());
        s.Json("/dev-release/windows/info", """{"version":"9.9.9","git_sha":"abcdef0123","size":10,"incremental_size":4,"sha256":"ab"}""");
        var dev = (await updates.CheckDevReleaseAsync())!;
        Assert.Equal(("abcdef0123", 10L, 4L), (dev.GitSha, dev.Size, dev.IncrementalSize));
    }

    [Fact]
    public void UpdateSwap_StopsAndStartsTheServiceAroundTheUnpack_OnlyWhenInstalled()
    {
        var script = UpdateService.SwapScript(7, @"C:\T\u.zip", @"C:\P", @"C:\P\ValneTia.exe", serviceInstalled: true);
        int stop = script.IndexOf("Stop-Service -Name ValneTiaService"), unpack = script.IndexOf("Expand-Archive"),
            start = script.IndexOf("Start-Service -Name ValneTiaService");
        // The service stops before the files are unpacked and starts again after.
        Assert.True(0 < stop && stop < unpack && unpack < start, script);
        // With no service installed, no -Service command appears at all.
        Assert.DoesNotContain("-Service", UpdateService.SwapScript(7, @"C:\T\u.zip", @"C:\P", @"C:\P\ValneTia.exe", serviceInstalled: false));
    }

    [Fact]
    public async Task BrowserInstaller_InstallsFromTheTrack_RefusesABadHash_AndRepairRotatesTheToken()
    {
        using var s = new Server();
        var pkg = Zip("ValneTiaBrowser.exe", "res/a.txt");
        s.Files["/dev-release/windows-browser/download"] = pkg;
        s.Json("/dev-release/windows-browser/info", $$"""{"version":"1.2.3","sha256":"{{Sha(pkg)}}","size":{{pkg.Length}},"git_sha":"abc"}""");
        var browser = new BrowserInstaller(s.Config);
        var dir = Path.Combine(ManagerConfig.ConfigDir, "Browser");
        Assert.Equal(BrowserInstallState.NotInstalled, browser.GetState());

        var stages = new Stages();
        Assert.True(await browser.InstallAsync(stages));
        Assert.Equal(BrowserInstallState.Installed, browser.GetState());
        Assert.Equal("res/a.txt", File.ReadAllText(Path.Combine(dir, "res", "a.txt")));
        // The version and git sha are joined by a bar. The sha is empty when the info gives none.
        Assert.Equal("1.2.3|abc", File.ReadAllText(Path.Combine(dir, "installed-version.txt")));
        // These are the first three distinct stages, in order.
        Assert.Equal(["Checking for updates", "Downloading", "Verifying SHA-256"], stages.Seen.Select(p => p.Stage).Distinct().Take(3));
        Assert.Equal(("Done", 1.0), (stages.Seen[^1].Stage, stages.Seen[^1].Percent));
        // The Brave channel is a track and folder of its own.
        Assert.Equal(BrowserInstallState.NotInstalled, new BraveBrowserInstaller(s.Config).GetState());

        // With a wrong hash the update fails and the installed files stay in place.
        s.Json("/dev-release/windows-browser/info", $$"""{"version":"1.2.4","sha256":"{{new string('1', 64)}}"}""");
        stages.Seen.Clear();
        Assert.False(await browser.UpdateAsync(stages));
        Assert.Equal("Error", stages.Seen[^1].Stage);
        Assert.StartsWith("SHA-256 mismatch", stages.Seen[^1].Detail);
        Assert.True(File.Exists(Path.Combine(dir, "res", "a.txt")));

        s.Json("/dev-release/windows-browser/info", $$"""{"version":"1.2.4","sha256":"{{Sha(pkg)}}"}""");
        // Each repair installs again and writes a new server token.
        Assert.True(await browser.RepairAsync());
        var token = ManagerConfig.TryRead()!.ServerToken;
        Assert.True(await browser.RepairAsync());
        Assert.NotEqual(token, ManagerConfig.TryRead()!.ServerToken);
        Assert.Equal("1.2.4|", File.ReadAllText(Path.Combine(dir, "installed-version.txt")));

        // With nothing served, update fails and the check gives null instead of throwing.
        s.Files.Clear();
        Assert.False(await browser.UpdateAsync());
        Assert.Null(await browser.CheckForUpdateAsync());
    }

    [Fact]
    public void FigmaInstaller_CompareVersion_IsNumericByPart()
    {
        Assert.True(FigmaInstaller.CompareVersion("1.10", "1.9") > 0);
        Assert.True(FigmaInstaller.CompareVersion("1.9.9", "2") < 0);
        // A missing part counts as 0, and so does a non-numeric one.
        Assert.Equal(0, FigmaInstaller.CompareVersion("1.2", "1.2.0"));
        Assert.Equal(0, FigmaInstaller.CompareVersion("1.x", "1.0"));
    }

    // The browser-channel rules ask App.Services for the installers, and ValneTia.App cannot load
    // without WPF, so only the capability rules run here.
    [Fact]
    public void PluginCapabilityGate_RequiredCapabilitiesMustBeSupported()
    {
        static string? Check(string caps) => PluginCapabilityGate.Check(new PluginPackage.Manifest
        {
            Capabilities = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(caps)!,
        });
        // A capability is required when it is true, or an object whose required is not false.
        // Other values require nothing. sms, camera and nfc are not supported.
        Assert.Null(Check("""{"HTTP":true,"storage":{},"sms":false,"camera":{"required":false},"nfc":"yes","gps":null}"""));
        Assert.Contains("'sms'", Check("""{"http":true,"sms":true}"""));
        Assert.Contains("'camera'", Check("""{"camera":{}}"""));
        Assert.Contains("'nfc'", Check("""{"nfc":{"required":"soon"}}"""));
    }
}
