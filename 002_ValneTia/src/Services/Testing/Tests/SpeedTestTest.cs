using System.Diagnostics;
using ValneTia.Domain.Net;

namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Times five HTTP round trips to the configured ValneTia server and the rate at which their
/// bodies arrive. Any HTTP answer counts: the test measures the path, not the endpoint.
/// </summary>
public sealed class SpeedTestTest : ITest
{
    public string Name => "speed-test";
    public string DisplayName => "Network — latency and download rate to the server";
    public string Description => "Sends 5 GETs to the configured server; reports min/avg time to first byte and KB/s; fails when the server cannot be reached.";
    public string[] Tags => new[] { "network", "mesh" };

    public async Task RunAsync(TestContext ctx)
    {
        var config = App.Services?.GetService(typeof(ConfigService)) as ConfigService
            ?? throw new InvalidOperationException("ConfigService not registered");
        using var http = AiHttpClientFactory.Create(TimeSpan.FromSeconds(15));

        var firstByteMs = new List<double>();
        long bytes = 0;
        var total = Stopwatch.StartNew();
        for (int i = 0; i < 5; i++)
        {
            ctx.Progress.Report(new TestEvent("step", $"request {i + 1}/5 to {config.ServerUrl}", Step: "measure", StepStatus: "running"));
            var sw = Stopwatch.StartNew();
            try
            {
                using var resp = await http.GetAsync(config.ServerUrl, HttpCompletionOption.ResponseHeadersRead, ctx.Ct);
                firstByteMs.Add(sw.Elapsed.TotalMilliseconds);
                bytes += (await resp.Content.ReadAsByteArrayAsync(ctx.Ct)).Length;
            }
            catch (OperationCanceledException) when (!ctx.Ct.IsCancellationRequested)
            {
                throw new TimeoutException($"no answer from {config.ServerUrl} within 15 s");
            }
        }
        total.Stop();

        var kbps = bytes / 1024.0 / total.Elapsed.TotalSeconds;
        ctx.Progress.Report(new TestEvent("metric",
            $"first byte: min {firstByteMs.Min():F0} ms, avg {firstByteMs.Average():F0} ms · {bytes} bytes at {kbps:F1} KB/s",
            Data: new { min_ms = firstByteMs.Min(), avg_ms = firstByteMs.Average(), bytes, kbps }));
        ctx.Progress.Report(new TestEvent("step", "server reachable", Step: "measure", StepStatus: "pass"));
    }
}
