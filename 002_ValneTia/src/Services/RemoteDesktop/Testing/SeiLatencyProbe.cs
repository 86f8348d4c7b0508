using System;
using System.Collections.Generic;
using System.Text;

namespace ValneTia.Services.RemoteDesktop.Testing;

/// <summary>
/// SEI (Supplemental Enhancement Information) UTC send-timestamp probe for H.264 streams, so
/// capture→display latency can be measured from the stream itself, without a second channel.
///
/// The message is a user_data_unregistered SEI (payloadType=5) identified by a fixed 16-byte UUID.
/// </summary>
public static class SeiLatencyProbe
{
    /// <summary>UUID that marks our timestamp SEI.</summary>
    public static readonly byte[] Uuid = {
        0xCD, 0x15, 0xE5, 0xF4, 0x12, 0xE0, 0x4A, 0x3B,
        0x8F, 0x71, 0xA7, 0xC3, 0xD2, 0xB0, 0xA9, 0xE8
    };

    /// <summary>Diag log counter, capped so logging stays bounded.</summary>
    static int _diagCount;
    const int DiagBudget = 12;

    /// <summary>Enable [sei-probe] diagnostic logging (wire-bytes + UUID match). Off by default.</summary>
    public static volatile bool DiagEnabled = false;

    /// <summary>Build the SEI NAL with a 4-byte start code. Layout: [nal hdr=6][payloadType=5][size][UUID(16)][UTC-ms(8,BE)][rbsp-stop]
    /// with emulation prevention applied.</summary>
    public static byte[] Build(long utcUnixMs)
    {
        // Plain NAL (header + payload) first, then apply emulation prevention once over it.
        var plain = new byte[1 + 1 + 1 + Uuid.Length + 8 + 1]; // NAL header + payloadType + size + UUID + ms + 0x80 stop
        int off = 0;
        // 0x06 has nal_ref_idc 0 and type 6, which ExtractMs checks through the low five bits.
        plain[off++] = 6;                 // NAL: SEI (type=6) with forbidden=0, nal_ref_idc=0
        plain[off++] = 5;                 // payloadType = user_data_unregistered
        // The single size byte holds 24 (16-byte UUID plus 8-byte time); this fits because it
        // stays under 255.
        plain[off++] = (byte)(Uuid.Length + 8);
        Buffer.BlockCopy(Uuid, 0, plain, off, Uuid.Length);
        off += Uuid.Length;
        ulong ms = (ulong)utcUnixMs;
        // Big-endian: the most significant byte goes first, matching the shift-in loop in
        // ExtractMs.
        for (int i = 7; i >= 0; i--) plain[off++] = (byte)((ms >> (i * 8)) & 0xFF);
        plain[off++] = 0x80;  // rbsp_stop_one_bit + alignment padding

        // Escaping runs over the whole NAL so that zero runs in the timestamp cannot form a false
        // start code.
        var escaped = EmulationPrevent(plain);
        var nal = new byte[4 + escaped.Length];
        nal[0] = 0; nal[1] = 0; nal[2] = 0; nal[3] = 1;
        Buffer.BlockCopy(escaped, 0, nal, 4, escaped.Length);
        return nal;
    }

    /// <summary>
    /// Try to read an injected SEI from one NAL unit: nalBuf + [offset, count) starts at the NAL header
    /// byte (no start code). Returns the UTC ms, or -1 if this NAL isn't the probe.
    /// </summary>
    public static long ExtractMs(byte[] nalBuf, int offset, int count)
    {
        // At least the header and one body byte are needed before anything is indexed.
        if (count < 2) return -1;
        // nal_unit_type is lower 5 bits of header (0 forbidden + 2 idc + 5 type). Must be 6 for SEI.
        if ((nalBuf[offset] & 0x1F) != 6) return -1;

        // Escaping is undone before the length check, so a NAL longer on the wire because of
        // inserted 0x03 bytes is measured by its real payload size.
        var body = EmulationUndo(nalBuf, offset + 1, count - 1);
        if (body.Length < 2 + Uuid.Length + 8)
        {
            // _diagCount is not reset, so at most 12 diagnostic lines are logged over the process
            // lifetime, matches included.
            if (DiagEnabled && _diagCount < DiagBudget)
            {
                _diagCount++;
                LogService.Info($"[sei-probe] body too short body.Len={body.Length} nalCount={count} hex={ToHex(nalBuf, offset, Math.Min(count, 48))}");
            }
            return -1;
        }
        if (body[0] != 5 || body[1] != Uuid.Length + 8)
        {
            if (DiagEnabled && _diagCount < DiagBudget)
            {
                _diagCount++;
                LogService.Info($"[sei-probe] header mismatch payload_type=0x{body[0]:X2} size=0x{body[1]:X2} (expect 0x05/0x{(Uuid.Length + 8):X2}) bodyHex={ToHex(body, 0, Math.Min(body.Length, 48))}");
            }
            return -1;
        }
        for (int i = 0; i < Uuid.Length; i++)
        {
            if (body[2 + i] != Uuid[i])
            {
                if (DiagEnabled && _diagCount < DiagBudget)
                {
                    _diagCount++;
                    LogService.Info($"[sei-probe] UUID mismatch at byte {i}: got 0x{body[2 + i]:X2} expect 0x{Uuid[i]:X2} bodyHex={ToHex(body, 0, Math.Min(body.Length, 48))}");
                }
                return -1;
            }
        }
        long ms = 0;
        // Trailing bytes after the eight time bytes, such as the 0x80 stop byte, are ignored.
        for (int i = 0; i < 8; i++) ms = (ms << 8) | body[2 + Uuid.Length + i];
        if (DiagEnabled && _diagCount < DiagBudget)
        {
            _diagCount++;
            LogService.Info($"[sei-probe] MATCH ms={ms} (Δ from now={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ms}ms)");
        }
        return ms;
    }

    static string ToHex(byte[] data, int offset, int count)
    {
        var sb = new StringBuilder(count * 3);
        for (int i = 0; i < count && offset + i < data.Length; i++)
            sb.Append(data[offset + i].ToString("X2")).Append(' ');
        return sb.ToString().TrimEnd();
    }

    // H.264 emulation prevention: after two zero bytes, any byte 0x00-0x03 gets a 0x03 inserted before it.
    static byte[] EmulationPrevent(byte[] rbsp)
    {
        var list = new List<byte>(rbsp.Length + 8);
        int zeros = 0;
        foreach (var b in rbsp)
        {
            // Example: 00 00 01 becomes 00 00 03 01. The zero count restarts after the inserted
            // byte, so 00 00 00 00 becomes 00 00 03 00 00.
            if (zeros >= 2 && b <= 0x03) { list.Add(0x03); zeros = 0; }
            list.Add(b);
            zeros = b == 0 ? zeros + 1 : 0;
        }
        return list.ToArray();
    }

    static byte[] EmulationUndo(byte[] data, int offset, int count)
    {
        var list = new List<byte>(count);
        int zeros = 0;
        for (int i = offset; i < offset + count; i++)
        {
            byte b = data[i];
            // Any 0x03 after two zeros is taken as inserted, which is exact for input built by
            // EmulationPrevent.
            if (zeros >= 2 && b == 0x03) { zeros = 0; continue; }  // drop the inserted 0x03
            list.Add(b);
            zeros = b == 0 ? zeros + 1 : 0;
        }
        return list.ToArray();
    }
}
