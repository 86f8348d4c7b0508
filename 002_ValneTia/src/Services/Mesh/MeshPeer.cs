namespace ValneTia.Services.Mesh;

/// <summary>Off is the idle state: the mesh is disabled or its tunnel was never brought up.</summary>
public enum MeshConnState { Off, Connecting, Connected, Error }

/// <summary>One address at which a peer's tunnel port may be reached, as the server reports it.</summary>
public sealed class MeshEndpoint
{
    public string Ip { get; init; } = "";
    public int Port { get; init; }
    /// <summary>host6, srflx or host; see <see cref="MeshCandidates"/>.</summary>
    public string Type { get; init; } = "";
}

/// <summary>Another device of this account on the mesh, as the server's heartbeat reply lists it.</summary>
public sealed record MeshPeer
{
    public string DeviceId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string PublicKey { get; init; } = "";
    public string? MeshIp { get; init; }
    public bool IsExitNode { get; init; }
    public List<MeshEndpoint> Endpoints { get; init; } = new();
}
