/*
 * Encodes 16-bit little-endian interleaved PCM into AAC-LC and hands out each packet as a complete
 * ADTS frame. Start configures libavcodec for the constructor's rate, channel count and bitrate,
 * and fixes the frame size. FeedPcm queues bytes until a full frame is available, converts it to
 * planar float and sends it. Each packet that comes back gets a 7-byte header from MakeAdtsHeader.
 * Flush drains the encoder at the end of the stream, and Dispose frees the native objects.
 * FeedPcm, Flush and Dispose share one lock, and AdtsFrameReady handlers run inside it on the
 * caller's thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using FFmpeg.AutoGen;

namespace ValneTia.Services.RemoteDesktop;

/// <summary>
/// AAC encoder: raw PCM S16LE → ADTS AAC frames using libavcodec (P/Invoke).
/// Buffers input to the encoder's required frame size.
/// </summary>
public unsafe class AacStreamEncoder : IDisposable
{
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly int _bitrate;

    private AVCodecContext* _codecCtx;
    private AVFrame*        _frame;
    private AVPacket*       _packet;
    /// <summary>
    /// Samples per channel in each encoder frame, taken from the opened codec or 1024 if it reports
    /// none. It sets how many PCM bytes FeedPcm waits for.
    /// </summary>
    private int             _frameSize;
    /// <summary>
    /// Timestamp of the next frame, counted in samples: 0, 1024, 2048 and so on for 1024-sample
    /// frames.
    /// </summary>
    private long            _pts;

    /// <summary>
    /// Incoming PCM bytes not yet encoded. Less than one frame's worth stays here between calls,
    /// and Flush does not encode it.
    /// </summary>
    private readonly System.Collections.Generic.List<byte> _pcmBacklog = new();

    /// <summary>
    /// Each array is a 7-byte ADTS header followed by one encoded packet, newly allocated for each
    /// event.
    /// </summary>
    public event Action<byte[]>? AdtsFrameReady;
    /// <summary>
    /// Raised only by Start, giving the reason it returned false.
    /// </summary>
    public event Action<string>? Error;

    // Reusable interleaved PCM buffer to avoid per-frame array allocations.
    private byte[]? _interleavedBuf;

    public int  SampleRate => _sampleRate;
    public int  Channels   => _channels;

    private volatile bool _initialized;
    private volatile bool _disposed;
    // Held by FeedPcm and Flush for all native work and by Dispose while it frees, so a call on
    // another thread never uses the context, frame or packet after they are freed.
    private readonly object _nativeLock = new();

    public AacStreamEncoder(int sampleRate, int channels, int bitrate)
    {
        _sampleRate = sampleRate;
        _channels   = channels;
        _bitrate    = bitrate;
    }

    public bool Start()
    {
        try
        {
            AVCodec* codec = avcodec_find_encoder(AVCodecID.AV_CODEC_ID_AAC);
            if ((nint)codec == 0) { Error?.Invoke("AAC encoder not found"); return false; }

            _codecCtx = avcodec_alloc_context3(codec);
            if ((nint)_codecCtx == 0) { Error?.Invoke("alloc_context3 failed"); return false; }

            _codecCtx->sample_rate = _sampleRate;
            _codecCtx->bit_rate    = _bitrate;
            // Planar float is the only sample format set here. EncodeFrame matches it by writing
            // one float plane per channel.
            _codecCtx->sample_fmt  = AVSampleFormat.AV_SAMPLE_FMT_FLTP; // fltp
            _codecCtx->profile     = 1; // AAC-LC

            _codecCtx->ch_layout.order     = AVChannelOrder.AV_CHANNEL_ORDER_NATIVE;
            _codecCtx->ch_layout.nb_channels = _channels;
            // One channel gets mask 0x4, and any other count gets 0x3.
            ulong chMask = _channels == 1 ? 0x4UL : 0x3UL;
            _codecCtx->ch_layout.u.mask = chMask;

            int ret = avcodec_open2(_codecCtx, codec, null);
            if (ret < 0) { Error?.Invoke("avcodec_open2 failed"); return false; }

            // Read after open, because the codec fills in frame_size only then.
            _frameSize = _codecCtx->frame_size > 0 ? _codecCtx->frame_size : 1024;

            _frame = av_frame_alloc();
            _frame->format      = (int)AVSampleFormat.AV_SAMPLE_FMT_FLTP;
            _frame->nb_samples  = _frameSize;
            // Copies the context's layout so that the frame matches what the encoder was opened
            // with.
            _frame->ch_layout   = _codecCtx->ch_layout;
            _frame->sample_rate = _sampleRate;

            // Allocates one plane of nb_samples floats per channel. Align 0 lets the library
            // choose the alignment.
            if (av_frame_get_buffer(_frame, 0) < 0)
            {
                Error?.Invoke("av_frame_get_buffer failed"); return false;
            }

            // _initialized is set only on this path. Any earlier return leaves FeedPcm and Flush
            // doing nothing, and whatever was allocated is freed by Dispose.
            _packet = av_packet_alloc();
            _initialized = true;
            RdLog.Info($"[aac-encoder] init: {_sampleRate}Hz {_channels}ch {_bitrate}bps frame={_frameSize}");
            return true;
        }
        catch (Exception ex)
        {
            Error?.Invoke("FFmpeg encoder init error: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Feed raw PCM S16LE bytes. Buffers and encodes when a full frame is available.
    /// </summary>
    public void FeedPcm(byte[] data, int offset, int count)
    {
        lock (_nativeLock)
        {
            if (!_initialized || _disposed || count <= 0) return;

            // Bytes are added one at a time. A call with less than a frame only grows the backlog.
            for (int i = 0; i < count; i++)
                _pcmBacklog.Add(data[offset + i]);

            // Example: 1024 samples × 2 channels × 2 bytes = 4096 bytes per frame. A backlog of
            // 10000 bytes yields two frames and leaves 1808.
            int neededBytes = _frameSize * _channels * 2;
            while (_pcmBacklog.Count >= neededBytes)
            {
                // The buffer is reused across frames and reallocated only when the frame's byte
                // size changes.
                if (_interleavedBuf == null || _interleavedBuf.Length != neededBytes)
                    _interleavedBuf = new byte[neededBytes];
                _pcmBacklog.CopyTo(0, _interleavedBuf, 0, neededBytes);
                // RemoveRange shifts the remaining bytes to the front in their original order,
                // ready for the next frame.
                _pcmBacklog.RemoveRange(0, neededBytes);
                EncodeFrame(_interleavedBuf);
            }
        }
    }

    /// <summary>
    /// Converts one frame of interleaved S16LE into the frame's float planes, stamps the timestamp,
    /// sends the frame and emits every packet the encoder returns.
    /// </summary>
    private void EncodeFrame(byte[] interleavedS16)
    {
        try
        {
            // The encoder may still reference the frame's buffers from the previous send, and this
            // call gives the frame buffers it can overwrite. On failure the PCM, already removed
            // from the backlog, is dropped.
            if (av_frame_make_writable(_frame) < 0) return;

            int samples = _frameSize;
            for (int ch = 0; ch < _channels; ch++)
            {
                float* dst = (float*)_frame->data[(uint)ch];
                for (int i = 0; i < samples; i++)
                {
                    int byteOff = (i * _channels + ch) * 2;
                    // Sample i of channel ch sits at byte (i × channels + ch) × 2, low byte first.
                    short s = (short)(interleavedS16[byteOff] | (interleavedS16[byteOff + 1] << 8));
                    // Dividing by 32768 maps -32768 to exactly -1.0 and 32767 to just under 1.0.
                    dst[i] = s / 32768f;
                }
            }

            _frame->pts = _pts;
            // pts advances before the send, so it also moves forward for a frame the encoder
            // rejects.
            _pts += samples;

            int ret = avcodec_send_frame(_codecCtx, _frame);
            if (ret < 0 && ret != -EAGAIN)
            {
                return; // không send được, bỏ frame này
            }

            while (true)
            {
                av_packet_unref(_packet);
                int recv = avcodec_receive_packet(_codecCtx, _packet);
                if (recv == -EAGAIN)
                {
                    break; // EAGAIN — không còn packet (bình thường)
                }
                if (recv < 0)
                {
                    break; // lỗi khác, dừng
                }

                // The packet holds raw AAC with no header, so one is prepended. A 300-byte payload
                // gives a 307-byte array.
                int payloadLen = _packet->size;
                byte[] adts = new byte[payloadLen + 7];
                var hdr = MakeAdtsHeader(payloadLen, _sampleRate, _channels);
                Buffer.BlockCopy(hdr, 0, adts, 0, 7);
                // The data is copied out of the packet before the next unref releases it.
                Marshal.Copy((nint)_packet->data, adts, 7, payloadLen);
                AdtsFrameReady?.Invoke(adts);
            }
        }
        catch (Exception ex)
        {
            RdLog.Error("[aac-encoder] EncodeFrame error: " + ex.Message);
        }
    }

    /// <summary>
    /// Sends the end-of-stream signal and emits every packet the encoder still holds. After this
    /// call the encoder accepts no more frames, so it belongs at the end of a stream. Errors are
    /// ignored.
    /// </summary>
    public void Flush()
    {
        lock (_nativeLock)
        {
            if (!_initialized || _disposed) return;
            try
            {
                avcodec_send_frame(_codecCtx, null);
                while (true)
                {
                    av_packet_unref(_packet);
                    // P/Invoke returns negative on EAGAIN; loop until negative
                    if (avcodec_receive_packet(_codecCtx, _packet) < 0) break;
                    int payloadLen = _packet->size;
                    byte[] adts = new byte[payloadLen + 7];
                    var hdr = MakeAdtsHeader(payloadLen, _sampleRate, _channels);
                    Buffer.BlockCopy(hdr, 0, adts, 0, 7);
                    Marshal.Copy((nint)_packet->data, adts, 7, payloadLen);
                    AdtsFrameReady?.Invoke(adts);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Builds a 7-byte ADTS header without CRC. It holds the sync word and MPEG-4 flag (0xFF 0xF1),
    /// then the profile, sampling-frequency index and 3-bit channel configuration, then a 13-bit
    /// length that includes the header. Example: a 300-byte payload gives length 307, so bytes 3 to
    /// 5 are 0x00, 38 and 0x7F.
    /// </summary>
    private static byte[] MakeAdtsHeader(int payloadLen, int sampleRate, int channels)
    {
        // The ADTS profile field stores the object type minus one, so 1 means AAC-LC, matching the
        // profile set in Start.
        int profile = 1;
        // Rates not in the table fall back to index 4, the 44100 entry.
        int sfi = sampleRate switch
        {
            96000 => 0, 88200 => 1, 64000 => 2, 48000 => 3,
            44100 => 4, 32000 => 5, 24000 => 6, 22050 => 7,
            16000 => 8, 12000 => 9, 11025 => 10, 8000 => 11,
            _ => 4
        };
        int freq = sfi;
        // Only the low 3 bits fit the channel field. The top bit of those three goes into byte 2
        // and the low two go into byte 3.
        int ch = channels & 7;
        int frameLen = payloadLen + 7;

        // The trailing 0x1F and 0xFC set buffer fullness to all ones and the raw-block count to
        // zero, which means one AAC block per frame.
        return new[]
        {
            (byte)0xFF,
            (byte)0xF1,
            (byte)((profile << 6) | (freq << 2) | ((ch >> 2) & 1)),
            (byte)(((ch & 3) << 6) | ((frameLen >> 11) & 3)),
            (byte)((frameLen >> 3) & 0xFF),
            (byte)(((frameLen & 7) << 5) | 0x1F),
            (byte)0xFC
        };
    }

    /// <summary>
    /// Compared as -EAGAIN, because libavcodec returns errno values negated.
    /// </summary>
    private const int EAGAIN = 11;
    public void Dispose()
    {
        if (_disposed) return;
        // Waits for a FeedPcm or Flush already encoding; later calls see _disposed and return.
        lock (_nativeLock)
        {
            _disposed = true;
            _initialized = false;

            try
            {
                // The free functions take the pointer's address, so a local copy is passed and the
                // field is nulled explicitly. Frame and packet are freed before the codec context.
                if ((nint)_frame != 0) { var f = _frame; av_frame_free(&f); _frame = null; }
                if ((nint)_packet != 0) { var p = _packet; av_packet_free(&p); _packet = null; }
                if ((nint)_codecCtx != 0) { var c = _codecCtx; avcodec_free_context(&c); _codecCtx = null; }
            }
            catch (Exception ex)
            {
                RdLog.Error("[aac-encoder] Dispose: " + ex.Message);
            }
        }
    }

    // ─── FFmpeg P/Invoke ───
    private const string AvCodec = "avcodec-61";
    /// <summary>
    /// The av_frame_* functions load from the utility library, and the codec and packet functions
    /// load from the codec library.
    /// </summary>
    private const string AvUtil  = "avutil-59";

    [DllImport(AvCodec, CallingConvention = CallingConvention.Cdecl)]
    private static extern AVCodec* avcodec_find_encoder(AVCodecID id);

    [DllImport(AvCodec, CallingConvention = CallingConvention.Cdecl)]
    private static extern AVCodecContext* avcodec_alloc_context3(AVCodec* codec);

    [DllImport(AvCodec, CallingConvention = CallingConvention.Cdecl)]
    private static extern int avcodec_open2(AVCodecContext* ctx, AVCodec* codec, void** options);

    [DllImport(AvCodec, CallingConvention = CallingConvention.Cdecl)]
    private static extern int avcodec_send_frame(AVCodecContext* ctx, AVFrame* frame);

    [DllImport(AvCodec, CallingConvention = CallingConvention.Cdecl)]
    private static extern int avcodec_receive_packet(AVCodecContext* ctx, AVPacket* pkt);

    [DllImport(AvCodec, CallingConvention = CallingConvention.Cdecl)]
    private static extern void avcodec_free_context(AVCodecContext** ctx);

    [DllImport(AvCodec, CallingConvention = CallingConvention.Cdecl)]
    private static extern AVPacket* av_packet_alloc();

    [DllImport(AvCodec, CallingConvention = CallingConvention.Cdecl)]
    private static extern void av_packet_free(AVPacket** pkt);

    [DllImport(AvCodec, CallingConvention = CallingConvention.Cdecl)]
    private static extern void av_packet_unref(AVPacket* pkt);

    [DllImport(AvUtil, CallingConvention = CallingConvention.Cdecl)]
    private static extern AVFrame* av_frame_alloc();

    [DllImport(AvUtil, CallingConvention = CallingConvention.Cdecl)]
    private static extern void av_frame_free(AVFrame** frame);

    [DllImport(AvUtil, CallingConvention = CallingConvention.Cdecl)]
    private static extern int av_frame_get_buffer(AVFrame* frame, int align);

    [DllImport(AvUtil, CallingConvention = CallingConvention.Cdecl)]
    private static extern int av_frame_make_writable(AVFrame* frame);
}
