namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Exercises the MCP <c>write_file</c> / <c>read_file</c> / <c>delete_file</c> tool path on a
/// probe file in the temp folder. The probe is removed in <c>finally</c> whatever happens.
/// </summary>
public sealed class FileSystemRoundTripTest : ITest
{
    public string Name => "filesystem-roundtrip";
    public string DisplayName => "File system — write / read / delete round-trip";
    public string Description => "Writes a probe file → reads it back → deletes it → verifies it is gone.";
    public string[] Tags => new[] { "mcp", "filesystem", "roundtrip" };

    public async Task RunAsync(TestContext ctx)
    {
        var fs = App.Services?.GetService(typeof(FileSystemService)) as FileSystemService
            ?? throw new InvalidOperationException("FileSystemService not registered");

        var path = Path.Combine(Path.GetTempPath(), $"valnetia_test_{Guid.NewGuid():N}.txt");
        var probe = $"VALNETIA_TEST_{Guid.NewGuid():N}\nsecond line";
        try
        {
            ctx.Progress.Report(new TestEvent("step", "write probe file", Step: "write", StepStatus: "running"));
            ctx.Progress.Report(new TestEvent("metric", await fs.WriteFileAsync(path, probe, ctx.Ct), Data: new { path }));

            var read = await fs.ReadFileAsync(path, ctx.Ct);
            if (read != probe)
                throw new InvalidOperationException($"read_file returned {read.Length} chars that differ from the {probe.Length} written");
            ctx.Progress.Report(new TestEvent("step", "probe read back intact", Step: "read", StepStatus: "pass"));

            await fs.DeleteFileAsync(path);
            if (File.Exists(path))
                throw new InvalidOperationException($"delete_file reported success but {path} still exists");
            ctx.Progress.Report(new TestEvent("step", "probe deleted", Step: "delete", StepStatus: "pass"));
        }
        finally
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex)
            {
                ctx.Progress.Report(new TestEvent("log", "cleanup failed: " + ex.Message));
            }
        }
    }
}
