using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ValneTia.Services.RemoteDesktop;

/// <summary>
/// Wire format cho dòng dữ liệu MIC client → agent (luồng phụ của data channel raw).
/// <code>
///   [ 0..3 ] streamId     (uint32 LE)   — id logic của 1 nguồn mic
///   [ 4..7 ] payloadLen   (uint32 LE)   — byte payload kế tiếp
///   [ 8..  ] payloadLen byte raw        — PCM int16 LE interleaved stereo tại sampleRate client gửi
/// </code>
/// </summary>
public static class BackchannelFrame
{
    public const int HeaderSize = 8;

    public static async ValueTask WriteAsync(Stream s, uint streamId, ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        byte[] hdr = new byte[HeaderSize];
        BinaryPrimitives.WriteUInt32LittleEndian(hdr.AsSpan(0, 4), streamId);
        BinaryPrimitives.WriteUInt32LittleEndian(hdr.AsSpan(4, 4), (uint)payload.Length);
        await s.WriteAsync(hdr, ct);
        if (payload.Length > 0) await s.WriteAsync(payload, ct);
        // Flush after every frame so small mic chunks are not held back in buffered streams.
        await s.FlushAsync(ct);
    }

    public static void Write(Stream s, uint streamId, ReadOnlySpan<byte> payload)
    {
        Span<byte> hdr = stackalloc byte[HeaderSize];
        BinaryPrimitives.WriteUInt32LittleEndian(hdr.Slice(0, 4), streamId);
        BinaryPrimitives.WriteUInt32LittleEndian(hdr.Slice(4, 4), (uint)payload.Length);
        s.Write(hdr);
        if (payload.Length > 0) s.Write(payload);
        s.Flush();
    }

    /// <summary>
    /// Đọc 1 frame đầy đủ. Trả (streamId, payload) — payload có thể length 0.
    /// Nếu stream đóng giữa chừng, ném <see cref="EndOfStreamException"/>; đóng sạch ngay
    /// frame đầu tiên → trả <c>null</c>.
    /// </summary>
    public static async ValueTask<(uint StreamId, byte[] Payload)?> ReadAsync(Stream s, CancellationToken ct = default)
    {
        byte[] header = new byte[HeaderSize];
        if (!await ReadExactAsync(s, header, ct)) return null;
        uint streamId = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0, 4));
        uint len = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4, 4));
        // Lengths above 16 MiB are rejected before allocating, so a corrupt header cannot force a
        // huge allocation.
        if (len > 16u * 1024 * 1024)
            throw new InvalidDataException($"backchannel: oversize frame (stream={streamId} len={len})");
        byte[] payload = len == 0 ? Array.Empty<byte>() : new byte[(int)len];
        if (len > 0 && !await ReadExactAsync(s, payload, ct))
            throw new EndOfStreamException($"backchannel: truncated payload (stream={streamId} need={len})");
        return (streamId, payload);
    }

    private static async ValueTask<bool> ReadExactAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        int read = 0;
        while (read < buf.Length)
        {
            // ReadAsync may return fewer bytes than requested, so loop until the buffer is full.
            int n = await s.ReadAsync(buf.AsMemory(read), ct);
            if (n == 0)
            {
                // EOF before any byte of a header is a clean close; EOF after some bytes means a
                // cut-off frame.
                if (read == 0) return false;
                throw new EndOfStreamException($"backchannel: EOF mid-frame (have {read}/{buf.Length})");
            }
            read += n;
        }
        return true;
    }
}
