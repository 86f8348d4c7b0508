using ValneTia.Services.Testing.Tests;

namespace ValneTia.Services.Testing;

/// <summary>
/// Static directory of registered tests. Tests register themselves once at
/// class-init time. New tests just need
/// a <c>Register(new MyTest())</c> line here.
/// </summary>
public static class TestRegistry
{
    private static readonly Dictionary<string, ITest> _tests;

    static TestRegistry()
    {
        // Names are matched case-insensitively, so "Audio-Capture" and "audio-capture" resolve to
        // the same test.
        _tests = new Dictionary<string, ITest>(StringComparer.OrdinalIgnoreCase);

        // Registration order is not preserved for callers; All() follows dictionary order, not
        // this listing.
        Register(new EnvironmentTest());
        Register(new PermissionsAuditTest());
        Register(new PowerStatusTest());
        Register(new FrpTunnelTest());

        // Mesh tests
        Register(new MeshStatusTest());
        Register(new MeshPingTest());
        Register(new SpeedTestTest());

        // Capture and remote-desktop streams
        Register(new ScreenCaptureTest());
        Register(new AudioCaptureTest());
        Register(new RdH264StreamTest());
        Register(new RdMjpegStreamTest());
        Register(new RdInputBridgeTest());

        // Service / IPC / state checks
        Register(new ServiceIpcTest());
        Register(new AutoStartKeyTest());
        Register(new DevReleaseInfoTest());
        Register(new CliPipeTest());
        Register(new ShellUptimeTest());

        // Round-trips (set, verify, restore in <finally>)
        Register(new AudioVolumeTest());
        Register(new AudioMuteTest());
        Register(new ClipboardRoundTripTest());

        Register(new FileSystemRoundTripTest());
        Register(new ProcessListTest());
        Register(new NetworkPingTest());
        Register(new SystemInfoTest());
        Register(new WindowListTest());
        Register(new ShellEchoTest());
        Register(new McpToolCountTest());
    }

    /// <summary>
    /// Registering a name twice replaces the earlier test instead of throwing; the last
    /// registration wins.
    /// </summary>
    public static void Register(ITest t) => _tests[t.Name] = t;
    public static ITest? Get(string name) => _tests.TryGetValue(name, out var t) ? t : null;
    /// <summary>
    /// Returns a snapshot array, so callers can enumerate it while another thread registers a test.
    /// </summary>
    public static IReadOnlyCollection<ITest> All() => _tests.Values.ToArray();
}
