/*
 * Turns BGRA screen frames into an H.264 byte stream through a Media Foundation transform. Init
 * starts Media Foundation, sizes the NV12 scratch buffer and frame timing, then tries the hardware
 * path first and the software encoder second. Both paths set codec properties first, then the
 * output media type, then the input media type. Encode works only after a successful Init. Per
 * frame, it converts pixels to NV12, wraps them in a timestamped sample, asks for a keyframe once
 * every fps frames, feeds the transform, and drains all pending output into one array. Dispose
 * sends a drain message, releases the transform and balances MFStartup with MFShutdown.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace ValneTia.Services.RemoteDesktop;

/// <summary>
/// Hardware H.264 encoder using Windows Media Foundation (Vortice.MediaFoundation).
///
/// Two-path init:
///   1. Preferred — MFTEnumEx() enumerates HARDWARE, SORTANDFILTER video
///      encoders and activates each in order. The OS sorts them by merit. If no
///      HW MFT activates or media type negotiation fails we fall through to the
///      software path.
///   2. Fallback — CLSID_MSH264EncoderMFT (6ca50344-051a-4ded-9779-a43305165e35)
///      via CoCreateInstance, so a box with no hardware MFTs at all still gets a
///      working encoder.
///
/// Before MFT setup, an ICodecAPI query on the activated encoder sets:
///   AVLowLatencyMode=1, AVEncMPVDefaultBPictureCount=0, AVEncCommonRateControlMode=0 (CBR),
///   AVEncCommonRealTime=1, AVEncCommonQualityVsSpeed=33 (speed), AVEncNumWorkerThreads=auto.
/// Properties the encoder rejects are logged and skipped — the encoder
/// picks defaults.
/// </summary>
public sealed class MfH264Encoder : IDisposable
{
    // MFT_CATEGORY_VIDEO_ENCODER GUID {f79eac7d-e545-4387-bdee-d647d7bde42a}
    private static readonly Guid MFT_CATEGORY_VIDEO_ENCODER =
        new(0xf79eac7d, 0xe545, 0x4387, 0xbd, 0xee, 0xd6, 0x47, 0xd7, 0xbd, 0xe4, 0x2a);

    // MFT_FRIENDLY_NAME_Attribute {314ffbae-5b41-4c95-9c19-4e7d586face3}
    private static readonly Guid MFT_FRIENDLY_NAME_Attribute =
        new(0x314ffbae, 0x5b41, 0x4c95, 0x9c, 0x19, 0x4e, 0x7d, 0x58, 0x6f, 0xac, 0xe3);

    // MFT_ENUM_FLAG bits — Vortice 3.x doesn't expose these constants, so we
    // inline them per https://learn.microsoft.com/en-us/windows/win32/api/mferror/ne-mferror-mft_enum_flag
    private const uint MFT_ENUM_FLAG_ASYNCMFT       = 0x00000001;
    private const uint MFT_ENUM_FLAG_HARDWARE       = 0x00000004;
    private const uint MFT_ENUM_FLAG_TRANSCODE_ONLY = 0x00000100;
    private const uint MFT_ENUM_FLAG_SORTANDFILTER  = 0x00000200;

    // ICodecAPI ValueType = VT_UI4
    private const uint eAVEncCommonRateControlMode_CBR        = 0;
    private const uint eAVEncCommonRateControlMode_LowDelayVBR = 4;

    /// <summary>
    /// Returns an HRESULT as a plain int, so a negative value means failure, which is what
    /// InitWithSoftware checks.
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(ref Guid clsid, nint outer, uint clsCtx, ref Guid iid, out nint ppv);

    /// <summary>
    /// The activator array it returns is owned by the caller: every element must be released and
    /// the array itself freed with CoTaskMemFree, as TryCreateHardwareEncoder does after its loop.
    /// </summary>
    [DllImport("mfplat.dll")]
    private static extern int MFTEnumEx(
        Guid guidCategory, uint flags,
        nint pInputType, nint pOutputType,
        out nint pppMFTActivate, out uint pcMFTActivate);

    [DllImport("ole32.dll")]
    private static extern void CoTaskMemFree(nint ptr);

    // ICodecAPI property GUIDs.
    private static readonly Guid IID_ICodecAPI = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
    private static readonly Guid CODECAPI_AVLowLatencyMode          = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    private static readonly Guid CODECAPI_AVEncMPVDefaultBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    private static readonly Guid CODECAPI_AVEncCommonRateControlMode   = new("1c0608e9-370c-4bdf-a7b1-6b5b37e6be32");
    private static readonly Guid CODECAPI_AVEncCommonQualityVsSpeed    = new("98332df8-03cd-476b-89fa-3f9e442dec9f");
    private static readonly Guid CODECAPI_AVEncCommonRealTime          = new("143a0ff6-a131-43da-b81e-98fbb8ec378e");
    private static readonly Guid CODECAPI_AVEncNumWorkerThreads        = new("b0c8bf60-16f7-4951-a30b-1db16092c3d9");
    private static readonly Guid CODECAPI_AVEncVideoForceKeyFrame      = new("398c1b98-8353-475a-9ef2-8f265d260345");

    // Minimal ICodecAPI definition — Vortice.MediaFoundation doesn't expose this interface
    // helper, so we declare the leading methods of its vtable ourselves.
    [ComImport]
    [Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICodecAPI
    {
        /// <summary>
        /// Only SetValue is called, but COM binds by vtable slot, so the six declarations before it
        /// must stay in this order for SetValue to reach the right native method.
        /// </summary>
        [PreserveSig] int IsSupported([In] ref Guid Api);
        [PreserveSig] int IsModifiable([In] ref Guid Api);
        [PreserveSig] int GetParameterRange([In] ref Guid Api, IntPtr pMin, IntPtr pMax, IntPtr pDelta);
        [PreserveSig] int GetParameterValues([In] ref Guid Api, IntPtr ppValues, out uint pValuesCount);
        [PreserveSig] int GetDefaultValue([In] ref Guid Api, [MarshalAs(UnmanagedType.Struct)] out object Value);
        [PreserveSig] int GetValue([In] ref Guid Api, [MarshalAs(UnmanagedType.Struct)] out object Value);
        [PreserveSig] int SetValue([In] ref Guid Api, [In, MarshalAs(UnmanagedType.Struct)] ref object Value);
    }

    // IMFActivate — returned by MFTEnumEx as a CLSID-less factory wrapper.
    // We need ActivateObject + GetAllocatedString (MFT_FRIENDLY_NAME_Attribute)
    // for logging. Vortice.MediaFoundation doesn't expose these types.
    [ComImport]
    [Guid("7FEE9E9A-4A89-47A6-899C-B6A53A70FB67")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFActivate
    {
        /// <summary>
        /// Every attribute method is declared, in order, only so that GetAllocatedString and
        /// ActivateObject land on their correct vtable slots; removing or reordering any entry
        /// would call a different native method.
        /// </summary>
        [PreserveSig] int GetItem(ref Guid guidKey, IntPtr pValue);
        [PreserveSig] int GetItemType(ref Guid guidKey, out int pType);
        [PreserveSig] int CompareItem(ref Guid guidKey, IntPtr Value, out bool pbResult);
        [PreserveSig] int Compare(IntPtr pTheirs, int MatchType, out bool pbResult);
        [PreserveSig] int GetUINT32(ref Guid guidKey, out uint punValue);
        [PreserveSig] int GetUINT64(ref Guid guidKey, out ulong punValue);
        [PreserveSig] int GetDouble(ref Guid guidKey, out double pfValue);
        [PreserveSig] int GetGUID(ref Guid guidKey, out Guid pguidValue);
        [PreserveSig] int GetStringLength(ref Guid guidKey, out uint pcchLength);
        [PreserveSig] int GetString(ref Guid guidKey,
            [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pwszValue,
            uint cchBufSize, out uint pcchLength);
        [PreserveSig] int GetAllocatedString(ref Guid guidKey,
            [MarshalAs(UnmanagedType.LPWStr)] out string ppwszValue, out uint pcchLength);
        [PreserveSig] int GetBlobSize(ref Guid guidKey, out uint pcbBlobSize);
        [PreserveSig] int GetBlob(ref Guid guidKey, byte[] pBuf,
            uint cbBufSize, out uint pcbBlobSize);
        [PreserveSig] int GetAllocatedBlob(ref Guid guidKey, out IntPtr ppBuf, out uint pcbSize);
        [PreserveSig] int GetUnknown(ref Guid guidKey, ref Guid riid, out IntPtr ppv);
        [PreserveSig] int SetItem(ref Guid guidKey, IntPtr Value);
        [PreserveSig] int DeleteItem(ref Guid guidKey);
        [PreserveSig] int DeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid guidKey, uint unValue);
        [PreserveSig] int SetUINT64(ref Guid guidKey, ulong unValue);
        [PreserveSig] int SetDouble(ref Guid guidKey, double fValue);
        [PreserveSig] int SetGUID(ref Guid guidKey, ref Guid guidValue);
        [PreserveSig] int SetString(ref Guid guidKey,
            [MarshalAs(UnmanagedType.LPWStr)] string wszValue);
        [PreserveSig] int SetBlob(ref Guid guidKey, byte[] pBuf, uint cbBufSize);
        [PreserveSig] int SetUnknown(ref Guid guidKey, [MarshalAs(UnmanagedType.IUnknown)] object pUnknown);
        [PreserveSig] int LockStore();
        [PreserveSig] int UnlockStore();
        [PreserveSig] int GetCount(out uint pcItems);
        [PreserveSig] int GetItemByIndex(uint unIndex, out Guid pguidKey, IntPtr pValue);
        [PreserveSig] int CopyAllItems(IntPtr pDest);
        [PreserveSig] int ActivateObject(ref Guid riid, out IntPtr ppv);
        [PreserveSig] int ShutdownObject();
        [PreserveSig] int DetachObject();
    }

    /// <summary>
    /// Two consecutive GUIDs with default sequential layout, so the marshaled form is the 32-byte
    /// native pair that MFTEnumEx reads as its input and output filters.
    /// </summary>
    private struct MFT_REGISTER_TYPE_INFO
    {
        public Guid guidMajorType;
        public Guid guidSubtype;
    }

    /// <summary>
    /// Null until one of the init paths wraps a native transform, and set back to null on failed
    /// hardware init and in Dispose.
    /// </summary>
    private IMFTransform? _encoder;
    private int _width, _height;
    /// <summary>
    /// Duration of one frame in Media Foundation's 100-nanosecond units, computed in Init from fps.
    /// </summary>
    private long _frameDuration;
    /// <summary>
    /// Running presentation time that starts at zero and grows by _frameDuration for every frame
    /// passed to Encode.
    /// </summary>
    private long _sampleTime;
    /// <summary>
    /// Reused NV12 scratch buffer sized in Init as width × height × 3/2; each frame is converted
    /// into it before being copied into a fresh media buffer.
    /// </summary>
    private byte[] _nv12Buffer = Array.Empty<byte>();
    private int _forceKeyframeEvery;
    /// <summary>
    /// Counts frames since the last keyframe request and is compared against _forceKeyframeEvery,
    /// which Init sets to fps.
    /// </summary>
    private int _framesSinceKeyframe;
    private bool _initialized;
    private bool _disposed;
    /// <summary>
    /// Replaced by the activated hardware name on the hardware path; the software path writes this
    /// value back, because a failed hardware attempt leaves it as an empty string.
    /// </summary>
    private string _encoderName = "Microsoft H.264 (SW)";

    /// <summary>
    /// False before a successful Init and from the first Dispose on, even though Init may be
    /// retried.
    /// </summary>
    public bool IsReady => _initialized && !_disposed;

    /// <summary>
    /// Returns false both when no hardware activator is found and when property or type setup
    /// throws. In the throwing case the wrapper is disposed and nulled, so the software path starts
    /// from an empty _encoder.
    /// </summary>
    private bool TryInitWithHardware(int width, int height, int bitrate, int fps)
    {
        IntPtr activate = IntPtr.Zero;
        try
        {
            activate = TryCreateHardwareEncoder(out _encoderName);
            if (activate == IntPtr.Zero)
                return false;

            _encoder = new IMFTransform(activate);

            ConfigureLowLatency();
            // The Vortice setters throw on a rejected media type, so a hardware encoder that
            // cannot take these formats ends up in the catch and triggers the fallback.
            ConfigureTypes(width, height, bitrate, fps);

            RdLog.Info("[mf-enc] HW encoder negotiated OK: " + _encoderName);
            return true;
        }
        catch (Exception ex)
        {
            RdLog.Warn("[mf-enc] HW encoder init failed: " + ex.Message + " — falling back");
            try { _encoder?.Dispose(); } catch { }
            _encoder = null;
            return false;
        }
    }

    /// <summary>
    /// Returns false only when CoCreateInstance fails; an exception from ConfigureTypes propagates
    /// to Init's catch, which also reports failure.
    /// </summary>
    private bool InitWithSoftware(int width, int height, int bitrate, int fps)
    {
        var CLSID_MSH264EncoderMFT = new Guid("6ca50344-051a-4ded-9779-a43305165e35");
        var iidTransform = typeof(IMFTransform).GUID;
        // Context flag 1 asks for an in-process server, as the inline note says.
        int hr = CoCreateInstance(ref CLSID_MSH264EncoderMFT, nint.Zero,
            1, // CLSCTX_INPROC_SERVER
            ref iidTransform, out nint encoderPtr);
        if (hr < 0 || encoderPtr == nint.Zero)
        {
            RdLog.Error($"[mf-enc] CoCreateInstance failed: 0x{hr:X8}");
            return false;
        }

        _encoder = new IMFTransform(encoderPtr);
        _encoderName = "Microsoft H.264 (SW)";

        ConfigureLowLatency();
        ConfigureTypes(width, height, bitrate, fps);
        return true;
    }

    private void ConfigureLowLatency()
    {
        if (_encoder == null) return;

        // Query ICodecAPI on the native encoder. _encoder is a managed wrapper, not a COM object,
        // so its NativePointer is queried (with a reference held for the query), not the wrapper.
        nint pUnknown = _encoder.NativePointer;
        // The temporary AddRef keeps the native object alive for the duration of the query; the
        // interface pointer returned by QueryInterface carries its own reference, released in the
        // finally below.
        Marshal.AddRef(pUnknown);
        nint pCodecAPI = nint.Zero;
        int hr;
        try
        {
            Guid iidCodec = IID_ICodecAPI;
            hr = Marshal.QueryInterface(pUnknown, ref iidCodec, out pCodecAPI);
        }
        finally { Marshal.Release(pUnknown); }

        // An encoder without ICodecAPI is accepted: setup continues with its default properties,
        // and only type negotiation can still fail the path.
        if (hr < 0 || pCodecAPI == nint.Zero)
        {
            RdLog.Info($"[mf-enc] ICodecAPI not exposed (hr=0x{hr:X8}) — encoder will use defaults");
            return;
        }

        ICodecAPI? codec = null;
        try
        {
            // ReleaseComObject below drops the runtime wrapper's reference, and Marshal.Release
            // drops the one QueryInterface added, so both are needed.
            codec = (ICodecAPI)Marshal.GetObjectForIUnknown(pCodecAPI);
            TrySetBool(codec,   CODECAPI_AVLowLatencyMode,              true,  "AVLowLatencyMode");
            TrySetU32 (codec,   CODECAPI_AVEncMPVDefaultBPictureCount,  0,     "BPictureCount=0");
            TrySetU32 (codec,   CODECAPI_AVEncCommonRateControlMode,    eAVEncCommonRateControlMode_CBR, "RateControl=CBR");
            TrySetBool(codec,   CODECAPI_AVEncCommonRealTime,           true,  "RealTime=true");
            TrySetU32 (codec,   CODECAPI_AVEncCommonQualityVsSpeed,     33,    "QualityVsSpeed=33");
            TrySetU32 (codec,   CODECAPI_AVEncNumWorkerThreads,         0xFFFFFFFFu, "WorkerThreads=auto");
        }
        catch (Exception ex)
        {
            RdLog.Warn("[mf-enc] ICodecAPI config threw: " + ex.Message);
        }
        finally
        {
            if (codec != null) Marshal.ReleaseComObject(codec);
            Marshal.Release(pCodecAPI);
        }
    }

    /// <summary>
    /// The boxed bool is marshaled as a VARIANT through the object parameter. Only an hr of exactly
    /// 0 counts as OK; every other code, including non-zero success codes, is logged as ignored.
    /// Exceptions are swallowed so the remaining properties are still attempted.
    /// </summary>
    private static void TrySetBool(ICodecAPI codec, Guid prop, bool value, string label)
    {
        try
        {
            object v = value;
            int hr = codec.SetValue(ref prop, ref v);
            if (hr == 0) RdLog.Info($"[mf-enc]   {label}={value}: OK");
            else         RdLog.Info($"[mf-enc]   {label}={value}: hr=0x{hr:X8} (ignored)");
        }
        catch (Exception ex) { RdLog.Info($"[mf-enc]   {label}: ex={ex.Message}"); }
    }

    /// <summary>
    /// Same pattern as TrySetBool, but boxing a uint so the VARIANT carries a 32-bit unsigned
    /// value, matching the VT_UI4 type noted at the constants.
    /// </summary>
    private static void TrySetU32(ICodecAPI codec, Guid prop, uint value, string label)
    {
        try
        {
            object v = value;
            int hr = codec.SetValue(ref prop, ref v);
            if (hr == 0) RdLog.Info($"[mf-enc]   {label}: OK");
            else         RdLog.Info($"[mf-enc]   {label}: hr=0x{hr:X8} (ignored)");
        }
        catch (Exception ex) { RdLog.Info($"[mf-enc]   {label}: ex={ex.Message}"); }
    }

    private void ConfigureTypes(int width, int height, int bitrate, int fps)
    {
        // Media Foundation packs two 32-bit values into one ulong with the first in the high half.
        // For 1920×1080 this holds 1920 in the upper 32 bits and 1080 in the lower 32.
        ulong frameSize = ((ulong)(uint)width << 32) | (uint)height;
        // Frame rate is stored as numerator over denominator, so 30 fps becomes 30 in the high
        // half and 1 in the low half, meaning 30/1.
        ulong frameRate = ((ulong)(uint)fps << 32) | 1;

        var outputType = MediaFactory.MFCreateMediaType();
        outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        outputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
        outputType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrate);
        outputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)MFInterlaceMode.Progressive);
        outputType.Set(MediaTypeAttributeKeys.FrameSize, frameSize);
        outputType.Set(MediaTypeAttributeKeys.FrameRate, frameRate);
        // MPEG-2 profile for H.264: 66 = Baseline; Level 4.0.
        outputType.Set(MediaTypeAttributeKeys.Mpeg2Profile, 66u);
        outputType.Set(MediaTypeAttributeKeys.Mpeg2Level, 40u);
        // The output type is set before the input type; either setter throws if the encoder
        // rejects it, and the caller's catch handles that.
        _encoder!.SetOutputType(0, outputType, 0);

        var inputType = MediaFactory.MFCreateMediaType();
        inputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        inputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
        inputType.Set(MediaTypeAttributeKeys.FrameSize, frameSize);
        inputType.Set(MediaTypeAttributeKeys.FrameRate, frameRate);
        inputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)MFInterlaceMode.Progressive);
        _encoder!.SetInputType(0, inputType, 0);
    }

    /// <summary>
    /// Enumerates hardware H.264 video encoders via MFTEnumEx and activates the
    /// first one that succeeds, in the OS merit order.
    /// Returns the raw activated transform pointer on success so the caller can wrap it
    /// as IMFTransform, or IntPtr.Zero if nothing hardware was available.
    /// </summary>
    private static IntPtr TryCreateHardwareEncoder(out string friendlyName)
    {
        friendlyName = "";
        IntPtr pppMFTActivate = IntPtr.Zero;
        uint count = 0;
        try
        {
            // Prefer HARDWARE encoders; include SORTANDFILTER so the
            // OS ranks them by merit. If nothing matches, EnumEx returns S_OK
            // with count=0 — we fall back to the SW path without throwing.
            var input  = new MFT_REGISTER_TYPE_INFO
            {
                guidMajorType = MediaTypeGuids.Video,
                guidSubtype   = VideoFormatGuids.NV12,
            };
            // Together with the input filter, this restricts enumeration to encoders that take
            // NV12 video and produce H.264.
            var output = new MFT_REGISTER_TYPE_INFO
            {
                guidMajorType = MediaTypeGuids.Video,
                guidSubtype   = VideoFormatGuids.H264,
            };
            // Marshal each struct for P/Invoke (2 GUIDs × 16 bytes = 32 bytes each).
            IntPtr pInput  = Marshal.AllocHGlobal(Marshal.SizeOf<MFT_REGISTER_TYPE_INFO>());
            IntPtr pOutput = Marshal.AllocHGlobal(Marshal.SizeOf<MFT_REGISTER_TYPE_INFO>());
            Marshal.StructureToPtr(input,  pInput,  false);
            Marshal.StructureToPtr(output, pOutput, false);

            uint flags = MFT_ENUM_FLAG_HARDWARE | MFT_ENUM_FLAG_SORTANDFILTER;
            int hr = MFTEnumEx(MFT_CATEGORY_VIDEO_ENCODER, flags,
                pInput, pOutput, out pppMFTActivate, out count);

            // The filter structs are freed as soon as MFTEnumEx returns; they are only passed to
            // that call.
            Marshal.FreeHGlobal(pInput);
            Marshal.FreeHGlobal(pOutput);

            // Any of the three conditions counts as "no hardware". A non-null array is still freed
            // here, because MFTEnumEx may hand one back even with a zero count.
            if (hr < 0 || count == 0 || pppMFTActivate == IntPtr.Zero)
            {
                RdLog.Info($"[mf-enc] MFTEnumEx hr=0x{hr:X8} count={count} — no HW encoder listed");
                if (pppMFTActivate != IntPtr.Zero) CoTaskMemFree(pppMFTActivate);
                return IntPtr.Zero;
            }

            RdLog.Info($"[mf-enc] MFTEnumEx found {count} HW H.264 encoder(s), trying in order");

            // Walk activators in merit order; first successful ActivateObject wins.
            var iidTransform = typeof(IMFTransform).GUID;
            IntPtr chosen = IntPtr.Zero;

            // The loop condition stops at the first success, so later activators are never
            // activated, but all of them are still released below.
            for (int i = 0; i < (int)count && chosen == IntPtr.Zero; i++)
            {
                // pppMFTActivate is an array of pointers; each element is an IMFActivate*.
                nint pItem = Marshal.ReadIntPtr(pppMFTActivate, i * IntPtr.Size);
                if (pItem == IntPtr.Zero) continue;

                try
                {
                    // The runtime wrapper adds its own reference to pItem, which ReleaseComObject
                    // drops below. The reference owned by the array is released separately in the
                    // cleanup loop.
                    var activate = (IMFActivate)Marshal.GetObjectForIUnknown(pItem);

                    // Log friendly name so the operator can see which MFT actually activated.
                    string name = "(unnamed)";
                    try
                    {
                        var nameKey = MFT_FRIENDLY_NAME_Attribute;
                        // A return of 0 means the name was read; a failure or empty name leaves
                        // "(unnamed)". Exceptions are swallowed because the name is used only for
                        // logging.
                        if (activate.GetAllocatedString(ref nameKey, out string? s, out _) == 0
                            && !string.IsNullOrEmpty(s))
                        {
                            name = s;
                        }
                    }
                    catch { }

                    // The returned pointer holds its own reference, independent of the activator,
                    // so it stays valid after the activators are released below.
                    int actHr = activate.ActivateObject(ref iidTransform, out nint pEnc);
                    if (actHr >= 0 && pEnc != IntPtr.Zero)
                    {
                        chosen = pEnc;
                        friendlyName = name;
                        RdLog.Info($"[mf-enc]   [{i}] ACTIVATED: {name}");
                    }
                    else
                    {
                        RdLog.Info($"[mf-enc]   [{i}] activate failed 0x{actHr:X8}: {name}");
                    }

                    Marshal.ReleaseComObject(activate);
                }
                catch (Exception ex)
                {
                    RdLog.Warn($"[mf-enc]   [{i}] exception: {ex.Message}");
                }
            }

            // Release the activator pointers (the OS-owned array) regardless.
            for (int i = 0; i < (int)count; i++)
            {
                nint pItem = Marshal.ReadIntPtr(pppMFTActivate, i * IntPtr.Size);
                if (pItem != IntPtr.Zero) Marshal.Release(pItem);
            }
            CoTaskMemFree(pppMFTActivate);

            return chosen;
        }
        catch (Exception ex)
        {
            RdLog.Warn("[mf-enc] MFTEnumEx path threw: " + ex.Message);
            if (pppMFTActivate != IntPtr.Zero)
            {
                try { CoTaskMemFree(pppMFTActivate); } catch { }
            }
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Returns false instead of throwing. For example, an fps of 0 throws DivideByZeroException at
    /// the duration line, and the catch turns that into false.
    /// </summary>
    public bool Init(int width, int height, int bitrate = 2_000_000, int fps = 30)
    {
        try
        {
            RdLog.Info($"[mf-enc] Init: {width}x{height} @ {bitrate}bps {fps}fps");

            // Media Foundation must be started before any media types, buffers or samples are
            // created; Dispose calls the matching MFShutdown.
            MediaFactory.MFStartup();
            RdLog.Info("[mf-enc] MFStartup OK");

            _width = width;
            _height = height;
            // At 30 fps this is 10,000,000 / 30 = 333,333 units per frame, with integer division
            // dropping the remainder.
            _frameDuration = 10_000_000 / fps;
            // NV12 holds a full-size luma plane plus a half-height interleaved chroma plane. For
            // 1920×1080 that is 2,073,600 + 1,036,800 = 3,110,400 bytes.
            _nv12Buffer = new byte[width * height * 3 / 2];

            // Two-path init: prefer a hardware MFT via MFTEnumEx; fall through
            // to the MS SW MFT if enumeration finds nothing or activation/type
            // negotiation fails.
            if (!TryInitWithHardware(width, height, bitrate, fps))
            {
                RdLog.Info("[mf-enc] hardware path unavailable — initializing Microsoft SW H.264");
                if (!InitWithSoftware(width, height, bitrate, fps))
                    return false;
            }

            _forceKeyframeEvery = fps;

            // Begin-streaming and start-of-stream are sent after the types are set and before the
            // first ProcessInput in Encode.
            _encoder!.ProcessMessage(TMessageType.MFTMessageNotifyBeginStreaming, UIntPtr.Zero);
            _encoder.ProcessMessage(TMessageType.MFTMessageNotifyStartOfStream, UIntPtr.Zero);

            // Set last, so if anything above throws, Encode keeps returning null.
            _initialized = true;
            RdLog.Info($"[mf-enc] H.264 encoder ready: {width}x{height} @ {bitrate / 1000}kbps, {fps}fps, using: {_encoderName}");
            return true;
        }
        catch (Exception ex)
        {
            RdLog.Error("[mf-enc] Init failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Encode a BGRA frame to H.264. Returns raw NAL data or null if no output ready.
    /// </summary>
    public byte[]? Encode(byte[] bgraPixels)
    {
        // Returns null before a successful Init and after Dispose, without touching the transform.
        if (!_initialized || _disposed || _encoder == null || _nv12Buffer == null)
            return null;

        try
        {
            // bgraPixels must hold at least width × height × 4 bytes; a shorter array throws
            // inside the conversion, and the catch below turns that into a null return.
            BgraToNv12(bgraPixels, _nv12Buffer, _width, _height);

            var mediaBuffer = MediaFactory.MFCreateMemoryBuffer(_nv12Buffer.Length);
            mediaBuffer.Lock(out nint bufPtr, out _, out _);
            Marshal.Copy(_nv12Buffer, 0, bufPtr, _nv12Buffer.Length);
            mediaBuffer.Unlock();
            // Setting CurrentLength marks the whole NV12 frame as valid data; a fresh buffer
            // starts with no valid length.
            mediaBuffer.CurrentLength = _nv12Buffer.Length;

            var sample = MediaFactory.MFCreateSample();
            sample.AddBuffer(mediaBuffer);
            // Frame n gets time n × _frameDuration, so at 30 fps the first three frames are
            // stamped 0, 333,333 and 666,666.
            sample.SampleTime = _sampleTime;
            sample.SampleDuration = _frameDuration;
            _sampleTime += _frameDuration;

            _framesSinceKeyframe++;
            // With _forceKeyframeEvery set to fps, a keyframe is requested on every fps-th frame. At
            // 30 fps that means frames 30, 60 and so on, which is one per second of stream time.
            // The request goes through ICodecAPI and applies to the next ProcessInput; an attribute
            // on the input sample does not ask the encoder for one.
            if (_framesSinceKeyframe >= _forceKeyframeEvery)
            {
                Guid iidCodec = IID_ICodecAPI;
                // If ICodecAPI is not exposed, no keyframe is requested, but the counter below is
                // still reset, so the next attempt comes fps frames later.
                if (Marshal.QueryInterface(_encoder.NativePointer, ref iidCodec, out nint pCodecAPI) >= 0 && pCodecAPI != nint.Zero)
                {
                    var codec = (ICodecAPI)Marshal.GetObjectForIUnknown(pCodecAPI);
                    var forceKey = CODECAPI_AVEncVideoForceKeyFrame;
                    object v = 1u;   // VT_UI4
                    codec.SetValue(ref forceKey, ref v);
                    Marshal.ReleaseComObject(codec);
                    Marshal.Release(pCodecAPI);
                }
                _framesSinceKeyframe = 0;
            }

            // The sample and buffer are released right after ProcessInput, also when it throws.
            // The encoder holds its own references if it needs the data later.
            try { _encoder.ProcessInput(0, sample, 0); }
            finally
            {
                mediaBuffer.Dispose();
                sample.Dispose();
            }

            // The result can be null even for a successful frame, because the transform may hold
            // input before emitting anything.
            return DrainOutput();
        }
        catch (Exception ex)
        {
            RdLog.Error("[mf-enc] Encode error: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Calls ProcessOutput repeatedly and concatenates every produced sample into one array. The
    /// loop ends on the first failing result, which is how the transform signals it has nothing
    /// more to give, so the return is null when nothing was produced.
    /// </summary>
    private byte[]? DrainOutput()
    {
        if (_encoder == null) return null;

        var streamInfo = _encoder.GetOutputStreamInfo(0);

        using var ms = new MemoryStream();

        while (true)
        {
            IMFSample? outSample = null;
            IMFMediaBuffer? outBuffer = null;

            // When stream-info bit 0x100 is clear, the caller supplies the output sample, sized to
            // the larger of the transform's reported size and 512 KiB. When it is set, Sample
            // stays null and the transform is expected to fill one in.
            if ((streamInfo.Flags & 0x100) == 0)
            {
                outSample = MediaFactory.MFCreateSample();
                outBuffer = MediaFactory.MFCreateMemoryBuffer(Math.Max(streamInfo.Size, 512 * 1024));
                outSample.AddBuffer(outBuffer);
            }

            var output = new OutputDataBuffer
            {
                StreamID = 0,
                Sample = outSample
            };

            var result = _encoder.ProcessOutput(
                ProcessOutputFlags.None, 1, ref output, out _);

            if (result.Failure)
            {
                outBuffer?.Dispose();
                outSample?.Dispose();
                break;
            }

            if (output.Sample != null)
            {
                // Collapsing the sample into one contiguous buffer lets a single Lock and copy
                // read all of its bytes, whatever buffers the sample carried.
                var contiguous = output.Sample.ConvertToContiguousBuffer();
                contiguous.Lock(out nint ptr, out _, out int len);

                var nalData = new byte[len];
                Marshal.Copy(ptr, nalData, 0, len);
                contiguous.Unlock();
                ms.Write(nalData, 0, nalData.Length);

                contiguous.Dispose();
                // A sample the transform allocated itself belongs to the caller once returned.
                if (outSample == null) output.Sample.Dispose();
            }

            // The caller-allocated sample and buffer are released on every iteration, after their
            // bytes have been copied into the stream.
            outBuffer?.Dispose();
            outSample?.Dispose();
        }

        return ms.Length > 0 ? ms.ToArray() : null;
    }

    /// <summary>
    /// Uses the integer BT.601 limited-range formulas. Luma is computed per pixel; each chroma pair
    /// is computed from the rounded average of a 2×2 pixel block and written as interleaved U then
    /// V.
    /// </summary>
    private static void BgraToNv12(byte[] bgra, byte[] nv12, int w, int h)
    {
        int ySize = w * h;

        for (int row = 0; row < h; row++)
        {
            int bgraRow = row * w * 4;
            int yRow = row * w;
            for (int col = 0; col < w; col++)
            {
                int p = bgraRow + col * 4;
                byte b = bgra[p], g = bgra[p + 1], r = bgra[p + 2];
                // For white (255,255,255) this gives ((220 × 255 + 128) >> 8) + 16 = 235; for
                // black it gives 16.
                nv12[yRow + col] = (byte)Math.Clamp(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16, 0, 255);
            }
        }

        for (int row = 0; row < h - 1; row += 2)
        {
            int bgraRow0 = row * w * 4;
            int bgraRow1 = (row + 1) * w * 4;
            // Each chroma row covers two pixel rows and is w bytes wide, so pixel rows 4 and 5
            // write to offset ySize + 2w.
            int uvRow = ySize + (row >> 1) * w;

            for (int col = 0; col < w - 1; col += 2)
            {
                int p00 = bgraRow0 + col * 4;
                int p01 = bgraRow0 + (col + 1) * 4;
                int p10 = bgraRow1 + col * 4;
                int p11 = bgraRow1 + (col + 1) * 4;

                // Adding 2 before the shift rounds the four-pixel average: samples 10, 11, 12 and
                // 13 give (46 + 2) >> 2 = 12.
                int r = (bgra[p00 + 2] + bgra[p01 + 2] + bgra[p10 + 2] + bgra[p11 + 2] + 2) >> 2;
                int g = (bgra[p00 + 1] + bgra[p01 + 1] + bgra[p10 + 1] + bgra[p11 + 1] + 2) >> 2;
                int b = (bgra[p00] + bgra[p01] + bgra[p10] + bgra[p11] + 2) >> 2;

                // For any gray, where r, g and b are equal, both chroma weights sum to zero, so U
                // and V come out as 128.
                nv12[uvRow + col] = (byte)Math.Clamp(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128, 0, 255);
                nv12[uvRow + col + 1] = (byte)Math.Clamp(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128, 0, 255);
            }
        }
    }

    /// <summary>
    /// Safe to call more than once: the first call clears _initialized and sets _disposed before
    /// any cleanup, so a concurrent or later Encode returns null. Output produced by the drain
    /// message is not collected.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _initialized = false;

        try
        {
            if (_encoder != null)
            {
                _encoder.ProcessMessage(TMessageType.MFTMessageCommandDrain, UIntPtr.Zero);
                _encoder.Dispose();
                _encoder = null;
            }
            // Reached whether or not an encoder was created, balancing the MFStartup done in Init.
            MediaFactory.MFShutdown();
        }
        catch (Exception ex)
        {
            RdLog.Error("[mf-enc] Dispose error: " + ex.Message);
        }
    }
}
