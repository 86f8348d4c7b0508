using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ValneTia.Services.Launcher.Models;

namespace ValneTia.Services.Browser;

/// <summary>A running browser and the loopback port of its DevTools endpoint.</summary>
public sealed class ChromeSession
{
    public required string Id { get; init; }
    public required int CdpPort { get; init; }
    internal Process? Process { get; init; }
    internal string? UserDataDir { get; init; }
}

/// <summary>
/// Starts the installed browser headless, one process with its own profile folder and DevTools
/// port per session, and kills it when the session ends.
/// </summary>
public sealed class ChromeProcessManager
{
    /// <summary>
    /// One shared client with a 2 s timeout, so each DevTools probe fails fast inside the 30 s
    /// wait.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(2) };
    private readonly string _browserPath;
    private readonly ConcurrentDictionary<string, ChromeSession> _sessions = new();

    public ChromeProcessManager(string browserPath) => _browserPath = browserPath;

    public IEnumerable<ChromeSession> Sessions => _sessions.Values;

    /// <summary>Launches the browser and returns once its /json/version answers; refuses with <see cref="LauncherBlockedException"/>.</summary>
    public async Task<ChromeSession> StartSessionAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_browserPath))
            throw new LauncherBlockedException(new LauncherError("browser_not_found", $"no browser at {_browserPath}"));

        // Port 0 makes the OS choose a free port. The listener is stopped so the browser can bind
        // that port itself.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start(); var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        // Each session gets a new profile folder named from 12 hex characters of a GUID.
        var dir = Path.Combine(Path.GetTempPath(), "valnetia-browser-" + Guid.NewGuid().ToString("N")[..12]);
        var psi = new ProcessStartInfo(_browserPath) { UseShellExecute = false };
        // ArgumentList passes each item as its own argument, so a temp path with spaces stays
        // whole.
        foreach (var arg in new[] { $"--remote-debugging-port={port}", $"--user-data-dir={dir}", "--headless", "--no-sandbox",
                     "--disable-gpu", "--no-first-run", "--disable-background-networking", "--disable-component-update",
                     "--disable-sync", "about:blank" })
            psi.ArgumentList.Add(arg);
        var proc = Process.Start(psi)!;
        // The session is registered before the wait, so the failure path below can end it.
        var session = Add(port, proc, dir);

        try
        {
            // Polls every 250 ms for up to 30 s, and stops early if the browser process exits.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(250, ct))
            {
                try { await _http.GetStringAsync($"http://127.0.0.1:{port}/json/version", ct); break; }
                catch (Exception) when (!ct.IsCancellationRequested) { }
                if (proc.HasExited || DateTime.UtcNow > deadline)
                    throw new LauncherBlockedException(new LauncherError("browser_no_devtools",
                        $"{_browserPath} did not open its DevTools port {port}"));
            }
        }
        catch
        {
            // Any failure, cancellation included, kills the browser and removes its folder before
            // rethrowing.
            EndSession(session.Id);
            throw;
        }
        LogService.Info($"[chrome] session {session.Id} started (pid={proc.Id} port={port})");
        return session;
    }

    internal ChromeSession Add(int cdpPort, Process? process = null, string? userDataDir = null)
    {
        // The id is a separate 12-hex-character GUID prefix, not the profile folder's.
        var session = new ChromeSession { Id = Guid.NewGuid().ToString("N")[..12], CdpPort = cdpPort, Process = process, UserDataDir = userDataDir };
        _sessions[session.Id] = session;
        return session;
    }

    /// <summary>Kills the session's browser and removes its profile folder; false for an unknown id.</summary>
    public bool EndSession(string id)
    {
        // Removing first means a repeated or concurrent EndSession for the same id returns false
        // and cleans up only once.
        if (!_sessions.TryRemove(id, out var session)) return false;
        try
        {
            // The whole process tree is killed, then up to 5 s is allowed for exit so the profile
            // folder can be deleted.
            if (session.Process is { HasExited: false } p) { p.Kill(entireProcessTree: true); p.WaitForExit(5000); }
            if (session.UserDataDir != null && Directory.Exists(session.UserDataDir)) Directory.Delete(session.UserDataDir, true);
        }
        catch (Exception ex) { LogService.Warn($"[chrome] ending session {id}: {ex.Message}"); }
        // The Process is disposed even when killing or deleting failed.
        session.Process?.Dispose();
        return true;
    }
}
