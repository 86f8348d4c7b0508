namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Exercises the MCP <c>set_volume</c> / <c>get_volume</c> tool path:
/// <list type="number">
///   <item>Snapshot the Windows master volume slider.</item>
///   <item>Set it to 50, read it back, confirm within ±5 pp.</item>
///   <item>Restore the original value in <c>finally</c>.</item>
/// </list>
/// </summary>
public sealed class AudioVolumeTest : ITest
{
    public string Name => "audio-volume-roundtrip";
    public string DisplayName => "Audio — set_volume / get_volume round-trip";
    public string Description =>
        "Saves current volume → sets 50% → reads back → restores. Verifies the AudioService MCP tool actually changes Windows volume.";
    public string[] Tags => new[] { "mcp", "audio", "roundtrip" };

    public async Task RunAsync(TestContext ctx)
    {
        var audio = App.Services?.GetService(typeof(AudioService)) as AudioService
            ?? throw new InvalidOperationException("AudioService not registered");

        ctx.Progress.Report(new TestEvent("step", "snapshot current volume", Step: "save", StepStatus: "running"));
        var beforeText = await audio.GetVolumeAsync();
        // ParsePercent returns -1 when no percentage is found; then the volume is left untouched,
        // since it could not be restored.
        var beforePct = ParsePercent(beforeText);
        ctx.Progress.Report(new TestEvent("metric",
            $"saved volume: {beforePct}% (raw: {Trunc(beforeText, 80)})"));
        if (beforePct < 0)
            throw new InvalidOperationException($"get_volume gave no percentage to restore: {Trunc(beforeText, 80)}");

        try
        {
            ctx.Progress.Report(new TestEvent("step", "set volume to 50", Step: "set", StepStatus: "running"));
            // 50 is the fixed target; if the saved value is already 50, the round-trip cannot
            // prove the set took effect.
            await audio.SetVolumeAsync(50);
            await Task.Delay(150, ctx.Ct);   // CoreAudio debounce

            var afterText = await audio.GetVolumeAsync();
            var afterPct = ParsePercent(afterText);
            ctx.Progress.Report(new TestEvent("metric",
                $"after-set volume: {afterPct}% (raw: {Trunc(afterText, 80)})"));

            // Tolerance of ±5 points: a read-back of 45 to 55 passes, 44 fails.
            if (Math.Abs(afterPct - 50) > 5)
                throw new InvalidOperationException(
                    $"set_volume(50) didn't take — read back {afterPct}% (expected ~50% ±5)");
        }
        finally
        {
            try { await audio.SetVolumeAsync(beforePct); }
            catch (Exception ex)
            {
                ctx.Progress.Report(new TestEvent("log", "restore failed: " + ex.Message));
            }
        }

        ctx.Progress.Report(new TestEvent("step", "audio volume round-trip ok",
            Step: "verify", StepStatus: "pass"));
    }

    /// <summary>Pulls the leading integer percentage out of "Volume: 25% (Speakers, Muted: False)".</summary>
    private static int ParsePercent(string text)
    {
        var idx = text.IndexOf('%');
        if (idx < 0) return -1;
        var start = idx - 1;
        while (start >= 0 && char.IsDigit(text[start])) start--;
        // When no digit precedes '%', the span is empty and TryParse yields -1.
        return int.TryParse(text.AsSpan(start + 1, idx - start - 1).Trim(), out var n) ? n : -1;
    }

    private static string Trunc(string s, int n) => s.Length > n ? s[..n] : s;
}
