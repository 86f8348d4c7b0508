/*
 * Turns a byte stream of ADTS-framed AAC into 16-bit little-endian interleaved PCM through
 * libavcodec. Start opens the decoder and allocates one reusable frame and one reusable packet.
 * FeedData then appends each chunk to an internal buffer, cuts out every complete ADTS frame,
 * decodes it and raises PcmFrameDecoded once per decoded frame, keeping any partial frame for the
 * next call. All native work runs under one lock shared with Dispose, which frees the native
 * objects. FeedData does nothing before a successful Start or after Dispose.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace ValneTia.Services.RemoteDesktop;

/// <summary>
/// AAC decoder: ADTS frames → raw S16LE PCM.
/// Uses FFmpeg libavcodec via P/Invoke.
/// </summary>
public unsafe class AacStreamDecoder : IDisposable
{
    /// <summary>
    /// Raised on the thread that called FeedData while the native lock is held. Each array is newly
    /// allocated and holds samples × channels × 2 bytes.
    /// </summary>
    public event Action<byte[]>? PcmFrameDecoded; // raw PCM S16LE

    /// <summary>
    /// Raised only by Start, giving the reason it returned false.
    /// </summary>
    public event Action<string>? Error;

    /// <summary>
    /// True only after Start succeeded and before Dispose.
    /// </summary>
    public bool IsRunning => _initialized && !_disposed;

    /// <summary>
    /// Holds bytes that have been received but not yet decoded. After each FeedData call it keeps
    /// only the tail that did not form a complete ADTS frame.
    /// </summary>
    private readonly MemoryStream _adtsBuffer = new();
    private AVCodecContext* _codecCtx;
    private AVFrame* _frame;
    private AVPacket* _packet;
    /// <summary>
    /// Channel count used when a decoded frame reports none. If this is also zero or less, 2 is
    /// used.
    /// </summary>
    private readonly int _expectedChannels;
    private volatile bool _initialized;
    private volatile bool _disposed;
    // Held by FeedData for all native work and by Dispose while it frees, so a call on another
    // thread never uses the context, frame or packet after they are freed.
    private readonly object _nativeLock = new();
    /// <summary>
    /// Counts frames that reach format conversion. It drives the first-frame and periodic log lines
    /// and only grows.
    /// </summary>
    private int _frameCount;

    public AacStreamDecoder(int expectedChannels)
    {
        _expectedChannels = expectedChannels;
    }

    public bool Start()
    {
        try
        {
            FFmpegLoader.Init();

            AVCodec* codec = avcodec_find_decoder(AVCodecID.AV_CODEC_ID_AAC);
            // Every failure from here on returns false with _initialized still false, so FeedData
            // ignores all input. Whatever was already allocated is freed only by Dispose.
            if ((nint)codec == 0) { Error?.Invoke("AAC codec not found"); return false; }

            _codecCtx = avcodec_alloc_context3(codec);
            if ((nint)_codecCtx == 0) { Error?.Invoke("Failed to alloc codec context"); return false; }

            // The context is opened with no channel or format settings. EmitPcmFrame reads the
            // channel layout and sample format from each decoded frame instead.
            int ret = avcodec_open2(_codecCtx, codec, null);
            if (ret < 0) { Error?.Invoke("Failed to open AAC codec"); return false; }

            _frame = av_frame_alloc();
            _packet = av_packet_alloc();
            if ((nint)_frame == 0 || (nint)_packet == 0)
            {
                Error?.Invoke("Failed to alloc frame/packet"); return false;
            }

            _initialized = true;
            RdLog.Info($"[aac-decoder] FFmpeg AAC decoder initialized (expected channels={_expectedChannels})");
            return true;
        }
        catch (DllNotFoundException ex)
        {
            Error?.Invoke("FFmpeg DLLs not found: " + ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            Error?.Invoke("FFmpeg init error: " + ex.Message);
            return false;
        }
    }

    public void FeedData(byte[] data, int offset, int count)
    {
        lock (_nativeLock)
        {
            if (!_initialized || _disposed) return;

            try
            {
                // Write appends at the stream position. That position sits at the end of the kept
                // tail because DecodeCompleteAdtsFrames shrinks the length after each pass.
                _adtsBuffer.Write(data, offset, count);
                DecodeCompleteAdtsFrames();
            }
            catch (Exception ex)
            {
                // Errors are logged and are not passed on to the caller.
                RdLog.Error("[aac-decoder] FeedData error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Scans the buffer from the start for ADTS headers, decodes each frame that is fully present,
    /// and moves the undecoded tail to the front.
    /// </summary>
    private void DecodeCompleteAdtsFrames()
    {
        // GetBuffer returns the stream's own array without copying, so frames are decoded and the
        // tail is moved in place. Only the first Length bytes are valid.
        byte[] all = _adtsBuffer.GetBuffer();
        int total = (int)_adtsBuffer.Length;
        int pos = 0;

        // Seven bytes is the size of the header without CRC, which is enough to read the length
        // field.
        while (pos + 7 <= total)
        {
            // A position without the sync pattern (0xFF, then a high nibble of 0xF) is skipped one
            // byte at a time. Leading garbage or a cut-off frame is therefore dropped up to the
            // next sync word.
            if (all[pos] != 0xFF || (all[pos + 1] & 0xF0) != 0xF0) { pos++; continue; }
            // The 13-bit frame length includes the header and spans bytes 3 to 5: the low 2 bits
            // of byte 3, all of byte 4 and the top 3 bits of byte 5. For bytes 0x00, 0x26, 0x7F
            // the result is 0 | 304 | 3 = 307.
            int frameLen = ((all[pos + 3] & 0x03) << 11) | (all[pos + 4] << 3) | ((all[pos + 5] & 0xE0) >> 5);
            // A length below the header size or above 8192 is treated as a false sync, and
            // scanning moves on by one byte.
            if (frameLen < 7 || frameLen > 8192) { pos++; continue; }
            // A frame that runs past the data received so far stops the scan. Its bytes stay for
            // the next FeedData.
            if (pos + frameLen > total) break;

            DecodeFrame(all, pos, frameLen);
            pos += frameLen;
        }

        // Example: with total 5000 and the last whole frame ending at 4096, rem is 904. Those 904
        // bytes are copied to index 0. Fewer than 7 trailing bytes are also kept this way.
        int rem = total - pos;
        if (pos > 0 && rem > 0) Buffer.BlockCopy(all, pos, all, 0, rem);
        // Shrinking the length also pulls the stream position back to the new end, so the next
        // Write lands right after the kept tail.
        _adtsBuffer.SetLength(rem);
    }

    /// <summary>
    /// Sends one complete ADTS frame, header included, to the decoder as a packet that points
    /// straight into the managed array. It then drains every frame the decoder can return.
    /// </summary>
    private void DecodeFrame(byte[] data, int offset, int count)
    {
        if (_disposed) return;

        // The array is pinned only for this block, so the packet must not keep the pointer
        // afterwards.
        fixed (byte* ptr = &data[offset])
        {
            // Resets the reused packet before its data and size are set by hand. The packet owns
            // no buffer of its own on this path.
            av_packet_unref(_packet);
            _packet->data = ptr;
            _packet->size = count;

            int ret = avcodec_send_packet(_codecCtx, _packet);
            // A return of -EAGAIN is not treated as failure. The receive loop below still runs.
            if (ret < 0 && ret != -EAGAIN)
            {
                // Cleared before leaving so that no pointer into the unpinned array stays on the
                // packet.
                _packet->data = null; _packet->size = 0;
                return; // send failed, bail
            }

            // One packet can yield zero or more frames. The loop ends on the first negative
            // return, such as when the decoder needs more input.
            while (avcodec_receive_frame(_codecCtx, _frame) >= 0)
                EmitPcmFrame();

            _packet->data = null;
            _packet->size = 0;
        }
    }

    /// <summary>
    /// Converts the current decoded frame to interleaved S16LE and raises PcmFrameDecoded. Frames
    /// with no samples or with an unhandled sample format raise no event.
    /// </summary>
    private void EmitPcmFrame()
    {
        int numSamples = _frame->nb_samples;
        if (numSamples <= 0) return;

        int channels = _frame->ch_layout.nb_channels;
        if (channels <= 0) channels = _expectedChannels;
        if (channels <= 0) channels = 2;

        _frameCount++;
        if (_frameCount == 1)
            RdLog.Info($"[aac-decoder] First frame: samples={numSamples} channels={channels} fmt={_frame->format}");

        AVSampleFormat fmt = (AVSampleFormat)_frame->format;
        // Example: 1024 samples with 2 channels gives 4096 bytes.
        int outputBytes = numSamples * channels * 2; // S16LE
        byte[] output = new byte[outputBytes];

        switch (fmt)
        {
            case AVSampleFormat.AV_SAMPLE_FMT_S16P:
                ConvertS16pToS16Interleaved(numSamples, channels, output);
                break;

            case AVSampleFormat.AV_SAMPLE_FMT_S16:
                // Packed S16 is already interleaved, so the first plane is copied unchanged.
                Marshal.Copy((nint)_frame->data[0], output, 0, outputBytes);
                break;

            case AVSampleFormat.AV_SAMPLE_FMT_FLTP:
                ConvertFltpToS16Interleaved(numSamples, channels, output);
                break;

            case AVSampleFormat.AV_SAMPLE_FMT_FLT:
                ConvertFltInterleavedToS16Interleaved(numSamples, channels, output);
                break;

            default:
                // The warning is limited to the first three frames. Every frame in such a format
                // is still dropped.
                if (_frameCount <= 3) RdLog.Warn($"[aac-decoder] Unhandled sample format {(int)fmt}; skipping frame");
                return;
        }

        // Logs the peak for the first five frames and then for every 512th frame, because & 511 is
        // zero only at multiples of 512.
        if (_frameCount <= 5 || (_frameCount & 511) == 0)
        {
            int peak = 0;
            for (int i = 0; i < outputBytes; i += 2)
            {
                // Reads each output sample back as little-endian signed 16-bit.
                short s = (short)(output[i] | (output[i + 1] << 8));
                int a = s < 0 ? -s : s;
                if (a > peak) peak = a;
            }
            RdLog.Info($"[aac-decoder] Frame #{_frameCount}: {numSamples} samples peak={peak} (max=32767)");
        }

        PcmFrameDecoded?.Invoke(output);
    }

    /// <summary>
    /// In planar float each channel has its own plane in data[ch], and sample i of channel ch goes
    /// to slot i × channels + ch. Values are clamped to [-1, 1] and scaled by 32767 with truncation
    /// toward zero, so 0.5 becomes 16383 and -1 becomes -32767.
    /// </summary>
    private void ConvertFltpToS16Interleaved(int nbSamples, int channels, byte[] dst)
    {
        fixed (byte* pdst = dst)
        {
            short* psDst = (short*)pdst;
            for (int ch = 0; ch < channels; ch++)
            {
                float* src = (float*)_frame->data[(uint)ch];
                for (int i = 0; i < nbSamples; i++)
                {
                    float f = src[i];
                    if (f > 1f) f = 1f;
                    if (f < -1f) f = -1f;
                    psDst[i * channels + ch] = (short)(f * 32767f);
                }
            }
        }
    }

    private void ConvertFltInterleavedToS16Interleaved(int nbSamples, int channels, byte[] dst)
    {
        // Packed float keeps all channels interleaved in the first plane, so each index maps
        // straight across, with the same clamp and scale as the planar case.
        float* src = (float*)_frame->data[0];
        fixed (byte* pdst = dst)
        {
            short* psDst = (short*)pdst;
            int total = nbSamples * channels;
            for (int i = 0; i < total; i++)
            {
                float f = src[i];
                if (f > 1f) f = 1f;
                if (f < -1f) f = -1f;
                psDst[i] = (short)(f * 32767f);
            }
        }
    }

    /// <summary>
    /// Planar 16-bit needs no scaling, only interleaving in the same slot order as the planar float
    /// case.
    /// </summary>
    private void ConvertS16pToS16Interleaved(int nbSamples, int channels, byte[] dst)
    {
        fixed (byte* pdst = dst)
        {
            short* psDst = (short*)pdst;
            for (int ch = 0; ch < channels; ch++)
            {
                short* src = (short*)_frame->data[(uint)ch];
                for (int i = 0; i < nbSamples; i++)
                    psDst[i * channels + ch] = src[i];
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Waits for a FeedData call already decoding before native memory is freed; later calls
        // see _disposed and return.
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
                RdLog.Error("[aac-decoder] Dispose error: " + ex.Message);
            }
        }

        // Logged outside the lock. The count includes frames that were skipped for an unhandled
        // format.
        RdLog.Info($"[aac-decoder] Disposed ({_frameCount} frames decoded)");
    }

    // ─── FFmpeg P/Invoke ───
    private const string AvCodec = "avcodec-61";
    /// <summary>
    /// The av_frame_* functions load from the utility library, and the codec and packet functions
    /// load from the codec library.
    /// </summary>
    private const string AvUtil = "avutil-59";

    [DllImport(AvCodec, CallingConvention = CallingConvention.Cdecl)]
    private static extern AVCodec* avcodec_find_decoder(AVCodecID id);

    [DllImport(AvCodec, CallingConvention = CallingConvention.Cdecl)]
    private static extern AVCodecContext* avcodec_alloc_context3(AVCodec* codec);

    [DllImport(AvCodec, CallingConvention = CallingConvention.Cdecl)]
    private static extern int avcodec_open2(AVCodecContext* ctx, AVCodec* codec, void** options);

    [DllImport(AvCodec, CallingConvention = CallingConvention.Cdecl)]
    private static extern int avcodec_send_packet(AVCodecContext* ctx, AVPacket* pkt);

    [DllImport(AvCodec, CallingConvention = CallingConvention.Cdecl)]
    private static extern int avcodec_receive_frame(AVCodecContext* ctx, AVFrame* frame);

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

    /// <summary>
    /// Compared as -EAGAIN, because libavcodec returns errno values negated.
    /// </summary>
    private const int EAGAIN = 11;
}
