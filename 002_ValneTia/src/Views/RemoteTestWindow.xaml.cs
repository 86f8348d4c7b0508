using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using ValneTia.Services;
using ValneTia.Services.RemoteDesktop.Testing;
using static ValneTia.Services.RemoteDesktop.Testing.RdTestSession;

namespace ValneTia.Views;

/// <summary>
/// Remote-desktop test harness. Uses the ConfigService settings
/// (server URL + device id + access key), then:
///   1. GET /devices/online to populate the target picker
///   2. For each (target × protocol) combo, opens a direct session via
///      RdTestSession.StartAsync, collects frame counts + bitrate +
///      first-frame latency + error count for a user-selected duration,
///      renders an inline result row.
///
/// Verdict colour rules:
///   PASS — first_frame within 3000 ms AND fps ≥ 5 AND stalls ≤ 2 AND errors ≤ 0 AND p95 ≤ 500 ms
///   DEGRADED — frames arrived but at least one of the above failed
///   FAIL — no frame ever arrived
/// </summary>
public partial class RemoteTestWindow : Window
{
    /// <summary>Live-view window opened by `StartAdminDriven`. Kept statically so a
    /// second incoming admin "live test" command reuses the existing window
    /// instead of opening a new window every time. Null when no live test
    /// window is open.</summary>
    private static RemoteTestWindow? _liveWindow;

    // ── Admin-driven test run state ────────────────────────────────────────
    // Tracks the cancellation source per runId so a concurrent /stop?run_id=N
    // from the panel can cancel it.
    private static readonly ConcurrentDictionary<long, CancellationTokenSource> _adminRuns = new();
    // Admin stat pushes go to the admin host.
    private static readonly System.Net.Http.HttpClient _statHttp = ValneTia.Domain.Net.AiHttpClientFactory.Create();

    /// <summary>
    /// Start an admin-driven test run — called by the MainWindow SignalR
    /// dispatcher when an incoming `rd_test_start` addressed to this viewer
    /// arrives. The window is brought up if not already, then a single combo
    /// (target + protocol) runs for `durationS` seconds, posting a stat
    /// snapshot to `postUrl` every 2 s. Cancellation via StopAdminDriven.
    ///
    /// runId lets multiple admin operators drive different targets without
    /// collision — StopAdminDriven(runId) aborts one specific run, the global
    /// RunButton path keeps working unchanged.
    /// </summary>
    public static void StartAdminDriven(
        long runId,
        string targetId,
        string targetName,
        string platform,
        string protocol,
        int durationS,
        string postUrl,
        string postToken)
    {
        // A repeated dispatch for a runId that is already registered is dropped here. The runId is
        // only registered later, inside the dispatcher callback, so this check sees only runs
        // whose callback has already executed; the callback checks again before it starts a run.
        if (_adminRuns.ContainsKey(runId))
        {
            // Duplicate dispatch for the same runId — server-side retry.
            LogService.Info($"[admin-rd-test] StartAdminDriven run={runId} already in flight — ignoring duplicate");
            return;
        }
        // All window work is marshalled to the UI dispatcher, because this entry point is called
        // from the SignalR dispatcher and not from the UI thread.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                // A retry dispatched before the first callback ran passed the check above.
                if (_adminRuns.ContainsKey(runId)) return;
                // Reuse the open window if there is one; otherwise create it.
                var win = _liveWindow;
                // A window that has been created but not yet loaded, or one that has already
                // closed, is not reused. A fresh window is built and becomes the static live
                // window.
                if (win is null || !win.IsLoaded)
                {
                    var config = (ValneTia.Services.ConfigService)App.Services
                        .GetService(typeof(ValneTia.Services.ConfigService))!;
                    win = new RemoteTestWindow(config)
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        // One-shot Topmost flash so a live admin test pops to front
                        // the moment it starts (after Show()), then reverts.
                        Topmost = true,
                    };
                    // The handler clears the static slot only if it still points at this window.
                    // Otherwise an older window closing late would drop the reference to a newer
                    // one.
                    win.Closed += (_, _) =>
                    {
                        if (ReferenceEquals(_liveWindow, win))
                        {
                            _liveWindow = null;
                        }
                    };
                    _liveWindow = win;
                    win.Show();
                    // Topmost is reset at ContextIdle priority, after Show has rendered. The
                    // window jumps to the front once and does not stay pinned above other windows.
                    win.Dispatcher.BeginInvoke(new Action(() => win.Topmost = false), DispatcherPriority.ContextIdle);
                }
                else
                {
                    // Activate does not restore a minimized window, so the state is set to Normal
                    // first.
                    if (win.WindowState == WindowState.Minimized)
                    {
                        win.WindowState = WindowState.Normal;
                    }
                    win.Activate();
                }

                // Dialog is in "run-in-progress" layout — target picker hidden,
                // controls hidden, admin-origin banner shown.
                win.TargetPickerRow.Visibility = Visibility.Collapsed;
                win.ControlsRow.Visibility = Visibility.Collapsed;
                win.AdminBanner.Visibility = Visibility.Visible;
                win.AdminBannerLine1.Text = $"Admin test — {targetName}";
                // Anything other than android or macos, including an unknown platform, gets the
                // desktop icon.
                string icon = platform.Equals("android", StringComparison.OrdinalIgnoreCase) ? "📱"
                            : platform.Equals("macos", StringComparison.OrdinalIgnoreCase) ? "🍎"
                            : "🖥";
                win.AdminBannerLine2.Text = $"{icon} {platform} · {protocol} · {durationS}s · run #{runId}";

