using ValneTia.Services.RemoteDesktop.WinTarget;

namespace ValneTia.Services.RemoteDesktop.AndroidTarget;

/// <summary>The scrcpy body is Annex-B H.264 too: the same FFmpeg low-delay decode as Windows.</summary>
public sealed class AndroidScrcpyDecoder : WinH264Decoder
{
    public AndroidScrcpyDecoder(int width, int height) : base(width, height) { }
}
