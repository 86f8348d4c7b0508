using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.Json;

namespace ValneTia.Services;

/// <summary>A release the server offers: GET {ServerUrl}/app/update/check?channel=&amp;version=.</summary>
public sealed class UpdateInfo
{
    /// <summary>False when this build is the latest.</summary>
    public bool Available { get; set; } = true;
    public string Version { get; set; } = "";
    public double FileSizeMb { get; set; }
    public string? Changelog { get; set; }
    public string? DownloadUrl { get; set; }
    /// <summary>Lowercase or uppercase hex; the download is verified against it when present.</summary>
    public string? Sha256 { get; set; }
}

/// <summary>The latest dev build: GET {ServerUrl}/dev-release/windows/info, shaped like the other dev-release tracks.</summary>
public sealed class DevReleaseInfo
{
    public bool Available { get; set; } = true;
    public string? Version { get; set; }
    public string GitSha { get; set; } = "";
    public long Size { get; set; }
    public long? IncrementalSize { get; set; }
    public string? UploadedAt { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary><see cref="Percentage"/> runs 0–100.</summary>
public sealed record UpdateDownloadProgress(double Percentage, long DownloadedBytes, long TotalBytes);

/// <summary>
/// The build's identity (version, git sha and update channel), and its updates: the check against
/// the server, the download with SHA-256, and the swap of the program folder after exit.
/// </summary>
public sealed class UpdateService
{
    private static readonly Assembly Self = typeof(UpdateService).Assembly;

    public static string CurrentVersion { get; } = Self.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The commit the build was made from, or "dev" when unknown.</summary>
    public static string GitSha { get; } =
        Self.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+') is [_, var sha, ..]
            ? sha : "dev";

    /// <summary>"dev" or "release".</summary>
    public static string Channel { get; } =
        Self.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "Channel")?.Value ?? "release";

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private readonly ConfigService _config;

    public UpdateService(ConfigService config) => _config = config;

    private string Server => _config.ServerUrl.TrimEnd('/');

    /// <summary>Where the dev build named by <see cref="CheckDevReleaseAsync"/> is downloaded.</summary>
    public string DevDownloadUrl => Server + "/dev-release/windows/download";

    /// <summary>The release newer than this build, or null when there is none.</summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken ct = default) =>
        await GetInfoAsync<UpdateInfo>($"/app/update/check?channel={Uri.EscapeDataString(Channel)}" +
                                       $"&version={Uri.EscapeDataString(CurrentVersion)}", ct) is { Available: true } info
            ? info : null;

    /// <summary>The latest dev build when it is not this build's commit, else null.</summary>
    public async Task<DevReleaseInfo?> CheckDevReleaseAsync(CancellationToken ct = default) =>
        await GetInfoAsync<DevReleaseInfo>("/dev-release/windows/info", ct) is { Available: true } dev && dev.GitSha != GitSha
            ? dev : null;

    /// <summary>A 404 means there is nothing to offer; other failures throw.</summary>
    private async Task<T?> GetInfoAsync<T>(string path, CancellationToken ct) where T : class
    {
        using var http = FigmaInstaller.NewHttp(_config);
        using var resp = await http.GetAsync(Server + path, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<T>(await resp.Content.ReadAsStringAsync(ct), JsonOpts);
    }

    /// <summary>Downloads the release's zip to a temporary file and gives its path; null without a download URL.</summary>
    public Task<string?> DownloadUpdateAsync(UpdateInfo info, IProgress<UpdateDownloadProgress>? progress, CancellationToken ct) =>
        DownloadAsync(info.DownloadUrl, info.Sha256, (long)(info.FileSizeMb * 1024 * 1024), progress, ct);

    /// <summary>Downloads a dev build, verifies it against <paramref name="sha256"/> and schedules the swap.</summary>
    public async Task<(bool ok, string msg)> InstallFromUrlAsync(string url, string sha256,
        IProgress<UpdateDownloadProgress>? progress, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(sha256)) return (false, "the build has no SHA-256 to verify");
        string? zip;
        try { zip = await DownloadAsync(url, sha256, 0, progress, ct); }
        catch (InvalidDataException ex) { return (false, ex.Message); }
        return zip != null && InstallUpdate(zip) ? (true, "install scheduled") : (false, "install swap could not be scheduled");
    }

    /// <summary>Throws <see cref="InvalidDataException"/> when the body does not match a given SHA-256.</summary>
    private async Task<string?> DownloadAsync(string? url, string? sha256, long expectedBytes,
        IProgress<UpdateDownloadProgress>? progress, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(url)) return null;
        var zip = Path.Combine(Path.GetTempPath(), $"valnetia-update-{Guid.NewGuid():N}.zip");
        try
        {
            var actual = await FigmaInstaller.DownloadAsync(_config, url, zip, expectedBytes,
                (read, total) => progress?.Report(new UpdateDownloadProgress(read * 100.0 / total, read, total)), ct);
            if (!string.IsNullOrEmpty(sha256) && actual != sha256.ToLowerInvariant())
                throw new InvalidDataException($"SHA-256 mismatch (expected {sha256}, got {actual})");
            return zip;
        }
        catch
        {
            File.Delete(zip);
            throw;
        }
    }

    /// <summary>
    /// Schedules the swap: once this process has exited, an elevated PowerShell (one UAC prompt)
    /// unpacks the zip over the program folder and starts the program again. Returns false when
    /// the swap could not be started, also when the UAC prompt is refused.
    /// </summary>
    public bool InstallUpdate(string zipPath)
    {
        try
        {
            var dir = AppContext.BaseDirectory.TrimEnd('\\');
            var exe = Environment.ProcessPath ?? Path.Combine(dir, "ValneTia.exe");
            var script = SwapScript(Environment.ProcessId, zipPath, dir, exe, ServiceInstaller.Query().Installed);
            Process.Start(new ProcessStartInfo("powershell.exe", $"-NoProfile -WindowStyle Hidden -Command \"{script}\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            LogService.Info($"[update] swap scheduled from {zipPath}");
            return true;
        }
        catch (Exception ex)
        {
            LogService.Warn($"[update] swap could not be scheduled: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The swap's PowerShell: waits for process <paramref name="pid"/>, stops the installed service
    /// (it keeps ValneTia.Service.exe in the folder locked) around the unpack, and starts
    /// <paramref name="exe"/> through Explorer so that it does not run elevated.
    /// </summary>
    internal static string SwapScript(int pid, string zipPath, string dir, string exe, bool serviceInstalled)
    {
        static string Q(string s) => "'" + s.Replace("'", "''") + "'";
        return $"Wait-Process -Id {pid} -ErrorAction SilentlyContinue; " +
               (serviceInstalled ? $"Stop-Service -Name {ServiceInstaller.ServiceName} -Force; " : "") +
               $"Expand-Archive -LiteralPath {Q(zipPath)} -DestinationPath {Q(dir)} -Force; " +
               (serviceInstalled ? $"Start-Service -Name {ServiceInstaller.ServiceName}; " : "") +
               $"Remove-Item -LiteralPath {Q(zipPath)}; Start-Process -FilePath explorer.exe -ArgumentList ([char]34 + {Q(exe)} + [char]34)";
    }
}