                // Track per-run cancellation source. Registered into the
                // global registry so /stop?run_id=N can cancel one run
                // without disturbing others from different operators.
                var runCts = new CancellationTokenSource();
                // The run is registered before the run task starts. This lets StopAdminDriven find
                // it as soon as this callback returns.
                _adminRuns[runId] = runCts;
                _ = win.RunAdminDrivenAsync(runId, targetId, targetName, platform, protocol, durationS, postUrl, postToken, runCts.Token);
            }
            catch (Exception ex)
            {
                LogService.Error($"[admin-rd-test] StartAdminDriven dispatch failed: {ex.Message}");
                // If setup throws, the runId is removed so a later retry with the same runId is
                // not rejected as a duplicate.
                _adminRuns.TryRemove(runId, out _);
            }
        }));
    }

    /// <summary>
    /// Cancel one specific admin-driven run by its runId. Returns true if a
    /// run with that id was in flight (and was cancelled).
    /// </summary>
    public static bool StopAdminDriven(long runId)
    {
        if (_adminRuns.TryRemove(runId, out var cts))
        {
            // Cancel can throw if the source was already disposed. The run still counts as
            // stopped, because it has been removed from the registry.
            try { cts.Cancel(); } catch { /* already disposed */ }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Admin path: no peer-list fetch, no target picker, no loop. One target
    /// + protocol combo, one session, posts stat snapshots every 2 s to the
    /// admin host until cancellation OR the test duration elapses (whichever
    /// first). Auto-closes the window a few seconds after the final post
    /// when no other admin run is in flight.
    /// </summary>
    public async Task RunAdminDrivenAsync(
        long runId,
        string targetId, string targetName, string platform, string protocol,
        int durationS, string postUrl, string postToken, CancellationToken ct)
    {
        var target = new DevicePick
        {
            DeviceId = targetId,
            DisplayName = targetName,
            Platform = (platform ?? "windows").ToLowerInvariant(),
            PlatformIcon = (platform ?? "windows").Equals("android", StringComparison.OrdinalIgnoreCase) ? "\uE8EA" : "\uE7F8",
            PlatformLabel = platform ?? "windows",
        };

        // macOS targets reuse the Windows session kinds for h264, mjpeg and pvnc. Any pair not
        // listed, such as windows/scrcpy, reaches the error branch.
        TargetKind? kind = (target.Platform, protocol) switch
        {
            ("windows", "h264")   => TargetKind.WinH264,
            ("windows", "mjpeg")  => TargetKind.WinMjpeg,
            ("windows", "pvnc")   => TargetKind.WinPvnc,
            ("macos", "h264")     => TargetKind.WinH264,
            ("macos", "mjpeg")    => TargetKind.WinMjpeg,
            ("macos", "pvnc")     => TargetKind.WinPvnc,
            ("android", "h264")   => TargetKind.AndroidH264,
            ("android", "mjpeg")  => TargetKind.AndroidMjpeg,
            ("android", "scrcpy") => TargetKind.AndroidScrcpy,
            ("android", "nodes")  => TargetKind.AndroidNodes,
            _ => null,
        };

        if (kind is null)
        {
            LogService.Warn($"[admin-rd-test] run={runId} unknown (platform, protocol) pair: ({target.Platform}, {protocol})");
            // An unsupported pair is still reported to the admin host, with status "error" and no
            // metrics, so the panel is not left waiting for a run that never started.
            await PostStatAsync(postUrl, postToken, runId, snap: null, elapsedS: 0, status: "error",
                error: $"unknown (platform, protocol) pair: ({target.Platform}, {protocol})");
            _adminRuns.TryRemove(runId, out _);
            return;
        }

        // Inline result row in the dialog list so anyone looking at the
        // dialog sees the same metrics our stat-pusher is posting to the server.
        var resultRow = new ResultRow
        {
            TargetName = targetName,
            Protocol = protocol,
        };
        resultRow.SetPending();
        _results.Add(resultRow);
        StatusText.Text = $"[admin run #{runId}] {targetName} / {protocol} — running {durationS}s…";
        // The device id is cut to at most 8 characters for the log tag. Math.Min keeps the range
        // valid for ids shorter than 8.
        var tagAdmin = $"[admin-rd-test run={runId} target={targetId[..Math.Min(8, targetId.Length)]} proto={protocol}]";
        LogService.Info($"{tagAdmin} START {target.Platform}/{protocol} → {targetName} duration={durationS}s post={postUrl}");

        // Background stat-pusher: every 2 s, exits when our cts cancels.
        var statCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This run's session, set while RunOneComboAsync runs it; each run has its own holder, so
        // overlapping runs in the same window never read each other's session.
        var activeAdminSession = new StrongBox<RdTestSession?>();
        // The stat pusher runs on the thread pool and only reads the session through
        // activeAdminSession. Its first post comes about 2 s after the run starts.
        _ = Task.Run(async () =>
        {
            var sessT0 = DateTime.UtcNow;
            while (!statCts.IsCancellationRequested)
            {
                // A cancelled delay ends the loop quietly rather than faulting the background
                // task.
                try { await Task.Delay(2000, statCts.Token); } catch (OperationCanceledException) { break; }
                if (statCts.IsCancellationRequested) break;
                var snap = activeAdminSession.Value?.Snapshot();
                // Ticks before the session has connected, or after the holder has been cleared,
                // post nothing at all.
                if (snap is null) continue;
                await PostStatAsync(postUrl, postToken, runId, snap, (DateTime.UtcNow - sessT0).TotalSeconds, status: "running");
            }
        }, statCts.Token);

        ComboOutcome? outcome = null;
        string finalStatus = "finished";
        string? errorMsg = null;

        try
        {
            // RunOneComboAsync gets the caller's token, not statCts, so StopAdminDriven cancels
            // the session itself. statCts only ends the pusher.
            outcome = await RunOneComboAsync(tagAdmin, target, protocol, kind.Value, durationS, ct, activeAdminSession);
            resultRow.Apply(outcome);
        }
        catch (OperationCanceledException)
        {
            resultRow.SetCancelled();
            finalStatus = "cancelled";
            LogService.Warn($"{tagAdmin} CANCELLED mid-run");
        }
        catch (Exception ex)
        {
            resultRow.SetError(ex.Message);
            finalStatus = "error";
            errorMsg = ex.Message;
            LogService.Error($"{tagAdmin} THREW {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // Cancelling statCts stops further "running" posts. A post already in flight can still
            // land after this point.
            statCts.Cancel();
            _adminRuns.TryRemove(runId, out _);
            // The holder is cleared here as well as in RunOneComboAsync, so that it is reset even
            // when the session never started.
            activeAdminSession.Value = null;
        }

        // Final post with authoritative verdict + the outcome's metrics.
        var finalSnap = outcome is null ? null : new Dictionary<string, object?>
        {
            ["fps"] = outcome.Fps,
            ["frames"] = outcome.Frames,
            ["first_frame_ms"] = outcome.FirstFrameMs,
            ["stalls"] = outcome.Stalls,
            ["errors"] = outcome.Errors,
            ["latency_p50_ms"] = outcome.P50,
            ["latency_p95_ms"] = outcome.P95,
            ["latency_min_ms"] = outcome.LatMin,
            ["latency_max_ms"] = outcome.LatMax,
            ["verdict"] = outcome.Verdict.ToString(),
            ["reasons"] = outcome.Reasons,
        };
        // elapsed_s in the final post is always the requested duration, even when the run was
        // cancelled or threw early. finalSnap is null in both of those cases.
        await PostStatAsync(postUrl, postToken, runId, finalSnap, durationS, status: finalStatus, error: errorMsg);

        StatusText.Text = $"[admin run #{runId}] done — {finalStatus}";
        // Linger 4 s so the final readout stays visible, then close the window
        // unless another admin run is already in flight.
        _ = Task.Run(async () =>
        {
            await Task.Delay(4000);
            // Close must run on the UI thread. The 4 s delay happens on the thread pool, so the
            // close is marshalled back.
            await Dispatcher.InvokeAsync(() =>
            {
                // The window closes only if no admin run is registered at that moment. A run
                // started during the linger keeps the window open.
                if (_adminRuns.IsEmpty)
                {
                    try
                    {
                        Close();
                    }
                    catch (Exception ex)
                    {
                        LogService.Warn("[admin-rd-test] auto-close failed: " + ex.Message);
                    }
                }
            });
        });
    }

    private static async Task PostStatAsync(
        string url, string token, long runId,
        IDictionary<string, object?>? snap = null,
        double elapsedS = 0, string status = "running", string? error = null)
    {
        // A null or empty URL makes every post a no-op, both the live posts and the final one.
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            // Fresh HttpRequestMessage per call — the static _statHttp is shared across
            // every admin run, and a request message can only be sent once.
            var body = new Dictionary<string, object?>
            {
                ["run_id"] = runId,
                ["status"] = status,
                ["elapsed_s"] = elapsedS,
                ["ts_ms"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            // Keys from snap are copied after the base fields. A snapshot key named run_id,
            // status, elapsed_s or ts_ms replaces the value set here.
            if (error is not null) body["error"] = error;
            if (snap is not null)
                foreach (var kv in snap) body[kv.Key] = kv.Value;

            var json = JsonSerializer.Serialize(body);
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("X-Stat-Token", token);
            req.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            // Any failure is only logged and never reaches the caller. A run keeps going even when
            // the admin host is unreachable.
            using var resp = await _statHttp.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
                LogService.Warn($"[admin-rd-test] stat POST run={runId} HTTP {(int)resp.StatusCode}");
        }
        catch (Exception ex)
        {
            LogService.Warn($"[admin-rd-test] stat POST run={runId} threw: {ex.Message}");
        }
    }

    // ── DevicePick — shape matches /devices/online JSON ────────────────────
    public sealed class DevicePick
    {
        public string DeviceId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Platform { get; set; } = "";
        public string PlatformIcon { get; set; } = "";
        public string PlatformLabel { get; set; } = "";
    }

    // ── Result row (one per (target × protocol) combo) ─────────────────────
    public enum Verdict { Pass, Degraded, Fail }
    public sealed class ResultRow : INotifyPropertyChanged
    {
        public string TargetName { get; set; } = "";
        public string Protocol { get; set; } = "";
        public Verdict Verdict;
        public List<string> Reasons { get; set; } = new();
        public double? FirstFrameMs;
        public double Fps;
        public int Frames;
        public int Stalls;
        public int Errors;
        public int? P50;
        public int? P95;
        public int? LatMin;
        public int? LatMax;
        public bool IsPending = true;
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

        // Bindable props the results DataTemplate binds to.
        public bool Pass => Verdict == Verdict.Pass;
        /// <summary>
        /// A null value means no frame has arrived yet, which is shown as a dash and is different
        /// from 0 ms.
        /// </summary>
        public string FirstFrameText => FirstFrameMs is double ff ? $"{ff:F0} ms" : "—";
        public string FpsText => Fps > 0 ? Fps.ToString("F1") : "0";
        public string FramesText => Frames.ToString();
        public string StallsText => Stalls.ToString();
        public string ErrorsText => Errors.ToString();
        public string P95Text => P95?.ToString() ?? "—";
        public string LatMinText => LatMin?.ToString() ?? "—";
        public string LatMaxText => LatMax?.ToString() ?? "—";
        public string VerdictText => IsPending ? "…" :
            Verdict switch { Verdict.Pass => "PASS", Verdict.Degraded => "DEGRADED", _ => "FAIL" };
        /// <summary>
        /// A new brush is created on every read. This is why RefreshBindings has to raise the brush
        /// properties for the colour to change.
        /// </summary>
        public Brush VerdictBackground => IsPending ? new SolidColorBrush(Color.FromArgb(0x30, 0x8A, 0x8A, 0x9A)) :
            Verdict switch
            {
                Verdict.Pass     => new SolidColorBrush(Color.FromArgb(0x30, 0x2E, 0xA0, 0x43)),
                Verdict.Degraded => new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xA6, 0x57)),
                _                => new SolidColorBrush(Color.FromArgb(0x30, 0xDA, 0x37, 0x33)),
            };
        public Brush VerdictForeground => IsPending ? new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x9A)) :
            Verdict switch
            {
                Verdict.Pass     => new SolidColorBrush(Color.FromRgb(0x2E, 0xA0, 0x43)),
                Verdict.Degraded => new SolidColorBrush(Color.FromRgb(0xFF, 0xA6, 0x57)),
                _                => new SolidColorBrush(Color.FromRgb(0xDA, 0x37, 0x33)),
            };
        public Brush RowBackground => new SolidColorBrush(Color.FromArgb(0x08, 0xFF, 0xFF, 0xFF));

        // Short reasons string for the row; the full list goes in the tooltip.
        public string ReasonsShort => Reasons.Count == 0 ? "" : string.Join("; ", Reasons.Take(2));
        public string ReasonsFull => string.Join("\n", Reasons);

        /// <summary>Drop back to the pending (placeholder "…") state.
        /// SetCancelled / SetError clear IsPending so the row shows its
        /// final verdict.</summary>
        public void SetPending()
        {
            IsPending = true;
            RefreshBindings();
        }

        public void SetCancelled()
        {
            IsPending = false;
            Verdict = Verdict.Fail;
            Reasons = new List<string> { "cancelled" };
            RefreshBindings();
        }

        public void SetError(string msg)
        {
            IsPending = false;
            Verdict = Verdict.Fail;
            Reasons = new List<string> { "exception: " + msg };
            RefreshBindings();
        }

        /// <summary>Set metrics WITHOUT touching the verdict — used by the
        /// live tick so the row's metrics update in real time even though
        /// the verdict can only be computed at test end.
        /// IsPending stays true so VerdictText still shows "…".</summary>
        public void ApplyPartial(ComboOutcome o)
        {
            FirstFrameMs = o.FirstFrameMs;
            Fps = o.Fps;
            Frames = o.Frames;
            Stalls = o.Stalls;
            Errors = o.Errors;
            P50 = o.P50;
            P95 = o.P95;
            LatMin = o.LatMin;
            LatMax = o.LatMax;
            // While IsPending stays true, the live-tick lookup in RunOneComboAsync can still find
            // this row.
            IsPending = true;
            RefreshBindings();
        }

        public void Apply(ComboOutcome o)
        {
            // ApplyPartial raises the bindings once with IsPending still true. The second refresh
            // below then shows the final verdict.
            ApplyPartial(o);
            Verdict = o.Verdict;
            Reasons = o.Reasons;
            IsPending = false;
            RefreshBindings();
        }

        /// <summary>
        /// Pass and the P50 value have no bound text, so neither is raised here.
        /// </summary>
        private void RefreshBindings()
        {
            Raise(nameof(FirstFrameText));
            Raise(nameof(FpsText));
            Raise(nameof(FramesText));
            Raise(nameof(StallsText));
            Raise(nameof(ErrorsText));
            Raise(nameof(P95Text));
            Raise(nameof(LatMinText));
            Raise(nameof(LatMaxText));
            Raise(nameof(VerdictText));
            Raise(nameof(VerdictBackground));
            Raise(nameof(VerdictForeground));
            Raise(nameof(ReasonsShort));
            Raise(nameof(ReasonsFull));
        }
    }

    // ── State ──────────────────────────────────────────────────────────────
    private readonly ConfigService _config;
    private readonly ObservableCollection<DevicePick> _devices = new();
    private readonly ObservableCollection<ResultRow> _results = new();
    private CancellationTokenSource? _cts;

    // Rolling time-series for the FPS / Latency canvas charts. Each entry is
    // (seconds since combo start, value). Reset at the start of every combo.
    private readonly List<(double X, double Y)> _fpsSeries = new();
    private readonly List<(double X, double Y)> _latSeries = new();

    public RemoteTestWindow(ConfigService config)
    {
        InitializeComponent();
        _config = config;
        TargetList.ItemsSource = _devices;
        ResultsList.ItemsSource = _results;

        DurationSlider.ValueChanged += (_, e) =>
            DurationLabel.Text = $"{(int)e.NewValue} s";

        // The peer list loads on every load, including windows opened by an admin run where the
        // picker is hidden.
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        try
        {
            StatusText.Text = "Loading online peers…";
            using var http = ValneTia.Domain.Net.AiHttpClientFactory.Create();
            http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _config.AccessKey);
            // TrimEnd stops a configured trailing slash from turning into "//devices/online".
            var url = _config.ServerUrl.TrimEnd('/') + "/devices/online";
            var resp = await http.GetAsync(url);
            if (!resp.IsSuccessStatusCode)
            {
                StatusText.Text = $"Peer list failed: HTTP {(int)resp.StatusCode}";
                return;
            }
            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            _devices.Clear();
            foreach (var p in doc.RootElement.GetProperty("devices").EnumerateArray())
            {
                var devId = p.GetProperty("device_id").GetString() ?? "";
                // The viewer's own device is never offered as a target.
                if (devId == _config.DeviceId) continue; // skip our own row
                // A device with no is_online field is treated as offline. GetBoolean throws if the
                // field holds anything other than a JSON boolean, and that throw ends up in the
                // catch below.
                if (!p.TryGetProperty("is_online", out var io) || !io.GetBoolean()) continue;
                var plat = (p.GetProperty("platform").GetString() ?? "").ToLowerInvariant();
                // Only Windows and Android targets are listed. The macOS mapping in the admin path
                // is never reached from this picker.
                if (plat != "windows" && plat != "android") continue; // only Windows and Android targets are listed
                _devices.Add(new DevicePick
                {
                    DeviceId = devId,
                    DisplayName = p.GetProperty("device_name").GetString() ?? "Unknown",
                    Platform = plat,
                    PlatformIcon = plat == "android" ? "\uE8EA" : "\uE7F8",
                    PlatformLabel = plat,
                });
            }
            StatusText.Text = _devices.Count == 0
                ? "No online peers found for this account."
                : $"Found {_devices.Count} online peer(s). Pick targets and click Run.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Peer list error: {ex.Message}";
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
    private void SelectAll_Click(object sender, RoutedEventArgs e) => TargetList.SelectAll();
    private void ClearSelection_Click(object sender, RoutedEventArgs e)
    {
        TargetList.UnselectAll();
        _results.Clear();
        _fpsSeries.Clear();
        _latSeries.Clear();
        FpsCanvas.Children.Clear();
        LatCanvas.Children.Clear();
        StatusText.Text = "";
    }

    // Cartesian product: (target × protocol). Line = one (target, protocol).
    // Android additionally supports "scrcpy" and "nodes"; unsupported
    // (platform, protocol) pairs are skipped.
    private List<(DevicePick Target, string Proto, TargetKind Kind)> BuildCombos()
    {
        var picked = TargetList.SelectedItems.Cast<DevicePick>().ToList();
        var protos = new List<string>();
        if (ChkH264.IsChecked == true) protos.Add("h264");
        if (ChkMjpeg.IsChecked == true) protos.Add("mjpeg");
        if (ChkPvnc.IsChecked == true) protos.Add("pvnc");
        if (ChkScrcpy.IsChecked == true) protos.Add("scrcpy");
        if (ChkNodes.IsChecked == true) protos.Add("nodes");

        var combos = new List<(DevicePick, string, TargetKind)>();
        foreach (var t in picked)
        {
            foreach (var proto in protos)
            {
                // Unlike the admin switch, this one has no macOS arms, and pairs such as
                // windows/scrcpy are skipped silently.
                var kind = (t.Platform, proto) switch
                {
                    ("windows", "h264")  => TargetKind.WinH264,
                    ("windows", "mjpeg") => TargetKind.WinMjpeg,
                    ("windows", "pvnc")  => TargetKind.WinPvnc,
                    ("android", "h264")  => TargetKind.AndroidH264,
                    ("android", "mjpeg") => TargetKind.AndroidMjpeg,
                    ("android", "scrcpy") => TargetKind.AndroidScrcpy,
                    ("android", "nodes") => TargetKind.AndroidNodes,
                    _ => (TargetKind?)null,
                };
                if (kind is not null) combos.Add((t, proto, kind.Value));
            }
        }
        return combos;
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        var combos = BuildCombos();
        if (combos.Count == 0)
        {
            StatusText.Text = "Pick at least one target and one protocol.";
            return;
        }

        _results.Clear();
        RunButton.IsEnabled = false;
        CancelButton.IsEnabled = true;
        _cts = new CancellationTokenSource();
        int durationS = (int)DurationSlider.Value;
        var runT0 = DateTime.UtcNow;
        int passed = 0, degraded = 0, failed = 0;
        // This runId is a local label made from the time of day and is used only in log tags. It
        // is not tied to the admin runId registry.
        var runId = $"w{DateTime.Now:HHmmss}";
        LogService.Info($"[rd-test run={runId}] START viewer={_config.DeviceId[..Math.Min(8, _config.DeviceId.Length)]} combos={combos.Count} durationS={durationS}");
        foreach (var (tg, p, _) in combos)
            LogService.Info($"[rd-test run={runId}]   combo → {tg.Platform}/{p} {tg.DisplayName} ({tg.DeviceId[..Math.Min(8, tg.DeviceId.Length)]})");

        try
        {
            for (int i = 0; i < combos.Count; i++)
            {
                // The token is checked between combos as well. A cancel that lands between two
                // sessions still stops the loop.
                if (_cts.IsCancellationRequested) break;
                var (target, proto, kind) = combos[i];
                var tag = $"[rd-test run={runId} combo={i + 1}/{combos.Count} target={target.DeviceId[..Math.Min(8, target.DeviceId.Length)]} proto={proto}]";
                StatusText.Text = $"[{i + 1}/{combos.Count}] {target.DisplayName} / {proto} — running {durationS}s…";
                LogService.Info($"{tag} START {target.Platform}/{proto} → {target.DisplayName} runSecs={durationS}");
                var comboT0 = DateTime.UtcNow;

                var row = new ResultRow
                {
                    TargetName = target.DisplayName,
                    Protocol = proto,
                };
                row.SetPending();
                _results.Add(row);

                try
                {
                    var outcome = await RunOneComboAsync(tag, target, proto, kind, durationS, _cts.Token);
                    row.Apply(outcome);
                    // The counters only cover combos that returned an outcome. A combo that threw
                    // marks its row FAIL in the catch below but adds nothing to these counts.
                    switch (outcome.Verdict)
                    {
                        case Verdict.Pass: passed++; break;
                        case Verdict.Degraded: degraded++; break;
                        default: failed++; break;
                    }
                    var verdictStr = outcome.Verdict.ToString().ToUpperInvariant();
                    var ffStr = outcome.FirstFrameMs?.ToString("F0") ?? "-";
                    var latMinStr = outcome.LatMin?.ToString() ?? "-";
                    var latMaxStr = outcome.LatMax?.ToString() ?? "-";
                    var p95Str = outcome.P95?.ToString() ?? "-";
                    var reasonsStr = outcome.Reasons.Count > 0 ? " — reasons: " + string.Join("; ", outcome.Reasons) : "";
                    LogService.Info($"{tag} END {verdictStr} in {(DateTime.UtcNow - comboT0).TotalSeconds:F1}s — first_frame_ms={ffStr} fps_avg={outcome.Fps:F1} frames={outcome.Frames} stalls={outcome.Stalls} errors={outcome.Errors} lat_min={latMinStr} lat_max={latMaxStr} p95={p95Str}{reasonsStr}");
                }
                catch (OperationCanceledException)
                {
                    row.SetCancelled();
                    LogService.Warn($"{tag} CANCELLED mid-run");
                    // Rethrowing leaves the combo loop, so no further combos start after a cancel.
                    // The outer catch writes the summary.
                    throw;
                }
                catch (Exception ex)
                {
                    row.SetError(ex.Message);
                    LogService.Error($"{tag} THREW {ex.GetType().Name}: {ex.Message}");
                }
            }
            var summaryStr = $"{passed} pass · {degraded} degraded · {failed} fail";
            StatusText.Text = _cts.IsCancellationRequested
                ? $"Cancelled — {summaryStr} (of {combos.Count})"
                : $"Done — {summaryStr} in {(DateTime.UtcNow - runT0).TotalSeconds:F1}s";
            LogService.Info($"[rd-test run={runId}] DONE — {summaryStr} (of {combos.Count}) in {(DateTime.UtcNow - runT0).TotalSeconds:F1}s");
        }
        catch (OperationCanceledException)
        {
            var summaryStr = $"{passed} pass · {degraded} degraded · {failed} fail";
            StatusText.Text = $"Cancelled — {summaryStr} (of {combos.Count})";
            LogService.Warn($"[rd-test run={runId}] CANCELLED — {summaryStr} (of {combos.Count})");
        }
        finally
        {
            RunButton.IsEnabled = true;
            CancelButton.IsEnabled = false;
            // After disposal _cts is nulled, so a late Cancel click becomes a no-op through the
            // null-conditional operator.
            _cts?.Dispose();
            _cts = null;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    /// <summary>
    /// Runs one (target, protocol) session: opens, accumulates frames for
    /// `durationS`, closes, returns the summary. Cancellation propagates as
    /// OperationCanceledException so the outer loop can distinguish "stopped
    /// by user" from "target failed".
    /// </summary>
    private async Task<ComboOutcome> RunOneComboAsync(
        string tag, DevicePick target, string proto, TargetKind kind, int durationS, CancellationToken ct,
        StrongBox<RdTestSession?>? adminSession = null)
    {
        // Pull the target's MeshIp from MeshController if we're meshed with
        // them: when available we hand the test session the peer's mesh-IP
        // base URL for a direct connection. When the peer isn't meshed,
        // directBaseUrl stays null and the session goes through the server relay.
        string? directBaseUrl = null;
        try
        {
            var meshLambda = ValneTia.Services.Mesh.MeshController.Instance;
            foreach (var p in meshLambda.Peers)
            {
                if (!string.Equals(p.DeviceId, target.DeviceId, StringComparison.OrdinalIgnoreCase)) continue;
                // If the peer is in the mesh list but has no mesh IP, the search stops and the
                // session goes through the server relay.
                if (string.IsNullOrEmpty(p.MeshIp)) break;
                directBaseUrl = $"http://{p.MeshIp}:{28185}";
                break;
            }
        }
        catch { /* mesh not available — fall through with directBaseUrl=null */ }

        _fpsSeries.Clear();
        _latSeries.Clear();
        // Dispatcher.Invoke runs inline when already on the UI thread, which is the case for both
        // callers here.
        Dispatcher.Invoke(() =>
        {
            LivePreview.Source = null;
            PreviewOverlay.Text = $"Connecting to {target.DisplayName} / {proto}…";
            PreviewOverlay.Visibility = Visibility.Visible;
            LiveStripe.Visibility = Visibility.Collapsed;
            StatFps.Text = "—";
            StatKbps.Text = "—";
            StatFrames.Text = "0";
            StatFirstFrame.Text = "—";
            StatLatMin.Text = "—";
            StatLatMax.Text = "—";
            StatP95.Text = "—";
            StatErrors.Text = "0";
            FpsCanvas.Children.Clear();
            LatCanvas.Children.Clear();
        });

        LogService.Info($"{tag} connect direct_base_url={directBaseUrl ?? "(server-relay)"}");
        // Disposal at the end of this method closes the session on every path, including
        // cancellation.
        using var session = await RdTestSession.StartAsync(
            target.DeviceId, kind,
            _config.StreamServerUrl,
            _config.AccessKey,
            directBaseUrl,
            ct);
        LogService.Info($"{tag} session connected={session.Connected} direct_mesh_used={session.DirectMeshUsed}");
        // This publishes the session to the admin run's stat pusher, which reads it from another
        // thread.
        if (adminSession is not null) adminSession.Value = session; // expose for admin stat-pusher

        // Render frames into the preview box as they arrive. FrameReady may
        // fire off the UI thread, so marshal into the UI dispatcher before
        // touching the WPF Image source.
        void OnFrame(System.Windows.Media.Imaging.BitmapSource bmp)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LivePreview.Source = bmp;
                PreviewOverlay.Visibility = Visibility.Collapsed;
                LiveStripe.Visibility = Visibility.Visible;
            }));
        }
        session.FrameReady += OnFrame;

        try
        {
            var t0 = DateTime.UtcNow;
            // Starting at -5 makes the first tick, at elapsed second 0, satisfy the 5 s gap, so it
            // logs immediately.
            int lastLoggedAtSec = -5;   // once per 5s of the loop
            bool firstFrameLogged = false;
            // The loop checks elapsed wall-clock time, not a tick count. With a 500 ms delay, a 20
            // s run takes about 40 snapshots.
            while ((DateTime.UtcNow - t0).TotalSeconds < durationS)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Delay(500, ct);
                var snap = session.Snapshot();
                var outcome = ComboOutcome.FromSnapshot(target, proto, snap, partial: true);
                // Feed the rolling time series for the FPS / Latency charts.
                double elapsedSoFar = (DateTime.UtcNow - t0).TotalSeconds;
                _fpsSeries.Add((elapsedSoFar, outcome.Fps));
                if (outcome.P95 is int p95v) _latSeries.Add((elapsedSoFar, p95v));

                // Live tick: push current metrics into BOTH the inline row
                // and the live stats panel.
                double? kbps = null;
                // A value whose runtime type does not match the one tested here is treated as
                // absent; nothing is converted.
                if (snap.TryGetValue("kbps", out var kbpsObj) && kbpsObj is double kb) kbps = kb;
                int fpsNow = 0;
                if (snap.TryGetValue("fps_now", out var fpsNowObj) && fpsNowObj is int fn) fpsNow = fn;
                int? latencyLast = null;
                if (snap.TryGetValue("latency_last_ms", out var lastObj) && lastObj is int lst) latencyLast = lst;
                int? latMin = null, latMax = null;
                if (snap.TryGetValue("latency_min_ms", out var minObj) && minObj is int lm) latMin = lm;
                if (snap.TryGetValue("latency_max_ms", out var maxObj) && maxObj is int lM) latMax = lM;

                Dispatcher.Invoke(() =>
                {
                    // The live row is found by display name, protocol and pending state, not by
                    // reference. The first pending row that matches receives the update.
                    var match = _results.FirstOrDefault(r =>
                        r.TargetName == target.DisplayName && r.Protocol == proto && r.IsPending);
                    match?.ApplyPartial(outcome);

                    StatFps.Text = $"{fpsNow} / {outcome.Fps:F1}";
                    StatKbps.Text = kbps?.ToString("F0") ?? "—";
                    StatFrames.Text = outcome.Frames.ToString();
                    StatFirstFrame.Text = outcome.FirstFrameMs is double ff ? $"{ff:F0}" : "—";
                    StatLatMin.Text = latMin?.ToString() ?? "—";
                    StatLatMax.Text = latMax?.ToString() ?? "—";
                    StatP95.Text = outcome.P95?.ToString() ?? "—";
                    StatErrors.Text = outcome.Errors.ToString();
                    if (snap.TryGetValue("open_url", out var o) && o is string open)
                    {
                        var sid = snap.TryGetValue("session_log_id", out var s) && s is string ss ? ss : null;
                        var meshUsed = snap.TryGetValue("direct_mesh_used", out var du)
                            && du is true;
                        PreviewOverlay.Text = $"[rd-session {sid}]{(meshUsed ? "  MESH" : "")}  {open}";
                    }
                    // The last probe latency is labelled "(last)" so it isn't
                    // mistaken for the p95.
                    StatLatencyLabel.Text = latencyLast is int ll
                        ? $"latency: {ll} ms (last)"
                        : "latency: (no probe — target isn't painting the marker)";
                    // The latency range is shown only when both min and max are present.
                    LiveStatsText.Text =
                        $"{target.Platform}/{proto} → {target.DisplayName}  " +
                        $"fps {fpsNow}/{outcome.Fps:F1}  " +
                        (latMin is int lmin && latMax is int lmax
                            ? $"lat {lmin}-{lmax}/p95 {outcome.P95?.ToString() ?? "-"} ms" : "lat (no probe)") + "  " +
                        $"frames {outcome.Frames}";
                    // The FPS chart starts at a 0–30 scale with a marker at 5, which is the PASS
                    // floor for fps.
                    DrawLine(FpsCanvas, _fpsSeries,
                        yMin: 0, yMax: 30,
                        lineColor: Color.FromRgb(0x2E, 0xA0, 0x43),
                        showTarget: 5.0);
                    // The latency chart starts at a 0–2000 ms scale with a marker at 500, which is
                    // the p95 limit.
                    DrawLine(LatCanvas, _latSeries,
                        yMin: 0, yMax: 2000,
                        lineColor: Color.FromRgb(0xFF, 0xA6, 0x57),
                        showTarget: 500.0);
                });

                // The first frame time is logged once, on the first tick where it is known.
                if (!firstFrameLogged && outcome.FirstFrameMs is double ffLog)
                {
                    firstFrameLogged = true;
                    LogService.Info($"{tag} first_frame_ms={ffLog:F0}");
                }
                int elapsedSec = (int)elapsedSoFar;
                if (elapsedSec - lastLoggedAtSec >= 5)
                {
                    lastLoggedAtSec = elapsedSec;
                    LogService.Info($"{tag} stat t={elapsedSec}s fps={outcome.Fps:F1} frames={outcome.Frames} stalls={outcome.Stalls} err={outcome.Errors} p50={outcome.P50?.ToString() ?? "-"} p95={outcome.P95?.ToString() ?? "-"}");
                }
            }
        }
        finally
        {
            // The handler is detached before the session is disposed, so no late frame is painted
            // into the next combo's preview.
            session.FrameReady -= OnFrame;
            // Clear the admin run's session holder, so its stat pusher stops reading a disposed
            // session.
            if (adminSession is not null)
            {
                adminSession.Value = null;
            }
        }

        // Build the outcome from the session's final snapshot (authoritative,
        // not derived from the 500 ms partials).
        var finalSnap = session.Snapshot();
        // The verdict comes only from this last snapshot. The partial outcomes built during the
        // loop carry a placeholder verdict.
        return ComboOutcome.FromSnapshot(target, proto, finalSnap, partial: false);
    }

    /// <summary>
    /// Paint a polyline into a Canvas. Series values map linearly to
    /// [yMin, yMax] (extended to fit the data); X axis spans [0, latest sample].
    /// Dashed red line at showTarget marks the threshold. The canvas is
    /// cleared and redrawn on every new sample.
    /// </summary>
    private static void DrawLine(Canvas canvas, List<(double X, double Y)> series,
        double yMin, double yMax, Color lineColor, double showTarget)
    {
        canvas.Children.Clear();
        // Canvas dimensions are only known after layout; skip until then.
        double w = canvas.ActualWidth;
        double h = canvas.ActualHeight;
        // ActualWidth and ActualHeight are 0 before layout, which leaves the canvas empty until it
        // has a size.
        if (w <= 1 || h <= 1 || series.Count == 0) return;
        // xMax is at least 1, which avoids a zero divisor; for example, a first sample at x = 0.5
        // is drawn at half the width.
        double xMax = Math.Max(1.0, series[^1].X);
        // The top of the scale grows to 10% above the largest sample. For example, a peak of 40
        // fps gives yHi = 44 instead of 30.
        double yLo = yMin, yHi = Math.Max(yMax, series.Max(p => p.Y) * 1.1);

        // Target line — horizontal dashed marker showing the threshold.
        if (showTarget > 0 && showTarget >= yLo && showTarget <= yHi)
        {
            // y = 0 maps to the bottom of the canvas. For example, with h = 90, yLo = 0 and yHi =
            // 30, the 5 fps target sits at 90 − 15 = 75.
            double ty = h - ((showTarget - yLo) / (yHi - yLo)) * h;
            var tl = new Line
            {
                X1 = 0, Y1 = ty, X2 = w, Y2 = ty,
                Stroke = new SolidColorBrush(Color.FromArgb(0x60, 0xFF, 0x66, 0x66)),
                StrokeThickness = 1,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 3 },
            };
            canvas.Children.Add(tl);
        }

        var poly = new Polyline
        {
            Stroke = new SolidColorBrush(lineColor),
            StrokeThickness = 1.5,
        };
        foreach (var (x, y) in series)
        {
            double px = (x / xMax) * w;
            double py = h - ((y - yLo) / (yHi - yLo)) * h;
            // A sample value that is not a finite number is pinned to the bottom of the canvas
            // instead of breaking the polyline.
            if (double.IsNaN(py) || double.IsInfinity(py)) py = h;
            poly.Points.Add(new System.Windows.Point(px, py));
        }
        canvas.Children.Add(poly);
    }

    // ── Outcome ────────────────────────────────────────────────────────────
    public sealed class ComboOutcome
    {
        public string TargetName = "";
        public string Protocol = "";
        public double? FirstFrameMs;
        public double Fps;
        public int Frames;
        public int Stalls;
        public int Errors;
        public int? P50;
        public int? P95;
        public int? LatMin;
        public int? LatMax;
        public Verdict Verdict;
        public List<string> Reasons = new();

        public bool Pass => Verdict == Verdict.Pass;

        public static ComboOutcome FromSnapshot(
            DevicePick target, string proto,
            Dictionary<string, object?> snap, bool partial)
        {
            var o = new ComboOutcome { TargetName = target.DisplayName, Protocol = proto };
            o.FirstFrameMs = AsDouble(snap, "first_frame_ms");
            o.Fps = AsDouble(snap, "fps") ?? 0;
            // The int casts truncate toward zero; for example, 12.7 frames becomes 12.
            o.Frames = (int)(AsDouble(snap, "frames") ?? 0);
            o.Stalls = (int)(AsDouble(snap, "stalls") ?? 0);
            o.Errors = (int)(AsDouble(snap, "errors") ?? 0);
            o.P50 = (int?)AsDouble(snap, "latency_p50_ms");
            o.P95 = (int?)AsDouble(snap, "latency_p95_ms");
            o.LatMin = (int?)AsDouble(snap, "latency_min_ms");
            o.LatMax = (int?)AsDouble(snap, "latency_max_ms");

            // Partial outcomes get Fail only as a filler value. The rows they update stay pending,
            // so this verdict is never shown.
            if (partial) { o.Verdict = Verdict.Fail; return o; }

            var reasons = new List<string>();
            bool pass = true;
            // A missing first-frame time counts as "no frame arrived", whatever the frame count
            // says.
            if (o.FirstFrameMs is null) { pass = false; reasons.Add("no frame arrived"); }
            else if (o.FirstFrameMs > 3000) { pass = false; reasons.Add($"first_frame_ms {o.FirstFrameMs:F0} > 3000"); }
            if (o.Fps < 5) { pass = false; reasons.Add($"fps {o.Fps:F1} < 5"); }
            if (o.Stalls > 2) { pass = false; reasons.Add($"stalls {o.Stalls} > 2"); }
            if (o.Errors > 0) { pass = false; reasons.Add($"errors {o.Errors}"); }
            // A missing p95, meaning no latency probe, does not block PASS; only a measured value
            // above 500 ms does.
            if (o.P95 is int p95v && p95v > 500) { pass = false; reasons.Add($"latency_p95 {o.P95} > 500"); }

            if (pass) o.Verdict = Verdict.Pass;
            else o.Verdict = o.Frames > 0 ? Verdict.Degraded : Verdict.Fail;
            o.Reasons = reasons;
            return o;
        }

        private static double? AsDouble(Dictionary<string, object?> d, string k)
        {
            if (!d.TryGetValue(k, out var v) || v is null) return null;
            // Numeric boxes are widened directly. Other values, such as strings, are parsed with
            // the current culture, and anything unparsable counts as missing.
            return v switch
            {
                double x => x,
                int n    => n,
                long n   => n,
                float f  => f,
                _        => double.TryParse(v.ToString(), out var p) ? p : (double?)null,
            };
        }
    }
}
