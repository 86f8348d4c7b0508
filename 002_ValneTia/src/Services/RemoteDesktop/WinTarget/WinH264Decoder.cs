using System;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using ValneTia.Services.RemoteDesktop.Common;
using FFmpeg.AutoGen;

namespace ValneTia.Services.RemoteDesktop.WinTarget;

/// <summary>
/// Low-latency H.264 NAL decoder using FFmpeg.autogen.
/// Uses AV_CODEC_FLAG_LOW_DELAY + thread_count=1
/// (NO frame_parallel/frame_threading — those cause internal buffering).
/// Uses avcodec_send_packet + avcodec_receive_frame (new API only).
/// </summary>
public class WinH264Decoder : IDisposable
{
    /// <summary>
    /// This is bit 19 of AVCodecContext.flags.
    /// </summary>
    private const int AV_CODEC_FLAG_LOW_DELAY = 1 << 19;

    private unsafe AVCodecContext* _codecCtx;
    private unsafe AVFrame* _frame;
    private unsafe AVPacket* _packet;

    private readonly int _width, _height;
    private volatile bool _initialized;
    private volatile bool _disposed;
    // Held while a frame is decoded and while Dispose frees the FFmpeg objects.
    private readonly object _decodeLock = new();

    private int _frameCount;
    private byte[] _bgraBuffer;

    // Diagnostic counters (per-second ones are reset in FeedData)
    private int _feedCount;
    private long _totalBytesIn;
    private int _secFeeds;
    private int _secNals;
    private int _secFramesEmit;
    private int _secSendErr;
    private int _secRecvErr;
    private long _secBytes;
    private int _nalCount;

    public event Action<BitmapSource> FrameDecoded;
    public event Action<string> Error;

    // SEI-sourced timestamp (UTC ms) of the most recently decoded NAL that
    // carried one. -1 until a frame with SEI arrives.
    public long LastSeiUtcMs { get; private set; } = -1;

    public int Width => _width;
    public int Height => _height;
    public bool IsRunning => _initialized && !_disposed;

    private System.IO.MemoryStream _nalBuffer = new();
    private DateTime _secStart = DateTime.Now;

    /// <summary>
    /// Width and height are only reported; decoded frames use the size the stream itself carries.
    /// </summary>
    public WinH264Decoder(int width, int height)
    {
        _width = width;
        _height = height;
    }

