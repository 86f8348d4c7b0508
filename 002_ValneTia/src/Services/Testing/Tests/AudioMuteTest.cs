/*
 * Checks that AudioService can toggle system mute: it reads the mute flag from the text
 * GetVolumeAsync returns, sets the opposite, waits 150 ms, and reads again. An unchanged flag
 * throws, and finally always sets the saved state back.
 */
namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Exercises the MCP <c>set_mute</c> tool path. Saves current mute state,
/// flips it via AudioService, reads back, then restores.
/// </summary>
public sealed class AudioMuteTest : ITest
{
    public string Name => "audio-mute-roundtrip";
    public string DisplayName => "Audio — set_mute round-trip";
    public string Description => "Reads current mute → sets the opposite → verifies → restores.";
    public string[] Tags => new[] { "mcp", "audio", "roundtrip" };

    public async Task RunAsync(TestContext ctx)
    {
        var audio = App.Services?.GetService(typeof(AudioService)) as AudioService
            ?? throw new InvalidOperationException("AudioService not registered");

        var beforeText = await audio.GetVolumeAsync();
        // A reply with no "Muted:" label counts as unmuted, so the test then tries to mute.
        var wasMuted = ParseMuted(beforeText);
        ctx.Progress.Report(new TestEvent("metric",
            $"saved: muted={wasMuted} ({Trunc(beforeText, 80)})"));

        try
        {
            await audio.SetMuteAsync(!wasMuted);
            await Task.Delay(150, ctx.Ct);

            var afterText = await audio.GetVolumeAsync();
            if (ParseMuted(afterText) == wasMuted)
                throw new InvalidOperationException(
                    $"set_mute({!wasMuted}) didn't take — still {wasMuted}. After-read: {Trunc(afterText, 80)}");
        }
        finally
        {
            // A failed restore is only logged; a verify failure thrown above still propagates
            // after this.
            try { await audio.SetMuteAsync(wasMuted); }
            catch (Exception ex)
            {
                ctx.Progress.Report(new TestEvent("log", "restore failed: " + ex.Message));
            }
        }

        ctx.Progress.Report(new TestEvent("step", "mute round-trip ok",
            Step: "verify", StepStatus: "pass"));
    }

    private static string Trunc(string s, int n) => s.Length > n ? s[..n] : s;

    /// <summary>
    /// For example, "Volume: 25% (Speakers, Muted: True)" leaves "True)" after the label, which
    /// gives true; any other text gives false.
    /// </summary>
    private static bool ParseMuted(string text)
    {
        var idx = text.IndexOf("Muted:", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return false;
        var rest = text[(idx + "Muted:".Length)..].TrimStart();
        return rest.StartsWith("true", StringComparison.OrdinalIgnoreCase);
    }
}
