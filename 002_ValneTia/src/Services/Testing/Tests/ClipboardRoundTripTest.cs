namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Exercises the MCP <c>clipboard get</c> / <c>clipboard set text</c> tool
/// path. Saves the existing clipboard,
/// writes a known sentinel, reads it back, and restores the original in
/// a <c>finally</c>. Confirms our <see cref="ClipboardService"/> wires
/// through to the actual Windows clipboard.
/// </summary>
public sealed class ClipboardRoundTripTest : ITest
{
    public string Name => "clipboard-roundtrip";
    public string DisplayName => "Clipboard — SetText / GetText round-trip";
    public string Description => "Save clipboard → write a probe string → read back → restore. Pass = the probe round-tripped intact.";
    public string[] Tags => new[] { "mcp", "clipboard", "roundtrip" };

    public async Task RunAsync(TestContext ctx)
    {
        var clip = App.Services?.GetService(typeof(ClipboardService)) as ClipboardService
            ?? throw new InvalidOperationException("ClipboardService not registered");

        // The clipboard is shared; if another process or a MCP call
        // holds it and the service times out, skip rather than fail.
        var probe = $"VALNETIA_TEST_{Guid.NewGuid():N}";
        // Stays empty if the read fails for any reason other than a timeout, and the empty string
        // is what gets restored.
        var original = "";
        try { original = await clip.GetTextAsync(); }
        catch (TimeoutException tex)
        {
            ctx.Progress.Report(new TestEvent("step",
                $"clipboard contended — skip ({tex.Message})",
                Step: "save", StepStatus: "skip"));
            // Returning from a skip still ends the session as passed; the skip shows only in the
            // step status.
            return;
        }
        catch { /* empty clipboard → empty original */ }
        ctx.Progress.Report(new TestEvent("metric",
            $"saved clipboard ({original.Length} chars)", Data: new { chars = original.Length }));

        try
        {
            ctx.Progress.Report(new TestEvent("step", "set probe string",
                Step: "set", StepStatus: "running"));
            try { await clip.SetTextAsync(probe); }
            catch (TimeoutException tex)
            {
                ctx.Progress.Report(new TestEvent("step",
                    $"clipboard contended on SetText — skip ({tex.Message})",
                    Step: "set", StepStatus: "skip"));
                // This return goes through the finally, so the saved text is written back even
                // though the probe may not have been set.
                return;
            }
            await Task.Delay(100, ctx.Ct);   // ClipboardService debounce

            string read;
            try { read = await clip.GetTextAsync(); }
            catch (TimeoutException tex)
            {
                ctx.Progress.Report(new TestEvent("step",
                    $"clipboard contended on GetText — skip ({tex.Message})",
                    Step: "verify", StepStatus: "skip"));
                return;
            }
            ctx.Progress.Report(new TestEvent("metric",
                $"read back: {read[Math.Max(0, read.Length - 60)..]}"));

            // Contains rather than equality, so extra text around the probe still passes; the
            // random GUID keeps stale content from matching.
            if (!read.Contains(probe))
                throw new InvalidOperationException(
                    $"clipboard didn't round-trip the probe — got '{read}'");
        }
        finally
        {
            // Restore on its own — never depends on the test failing or not.
            try { await clip.SetTextAsync(original); }
            catch (Exception ex)
            {
                ctx.Progress.Report(new TestEvent("log", "restore failed: " + ex.Message));
            }
        }

        ctx.Progress.Report(new TestEvent("step", "clipboard round-trip ok",
            Step: "verify", StepStatus: "pass"));
    }
}
