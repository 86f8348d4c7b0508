/*
 * Declares direct native bindings to the FFmpeg decode functions in the avcodec and avutil
 * libraries named by the two constants. Together they cover the decoder lifecycle: find a decoder,
 * allocate and open a context, send packets and receive frames, then unref or free packets, frames
 * and the context.
 */
using System.Runtime.InteropServices;

using FFmpeg.AutoGen;

namespace ValneTia.Services.RemoteDesktop.Common;

public static class FFmpegInterop
{
    /// <summary>
    /// FFmpeg returns the negated form of this code from avcodec_receive_frame when it needs more
    /// input before it can output a frame.
    /// </summary>
    public const int EAGAIN = 11;

    private const string AvCodec = "avcodec-61";
    private const string AvUtil  = "avutil-59";

    [DllImport(AvCodec)]
    public static extern unsafe AVCodec*        avcodec_find_decoder(AVCodecID id);
    [DllImport(AvCodec)]
    public static extern unsafe AVCodecContext* avcodec_alloc_context3(AVCodec* codec);
    [DllImport(AvCodec)]
    public static extern unsafe int             avcodec_open2(AVCodecContext* ctx, AVCodec* codec, void** options);
    [DllImport(AvCodec)]
    public static extern unsafe int             avcodec_send_packet(AVCodecContext* ctx, AVPacket* pkt);
    [DllImport(AvCodec)]
    public static extern unsafe int             avcodec_receive_frame(AVCodecContext* ctx, AVFrame* frame);
    [DllImport(AvCodec)]
    public static extern unsafe void            avcodec_free_context(AVCodecContext** ctx);
    [DllImport(AvCodec)]
    public static extern unsafe AVPacket*       av_packet_alloc();
    [DllImport(AvCodec)]
    public static extern unsafe void            av_packet_free(AVPacket** pkt);
    [DllImport(AvCodec)]
    public static extern unsafe void            av_packet_unref(AVPacket* pkt);
    [DllImport(AvUtil)]
    public static extern unsafe AVFrame*        av_frame_alloc();
    [DllImport(AvUtil)]
    public static extern unsafe void            av_frame_free(AVFrame** frame);
}
