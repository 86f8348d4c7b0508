using ValneTia.Services.Mesh;

namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Asserts the mesh VPN is connected (or reports it switched off): this device has a mesh IP and
/// the heartbeat succeeded.
/// </summary>
public sealed class MeshStatusTest : ITest
{
    public string Name => "mesh-status";
    public string DisplayName => "Mesh — connected with a mesh IP";
    public string Description => "Reads the mesh controller's state; skips when the mesh is switched off, fails unless it is connected with an IP.";
    public string[] Tags => new[] { "mesh", "network", "smoke" };

    public Task RunAsync(TestContext ctx)
    {
        var mesh = MeshController.Instance
            ?? throw new InvalidOperationException("the mesh controller does not run in this program");
        ctx.Progress.Report(new TestEvent("metric",
            $"enabled: {mesh.Enabled} · state: {mesh.State} · ip: {mesh.MeshIp ?? "-"} · peers: {mesh.Peers.Count} · exit: {mesh.ExitPeerName ?? "-"}",
            Data: new { enabled = mesh.Enabled, state = mesh.State.ToString(), ip = mesh.MeshIp, peers = mesh.Peers.Count }));

        if (!mesh.Enabled)
        {
            ctx.Progress.Report(new TestEvent("step", "mesh is switched off — skip", Step: "state", StepStatus: "skip"));
            return Task.CompletedTask;
        }
        if (mesh.State != MeshConnState.Connected || string.IsNullOrEmpty(mesh.MeshIp))
            throw new InvalidOperationException($"mesh is {mesh.State}: {mesh.StatusText}");

        ctx.Progress.Report(new TestEvent("step", $"connected as {mesh.MeshIp}", Step: "state", StepStatus: "pass"));
        return Task.CompletedTask;
    }
}
