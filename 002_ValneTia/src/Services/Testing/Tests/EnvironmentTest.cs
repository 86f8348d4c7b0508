using System.Runtime.InteropServices;

namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Reports the environment the program runs in (build, channel, OS, runtime, install path) and
/// asserts what the program needs of it: Windows 10 or later, a 64-bit process, and a config
/// whose server URL is an absolute http(s) address.
/// </summary>
public sealed class EnvironmentTest : ITest
{
    public string Name => "environment";
    public string DisplayName => "Environment — build, OS, runtime, config";
    public string Description => "Reports version, channel, OS and runtime; asserts Windows 10+, a 64-bit process and a usable server URL in the config.";
    public string[] Tags => new[] { "smoke", "state" };

    public Task RunAsync(TestContext ctx)
    {
        ctx.Progress.Report(new TestEvent("metric",
            $"ValneTia {UpdateService.CurrentVersion} ({UpdateService.Channel}, {UpdateService.GitSha}) at {Environment.ProcessPath}",
            Data: new { version = UpdateService.CurrentVersion, channel = UpdateService.Channel, sha = UpdateService.GitSha }));
        ctx.Progress.Report(new TestEvent("metric",
            $"{RuntimeInformation.OSDescription} · {RuntimeInformation.ProcessArchitecture} · {RuntimeInformation.FrameworkDescription}"));

        if (!OperatingSystem.IsWindowsVersionAtLeast(10))
            throw new InvalidOperationException("Windows 10 or later is needed: " + RuntimeInformation.OSDescription);
        if (!Environment.Is64BitProcess)
            throw new InvalidOperationException("the program runs as a 32-bit process");
        ctx.Progress.Report(new TestEvent("step", "OS and process ok", Step: "os", StepStatus: "pass"));

        var config = App.Services?.GetService(typeof(ConfigService)) as ConfigService
            ?? throw new InvalidOperationException("ConfigService not registered");
        if (!Uri.TryCreate(config.ServerUrl, UriKind.Absolute, out var server) || (server.Scheme != "https" && server.Scheme != "http"))
            throw new InvalidOperationException($"the configured server URL '{config.ServerUrl}' is not an http(s) address");
        ctx.Progress.Report(new TestEvent("metric", $"server: {server} · logged in: {config.IsLoggedIn} · device: {config.DeviceId}"));

        ctx.Progress.Report(new TestEvent("step", "environment ok", Step: "config", StepStatus: "pass"));
        return Task.CompletedTask;
    }
}
