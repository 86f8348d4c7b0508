using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneTia.Domain.Net;

namespace ValneTia.Services.Mesh;

/// <summary>
/// Runs this device's side of the mesh VPN. Each sync posts a heartbeat to
/// <c>{ServerUrl}/mesh/heartbeat</c> (our public key, exit-node flag and advertised routes) and
/// gets back our mesh IP and the account's peers, then brings the tunnel up with them. The user's
/// choices live in <see cref="MeshPrefs"/>. App creates the one instance at start.
/// </summary>
public partial class MeshController : ObservableObject
{
    public static MeshController Instance { get; set; } = null!;

    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly IApiConfig _config;
    private readonly MeshTunnel _tunnel;
    private readonly MeshPrefs _prefs = new();
    // One sync at a time, so a slow heartbeat cannot land after a later Disable.
    private readonly SemaphoreSlim _gate = new(1, 1);
    // While the mesh is on, a sync repeats on its own so peers, presence and errors stay current.
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    private readonly Timer _heartbeat;

    [ObservableProperty] private MeshConnState _state;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string? _meshIp;
    [ObservableProperty] private string? _exitPeerName;
    /// <summary>Replaced whole on each sync, so other threads can enumerate it safely.</summary>
    [ObservableProperty] private IReadOnlyList<MeshPeer> _peers = Array.Empty<MeshPeer>();

    public MeshController(IApiConfig config, MeshTunnel tunnel)
    {
        _config = config;
        _tunnel = tunnel;
        _heartbeat = new Timer(_ => _ = SyncAsync());
    }

    public bool Enabled => _prefs.Enabled;
    public bool IsExitNode => _prefs.IsExitNode;
    public string AdvertisedRoutes => _prefs.AdvertisedRoutes;

    public Task Enable() { _prefs.Enabled = true; OnPropertyChanged(nameof(Enabled)); return SyncAsync(); }
    public Task Disable() { _prefs.Enabled = false; OnPropertyChanged(nameof(Enabled)); return SyncAsync(); }
    public Task Refresh() => SyncAsync();

    /// <summary>Brings an enabled mesh back up unless it is up or on its way.</summary>
    public Task KickReconnectIfStuck()
        => State is MeshConnState.Connected or MeshConnState.Connecting ? Task.CompletedTask : SyncAsync();

    public Task SetExitNode(bool on) { _prefs.IsExitNode = on; OnPropertyChanged(nameof(IsExitNode)); return SyncAsync(); }

    /// <summary>Stores the comma-separated CIDR list without blanks and announces it.</summary>
    public Task SetAdvertisedRoutes(string text)
    {
        _prefs.AdvertisedRoutes = string.Join(",", text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        OnPropertyChanged(nameof(AdvertisedRoutes));
        return SyncAsync();
    }

    /// <summary>Sends this device's default traffic through the peer; the choice outlives restarts.</summary>
    public void ConnectToExitNode(MeshPeer peer) { _prefs.SelectedPeerPubkey = peer.PublicKey; ApplyExitPeer(); }

    /// <summary>Stops routing default traffic through an exit node; the mesh itself stays up.</summary>
    public void DisconnectTunnel() { _prefs.SelectedPeerPubkey = null; ApplyExitPeer(); }

    private async Task SyncAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (!_prefs.Enabled)
            {
                _tunnel.Down();
                (Peers, MeshIp, ExitPeerName, StatusText, State) = (Array.Empty<MeshPeer>(), null, null, "", MeshConnState.Off);
                return;
            }
            if (State != MeshConnState.Connected) State = MeshConnState.Connecting;
            using var http = AiHttpClientFactory.Create(TimeSpan.FromSeconds(15));
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _config.AccessKey);
            var resp = await http.PostAsJsonAsync($"{_config.ServerUrl.TrimEnd('/')}/mesh/heartbeat", new
            {
                public_key = _tunnel.PublicKey,
                is_exit_node = _prefs.IsExitNode,
                advertised_routes = _prefs.AdvertisedRoutes,
            });
            resp.EnsureSuccessStatusCode();
            var reply = await resp.Content.ReadFromJsonAsync<HeartbeatReply>(Json)
                        ?? throw new InvalidDataException("empty heartbeat reply");
            var peers = reply.Peers
                .Where(p => p.DeviceId != _config.DeviceId)
                .Select(p => p with { Endpoints = MeshCandidates.Prioritize(p.Endpoints) })
                .ToList();
            _tunnel.Up(reply.MeshIp, peers);
            (Peers, MeshIp, StatusText, State) = (peers, reply.MeshIp, $"{peers.Count} peer(s)", MeshConnState.Connected);
            ApplyExitPeer();
        }
        catch (Exception ex)
        {
            // The tunnel keeps its last configuration: peers stay reachable while the server is not.
            LogService.Warn($"[mesh] sync failed: {ex.Message}");
            (StatusText, State) = (ex.Message, MeshConnState.Error);
        }
        finally
        {
            _heartbeat.Change(_prefs.Enabled ? HeartbeatInterval : Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _gate.Release();
        }
    }

    private void ApplyExitPeer()
    {
        var exit = Peers.FirstOrDefault(p => p.IsExitNode && p.PublicKey == _prefs.SelectedPeerPubkey);
        try
        {
            if (_tunnel.IsUp) _tunnel.SetExitPeer(exit);
            ExitPeerName = _tunnel.ExitPeer?.DeviceName;
        }
        catch (Exception ex)
        {
            LogService.Warn($"[mesh] exit node: {ex.Message}");
            StatusText = ex.Message;
        }
    }

    private sealed class HeartbeatReply
    {
        public string MeshIp { get; init; } = "";
        public List<MeshPeer> Peers { get; init; } = new();
    }
}
