namespace ValneTia.Services;

public enum BrowserInstallState { NotInstalled, Installed }

/// <summary>A build on a dev-release track, as the track's info endpoint describes it.</summary>
public sealed record RemoteRelease(string Version, string Sha256, long Bytes, string? UploadedAt, string? GitSha);

/// <summary>Install progress; <see cref="Percent"/> is a 0–1 fraction, and an "Error" stage carries the reason.</summary>
public sealed record InstallProgress(string Stage, double Percent, string? Detail);

/// <summary>
/// Downloads + installs / updates / repairs the ValneTia Browser (plugin channel "aibrowser") from
/// the dev-release/windows-browser track into %LocalAppData%\ValneTia\Browser, through the same code
/// as <see cref="FigmaInstaller"/>. The package is served at {ServerUrl}/dev-release/{track}/download.
/// </summary>
public class BrowserInstaller
{
    private readonly ConfigService _config;
    private readonly FigmaInstaller.ReleaseTrack _track;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public BrowserInstaller(ConfigService config)
        : this(config, new("windows-browser", "ValneTiaBrowser-Windows.zip",
            Path.Combine(ManagerConfig.ConfigDir, "Browser"), "ValneTiaBrowser.exe", "browser-installer")) { }

    protected BrowserInstaller(ConfigService config, FigmaInstaller.ReleaseTrack track)
    {
        _config = config;
        _track = track;
    }

    public string InstalledExePath => _track.ExePath;

    public BrowserInstallState GetState() =>
        File.Exists(_track.ExePath) ? BrowserInstallState.Installed : BrowserInstallState.NotInstalled;

    /// <summary>The latest build on the track, or null when there is none or the server can't be reached.</summary>
    public async Task<RemoteRelease?> CheckForUpdateAsync(CancellationToken ct = default) =>
        await FigmaInstaller.CheckAsync(_config, _track, ct) is { } r
            ? new RemoteRelease(r.Version, r.Sha256, r.Bytes, r.UploadedAt, r.GitSha) : null;

    public Task<bool> InstallAsync(IProgress<InstallProgress>? progress = null, CancellationToken ct = default)
        => RunAsync(progress, ct, isUpdate: false);

    /// <summary>Clears the install folder and puts the latest build in it; profiles live elsewhere.</summary>
    public Task<bool> UpdateAsync(IProgress<InstallProgress>? progress = null, CancellationToken ct = default)
        => RunAsync(progress, ct, isUpdate: true);

    /// <summary>Re-extracts the latest build over the install and rotates the manager bearer token.</summary>
    public async Task<bool> RepairAsync(IProgress<InstallProgress>? progress = null, CancellationToken ct = default)
    {
        if (!await RunAsync(progress, ct, isUpdate: false)) return false;
        var manager = ManagerConfig.TryRead() ?? new ManagerConfig.Schema();
        manager.ServerToken = ManagerConfig.NewServerToken();
        ManagerConfig.Save(manager);
        return true;
    }

    // No installed version is passed, so an install always extracts the package again.
    private Task<bool> RunAsync(IProgress<InstallProgress>? progress, CancellationToken ct, bool isUpdate) =>
        FigmaInstaller.InstallReleaseAsync(_gate, _config, _track,
            $"{_config.ServerUrl.TrimEnd('/')}/dev-release/{_track.Track}/download", null, new Relay(progress), ct, isUpdate);

    /// <summary>Hands the shared code's progress on as <see cref="InstallProgress"/>, on the same thread.</summary>
    private sealed class Relay(IProgress<InstallProgress>? to) : IProgress<FigmaInstaller.InstallProgress>
    {
        public void Report(FigmaInstaller.InstallProgress p) => to?.Report(new InstallProgress(p.Stage, p.Pct, p.Detail));
    }
}

/// <summary>The Brave-based browser (plugin channel "aibrowser-brave"), installed the same way into %LocalAppData%\ValneTia\BraveBrowser.</summary>
public sealed class BraveBrowserInstaller : BrowserInstaller
{
    public BraveBrowserInstaller(ConfigService config)
        : base(config, new("windows-browser-brave", "ValneTiaBrave-Windows.zip",
            Path.Combine(ManagerConfig.ConfigDir, "BraveBrowser"), "ValneTiaBrave.exe", "brave-installer")) { }
}
