using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ValneTia.Services.RemoteDesktop;

/// <summary>
/// DXGI Desktop Duplication capture for Windows 8+.
/// </summary>
public sealed class DesktopDuplicator : IDisposable
{
    private readonly List<OutputCapture> _outputs = new();   // one duplication per monitor
    private byte[] _composite;   // Full virtual-desktop BGRA frame
    private int _width;
    private int _height;
    private int _originX;        // virtual-desktop origin (can be negative)
    private int _originY;
    private bool _initialized;
    private bool _disposed;
    private bool _everComposited;

    public int Width => _width;
    public int Height => _height;
    public int OriginX => _originX;
    public int OriginY => _originY;
    public int MonitorCount => _outputs.Count;

    public bool IsReady => _initialized && !_disposed;

    /// <summary>
    /// Initialize Desktop Duplication — one duplication per output, composited into
    /// the union of all monitor rects (single host → multiple monitors).
    /// </summary>
    public bool Init()
    {
        try
        {
            var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();

            // The extremes start reversed so the first output sets all four bounds.
            int minX = int.MaxValue, minY = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue;

            // At most 8 adapters and 8 outputs per adapter are tried. Enumeration stops at the
            // first index that fails.
            for (uint ai = 0; ai < 8; ai++)
            {
                IDXGIAdapter adapter = null;
                try
                {
                    if (factory.EnumAdapters(ai, out adapter).Failure || adapter == null) break;

                    for (uint oi = 0; oi < 8; oi++)
                    {
                        IDXGIOutput output = null;
                        try
                        {
                            if (adapter.EnumOutputs(oi, out output).Failure || output == null) break;
                            var desc = output.Description;
                            var rc = desc.DesktopCoordinates;
                            int left = rc.Left, top = rc.Top;
                            int w = rc.Right - rc.Left, h = rc.Bottom - rc.Top;
                            // Outputs with an empty desktop rect are skipped and never take part
                            // in the union.
                            if (w <= 0 || h <= 0) { output.Dispose(); continue; }

                            // An explicit adapter requires DriverType.Unknown. BgraSupport matches
                            // the B8G8R8A8 desktop format.
                            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, null, out ID3D11Device dev, out ID3D11DeviceContext ctx);
                            if (dev == null || ctx == null) { output.Dispose(); continue; }

                            IDXGIOutputDuplication dup = null;
                            ModeRotation rotation = ModeRotation.Identity;
                            int srcW, srcH;
                            ID3D11Texture2D staging;
                            try
                            {
                                using var output1 = output.QueryInterface<IDXGIOutput1>();
                                // The duplication is bound to this device, so staging and copies
                                // must use the same device and context.
                                dup = output1.DuplicateOutput(dev);   // IDXGIOutputDuplication : IDXGIResource
                            }
                            catch (Exception ex)
                            {
                                // A secure desktop (UAC prompt, Ctrl+Alt+Del) or a fullscreen-exclusive
                                // game can hold an output such that DuplicateOutput fails at init — skip
                                // this output rather than abort the whole session.
                                RdLog.Warn($"[dxgi] DuplicateOutput adapter#{ai} output#{oi} ({w}x{h}@{left},{top}) failed: {ex.Message}");
                                output.Dispose(); dev.Dispose(); ctx.Dispose();
                                continue;
                            }
                            output.Dispose();

                            // Read rotation from the duplication desc and size the staging texture for
                            // the un-rotated source.
                            rotation = ModeRotation.Identity;
                            try { rotation = dup.Description.Rotation; } catch { }
                            bool swap = rotation == ModeRotation.Rotate90 || rotation == ModeRotation.Rotate270;
                            // Rotated 90/270 outputs report their desktop rect already turned. A
                            // portrait 1080x1920 rect with Rotate90 gives a 1920x1080 source
                            // frame, so the staging texture takes the swapped size.
                            srcW = swap ? h : w;
                            srcH = swap ? w : h;
                            if (rotation != ModeRotation.Identity && rotation != ModeRotation.Unspecified)
                                RdLog.Info($"[dxgi] Output adapter#{ai}/{oi} is rotated {rotation} — un-rotating {srcW}x{srcH} -> {w}x{h}");
                            staging = dev.CreateTexture2D(new Texture2DDescription
                            {
                                Width = (uint)srcW, Height = (uint)srcH,
                                MipLevels = 1, ArraySize = 1,
                                Format = Format.B8G8R8A8_UNorm,
                                SampleDescription = new SampleDescription(1, 0),
                                Usage = ResourceUsage.Staging,
                                CPUAccessFlags = CpuAccessFlags.Read
                            });

                            _outputs.Add(new OutputCapture
                            {
                                Device = dev, Context = ctx, Duplication = dup, Staging = staging,
                                Left = left, Top = top, Width = w, Height = h,
                                SrcWidth = srcW, SrcHeight = srcH, Rotation = rotation,
                                AdapterIdx = ai, OutputIdx = oi
                            });

                            // Right and Bottom are exclusive, so the union size is max minus min.
                            if (left < minX) minX = left;
                            if (top  < minY) minY = top;
                            if (rc.Right  > maxX) maxX = rc.Right;
                            if (rc.Bottom > maxY) maxY = rc.Bottom;

                            RdLog.Info($"[dxgi] Output adapter#{ai}/{oi}: {w}x{h} @ ({left},{top})");
                        }
                        catch (Exception ex)
                        {
                            RdLog.Warn($"[dxgi] output #{oi} enum failed: {ex.Message}");
                            output?.Dispose();
                        }
                    }
                }
                catch
                {
                    // no more outputs
                }
                finally
                {
                    adapter?.Dispose();
                }
            }

            factory.Dispose();

            // With no outputs the composite is never allocated, so capture calls return null.
            if (_outputs.Count == 0)
            {
                RdLog.Error("[dxgi] No working outputs found");
                return false;
            }

            // Virtual desktop = union of all monitor rects, normalized to (0,0)
            _originX = minX;
            _originY = minY;
            _width  = maxX - minX;
            _height = maxY - minY;
            // With one 1920x1080 monitor at (-1920,0) and one at (0,0), the origin is (-1920,0),
            // the size is 3840x1080, and the buffer is 16,588,800 bytes.
            _composite = new byte[_width * _height * 4];
            _everComposited = false;

            _initialized = true;
            RdLog.Info($"[dxgi] Desktop Duplication OK: {_outputs.Count} monitor(s), virtual desktop {_width}x{_height} @ origin ({_originX},{_originY})");
            return true;
        }
        catch (Exception ex)
        {
            RdLog.Error($"[dxgi] Init failed: {ex.Message}");
            return false;
        }
    }

    // ── Per-output capture state ─────────────────────────────────────────────
    private sealed class OutputCapture : IDisposable
    {
        public ID3D11Device Device;
        public ID3D11DeviceContext Context;
        public IDXGIOutputDuplication Duplication;
        public ID3D11Texture2D Staging;
        public int Left, Top;   // position in the virtual desktop
        public int Width, Height;            // UN-rotated width/height (composite footprint)
        public int SrcWidth, SrcHeight;       // raw desktop frame dimensions (output-native)
        public ModeRotation Rotation;
        public uint AdapterIdx, OutputIdx;   // for re-enumerating this output after a mode switch
        public bool Primed;   // true once the immediate-initial-frame timeout quirk has passed
        public void Dispose()
        {
            try { Staging?.Dispose(); } catch { }
            try { Duplication?.Dispose(); } catch { }
            try { Context?.Dispose(); } catch { }
            try { Device?.Dispose(); } catch { }
        }
    }

    private enum CaptureResult { NoChange, Updated, AccessLost }

    /// <summary>
    /// Capture the full virtual desktop (all monitors), composited into one BGRA frame.
    /// timeoutMs: frame acquire timeout (default 100ms).
    /// Returns null if no frame available this tick.
    /// </summary>
    public byte[] CaptureFrame(int timeoutMs = 100)
        => CaptureInternal(timeoutMs, null);

    /// <summary>
    /// Like CaptureFrame but also collects dirty rects (virtual-desktop coords, normalized to
    /// the origin). Each output's per-frame dirty rects are re-based onto the virtual desktop.
    /// </summary>
    public byte[] CaptureDirtyFrame(int timeoutMs, out List<DirtyRect> dirtyRects)
    {
        dirtyRects = new List<DirtyRect>();
        return CaptureInternal(timeoutMs, dirtyRects);
    }

    private byte[] CaptureInternal(int timeoutMs, List<DirtyRect> dirtyRects)
    {
        if (!_initialized || _disposed || _composite == null) return null;

        bool anyUpdated = false;
        // Any output that did not lose access clears this, so the exception is thrown only when
        // every output lost access. Otherwise the working monitors keep streaming.
        bool anyAccessLost = _outputs.Count > 0;
        foreach (var o in _outputs)
        {
            var res = CaptureOutput(o, timeoutMs, dirtyRects);
            if (res != CaptureResult.AccessLost) anyAccessLost = false;
            if (res == CaptureResult.Updated) anyUpdated = true;
        }

        if (anyAccessLost)
            throw new DxgiAccessLostException();

        // The first call always returns the composite, even if nothing was acquired, so the caller
        // gets an initial frame. The clone stops later captures from changing a buffer the caller
        // already holds.
        if (anyUpdated || !_everComposited)
        {
            _everComposited = true;
            return (byte[])_composite.Clone();
        }

        return null;
    }

    private CaptureResult CaptureOutput(OutputCapture o, int timeoutMs, List<DirtyRect> dirtyRects)
    {
        // Windows returns WAIT_TIMEOUT on the *first* AcquireNextFrame after
        // DuplicateOutput() even when an update is already pending (initial-state
        // quirk), so each output needs one longer, primed acquire before the normal
        // timeout takes over.
        int acquireTimeout = o.Primed ? timeoutMs : Math.Max(timeoutMs, 150);

        // A failed rebuild left this output without a duplication: try again, and keep reporting
        // access lost until it succeeds.
        if (o.Duplication == null) { ReinitOutput(o); return CaptureResult.AccessLost; }

        IDXGIResource resource = null;
        bool acquired = false;
        try
        {
            var rc = o.Duplication.AcquireNextFrame((uint)acquireTimeout, out var frameInfo, out resource);
            if (rc.Failure)
            {
                // A timeout means no new frame. It is not a failure and needs no release.
                if (rc == Vortice.DXGI.ResultCode.WaitTimeout) return CaptureResult.NoChange;
                if (rc == Vortice.DXGI.ResultCode.AccessLost)
                {
                    // This tick still reports AccessLost even if the rebuild succeeds. The next
                    // poll uses the new duplication.
                    ReinitOutput(o);   // mode/resolution change or new UAC secure desktop
                    return CaptureResult.AccessLost;
                }
                return CaptureResult.NoChange;   // other transient errors: retry next poll
            }
            // Set only after a successful acquire, so ReleaseFrame is never called without a held
            // frame.
            acquired = true;

            using var tex = resource.QueryInterface<ID3D11Texture2D>();
            // The acquired desktop texture cannot be mapped by the CPU, so it is copied to staging
            // first. This must happen before ReleaseFrame in the finally block.
            o.Context.CopyResource(o.Staging, tex);

            // Per-frame dirty rects (output-space → virtual-desktop coords).
            if (dirtyRects != null && frameInfo.TotalMetadataBufferSize > 0u)
            {
                try
                {
                    // The metadata size also covers move rects, so this array can be larger than
                    // needed. For 160 bytes it holds 10 slots, and bytesFilled decides how many
                    // are real.
                    var rects = new Vortice.RawRect[frameInfo.TotalMetadataBufferSize / 16u]; // RawRect = 16 bytes
                    o.Duplication.GetFrameDirtyRects((uint)(rects.Length * 16), rects, out uint bytesFilled);
                    int numRects = (int)(bytesFilled / 16u);
                    // Output-space rects are shifted by the output's place in the normalized
                    // desktop. For an output at (-1920,0) with origin -1920, the offset is (0,0).
                    int outOffX = o.Left - _originX, outOffY = o.Top - _originY;
                    for (int i = 0; i < numRects; i++)
                    {
                        var r = rects[i];
                        dirtyRects.Add(new DirtyRect(outOffX + r.Left, outOffY + r.Top, r.Right - r.Left, r.Bottom - r.Top));
                    }
                    // Content moved by a drag or a scroll is reported as move rects, not dirty
                    // rects, so each move's destination is reported dirty as well.
                    var moves = new OutduplMoveRect[frameInfo.TotalMetadataBufferSize / 24u]; // OutduplMoveRect = 24 bytes
                    o.Duplication.GetFrameMoveRects((uint)(moves.Length * 24), moves, out uint moveBytesFilled);
                    for (int i = 0; i < (int)(moveBytesFilled / 24u); i++)
                    {
                        var r = moves[i].DestinationRect;
                        dirtyRects.Add(new DirtyRect(outOffX + r.Left, outOffY + r.Top, r.Right - r.Left, r.Bottom - r.Top));
                    }
                }
                catch
                {
                    // Fall back: mark the whole output dirty
                    dirtyRects.Add(new DirtyRect(o.Left - _originX, o.Top - _originY, o.Width, o.Height));
                }
            }

            CopyOutputIntoComposite(o);
            // Only a delivered frame sets Primed, so timeouts keep the longer first wait.
            o.Primed = true;
            return CaptureResult.Updated;
        }
        catch (Exception ex)
        {
            // Errors count as NoChange, so one output neither stops the others nor adds to
            // access-lost.
            RdLog.Warn($"[dxgi] output@({o.Left},{o.Top}) capture error: {ex.Message}");
            return CaptureResult.NoChange;
        }
        finally
        {
            resource?.Dispose();
            if (acquired)
            {
                // The frame must be released before the next AcquireNextFrame on this duplication.
                try { o.Duplication.ReleaseFrame(); } catch { }
            }
        }
    }

    /// <summary>Map the output's staging texture and copy it into the composite at its offset (handles monitor pitch).</summary>
    unsafe private void CopyOutputIntoComposite(OutputCapture o)
    {
        if (_composite == null) return;
        var mapped = o.Context.Map(o.Staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            // RowPitch can be larger than Width*4 because of row padding, so each source row is
            // addressed by pitch.
            int srcPitch = (int)mapped.RowPitch;
            int dstStride = _width * 4;
            // After a mode change the staging size can differ from the fixed footprint, so only
            // the part both cover is copied.
            int rowBytes = Math.Min(o.Width, o.SrcWidth) * 4;
            // offX is in bytes and offY in rows.
            int offX = (o.Left - _originX) * 4;
            int offY = o.Top - _originY;
            byte* src = (byte*)mapped.DataPointer;
            fixed (byte* dst = _composite)
            {
                // Identity and Unspecified both take the straight copy.
                bool rotated = o.Rotation == ModeRotation.Rotate90 || o.Rotation == ModeRotation.Rotate180 || o.Rotation == ModeRotation.Rotate270;
                if (!rotated)
                {
                    // No rotation: straight per-row copy.
                    for (int row = 0; row < Math.Min(o.Height, o.SrcHeight); row++)
                        Buffer.MemoryCopy(src + row * srcPitch, dst + (offY + row) * dstStride + offX, rowBytes, rowBytes);
                }
                else
                {
                    // Un-rotate the staging image as we composite, so the viewer sees an
                    // upright picture: for Rotate90/180/270 we walk destination pixels and
                    // sample the source at the inverse-rotation coordinate.
                    CopyRotated(src, dst, srcPitch, dstStride, offX, offY, o);
                }
            }
        }
        finally
        {
            // Unmap runs even if the copy throws, so the staging texture is not left mapped.
            o.Context.Unmap(o.Staging, 0);
        }
    }

    /// <summary>
    /// Un-rotation copy for non-Identity output rotations: destination pixel (dx,dy) in the
    /// upright (un-rotated) frame samples source coordinate
    ///   Rotate90  (source re-expressed clockwise 90°): sx = dy, sy = SrcH-1 - dx
    ///   Rotate180 (upside-down)                       : sx = SrcW-1 - dx, sy = SrcH-1 - dy
    ///   Rotate270 (counter-clockwise 90°):               sx = SrcW-1 - dy, sy = dx
    /// with dst footprint = o.Width x o.Height (here swapped for 90/270).
    /// </summary>
    private static unsafe void CopyRotated(byte* src, byte* dst, int srcPitch, int dstStride, int offX, int offY, OutputCapture o)
    {
        int dstW = o.Width, dstH = o.Height;        // un-rotated output footprint
        int srcW = o.SrcWidth, srcH = o.SrcHeight;  // raw desktop frame

        for (int dy = 0; dy < dstH; dy++)
        {
            byte* dstRow = dst + (offY + dy) * dstStride + offX;
            for (int dx = 0; dx < dstW; dx++)
            {
                int sx, sy;
                switch (o.Rotation)
                {
                    // For Rotate90 with a 1920x1080 source and a 1080x1920 destination, dst (0,0)
                    // reads src (0,1079).
                    case ModeRotation.Rotate90:  sx = dy;           sy = srcH - 1 - dx;   break;
                    case ModeRotation.Rotate180: sx = dstW - 1 - dx; sy = dstH - 1 - dy;  break;
                    default /* Rotate270 */:    sx = srcW - 1 - dy; sy = dx;            break;
                }
                // Samples outside the source are skipped, so that destination pixel keeps its
                // previous content.
                if ((uint)sx >= (uint)srcW || (uint)sy >= (uint)srcH) continue;
                // The long arithmetic keeps large row offsets from overflowing int.
                uint px = *(uint*)(src + (long)sy * srcPitch + (long)sx * 4);   // B8G8R8A8 pixel
                *(uint*)(dstRow + (long)dx * 4) = px;
            }
        }
    }

    /// <summary>
    /// Best-effort recovery of a single output's duplication after ACCESS_LOST (e.g. resolution change):
    /// drop the old duplication, re-enumerate that output on its own adapter, re-create
    /// the IDXGIOutputDuplication on the existing Device, and resize that output's Staging texture if its source
    /// dimensions changed. If the duplication cannot be re-created, that output is left without
    /// one: it stops updating (its region keeps its last content) and each later poll reports
    /// access lost and tries the rebuild again — the overall CaptureFrame still returns the
    /// composite while another monitor works, so a single monitor can't take the streaming loop down.
    /// </summary>
    unsafe private void ReinitOutput(OutputCapture o)
    {
        // The old duplication is released before the same output is duplicated again.
        try { o.Duplication?.Dispose(); } catch { }
        o.Duplication = null;
        IDXGIAdapter adapter = null;
        IDXGIOutput newOut = null;
        try
        {
            // A fresh factory is used so that adapter and output are enumerated again after the
            // mode change.
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            if (factory.EnumAdapters(o.AdapterIdx, out adapter).Success && adapter != null)
            {
                if (adapter.EnumOutputs(o.OutputIdx, out newOut).Success && newOut != null)
                {
                    using (var output1 = newOut.QueryInterface<IDXGIOutput1>())
                        o.Duplication = output1.DuplicateOutput(o.Device);

                    o.Primed = false;   // re-prime so the new duplication's first acquire uses the longer timeout
                    // Re-read rotation (mode switches — e.g. a game's fullscreen-exclusive
                    // resolution change — can change the rotation metadata reported by the
                    // rebuilt duplication). If it changed, resize the staging texture to the
                    // new src dims and update the composite footprint accordingly.
                    ModeRotation newRot = ModeRotation.Identity;
                    try { newRot = o.Duplication.Description.Rotation; } catch { }
                    if (newRot != o.Rotation)
                    {
                        RdLog.Info($"[dxgi] Output adapter#{o.AdapterIdx}/{o.OutputIdx} rotation {o.Rotation} -> {newRot}");
                        o.Rotation = newRot;
                    }
                    bool swap = newRot == ModeRotation.Rotate90 || newRot == ModeRotation.Rotate270;
                    // The footprint Width/Height stays fixed, so the composite size never changes
                    // here; the staging texture takes the new desktop rect's size, as in Init, and
                    // the copy into the composite keeps to the part both cover. Resizing the
                    // composite after a mode that alters the desktop rect needs Reinit.
                    var rc = newOut.Description.DesktopCoordinates;
                    int srcW = swap ? rc.Bottom - rc.Top : rc.Right - rc.Left, srcH = swap ? rc.Right - rc.Left : rc.Bottom - rc.Top;
                    // The existing staging texture is reused when the source size is unchanged.
                    if (srcW != o.SrcWidth || srcH != o.SrcHeight)
                    {
                        // Source dims changed with the mode — resize our staging texture.
                        try { o.Staging?.Dispose(); } catch { }
                        o.Staging = o.Device.CreateTexture2D(new Texture2DDescription
                        {
                            Width = (uint)srcW, Height = (uint)srcH,
                            MipLevels = 1, ArraySize = 1,
                            Format = Format.B8G8R8A8_UNorm,
                            SampleDescription = new SampleDescription(1, 0),
                            Usage = ResourceUsage.Staging,
                            CPUAccessFlags = CpuAccessFlags.Read
                        });
                        o.SrcWidth = srcW; o.SrcHeight = srcH;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            RdLog.Warn($"[dxgi] ReinitOutput adapter#{o.AdapterIdx}/{o.OutputIdx} failed: {ex.Message}");
        }
        finally
        {
            // Released here, so a DuplicateOutput or later step that throws does not leak them.
            newOut?.Dispose();
            adapter?.Dispose();
        }
    }

    /// <summary>Re-enumerate everything (call externally after prolonged access-lost).</summary>
    public bool Reinit()
    {
        // The outputs are cleared before Init, so Init does not add duplicates to the list. After
        // Dispose, IsReady stays false even if this succeeds.
        Cleanup();
        _initialized = false;
        return Init();
    }

    private void Cleanup()
    {
        foreach (var o in _outputs)
        {
            try { o.Dispose(); } catch { }
        }
        _outputs.Clear();
        _composite = null;
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;
        Cleanup();
    }
}

/// <summary>Thrown internally when DXGI access is lost (UAC transition, resolution change).</summary>
public class DxgiAccessLostException : Exception
{
    public DxgiAccessLostException() : base("DXGI_ERROR_ACCESS_LOST") { }
}

/// <summary>One dirty rectangle in virtual-desktop coords (normalized to the desktop origin).</summary>
/// <param name="X">Left edge in virtual-desktop coords (origin-normalized).</param>
/// <param name="Y">Top edge in virtual-desktop coords (origin-normalized).</param>
/// <param name="Width">Rect width in pixels.</param>
/// <param name="Height">Rect height in pixels.</param>
public readonly record struct DirtyRect(int X, int Y, int Width, int Height);
