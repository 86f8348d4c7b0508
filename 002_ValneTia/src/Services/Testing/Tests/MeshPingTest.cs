using System.Net.NetworkInformation;
using ValneTia.Services.Mesh;

namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Pings every mesh peer at its mesh IP. Passes when at least one answers; skips when there are
/// no peers.
/// </summary>
public sealed class MeshPingTest : ITest
{
    public string Name => "mesh-ping";
    public string DisplayName => "Mesh — ping the peers";
    public string Description => "Sends ICMP echoes to each mesh peer's mesh IP; asserts at least one peer answers.";
    public string[] Tags => new[] { "mesh", "network" };

    public async Task RunAsync(TestContext ctx)
    {
        var mesh = MeshController.Instance
            ?? throw new InvalidOperationException("the mesh controller does not run in this program");
        var peers = mesh.Peers.Where(p => !string.IsNullOrEmpty(p.MeshIp)).ToList();
        if (peers.Count == 0)
        {
            ctx.Progress.Report(new TestEvent("step", "no mesh peers — skip", Step: "ping", StepStatus: "skip"));
            return;
        }

        using var ping = new Ping();
        int answered = 0;
        foreach (var peer in peers)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            ctx.Progress.Report(new TestEvent("step", $"ping {peer.DeviceName} ({peer.MeshIp})", Step: "ping", StepStatus: "running"));
            var reply = await ping.SendPingAsync(peer.MeshIp!, 2000);
            if (reply.Status == IPStatus.Success) answered++;
            ctx.Progress.Report(new TestEvent("metric", $"{peer.DeviceName}: {reply.Status} {reply.RoundtripTime} ms",
                Data: new { peer = peer.DeviceId, ip = peer.MeshIp, status = reply.Status.ToString(), rtt_ms = reply.RoundtripTime }));
        }

        if (answered == 0)
            throw new InvalidOperationException($"none of {peers.Count} mesh peers answered");
        ctx.Progress.Report(new TestEvent("step", $"{answered}/{peers.Count} peers answered", Step: "ping", StepStatus: "pass"));
    }
}