    public unsafe bool Start()
    {
        try
        {
            FFmpegLoader.Init();

            var codec = FFmpegInterop.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
            if (codec == null)
            {
                Error?.Invoke("H.264 codec not found");
                return false;
            }

            _codecCtx = FFmpegInterop.avcodec_alloc_context3(codec);
            if (_codecCtx == null)
            {
                Error?.Invoke("Failed to alloc codec context");
                return false;
            }

            (*_codecCtx).flags |= AV_CODEC_FLAG_LOW_DELAY;
            (*_codecCtx).has_b_frames = 0;
            (*_codecCtx).thread_count = 1;
            // NO frame_parallel or frame_threading — they cause 1-2 frame buffering

            if (FFmpegInterop.avcodec_open2(_codecCtx, codec, null) < 0)
            {
                Error?.Invoke("Failed to open codec");
                return false;
            }

            _frame = FFmpegInterop.av_frame_alloc();
            _packet = FFmpegInterop.av_packet_alloc();

            // On this failure, or any earlier one, _initialized stays false and whatever was
            // allocated is released only by Dispose.
            if (_frame == null || _packet == null)
            {
                Error?.Invoke("Failed to alloc frame/packet");
                return false;
            }

            _initialized = true;
            LogService.Info($"[win-h264-dec] ready: {_width}x{_height}, LOW_DELAY + thread=1");
            return true;
        }
        catch (DllNotFoundException ex)
        {
            Error?.Invoke($"FFmpeg DLLs not found: {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            Error?.Invoke($"FFmpeg init error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Feed raw NAL data (may include 3-byte or 4-byte start codes).
    /// Internally buffers until a complete NAL is available, then decodes.
    /// </summary>
    public void FeedData(byte[] data, int offset, int count)
    {
        // FeedData returns early before Start succeeds and after Dispose, so it never touches
        // freed FFmpeg objects once the flags are set.
        if (!_initialized || _disposed) return;

        _feedCount++;
        _totalBytesIn += count;
        _secFeeds++;
        _secBytes += count;

        if (_feedCount <= 3 || (_feedCount % 50) == 0)
            LogService.Info($"[win-h264-dec] FeedData #{_feedCount}: {count} bytes (total {_totalBytesIn / 1024}KB)");

        try
        {
            lock (_decodeLock)
            {
                _nalBuffer.Write(data, offset, count);
                DecodeCompleteNalUnits();
            }
        }
        catch (Exception ex)
        {
            LogService.Error($"[win-h264-dec] Decode error: {ex.Message}");
        }

        // Per-second diagnostics — exposes silent stalls (feeds flow but
        // framesOut stops = decoder-side stall; bufLen growth = parser stuck).
        if ((DateTime.Now - _secStart).TotalSeconds >= 1.0)
        {
            LogService.Info($"[win-h264-dec] 1s: feeds={_secFeeds} bytes={_secBytes / 1024}KB " +
                            $"nals={_secNals} framesOut={_secFramesEmit} sendErr={_secSendErr} " +
                            $"recvErr={_secRecvErr} bufLen={_nalBuffer.Length / 1024}KB");
            // Only the per-second counters are reset; _feedCount and _totalBytesIn keep running
            // totals.
            _secFeeds = _secNals = _secFramesEmit = _secSendErr = _secRecvErr = 0;
            _secBytes = 0;
            _secStart = DateTime.Now;
        }
    }

    /// <summary>
    /// Parse the NAL buffer for complete NAL units and decode them together.
    /// Keeps any trailing partial NAL data in the buffer.
    /// </summary>
    private unsafe void DecodeCompleteNalUnits()
    {
        byte[] buf = _nalBuffer.GetBuffer();
        int len = (int)_nalBuffer.Length;

        // Find all start-code positions
        var startPositions = new System.Collections.Generic.List<int>();

        // The four-byte pattern is tested first so that 00 00 00 01 is recorded once, at its first
        // zero, and not again as a three-byte code one byte later. The i += 3 or i += 2, plus the
        // loop's own increment, jumps past the whole code.
        for (int i = 0; i <= len - 3; i++)
        {
            if (buf[i] == 0 && buf[i + 1] == 0)
            {
                if (i + 3 < len && buf[i + 2] == 0 && buf[i + 3] == 1)
                {
                    startPositions.Add(i);
                    i += 3;
                }
                else if (buf[i + 2] == 1)
                {
                    startPositions.Add(i);
                    i += 2;
                }
            }
        }

        // The last start code opens a unit that may still be arriving, so at least two codes are
        // needed before anything is complete. With one code or none, the buffer is left untouched.
        if (startPositions.Count < 2)
            return; // Haven't seen the next start code yet

        // Decode all complete NAL units (all but the last partial one)
        int firstStart = startPositions[0];
        int lastStart = startPositions[startPositions.Count - 1];
        // Every complete unit in the buffer goes into a single packet. For example, with codes at
        // 0, 120 and 300 and len 350, bytes 0..299 are decoded together and 50 bytes are kept.
        int decodeLength = lastStart - firstStart;

        if (decodeLength > 0)
        {
            DecodeNalUnit(buf, firstStart, decodeLength);
        }

        // Keep trailing partial NAL at the end of buffer
        int newBufLen = len - lastStart;
        if (lastStart > 0 && newBufLen > 0)
        {
            // BlockCopy handles overlapping source and destination within one array, so the tail
            // can move down in place before the length is cut.
            System.Buffer.BlockCopy(buf, lastStart, buf, 0, newBufLen);
        }
        _nalBuffer.SetLength(newBufLen);
    }

    private unsafe void DecodeNalUnit(byte[] data, int offset, int count)
    {
        if (_disposed) return;

        _nalCount++;
        _secNals++;
        int nalStart = offset;
        int nalEnd = offset + count;

        // Skip leading start code (3 or 4 bytes: 00 00 01 or 00 00 00 01)
        while (nalStart < nalEnd && data[nalStart] == 0) nalStart++;
        if (nalStart < nalEnd && data[nalStart] == 1) nalStart++;

        // Extract the sender's SEI timestamp from the payload. Most recent wins.
        if (nalStart < nalEnd)
        {
            // Only the span after the first start code is scanned, but it covers every unit in the
            // batch. A non-positive result leaves the previous stamp in place.
            long sent = ValneTia.Services.RemoteDesktop.Testing.SeiLatencyProbe.ExtractMs(
                data, nalStart, nalEnd - nalStart);
            if (sent > 0) LastSeiUtcMs = sent;
        }

        // The packet points straight into the pinned managed array. That pointer is valid only
        // inside this fixed block, which is why data and size are nulled on every path out.
        fixed (byte* dataPtr = &data[offset])
        {
            FFmpegInterop.av_packet_unref(_packet);
            (*_packet).data = dataPtr;
            (*_packet).size = count;

            int ret = FFmpegInterop.avcodec_send_packet(_codecCtx, _packet);
            if (_nalCount <= 10)
                LogService.Info($"[win-h264-dec] NAL#{_nalCount}: type=0x{data[offset + 4]:X2} size={count} send={ret}");
            // -11 is handled as EAGAIN, meaning the decoder wants frames drained first. It is not
            // counted as an error, and the receive loop below still runs.
            if (ret < 0 && ret != -11)
            {
                _secSendErr++;
                if (_nalCount <= 10 || _secSendErr <= 5)
                    LogService.Warn($"[win-h264-dec] send_packet error: {ret} (NAL#{_nalCount} size={count})");
                (*_packet).data = null;
                (*_packet).size = 0;
                return;
            }

            // Receive all available decoded frames
            while (true)
            {
                ret = FFmpegInterop.avcodec_receive_frame(_codecCtx, _frame);
                if (ret == -11) break; // EAGAIN — no more frames
                if (ret < 0)
                {
                    _secRecvErr++;
                    break;
                }
                EmitDecodedFrame();
                _secFramesEmit++;
            }

            (*_packet).data = null;
            (*_packet).size = 0;
        }
    }

    private unsafe void EmitDecodedFrame()
    {
        int decW = (*_frame).width;
        int decH = (*_frame).height;
        // Frames with no size yet are skipped without counting toward _frameCount.
        if (decW <= 0 || decH <= 0) return;

        _frameCount++;

        if (_frameCount == 1)
            LogService.Info($"[win-h264-dec] First frame decoded! {decW}x{decH} format={(*_frame).format}");

        // YUV420P → BGRA
        byte* yPlane = (*_frame).data[0];
        byte* uPlane = (*_frame).data[1];
        byte* vPlane = (*_frame).data[2];
        int yStride = (*_frame).linesize[0];
        int uStride = (*_frame).linesize[1];
        int vStride = (*_frame).linesize[2];

        int bufSize = decW * decH * 4;
        // The BGRA buffer is reused across frames and reallocated only when the decoded size
        // changes.
        if (_bgraBuffer == null || _bgraBuffer.Length != bufSize)
            _bgraBuffer = new byte[bufSize];

        fixed (byte* bgraPtr = _bgraBuffer)
        {
            for (int row = 0; row < decH; row++)
            {
                byte* yRow = yPlane + row * yStride;
                // Chroma is read at half resolution in both directions (row>>1, col>>1), so this
                // assumes planar 4:2:0 data in planes 0, 1 and 2.
                byte* uRow = uPlane + (row >> 1) * uStride;
                byte* vRow = vPlane + (row >> 1) * vStride;
                int dstRow = row * decW * 4;

                for (int col = 0; col < decW; col++)
                {
                    // These are BT.601 limited-range coefficients scaled by 256. For example,
                    // Y=235 with neutral chroma gives (298*219+128)>>8 = 255, and Y=16 gives 0.
                    int y = yRow[col] - 16;
                    int u = uRow[col >> 1] - 128;
                    int v = vRow[col >> 1] - 128;

                    int dstOff = dstRow + col * 4;
                    bgraPtr[dstOff + 0] = (byte)Clamp((298 * y + 516 * u + 128) >> 8); // B
                    bgraPtr[dstOff + 1] = (byte)Clamp((298 * y - 100 * u - 208 * v + 128) >> 8); // G
                    bgraPtr[dstOff + 2] = (byte)Clamp((298 * y + 409 * v + 128) >> 8); // R
                    bgraPtr[dstOff + 3] = 255; // A
                }
            }
        }

        // BitmapSource.Create copies the pixel array, so _bgraBuffer can be overwritten by the
        // next frame. Freeze makes the bitmap usable from other threads, such as the UI thread.
        var bitmap = BitmapSource.Create(decW, decH, 96, 96,
            PixelFormats.Bgra32, null, _bgraBuffer, decW * 4);
        bitmap.Freeze();

        FrameDecoded?.Invoke(bitmap);
    }

    private static int Clamp(int v) => v < 0 ? 0 : (v > 255 ? 255 : v);

    public unsafe void Dispose()
    {
        if (_disposed) return;
        // The flags are cleared before anything is freed, so new calls return early; the lock
        // waits for a decode that is already running.
        _disposed = true;
        _initialized = false;

        lock (_decodeLock)
        try
        {
            // The free functions take a pointer to the pointer and null it, so a local copy is
            // passed and the field is cleared separately.
            if (_frame != null) { var p = _frame; FFmpegInterop.av_frame_free(&p); _frame = null; }
            if (_packet != null) { var p = _packet; FFmpegInterop.av_packet_free(&p); _packet = null; }
            if (_codecCtx != null) { var p = _codecCtx; FFmpegInterop.avcodec_free_context(&p); _codecCtx = null; }
        }
        catch (Exception ex)
        {
            LogService.Error($"[win-h264-dec] Dispose error: {ex.Message}");
        }

        LogService.Info($"[win-h264-dec] Disposed ({_frameCount} frames decoded)");
    }
}
