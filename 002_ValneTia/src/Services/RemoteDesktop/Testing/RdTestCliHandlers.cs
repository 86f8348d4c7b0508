/*
 * Turns automation verbs, each given as a verb name plus a JSON object, into remote-desktop test
 * actions. Results go back on the caller's stream as one JSON object per line, and each reply ends
 * with a done line that may carry an error. DispatchAsync routes each verb to a handler. The
 * connect, disconnect and test handlers share one static RdTestSession guarded by a single-slot
 * semaphore, so starting a session disposes whichever one was active. A test runs connect, timed
 * wait, snapshot, teardown and grading in that order; the matrix sweep repeats it for every
 * device/protocol pair built from the server's online list, and the window verbs do their UI work
 * on the WPF dispatcher.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text.Json;
using ValneTia.Services;
using ValneTia.ViewModels;
using ValneTia.Views.RemoteDesktop;

namespace ValneTia.Services.RemoteDesktop.Testing;

/// <summary>
/// CLI dispatcher for rd-testing `--automation` verbs. Wired from
/// CliAutomationController via a single case.
///
/// Verbs:
///   rd-list
///   rd-connect {device_id, protocol, [platform], [direct_base_url]}
///   rd-stats      — current RdTestSession snapshot
///   rd-disconnect — tear down the active session
///   rd-test {device_id, platform, protocol, [duration_s]}
///     — connect → wait → grade → disconnect; emits the graded result.
///   rd-test-all {[only_protocols], [only_devices], [duration_s]}
///     — enumerate → for each → test → summary.
///   rd-show {device_id, ...} — open / foreground the session window
///   rd-hide {device_id}      — close the session windows of a device
/// </summary>
public static class RdTestCliHandlers
{
    /// <summary>
    /// The one live test session in the process. Connect, disconnect and each test combo replace or
    /// clear it, so a new connect or test ends any session started earlier; stats reports null
    /// while it is empty.
    /// </summary>
    private static RdTestSession? _session;
    /// <summary>
    /// Single-slot semaphore so that one verb's dispose-then-start and another verb's
    /// dispose-then-clear on _session cannot interleave.
    /// </summary>
    private static readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Grading thresholds used by Grade: first frame within 3000 ms, at least 5 fps average, at
    /// most 2 stalls, and latency p95 at most 500 ms. Breaking any one of them rules out PASS.
    /// </summary>
    private const double _firstFrameMaxMs = 3000;
    private const double _fpsMin = 5;
    private const double _stallMax = 2;
    private const double _latP95MaxMs = 500;

    /// <summary>
    /// Routes a verb to its handler. An exception a handler lets through is logged and reported as
    /// a done line carrying its message, so the caller still gets a terminating line. An unknown
    /// verb gets a done line with an error instead of an exception.
    /// </summary>
    public static async Task DispatchAsync(string cmdType, JsonElement cmd,
                                           StreamWriter writer, MainViewModel? vm)
    {
        try
        {
            switch (cmdType)
            {
                case "rd-list":
                    await HandleListAsync(writer, vm);
                    return;
                case "rd-connect":
                    await HandleConnectAsync(cmd, writer, vm);
                    return;
                case "rd-stats":
                    await HandleStatsAsync(writer);
                    return;
                case "rd-disconnect":
                    await HandleDisconnectAsync(writer);
                    return;
                case "rd-test":
                    await HandleTestComboAsync(cmd, writer, vm);
                    return;
                case "rd-test-all":
                    await HandleTestAllAsync(cmd, writer, vm);
                    return;
                case "rd-show":
                    await HandleShowAsync(cmd, writer);
                    return;
                case "rd-hide":
                    await HandleHideAsync(cmd, writer);
                    return;
                default:
                    await WriteDone(writer, $"Unknown rd-testing verb: {cmdType}");
                    return;
            }
        }
        catch (Exception ex)
        {
            LogService.Error($"[rd-test] {cmdType} threw: {ex.Message}");
            await WriteDone(writer, ex.Message);
        }
    }

    // ---- Verb handlers ----

    private static async Task HandleListAsync(StreamWriter writer, MainViewModel? vm)
    {
        // Each server-facing verb needs a logged-in ConfigService, and a null view model counts
        // the same as being logged out.
        var config = vm is null ? null : GetConfigFromVm(vm);
        if (config is null)
        {
            await WriteDone(writer, "not logged in");
            return;
        }
        // Queries the server's session list with the stored access key as a bearer token. The body
        // is passed through raw with the numeric status code, so a non-success response is
        // reported rather than raised.
        using var http = ValneTia.Domain.Net.AiHttpClientFactory.Create();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.AccessKey);
        var resp = await http.GetAsync($"{config.ServerUrl.TrimEnd('/')}/devices/sessions");
        var body = await resp.Content.ReadAsStringAsync();
        await WriteJson(writer, new { type = "rd-list", http_status = (int)resp.StatusCode, payload = body });
        await WriteDone(writer);
    }

    private static async Task HandleConnectAsync(JsonElement cmd, StreamWriter writer, MainViewModel? vm)
    {
        var config = vm is null ? null : GetConfigFromVm(vm);
        if (config is null)
        {
            await WriteDone(writer, "not logged in");
            return;
        }

        // Protocol and platform default to h264 and windows when absent or JSON null, and are
        // lowercased so the pair match below ignores case. A device_id that is missing, null or
        // empty ends the verb with an error.
        var deviceId  = cmd.TryGetProperty("device_id", out var dp)  ? dp.GetString()  : null;
        var protocol  = (cmd.TryGetProperty("protocol", out var pp)  ? pp.GetString()?.ToLowerInvariant() : "h264") ?? "h264";
        var platform  = (cmd.TryGetProperty("platform", out var pl2) ? pl2.GetString()?.ToLowerInvariant() : "windows") ?? "windows";
        var directBaseUrl = cmd.TryGetProperty("direct_base_url", out var ub) ? ub.GetString() : null;
        if (string.IsNullOrEmpty(deviceId))
        {
            await WriteDone(writer, "device_id required");
            return;
        }

        // Maps the platform/protocol pair to a session kind. Any other pair, for example
        // windows/scrcpy, yields null and is rejected with the pair in the message.
        RdTestSession.TargetKind? kind = (platform, protocol) switch
        {
            ("windows", "h264")   => RdTestSession.TargetKind.WinH264,
            ("windows", "mjpeg")  => RdTestSession.TargetKind.WinMjpeg,
            ("windows", "pvnc")   => RdTestSession.TargetKind.WinPvnc,
            ("android", "h264")   => RdTestSession.TargetKind.AndroidH264,
            ("android", "mjpeg")  => RdTestSession.TargetKind.AndroidMjpeg,
            ("android", "scrcpy") => RdTestSession.TargetKind.AndroidScrcpy,
            ("android", "nodes")  => RdTestSession.TargetKind.AndroidNodes,
            _                     => null,
        };
        if (kind is null)
        {
            await WriteDone(writer, $"unknown pair: platform={platform} protocol={protocol}");
            return;
        }

        // Look up a mesh-direct base URL from the live mesh peer table when
        // the caller didn't supply one explicitly.
        var effectiveDirectBase = !string.IsNullOrEmpty(directBaseUrl) ? directBaseUrl : null;
        // An empty direct_base_url counts as not supplied. The first peer whose DeviceId matches
        // (ignoring case) decides: a match without a mesh IP ends the search and leaves the
        // session on the relay, otherwise the URL is built from its mesh IP and a fixed port.
        if (effectiveDirectBase is null)
        {
            try
            {
                foreach (var peer in ValneTia.Services.Mesh.MeshController.Instance.Peers)
                {
                    if (!string.Equals(peer.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.IsNullOrEmpty(peer.MeshIp)) break;
                    effectiveDirectBase = $"http://{peer.MeshIp}:{28185}";
                    break;
                }
            }
            catch { /* mesh service down — continue without a direct URL */ }
        }

        // Under the lock, the earlier session is disposed and the field cleared before the new one
        // starts. If StartAsync throws, the field therefore stays null rather than pointing at a
        // disposed session, and the exception reaches DispatchAsync.
        await _lock.WaitAsync();
        try
        {
            _session?.Dispose();
            _session = null;
            _session = await RdTestSession.StartAsync(
                deviceId, kind.Value,
                config.StreamServerUrl, config.AccessKey,
                directBaseUrl: effectiveDirectBase, externalCt: CancellationToken.None);
        }
        finally { _lock.Release(); }

        // Reports the session as it stands when StartAsync returns. connected can be false, and
        // first_frame_ms is whatever the session had recorded by then.
        await WriteJson(writer, new
        {
            type         = "rd-connect",
            connected    = _session!.Connected,
            device_id    = deviceId,
            platform,
            protocol,
            mesh_direct  = _session.DirectMeshUsed,
            first_frame_ms = _session.FirstFrameMs,
        });
        await WriteDone(writer);
    }

    private static async Task HandleStatsAsync(StreamWriter writer)
    {
        // Snapshot of the current session without stopping it; stats is null when nothing is
        // connected.
        var snap = _session?.Snapshot();
        await WriteJson(writer, new { type = "rd-stats", stats = snap });
        await WriteDone(writer);
    }

    private static async Task HandleDisconnectAsync(StreamWriter writer)
    {
        await _lock.WaitAsync();
        try
        {
            // The snapshot is taken before disposal so the final counters survive the teardown.
            // With no session the reply carries null stats.
            var snap = _session?.Snapshot();
            _session?.Dispose();
            _session = null;
            await WriteJson(writer, new { type = "rd-disconnect", stats = snap });
        }
        finally { _lock.Release(); }
        await WriteDone(writer);
    }

    /// <summary>
    /// Open the session window for a device on the operator's screen (or
    /// bring an already open one forward). A minimised launcher
    /// RemoteDesktopWindow is spawned when none exists yet.
    /// </summary>
    private static async Task HandleShowAsync(JsonElement cmd, StreamWriter writer)
    {
        // Defaults when fields are absent: platform Windows, name Remote, a 1920x1080 screen and
        // an empty IP. Size values that are not integers also fall back to the defaults.
        var deviceId  = cmd.TryGetProperty("device_id",   out var did) ? did.GetString() : null;
        var platform  = cmd.TryGetProperty("platform",    out var pl)  ? pl.GetString()  : "Windows";
        var deviceName= cmd.TryGetProperty("device_name", out var dn)  ? dn.GetString()  : "Remote";
        var width     = cmd.TryGetProperty("screen_width",  out var w) && w.TryGetInt32(out var wi) ? wi : 1920;
        var height    = cmd.TryGetProperty("screen_height", out var h) && h.TryGetInt32(out var hi) ? hi : 1080;
        var ip        = cmd.TryGetProperty("ip_address",    out var ip2) ? ip2.GetString() : "";

        if (string.IsNullOrEmpty(deviceId))
        {
            await WriteDone(writer, "device_id required");
            return;
        }

        // Describes the device for the window and always marks it online. A JSON-null name falls
        // back to the device id.
        var d = new RemoteDesktopWindow.DeviceItem
        {
            DeviceId     = deviceId,
            DisplayName  = deviceName ?? deviceId,
            Platform     = platform ?? "Windows",
            ScreenWidth  = width,
            ScreenHeight = height,
            IpAddress    = ip ?? "",
            IsOnline     = true,
        };

        // ok and err are set inside the dispatcher callback and read once InvokeAsync has
        // completed, so they are captured locals rather than return values.
        var ok = false; string? err = null;
        // Window lookup and creation run on the WPF UI thread. Exceptions are caught inside the
        // callback so the reply can report them in its error field.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                var config = (ConfigService?)ValneTia.App.Services.GetService(typeof(ConfigService));
                // Find or spawn a launcher (RemoteDesktopWindow). Hidden + minimised
                // for CLI-driven sessions — operator just sees the session window.
                var launcher = System.Linq.Enumerable.FirstOrDefault(
                    System.Linq.Enumerable.OfType<RemoteDesktopWindow>(System.Windows.Application.Current.Windows));
                // The first open RemoteDesktopWindow is reused as the launcher. A new one,
                // minimised and kept off the taskbar, is created only when none exists, and it is
                // handed to the new session window as its launcher.
                bool spawnedLauncher = false;
                if (launcher is null)
                {
                    launcher = new RemoteDesktopWindow(config!)
                    {
                        WindowState  = System.Windows.WindowState.Minimized,
                        ShowInTaskbar = false,
                    };
                    launcher.Show();
                    spawnedLauncher = true;
                }
                LogService.Info($"[rd-show] device={deviceId} launcher={(spawnedLauncher ? "spawned" : "reused")}");

                // Session window: find existing or open fresh. Bring it forward.
                var session = System.Linq.Enumerable.FirstOrDefault(
                    System.Linq.Enumerable.OfType<RdSessionWindow>(System.Windows.Application.Current.Windows),
                    w => string.Equals(w.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
                // If a session window for this device already exists (device ids compared ignoring
                // case), it is only brought forward and no second window is opened.
                if (session is not null)
                {
                    BringToFront(session);
                    ok = true;
                    return;
                }
                // Otherwise a new window is built from the DeviceItem, the config and the
                // launcher, then shown and foregrounded.
                var win = new RdSessionWindow(d, config!, launcher);
                win.Show();
                BringToFront(win);
                ok = true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                LogService.Error($"[rd-show] {ex.Message}");
            }
        });

        // error is null on success, and ok is false whenever the callback threw.
        await WriteJson(writer, new { type = "rd-show", ok, device_id = deviceId, error = err });
        await WriteDone(writer);
    }

    /// <summary>
    /// Foreground a window aggressively: 1) restore from minimised state,
    /// 2) flip Topmost briefly, 3) Activate and Focus. Topmost is reset on
    /// an idle dispatcher tick so the window doesn't permanently dominate
    /// other apps.
    /// </summary>
    private static void BringToFront(System.Windows.Window w)
    {
        // Failures are logged as warnings and never propagate, so foregrounding cannot turn a
        // successful show into an error reply.
        try
        {
            if (w.WindowState == System.Windows.WindowState.Minimized)
                w.WindowState = System.Windows.WindowState.Normal;
            w.Topmost = true;
            w.Activate();
            w.Focus();
            // Drop Topmost asynchronously so the OS has time to honour the
            // foreground transition before we revert.
            w.Dispatcher.BeginInvoke(new Action(() => w.Topmost = false),
                                     System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
        catch (Exception ex)
        {
            LogService.Warn($"[rd-show] BringToFront threw: {ex.Message}");
        }
    }

    /// <summary>
    /// Close every open RdSessionWindow for the given device id. No-op when
    /// nothing's open — safe to call from cleanup paths after a failed show.
    /// </summary>
    private static async Task HandleHideAsync(JsonElement cmd, StreamWriter writer)
    {
        var deviceId = cmd.TryGetProperty("device_id", out var did) ? did.GetString() : null;
        if (string.IsNullOrEmpty(deviceId))
        {
            await WriteDone(writer, "device_id required");
            return;
        }
        // closed counts only the windows whose Close call did not throw.
        int closed = 0;
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // The matching windows are copied with ToList before closing, because closing a window
            // removes it from Application.Current.Windows.
            foreach (var w in System.Windows.Application.Current.Windows
                                   .OfType<RdSessionWindow>()
                                   .Where(w => string.Equals(w.DeviceId, deviceId,
                                                              StringComparison.OrdinalIgnoreCase))
                                   .ToList())
            {
                try { w.Close(); closed++; } catch (Exception ex) { LogService.Warn($"[rd-hide] close threw: {ex.Message}"); }
            }
        });
        await WriteJson(writer, new { type = "rd-hide", device_id = deviceId, closed_count = closed });
        await WriteDone(writer);
    }

    /// <summary>
    /// Single combo: connect → wait duration_s → grade → disconnect → emit.
    /// </summary>
    private static async Task HandleTestComboAsync(JsonElement cmd, StreamWriter writer, MainViewModel? vm)
    {
        var config = vm is null ? null : GetConfigFromVm(vm);
        if (config is null)
        {
            await WriteDone(writer, "not logged in");
            return;
        }

        // Same defaults and lowercasing as rd-connect; an unknown pair is not rejected here but
        // comes back from RunComboCoreAsync as a FAIL row.
        var protocol = (cmd.TryGetProperty("protocol", out var pp) ? pp.GetString()?.ToLowerInvariant() : "h264") ?? "h264";
        var platform = (cmd.TryGetProperty("platform", out var pl) ? pl.GetString()?.ToLowerInvariant() : "windows") ?? "windows";
        var deviceId = cmd.TryGetProperty("device_id", out var did) ? did.GetString() : null;
        var durationS = ParseDuration(cmd);
        if (string.IsNullOrEmpty(deviceId))
        {
            await WriteDone(writer, "device_id required");
            return;
        }

        // Errors from starting the session surface as exceptions to DispatchAsync, not as a graded
        // row.
        var combo = await RunComboCoreAsync(config, deviceId, platform, protocol, durationS);
        await WriteJson(writer, combo);
        await WriteDone(writer);
    }

    /// <summary>
    /// Reads duration_s as a JSON number or a numeric string and clamps it to 5 to 600 seconds, so
    /// 2 becomes 5 and 900 becomes 600. A missing or unparsable value gives 30.
    /// </summary>
    private static int ParseDuration(JsonElement cmd)
    {
        if (cmd.TryGetProperty("duration_s", out var d))
        {
            if (d.ValueKind == JsonValueKind.Number) return Math.Clamp(d.GetInt32(), 5, 600);
            if (d.ValueKind == JsonValueKind.String && int.TryParse(d.GetString(), out var di))
                return Math.Clamp(di, 5, 600);
        }
        return 30;
    }

    /// <summary>
    /// matrix sweep over online peers. Optional filters:
    ///   only_protocols: comma-separated subset ("h264,mjpeg")
    ///   only_devices:   comma-separated device-id subset
    /// </summary>
    private static async Task HandleTestAllAsync(JsonElement cmd, StreamWriter writer, MainViewModel? vm)
    {
        var config = vm is null ? null : GetConfigFromVm(vm);
        if (config is null) { await WriteDone(writer, "not logged in"); return; }
        int durationS = ParseDuration(cmd);
        var onlyProtosCsv = cmd.TryGetProperty("only_protocols", out var pp) ? pp.GetString() : null;
        var onlyDevsCsv = cmd.TryGetProperty("only_devices", out var pd) ? pd.GetString() : null;
        // Filters are split on commas with blank entries dropped and entries trimmed, so " h264,
        // ,mjpeg" yields h264 and mjpeg. A blank or absent filter means no filtering, and the
        // match against entries is exact and case-sensitive.
        var onlyProtos = string.IsNullOrWhiteSpace(onlyProtosCsv) ? null : onlyProtosCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var onlyDevs = string.IsNullOrWhiteSpace(onlyDevsCsv) ? null : onlyDevsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // An empty list means either no devices are online or the fetch failed, since
        // ListOnlinePeersAsync swallows errors.
        var peers = await ListOnlinePeersAsync(config);
        if (peers.Count == 0) { await WriteDone(writer, "no online peers"); return; }

        // The whole matrix is built first so combo_total is known before any test runs.
        var combos = new List<(string devId, string devName, string platform, string protocol)>();
        foreach (var (devId, devName, platform, isNodeOnly) in peers)
        {
            if (devId == config.DeviceId) continue; // skip self
            if (onlyDevs is not null && !onlyDevs.Contains(devId)) continue;
            // A Windows peer with only_protocols "mjpeg" yields one combo. A non-node-only Android
            // peer with only_protocols "nodes" yields one nodes combo; without a filter it yields
            // h264, mjpeg and scrcpy only.
            var protocols = platform switch
            {
                "windows" => new[] { "h264", "mjpeg", "pvnc" },
                // Node-only Android devices get only the node protocol; the
                // rest get H.264 / MJPEG / scrcpy, plus nodes when it was
                // asked for explicitly.
                "android" => isNodeOnly
                    ? new[] { "nodes" }
                    : (onlyProtos is not null && onlyProtos.Contains("nodes")
                        ? new[] { "h264", "mjpeg", "scrcpy", "nodes" }
                        : new[] { "h264", "mjpeg", "scrcpy" }),
                _ => Array.Empty<string>(),
            };
            foreach (var p in protocols)
            {
                if (onlyProtos is not null && !onlyProtos.Contains(p)) continue;
                combos.Add((devId, devName, platform, p));
            }
        }
        if (combos.Count == 0) { await WriteDone(writer, "no applicable combos"); return; }

        // The start line announces the combo count and duration before the first test. Each combo
        // then streams its own rd-test-combo line as soon as it finishes.
        await WriteJson(writer, new { type = "rd-test-all-start", combo_total = combos.Count, duration_s = durationS });

        int idx = 0, pass = 0, degraded = 0, fail = 0;
        var results = new List<object>();
        // Combos run one at a time, each taking at least duration_s plus connect and teardown
        // time, because they share the single _session slot.
        foreach (var (devId, devName, platform, protocol) in combos)
        {
            idx++;
            var combo = await RunComboCoreAsync(config, devId, platform, protocol, durationS);
            // The index, total and device name are added to a copy of the graded row before it is
            // streamed and kept for the summary.
            var rowDict = combo.ToDictionary(kv => kv.Key, kv => kv.Value);
            rowDict["combo"] = idx;
            rowDict["combo_total"] = combos.Count;
            rowDict["target_name"] = devName;
            results.Add(rowDict);
            await WriteJson(writer, new { type = "rd-test-combo", result = rowDict });

            // Any verdict other than PASS or DEGRADED counts as a failure, including a missing
            // verdict.
            var verdict = rowDict.TryGetValue("verdict", out var v) ? v as string : null;
            switch (verdict) { case "PASS": pass++; break; case "DEGRADED": degraded++; break; default: fail++; break; }
        }

        // The summary repeats every row alongside the totals, so a reader that only keeps the last
        // line still has all results.
        await WriteJson(writer, new
        {
            type = "rd-test-all-summary",
            pass,
            degraded,
            fail,
            total = combos.Count,
            results,
        });
        await WriteDone(writer);
    }

    /// <summary>
    /// Returns (device id, name, lowercased platform, node-only flag) for online Windows and
    /// Android devices other than this one. A non-success status returns an empty list, and an
    /// exception part-way through returns the entries collected before it.
    /// </summary>
    private static async Task<List<(string, string, string, bool)>> ListOnlinePeersAsync(ConfigService cfg)
    {
        var res = new List<(string, string, string, bool)>();
        try
        {
            using var http = ValneTia.Domain.Net.AiHttpClientFactory.Create();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", cfg.AccessKey);
            var resp = await http.GetAsync($"{cfg.ServerUrl.TrimEnd('/')}/devices/online");
            if (!resp.IsSuccessStatusCode) return res;
            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            // The response must have a devices array; without it GetProperty throws, the catch
            // below logs it, and the list is returned empty.
            foreach (var d in doc.RootElement.GetProperty("devices").EnumerateArray())
            {
                var devId = d.GetProperty("device_id").GetString() ?? "";
                if (devId == cfg.DeviceId) continue;
                // A device counts as online when is_online is true or, failing that, when status
                // is "online"; either field alone is enough.
                if (!(d.TryGetProperty("is_online", out var oo) && oo.GetBoolean()) &&
                    !(d.TryGetProperty("status", out var ss) && (ss.GetString() ?? "") == "online"))
                    continue;
                // Only Windows and Android peers are kept, and their platform is lowercased so the
                // combo switch in the sweep matches it.
                var platform = (d.GetProperty("platform").GetString() ?? "").ToLowerInvariant();
                if (platform != "windows" && platform != "android") continue;
                var name = d.GetProperty("device_name").GetString() ?? "";
                // A device counts as node-only when it has no shell mode,
                // doesn't support wireless debugging, or only offers the
                // "nodes" screen stream.
                bool nodeOnly = false;
                // The checks are tried in order and the first one that applies decides. Example:
                // wireless_debugging_supported false marks node-only even if screen_streams lists
                // several streams, while no_shell_mode false falls through to the next check.
                if (d.TryGetProperty("no_shell_mode", out var nsm) &&
                    nsm.ValueKind == JsonValueKind.True) nodeOnly = true;
                else if (d.TryGetProperty("wireless_debugging_supported", out var wds) &&
                    wds.ValueKind == JsonValueKind.False) nodeOnly = true;
                else if (d.TryGetProperty("screen_streams", out var ss2) &&
                    ss2.ValueKind == JsonValueKind.Array && ss2.GetArrayLength() == 1)
                {
                    var first = ss2.EnumerateArray().First();
                    if (first.ValueKind == JsonValueKind.String && first.GetString() == "nodes")
                        nodeOnly = true;
                }
                res.Add((devId, name, platform, nodeOnly));
            }
        }
        catch (Exception ex) { LogService.Warn($"[rd-test-all] peer list failed: {ex.Message}"); }
        return res;
    }

    /// <summary>
    /// Runs one graded test: arms the target's latency probe, starts a session, waits durationS
    /// seconds, snapshots, tears down, disarms the probe and grades. An unknown pair returns a FAIL
    /// row without contacting the device.
    /// </summary>
    private static async Task<Dictionary<string, object?>> RunComboCoreAsync(
        ConfigService cfg, string deviceId, string platform, string protocol, int durationS)
    {
        var kind = (platform, protocol) switch
        {
            ("windows", "h264")   => RdTestSession.TargetKind.WinH264,
            ("windows", "mjpeg")  => RdTestSession.TargetKind.WinMjpeg,
            ("windows", "pvnc")   => RdTestSession.TargetKind.WinPvnc,
            ("android", "h264")   => RdTestSession.TargetKind.AndroidH264,
            ("android", "mjpeg")  => RdTestSession.TargetKind.AndroidMjpeg,
            ("android", "scrcpy") => RdTestSession.TargetKind.AndroidScrcpy,
            ("android", "nodes")  => RdTestSession.TargetKind.AndroidNodes,
            _ => (RdTestSession.TargetKind?)null,
        };
        if (kind is null)
            return new() { ["device_id"] = deviceId, ["platform"] = platform, ["protocol"] = protocol,
                           ["verdict"] = "FAIL", ["error"] = $"unknown pair {platform}/{protocol}" };

        // Arm the remote device's latency probe for the duration of the combo.
        await SendTargetCommandAsync(cfg, deviceId, "start_latency_probe");

        // Resolve the mesh-direct path from the mesh peer table; without a
        // match the session goes through the relay.
        string? directBaseUrl = null;
        // Same lookup as rd-connect. The first device id match (ignoring case) decides, and a
        // match without a mesh IP leaves the URL null.
        try
        {
            foreach (var peer in ValneTia.Services.Mesh.MeshController.Instance.Peers)
            {
                if (!string.Equals(peer.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrEmpty(peer.MeshIp)) break;
                directBaseUrl = $"http://{peer.MeshIp}:{28185}";
                break;
            }
        }
        catch { /* mesh service down — continue without a direct URL */ }

        // Replaces any session left by an earlier verb. If StartAsync throws, the exception leaves
        // this method before the wait begins.
        await _lock.WaitAsync();
        try
        {
            _session?.Dispose();
            _session = null;
            _session = await RdTestSession.StartAsync(deviceId, kind.Value,
                cfg.StreamServerUrl, cfg.AccessKey,
                directBaseUrl: directBaseUrl, externalCt: CancellationToken.None);
        }
        finally { _lock.Release(); }

        // A null snapshot, when there is no session, grades as FAIL with the reason "no frame
        // arrived".
        Dictionary<string, object?>? snap = null;
        try
        {
            // The snapshot is taken only after the full wait, so it reflects the session at the
            // end of the test window.
            await Task.Delay(TimeSpan.FromSeconds(durationS));
            snap = _session?.Snapshot();
        }
        finally
        {
            // Tear down our end first, then send stop_latency_probe.
            await _lock.WaitAsync();
            // Disposal happens under the lock inside the finally, so the session is torn down even
            // if the wait or the snapshot throws.
            try { _session?.Dispose(); _session = null; }
            finally { _lock.Release(); }
            await SendTargetCommandAsync(cfg, deviceId, "stop_latency_probe");
        }

        return Grade(deviceId, platform, protocol, durationS, snap);
    }

    /// <summary>
    /// Fire-and-forget execute command on a remote device via the server's
    /// HTTP execute endpoint; failures are swallowed so the bench can still
    /// grade the session.
    /// </summary>
    private static async Task SendTargetCommandAsync(ConfigService cfg, string deviceId, string command)
    {
        try
        {
            using var http = ValneTia.Domain.Net.AiHttpClientFactory.Create();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", cfg.AccessKey);
            // Doubled braces in the interpolated string produce literal JSON braces, giving for
            // example {"command":"start_latency_probe","data":{}}. The response is not inspected,
            // so a non-success status counts the same as success.
            var body = new StringContent($"{{\"command\":\"{command}\",\"data\":{{}}}}",
                                         System.Text.Encoding.UTF8, "application/json");
            await http.PostAsync(
                $"{cfg.ServerUrl.TrimEnd('/')}/devices/{deviceId}/execute", body);
        }
        catch
        {
            // Non-fatal: the bench can still grade PASS/DEGRADED without it.
        }
    }

    /// <summary>
    /// Turns a snapshot into a verdict: PASS when every threshold holds, DEGRADED when some failed
    /// but at least one frame arrived, FAIL otherwise, and each failed check adds a reason.
    /// Example: first_frame_ms 800, fps 3.2, frames 96, stalls 0 gives DEGRADED with the single
    /// reason "fps 3.2 &lt; 5".
    /// </summary>
    internal static Dictionary<string, object?> Grade(string deviceId, string platform, string protocol,
                                                     int durationS, Dictionary<string, object?>? snap)
    {
        var firstFrameMs = AsDouble(snap, "first_frame_ms");
        var fps = AsDouble(snap, "fps") ?? 0;
        // Counts are truncated to int, so 12.7 becomes 12. Missing counters default to zero, and a
        // missing fps of 0 fails the fps check on its own.
        var frames = (int)(AsDouble(snap, "frames") ?? 0);
        var stalls = (int)(AsDouble(snap, "stalls") ?? 0);
        var errors = (int)(AsDouble(snap, "errors") ?? 0);
        // Latencies stay null when absent, so the row shows no value and the p95 check is skipped
        // rather than failed.
        var latP50 = AsDouble(snap, "latency_p50_ms") is double v50 ? (int?)v50 : null;
        var latP95 = AsDouble(snap, "latency_p95_ms") is double v95 ? (int?)v95 : null;
        var latMin = AsDouble(snap, "latency_min_ms") is double vmn ? (int?)vmn : null;
        var latMax = AsDouble(snap, "latency_max_ms") is double vmx ? (int?)vmx : null;

        var reasons = new List<string>();
        bool pass = true;
        // A missing first-frame time fails with "no frame arrived"; only a present value is
        // compared with the 3000 ms limit.
        if (firstFrameMs is null)            { pass = false; reasons.Add("no frame arrived"); }
        else if (firstFrameMs > _firstFrameMaxMs) { pass = false; reasons.Add($"first_frame_ms {firstFrameMs:F0} > {_firstFrameMaxMs}"); }
        if (fps < _fpsMin) { pass = false; reasons.Add($"fps {fps:F1} < {_fpsMin}"); }
        if (stalls > _stallMax) { pass = false; reasons.Add($"stalls {stalls} > {_stallMax}"); }
        if (errors > 0) { pass = false; reasons.Add($"errors {errors}"); }
        if (latP95 is int p95 && p95 > _latP95MaxMs) { pass = false; reasons.Add($"latency_p95 {p95} > {_latP95MaxMs}"); }

        // frames decides between DEGRADED and FAIL. For example, a run with frames but 3 stalls is
        // DEGRADED, and a run with no frames is FAIL whatever the other fields say.
        var verdict = pass ? "PASS" : frames > 0 ? "DEGRADED" : "FAIL";
        return new()
        {
            ["device_id"] = deviceId,
            ["platform"] = platform,
            ["protocol"] = protocol,
            ["duration_s"] = durationS,
            ["verdict"] = verdict,
            ["first_frame_ms"] = firstFrameMs,
            ["fps_avg"] = fps,
            ["frames"] = frames,
            ["stalls"] = stalls,
            ["errors"] = errors,
            ["lat_min_ms"] = latMin,
            ["lat_max_ms"] = latMax,
            ["lat_p50_ms"] = latP50,
            ["lat_p95_ms"] = latP95,
            ["reasons"] = reasons,
        };
    }

    /// <summary>
    /// Reads a snapshot field stored as any common boxed numeric type. Other values go through
    /// ToString and double.TryParse under the current culture, and a missing key, a null value or
    /// non-numeric text gives null.
    /// </summary>
    private static double? AsDouble(Dictionary<string, object?>? d, string k)
    {
        if (d is null || !d.TryGetValue(k, out var v) || v is null) return null;
        return v switch
        {
            double dd => dd,
            int ii => ii,
            long ll => ll,
            float ff => ff,
            _ => double.TryParse(v.ToString(), out var od) ? od : null,
        };
    }

    // ---- Helpers ----

    private static ConfigService? GetConfigFromVm(MainViewModel vm)
    {
        // The view model itself is not read. The config comes from the app's service provider and
        // is returned only when logged in; otherwise null, which callers report as "not logged
        // in".
        var svc = ValneTia.App.Services?.GetService(typeof(ConfigService)) as ConfigService;
        if (svc is null) return null;
        return svc.IsLoggedIn ? svc : null;
    }

    /// <summary>
    /// Each object is written as a single compact JSON line, which is the reply framing the caller
    /// reads.
    /// </summary>
    private static async Task WriteJson<T>(StreamWriter writer, T obj)
    {
        var json = JsonSerializer.Serialize(obj);
        await writer.WriteLineAsync(json);
    }

    /// <summary>
    /// Terminating line of every reply: {"done":true}, or {"done":true,"error":"device_id
    /// required"} when a message is given.
    /// </summary>
    private static async Task WriteDone(StreamWriter writer, string? error = null)
    {
        if (error is null) await writer.WriteLineAsync(JsonSerializer.Serialize(new { done = true }));
        else await writer.WriteLineAsync(JsonSerializer.Serialize(new { done = true, error }));
    }
}
