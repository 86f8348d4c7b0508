namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Asks the server for the latest dev build through <see cref="UpdateService.CheckDevReleaseAsync"/>.
/// The check must succeed; a dev build on offer must carry what installing it needs (a SHA-256
/// and a size).
/// </summary>
public sealed class DevReleaseInfoTest : ITest
{
    public string Name => "dev-release-info";
    public string DisplayName => "Updates — dev-release info";
    public string Description => "Checks the server's dev-release track; asserts the check succeeds and an offered build has a SHA-256 and a size.";
    public string[] Tags => new[] { "update", "state" };

    public async Task RunAsync(TestContext ctx)
    {
        var updates = App.Services?.GetService(typeof(UpdateService)) as UpdateService
            ?? throw new InvalidOperationException("UpdateService not registered");

        ctx.Progress.Report(new TestEvent("step", "check dev release", Step: "check", StepStatus: "running"));
        var dev = await updates.CheckDevReleaseAsync(ctx.Ct);
        if (dev == null)
        {
            ctx.Progress.Report(new TestEvent("step", $"no other dev build on offer (this build: {UpdateService.GitSha})",
                Step: "check", StepStatus: "pass"));
            return;
        }
        ctx.Progress.Report(new TestEvent("metric",
            $"dev build {dev.Version ?? "?"} ({dev.GitSha}) · {dev.Size} bytes · uploaded {dev.UploadedAt ?? "?"}",
            Data: new { version = dev.Version, sha = dev.GitSha, size = dev.Size, uploaded = dev.UploadedAt }));

        if (string.IsNullOrEmpty(dev.Sha256) || dev.Size <= 0)
            throw new InvalidOperationException("the offered dev build lacks a SHA-256 or a size, so it cannot be installed");
        ctx.Progress.Report(new TestEvent("step", "dev build installable", Step: "check", StepStatus: "pass"));
    }
}
