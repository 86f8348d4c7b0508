/*
 * Keeps a desktop program installed from a server release track. It asks the track's info endpoint
 * for the latest version, hash and size, then streams the zip to a temp file while hashing it and
 * compares the hash. It then stops running copies, extracts the zip into the track's folder and
 * writes a "version|git-sha" marker that the version properties read back later. Install, update
 * and uninstall on one instance all wait on the same one-slot semaphore, so they never overlap.
 * The static check and install methods take the config, track and semaphore as arguments, so
 * another track can run the same path with its own folder and gate.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValneTia.Services;

/// <summary>
/// Downloads + installs / updates ValneTiaFigma.exe from the fixed track
/// (dev-release/windows-figma) into a fixed install layout
/// (%LocalAppData%\ValneTiaFigma\ValneTiaFigma.exe).
/// </summary>
public sealed class FigmaInstaller
{
    private readonly ConfigService _config;
    /// <summary>
    /// One-slot gate shared by install, update and uninstall on this instance; TryLaunch does not
    /// take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FigmaInstaller(ConfigService config) => _config = config;

    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ValneTiaFigma");

    public static string InstalledExePath => Path.Combine(InstallDir, "ValneTiaFigma.exe");

    public enum State { NotInstalled, Installed }
    /// <summary>
    /// Looks only at whether the executable exists, not at the version marker, so a folder with the
    /// exe but no marker still counts as Installed.
    /// </summary>
    public State GetState() => File.Exists(InstalledExePath) ? State.Installed : State.NotInstalled;

    public string? InstalledVersion
    {
        get
        {
            try
            {
                // The marker holds "version|gitsha"; any read or parse failure yields null instead
                // of throwing.
                var marker = Path.Combine(InstallDir, "installed-version.txt");
                if (!File.Exists(marker)) return null;
                var line = File.ReadAllText(marker).Trim();
                var parts = line.Split('|', 2);
                // Split always returns at least one element, so an empty marker file yields ""
                // rather than null.
                return parts.Length > 0 ? parts[0] : null;
            }
            catch { return null; }
        }
    }

    public string? InstalledGitSha
    {
        get
        {
            try
            {
                var marker = Path.Combine(InstallDir, "installed-version.txt");
                if (!File.Exists(marker)) return null;
                var parts = File.ReadAllText(marker).Trim().Split('|', 2);
                // Split with a limit of 2 keeps any further '|' inside the sha part; when the
                // release had no git sha the marker ends in "|", so this returns "" rather than
                // null.
                return parts.Length > 1 ? parts[1] : null;
            }
            catch { return null; }
        }
    }

    public sealed record RemoteRelease(string Version, string Sha256, long Bytes, string? UploadedAt, string? GitSha);

    /// <summary>
    /// A release track and where its package goes. The browser installers install theirs through
    /// the same static code as this one (<see cref="CheckAsync"/>, <see cref="InstallReleaseAsync"/>).
    /// </summary>
    public sealed record ReleaseTrack(string Track, string ZipName, string InstallDir, string ExeName, string LogTag)
    {
        public string ExePath => Path.Combine(InstallDir, ExeName);
    }

    /// <summary>
    /// A new record is built on each access; its InstallDir is the same fixed folder that
    /// InstalledExePath uses.
    /// </summary>
    private static ReleaseTrack Figma => new("windows-figma", "ValneTiaFigma-Windows.zip", InstallDir, "ValneTiaFigma.exe", "figma-installer");

    public Task<RemoteRelease?> CheckForUpdateAsync(CancellationToken ct = default) => CheckAsync(_config, Figma, ct);

    /// <summary>
    /// Probes the server for the track. Returns null when
    /// nothing has been uploaded yet (track is empty) or the request fails.
    /// </summary>
    public static async Task<RemoteRelease?> CheckAsync(ConfigService config, ReleaseTrack track, CancellationToken ct = default)
    {
        try
        {
            using var http = NewHttp(config);
            var url = config.ServerUrl.TrimEnd('/')
                      + $"/dev-release/{track.Track}/info";
            using var resp = await http.GetAsync(url, ct);
            // A 404 means the track has no upload yet, so it is treated like an empty channel
            // rather than an error.
            if (resp.StatusCode == HttpStatusCode.NotFound) return null;
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            // The server can also report an empty track explicitly with "available": false.
            if (root.TryGetProperty("available", out var avail) && avail.ValueKind == JsonValueKind.False) return null;
            // Missing fields fall back to "", 0 or null. An empty Sha256 is what
            // InstallReleaseAsync later rejects as an empty channel.
            return new RemoteRelease(
                root.TryGetProperty("version",   out var v) ? (v.GetString() ?? "") : "",
                root.TryGetProperty("sha256",    out var s) ? (s.GetString() ?? "") : "",
                root.TryGetProperty("size",      out var sz) ? sz.GetInt64() : 0,
                root.TryGetProperty("uploaded_at", out var u) ? u.GetString() : null,
                root.TryGetProperty("git_sha",   out var g) ? g.GetString() : null);
        }
        catch (Exception ex)
        {
            // Every exception lands here, including a cancelled request and a non-numeric "size",
            // so callers only ever see null.
            LogService.Warn($"[{track.LogTag}] CheckForUpdate failed: {ex.Message}");
            return null;
        }
    }

    public Task<bool> InstallAsync(IProgress<InstallProgress>? progress = null, CancellationToken ct = default)
        => DoInstallAsync(progress, ct, isUpdate: false);

    public Task<bool> UpdateAsync(IProgress<InstallProgress>? progress = null, CancellationToken ct = default)
        => DoInstallAsync(progress, ct, isUpdate: true);

    public async Task<bool> UninstallAsync(CancellationToken ct = default)
    {
        // Cancellation can only interrupt the wait for the gate; once the gate is held, the kill
        // and delete always run.
        await _gate.WaitAsync(ct);
        try
        {
            // Running copies are stopped first, because Windows will not delete an executable that
            // is in use.
            KillProcesses(Figma.ExeName);
            if (Directory.Exists(InstallDir))
            {
                try { Directory.Delete(InstallDir, recursive: true); }
                catch (Exception ex)
                {
                    LogService.Warn($"[figma-installer] uninstall delete failed: {ex.Message}");
                    return false;
                }
            }
            // Also returns true when the folder never existed, so uninstalling twice succeeds.
            return true;
        }
        finally { _gate.Release(); }
    }

    private Task<bool> DoInstallAsync(IProgress<InstallProgress>? progress, CancellationToken ct, bool isUpdate)
        => InstallReleaseAsync(_gate, _config, Figma, "https://dl.downloads.example/ValneTiaFigma-Windows.zip",
                               InstalledVersion, progress, ct, isUpdate);

    /// <summary>
    /// Checks the track, then downloads, verifies and extracts its package into the track's folder
    /// and writes the installed-version marker there. <paramref name="installedVersion"/> is the
    /// marker's version, for the reinstall no-op.
    /// </summary>
    public static async Task<bool> InstallReleaseAsync(SemaphoreSlim gate, ConfigService config, ReleaseTrack track,
        string downloadUrl, string? installedVersion, IProgress<InstallProgress>? progress, CancellationToken ct, bool isUpdate)
    {
        // The caller supplies the gate, so one semaphore per installer serialises its own
        // operations without blocking other tracks.
        await gate.WaitAsync(ct);
        try
        {
            Report(progress, "Checking for updates", 0);

            var release = await CheckAsync(config, track, ct);
            // A null release or an empty hash means there is nothing verifiable to download, so
            // the method gives up before creating any files.
            if (release is null || string.IsNullOrEmpty(release.Sha256))
            {
                Report(progress, "Error", 0, $"{track.Track} dev-channel is empty or unreachable");
                return false;
            }

            // Reinstalling the same or an older version is a no-op.
            if (!isUpdate && File.Exists(track.ExePath))
            {
                var cur = installedVersion;
                // Example: marker "2.0" against remote "1.9" compares positive, so nothing is
                // downloaded. An update (isUpdate true) skips this check and always reinstalls.
                if (cur is not null && CompareVersion(cur, release.Version) >= 0)
                {
                    Report(progress, "Already installed", 1, $"v{cur} matches the latest release");
                    return true;
                }
            }

            // A fresh GUID gives each attempt its own temp file, and the outer finally removes it
            // on success, failure or exception.
            string tempZip = Path.Combine(Path.GetTempPath(), $"valnetia-figma-{Guid.NewGuid():N}.zip");
            try
            {
                Report(progress, "Downloading", 0, $"{track.ZipName} · v{release.Version} ({release.Bytes / (1024 * 1024)} MB)");
                // The download fills the 0–0.6 part of the progress bar. Example: 30 MB of 60 MB
                // reports 0.3.
                string actualSha = await DownloadAsync(config, downloadUrl, tempZip, release.Bytes, (read, total) =>
                    Report(progress, "Downloading", read / (double)total * 0.6,
                           $"{track.ZipName} · {read / (1024 * 1024)} / {total / (1024 * 1024)} MB"), ct);

                Report(progress, "Verifying SHA-256", 0.62);
                // DownloadAsync returns lowercase hex, so only the expected hash is lowercased
                // before the ordinal comparison.
                if (!string.Equals(actualSha, release.Sha256.ToLowerInvariant(), StringComparison.Ordinal))
                {
                    Report(progress, "Error", 0,
                        $"SHA-256 mismatch (expected {release.Sha256[..12]}…, got {actualSha[..12]}…)");
                    return false;
                }

                Report(progress, "Closing running " + track.ExeName, 0.65);
                // Running copies would keep their files locked and make the pre-clear or
                // extraction fail.
                KillProcesses(track.ExeName);

                Report(progress, "Extracting", 0.7);
                Directory.CreateDirectory(track.InstallDir);

                // Wipe old install for in-place update so files left over from
                // prior versions don't linger next to the fresh bundle.
                if (isUpdate)
                {
                    // This empties the folder, marker included, before extracting. A failed delete
                    // is only logged, and extraction with overwrite still replaces that file if it
                    // is in the zip.
                    foreach (var child in Directory.EnumerateFileSystemEntries(track.InstallDir))
                    {
                        try
                        {
                            if (Directory.Exists(child)) Directory.Delete(child, recursive: true);
                            else File.Delete(child);
                        }
                        catch (Exception ex)
                        {
                            LogService.Warn($"[{track.LogTag}] pre-clear {child}: {ex.Message}");
                        }
                    }
                }

                try
                {
                    // Extraction fills the 0.7–0.92 part of the bar. Any exception, including the
                    // escape check below, becomes an "Error" report and false.
                    using var za = ZipFile.OpenRead(tempZip);
                    var total = za.Entries.Count;
                    int idx = 0;
                    foreach (var e in za.Entries)
                    {
                        idx++;
                        // An entry with an empty Name is a folder entry (its path ends in a
                        // separator), so only its directory is created.
                        if (string.IsNullOrEmpty(e.Name))
                        {
                            Directory.CreateDirectory(Path.Combine(track.InstallDir, e.FullName));
                            continue;
                        }
                        var target = Path.Combine(track.InstallDir, e.FullName);
                        // The entry path is resolved and must still begin with the install folder,
                        // which rejects ".." segments that would write elsewhere.
                        if (!Path.GetFullPath(target).StartsWith(Path.GetFullPath(track.InstallDir), StringComparison.OrdinalIgnoreCase))
                            throw new IOException("zip entry escapes install dir: " + e.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        e.ExtractToFile(target, overwrite: true);
                        // Progress is reported only every 32nd entry. Example: entry 64 of 128
                        // gives 0.7 + 0.5 × 0.22 = 0.81.
                        if (idx % 32 == 0)
                            Report(progress, "Extracting", 0.7 + idx / (double)total * 0.22,
                                   $"{idx} / {total} files");
                    }
                }
                catch (Exception ex)
                {
                    Report(progress, "Error", 0, $"extract failed: {ex.Message}");
                    return false;
                }

                Report(progress, "Validating", 0.94);
                // A well-formed zip that lacks the expected executable still counts as a failed
                // install, and no marker is written.
                if (!File.Exists(track.ExePath))
                {
                    Report(progress, "Error", 0, "extract missing " + track.ExeName);
                    return false;
                }

                Report(progress, "Removing Mark-of-the-Web", 0.96);
                // This strips the downloaded-from-internet zone stream so Windows does not warn
                // when the extracted files run.
                TryRemoveMotwRecursive(track.InstallDir);
                // The marker is written last, so InstalledVersion only changes after a fully
                // verified and extracted install.
                File.WriteAllText(Path.Combine(track.InstallDir, "installed-version.txt"),
                    $"{release.Version}|{release.GitSha}");
                Report(progress, "Done", 1, $"v{release.Version}");
                LogService.Info($"[{track.LogTag}] installed v{release.Version} → {track.InstallDir}");
                return true;
            }
            finally
            {
                // Cleanup failures are ignored so they cannot hide the real result.
                try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Streams <paramref name="url"/> into <paramref name="path"/> and returns the body's SHA-256 as
    /// lowercase hex. <paramref name="onProgress"/> gets (bytes read, total) while the total is known.
    /// </summary>
    public static async Task<string> DownloadAsync(ConfigService config, string url, string path, long expectedBytes,
        Action<long, long> onProgress, CancellationToken ct)
    {
        using var http = NewHttp(config);
        // This raises the 30-second default from NewHttp for large bodies; it must be set before
        // the first request on this client.
        http.Timeout = TimeSpan.FromMinutes(10);
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // The Content-Length header wins; expectedBytes is used only when the header is absent,
        // and if both are zero, no progress is reported.
        long total = resp.Content.Headers.ContentLength ?? expectedBytes;

        using var src = await resp.Content.ReadAsStreamAsync(ct);
        using var dst = File.Create(path);
        using var sha = SHA256.Create();

        var buf = new byte[256 * 1024];
        long read = 0;
        int n;
        // The file is written and hashed block by block, so the whole package never sits in
        // memory.
        while ((n = await src.ReadAsync(buf.AsMemory(0, buf.Length), ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            sha.TransformBlock(buf, 0, n, null, 0);
            read += n;
            if (total > 0) onProgress(read, total);
        }
        await dst.FlushAsync(ct);
        // Finishing with an empty final block completes the running hash over all the bytes
        // already fed in.
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }

    /// <summary>Launch the installed ValneTiaFigma.exe detached. No-op if not installed.</summary>
    public bool TryLaunch()
    {
        // Returns false rather than throwing when the exe is missing or fails to start, so callers
        // need only check the bool.
        if (GetState() != State.Installed) return false;
        try
        {
            // Starting through the shell detaches the program from this process, and the working
            // directory lets it find files next to itself.
            Process.Start(new ProcessStartInfo(InstalledExePath)
            {
                UseShellExecute = true,
                WorkingDirectory = InstallDir,
            });
            return true;
        }
        catch (Exception ex)
        {
            LogService.Warn($"[figma-installer] launch failed: {ex.Message}");
            return false;
        }
    }

    private static void KillProcesses(string exeName)
    {
        // Both the bare name and the name with ".exe" are tried. Each match has its whole tree
        // killed and is waited on for up to 3 seconds.
        foreach (var n in new[] { Path.GetFileNameWithoutExtension(exeName), exeName })
        {
            try
            {
                foreach (var p in Process.GetProcessesByName(n))
                {
                    // Kill or wait errors (already exited, access denied) are swallowed, and the
                    // Process handle is disposed either way.
                    try { try { p.Kill(entireProcessTree: true); p.WaitForExit(3000); } catch { } }
                    finally { p.Dispose(); }
                }
            }
            catch { }
        }
    }

    private static void TryRemoveMotwRecursive(string root)
    {
        try
        {
            foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                // Deleting the "Zone.Identifier" alternate stream removes the mark; files without
                // it just throw, and the error is ignored.
                try { File.Delete(f + ":Zone.Identifier"); } catch { }
            }
        }
        catch { }
    }

    internal static HttpClient NewHttp(ConfigService config)
    {
        // The caller owns and disposes the client. The bearer header is added only when an access
        // key is set, and the device id is always sent.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        if (!string.IsNullOrEmpty(config.AccessKey))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.AccessKey);
        http.DefaultRequestHeaders.Add("X-Device-Id", config.DeviceId);
        return http;
    }

    /// <summary>
    /// Compares dotted versions part by part and returns a negative, zero or positive value like a
    /// comparer.
    /// </summary>
    public static int CompareVersion(string a, string b)
    {
        var pa = a.Split('.');
        var pb = b.Split('.');
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            // Missing or non-numeric parts count as 0. Example: "1.2" equals "1.2.0", and
            // "1.2-beta" compares as "1.0".
            int va = i < pa.Length && int.TryParse(pa[i], out var x) ? x : 0;
            int vb = i < pb.Length && int.TryParse(pb[i], out var y) ? y : 0;
            // Example: "1.10" vs "1.9" gives 10 − 9 = 1, so numeric order beats string order.
            if (va != vb) return va - vb;
        }
        return 0;
    }

    /// <summary>
    /// With no progress sink the report is dropped, so the install logic never needs to check for
    /// null.
    /// </summary>
    private static void Report(IProgress<InstallProgress>? p, string stage, double pct, string? detail = null) =>
        p?.Report(new InstallProgress(stage, pct, detail));

    /// <summary>
    /// Pct is a 0–1 fraction of the whole install; "Error" stages report 0, and "Done" and "Already
    /// installed" report 1.
    /// </summary>
    public sealed record InstallProgress(string Stage, double Pct, string? Detail);
}
