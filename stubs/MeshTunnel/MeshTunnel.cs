// STAND-IN for the mesh VPN tunnel. The real tunnel is a WireGuard network device (wireguard-nt on
// Windows) that these machines cannot run. ValneTia.csproj compiles this file in its place so that
// MeshController runs in tests and tries; a real tunnel with the same members replaces it.
// It keeps the interface configuration a real tunnel would apply (its address, one dial endpoint
// per peer, the exit peer that takes default traffic) but creates no device and moves no packets.
// Its key pair is new on each start, where the real device keeps one.
using System.Net;
using System.Security.Cryptography;

namespace ValneTia.Services.Mesh;

public sealed class MeshTunnel
{
    private readonly object _lock = new();

    public string PublicKey { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    public bool IsUp { get; private set; }
    public string? Address { get; private set; }
    /// <summary>Peer public key → the endpoint the tunnel dials: the first of the peer's list.</summary>
    public IReadOnlyDictionary<string, MeshEndpoint> Dial { get; private set; } = new Dictionary<string, MeshEndpoint>();
    public MeshPeer? ExitPeer { get; private set; }

    /// <summary>Applies a new configuration; peers without an endpoint cannot be dialed and are left out.</summary>
    public void Up(string address, IEnumerable<MeshPeer> peers)
    {
        if (!IPAddress.TryParse(address, out _)) throw new ArgumentException($"bad tunnel address '{address}'");
        lock (_lock)
        {
            Address = address;
            Dial = peers.Where(p => p.Endpoints.Count > 0).ToDictionary(p => p.PublicKey, p => p.Endpoints[0]);
            if (ExitPeer != null && !Dial.ContainsKey(ExitPeer.PublicKey)) ExitPeer = null;
            IsUp = true;
        }
    }

    public void SetExitPeer(MeshPeer? peer)
    {
        lock (_lock)
        {
            if (!IsUp) throw new InvalidOperationException("tunnel is down");
            if (peer != null && !Dial.ContainsKey(peer.PublicKey))
                throw new InvalidOperationException($"peer {peer.DeviceId} has no reachable endpoint");
            ExitPeer = peer;
        }
    }

    public void Down()
    {
        lock (_lock) { IsUp = false; Address = null; Dial = new Dictionary<string, MeshEndpoint>(); ExitPeer = null; }
    }
}
