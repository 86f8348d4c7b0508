using ValneTia.Services.RemoteDesktop.WinTarget;

namespace ValneTia.Services.RemoteDesktop.AndroidTarget;

/// <summary>
/// Android MJPEG client: the Windows client's multipart wire form on <c>/remote/{id}/{Route}</c>.
/// <see cref="Route"/> is "stream" (the MJPEG route, as for Windows) or "nodes" (the node-drawn
/// screen, same wire form).
/// </summary>
public class AndroidMjpegStreamClient : WinMjpegStreamClient
{
    public AndroidMjpegStreamClient(string serverUrl, string accessKey, StreamSessionLog? session = null)
        : base(serverUrl, accessKey, session) { }

    /// <summary>Set before ConnectAsync.</summary>
    public string Route { get; set; } = "stream";

    protected override string StreamRoute => Route;
}
