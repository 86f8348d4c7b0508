using ValneTia.Services.RemoteDesktop.WinTarget;

namespace ValneTia.Services.RemoteDesktop.AndroidTarget;

/// <summary>
/// Android H.264 client: the Windows client's wire form and route (<c>/remote/{id}/h264</c>, Annex-B
/// body, X-Video-*/X-Screen-* headers). Routes carry no platform segment (the scrcpy one is
/// <c>/remote/{id}/scrcpy</c>): the relay knows the device. Android has no mesh-direct listener,
/// so it always goes through the server.
/// </summary>
public class AndroidH264StreamClient : WinH264StreamClient
{
    public AndroidH264StreamClient(string serverUrl, string accessKey, StreamSessionLog? session = null)
        : base(serverUrl, accessKey, session) { }

    public Task<bool> ConnectAsync(string deviceId, int boxSize, int bitrate, double keyframeIntervalSec,
                                   CancellationToken externalCt = default)
        => ConnectAsync(deviceId, boxSize, bitrate, keyframeIntervalSec, null, externalCt);
}
