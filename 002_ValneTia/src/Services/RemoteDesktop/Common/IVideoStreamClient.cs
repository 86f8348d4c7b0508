/*
 * Contract for a disposable video stream that raises frames as WPF bitmaps, signals stream end
 * with a string, and exposes sizes.
 */
using System;
using System.Windows.Media.Imaging;

namespace ValneTia.Services.RemoteDesktop.Common;

public interface IVideoStreamClient : IDisposable
{
    event Action<BitmapSource> FrameReady;
    event Action<string> StreamEnded;
    int VideoWidth { get; }
    int VideoHeight { get; }
    int ScreenWidth { get; }
    int ScreenHeight { get; }
    float VideoScale { get; }
    long LastSeiUtcMs { get; }
}
