using ValneTia.Domain.Net;
using ValneTia.Services.Mesh;
using Xunit;

namespace ValneTia.Tests;

// MeshPrefs is one file per user: the classes that write it take turns.
[Collection("mesh-prefs")]
public class MeshTests
{
    private sealed record Cfg(string ServerUrl, string AccessKey, string DeviceId) : IApiConfig;

    /// <summary>
    /// The first peer carries the device id the controller is built with ("me"), and the tests
    /// expect only pc2 in Peers. pc2 lists a host and an srflx endpoint, and srflx is the one
    /// dialled.
    /// </summary>
    private const string Reply = """
        {"mesh_ip":"100.64.0.1","peers":[
          {"device_id":"me","public_key":"k0","mesh_ip":"100.64.0.1"},
          {"device_id":"pc2","device_name":"Office","public_key":"k2","mesh_ip":"100.64.0.2","is_exit_node":true,
           "endpoints":[{"ip":"192.168.1.5","port":51820,"type":"host"},{"ip":"198.51.100.7","port":51820,"type":"srflx"}]}]}
        """;

    /// <summary>A loopback mesh server: answers the heartbeat with <see cref="Reply"/> or the status set.</summary>
    private sealed class Server : IDisposable
    {
        public int Status = 200;
        public string? Auth, Sent;
        public readonly MeshController Mesh;
        public readonly MeshTunnel Tunnel = new();
        private readonly System.Net.HttpListener _l;

        public Server()
        {
            (_l, var url) = TestEnv.Serve(async ctx =>
            {
                Auth = ctx.Request.Headers["Authorization"];
                Sent = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                // Only the heartbeat path gets the peer list; every other path gets "{}", with
                // whatever status is set at the time.
                await TestEnv.Reply(ctx, ctx.Request.Url!.AbsolutePath == "/mesh/heartbeat" ? Reply : "{}", Status);
            });
            Mesh = new MeshController(new Cfg(url, "key", "me"), Tunnel);
        }

        public void Dispose() => _l.Close();
    }

    [Fact]
    public async Task Controller_FollowsServer_OnEnableRefreshDisable()
    {
        using var s = new Server();
        var states = new List<MeshConnState>();
        // Only State changes are recorded, in the order they happen, and the final assertion
        // checks that sequence.
        s.Mesh.PropertyChanged += (_, e) => { if (e.PropertyName == "State") states.Add(s.Mesh.State); };

        await s.Mesh.Enable();
        Assert.Equal("Bearer key", s.Auth);
        Assert.Equal(("100.64.0.1", "100.64.0.1"), (s.Mesh.MeshIp, s.Tunnel.Address));
        var peer = Assert.Single(s.Mesh.Peers);
        Assert.Equal(("pc2", "100.64.0.2"), (peer.DeviceId, peer.MeshIp));
        Assert.Equal("srflx", s.Tunnel.Dial["k2"].Type);

        // A failed refresh must set State to Error without taking the tunnel down.
        s.Status = 503;
        await s.Mesh.Refresh();
        Assert.True(s.Tunnel.IsUp);
        s.Status = 200;
        // Once the server answers 200 again, the kick goes through Connecting back to Connected.
        await s.Mesh.KickReconnectIfStuck();

        await s.Mesh.Disable();
        Assert.False(s.Tunnel.IsUp);
        Assert.Empty(s.Mesh.Peers);
        Assert.False(new MeshPrefs().Enabled);
        Assert.Equal(new[] { MeshConnState.Connecting, MeshConnState.Connected, MeshConnState.Error,
                             MeshConnState.Connecting, MeshConnState.Connected, MeshConnState.Off }, states);
    }

    [Fact]
    public async Task Controller_PersistsExitNodeRoutesAndExitPeer_ThroughMeshPrefs()
    {
        using var s = new Server();
        await s.Mesh.Enable();
        await s.Mesh.SetExitNode(true);
        // Spaces and empty items between the commas are dropped before sending and saving.
        await s.Mesh.SetAdvertisedRoutes(" 10.0.0.0/24, ,192.168.5.0/24 ");
        Assert.Contains("\"is_exit_node\":true", s.Sent);
        Assert.Contains("\"advertised_routes\":\"10.0.0.0/24,192.168.5.0/24\"", s.Sent);
        var prefs = new MeshPrefs();
        Assert.Equal((true, "10.0.0.0/24,192.168.5.0/24"), (prefs.IsExitNode, prefs.AdvertisedRoutes));

        s.Mesh.ConnectToExitNode(s.Mesh.Peers[0]);
        Assert.Equal(("k2", "Office"), (new MeshPrefs().SelectedPeerPubkey, s.Mesh.ExitPeerName));

        // A restart brings the chosen exit peer back; disconnecting forgets it and keeps the mesh up.
        using var again = new Server();
        // The new controller only refreshes; the exit peer comes back from the key saved in
        // MeshPrefs.
        await again.Mesh.Refresh();
        Assert.Equal("pc2", again.Tunnel.ExitPeer?.DeviceId);
        again.Mesh.DisconnectTunnel();
        Assert.Equal((null, null, MeshConnState.Connected), (again.Tunnel.ExitPeer, new MeshPrefs().SelectedPeerPubkey, again.Mesh.State));
        // MeshPrefs outlives this test, so it is cleared for the next test in the collection.
        prefs.ClearAll();
    }

    [Fact]
    public void MeshCandidates_OrdersByTier_AndDropsBadEndpoints()
    {
        static MeshEndpoint E(string ip, string type, int port = 1) => new() { Ip = ip, Port = port, Type = type };
        var ordered = MeshCandidates.Prioritize(new[]
        {
            E("10.0.0.1", "host"), E(" ", "srflx"), E("relay.x", "relay"), E("1.2.3.4", "srflx"),
            E("fd00::9", "host6", 0), E("fd00::1", "host6"), E("10.0.0.2", "host"),
        });
        // host6 comes first, then srflx, host and relay, with input order kept inside a tier. The
        // blank IP and the port-0 entry are dropped.
        Assert.Equal(new[] { "fd00::1", "1.2.3.4", "10.0.0.1", "10.0.0.2", "relay.x" }, ordered.Select(e => e.Ip));
    }
}
