using System.IO;
using System.Net.WebSockets;
using System.Text;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ValneTia.Services.Voice;

/// <summary>
/// Operator-side voice client. Connects to ValneTia.Server's /voice WebSocket,
/// pumps 16-bit PCM mono audio both ways. JSON control frames interleaved as text
/// messages (status / transcript / error).
///
/// Wire format (matches server VoiceHandler):
///   client → server: binary PCM bytes (24 kHz 16-bit mono), text JSON control frames
///   server → client: binary PCM bytes (whatever rate Gemini produces — typically 24 kHz),
///                    text JSON {"type":"status"|"transcript"|"error", ...}
/// </summary>
public sealed class VoiceClient : IDisposable
{
    public const int SampleRate = 24000;
    public const int Channels = 1;

    private readonly string _serverUrl;
    private readonly string _accessKey;
    private readonly string _model;
    private readonly string _language;
    private readonly string _deviceId;

    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private WaveInEvent? _waveIn;
    private BufferedWaveProvider? _playbackBuffer;
    private WasapiOut? _waveOut;
    private LocalTtsPlayer? _localTts;                       // Windows SAPI (device-tts mode)
    private BufferedWaveProvider? _monitorBuffer;
    private WasapiOut? _monitorOut;

    /// <summary>WASAPI endpoint id for mic capture (or null = OS default).</summary>
    public string? InputDeviceId { get; set; }
    /// <summary>WASAPI endpoint id for audio out (or null = OS default).</summary>
    public string? OutputDeviceId { get; set; }

    /// <summary>When true, skip WaveIn capture — caller pushes frames via InjectMicPcm
    /// (used by headless voice test to feed a pre-recorded WAV instead of live mic).</summary>
    public bool ExternalMic { get; set; }

    private long _txBytes, _rxBytes;
    private int _txFrames, _rxFrames;
    private DateTime _started;

    /// <summary>
    /// True only while the socket is open; it is false before connect and after a close.
    /// </summary>
    public bool IsConnected => _ws?.State == WebSocketState.Open;
    public Task ReadyTask => _readyTcs.Task;

    /// <summary>Optional Gemini prebuilt voice name (Aoede, Charon, Kore, etc.).
    /// Forwarded as ?ai_voice= URL query param. Empty = server picks default.</summary>
    public string AiVoice { get; set; } = "";


    /// <summary>Discard any AI audio currently queued in the local playback buffer.
    /// Called on client-triggered barge-in so operator speech cuts through immediately.</summary>
    public void ClearPlaybackBuffer()
    {
        // Clearing can race with the playback thread, so any failure is ignored.
        try { _playbackBuffer?.ClearBuffer(); } catch { }
    }

    public event Action? Connected;
    public event Action<string>? Disconnected;
    public event Action<System.Text.Json.JsonElement>? ControlMessageReceived;

    public VoiceClient(string serverUrl, string accessKey, string model, string language, string deviceId)
    {
        _serverUrl = serverUrl;
        _accessKey = accessKey;
        _model = model;
        _language = language;
        _deviceId = deviceId;
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // The linked source lets both the caller's token and Dispose stop the background loops.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _ws = new ClientWebSocket();
        // A fresh completion source is created per connect, so ReadyTask reflects only this
        // attempt.
        _readyTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _started = DateTime.Now;

        // An http(s) base URL is rewritten to ws(s); any other scheme is used as given. A trailing
        // slash is trimmed so "/voice" is not doubled.
        var wsScheme = _serverUrl.TrimEnd('/');
        if (wsScheme.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            wsScheme = "wss://" + wsScheme[8..];
        else if (wsScheme.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            wsScheme = "ws://" + wsScheme[7..];
        var uri = new Uri($"{wsScheme}/voice" +
                          $"?model={Uri.EscapeDataString(_model)}" +
                          (string.IsNullOrWhiteSpace(_language) ? "" : "&language=" + Uri.EscapeDataString(_language)) +
                          (string.IsNullOrWhiteSpace(_deviceId) ? "" : "&device_id=" + Uri.EscapeDataString(_deviceId)) +
                          (string.IsNullOrWhiteSpace(AiVoice) ? "" : "&ai_voice=" + Uri.EscapeDataString(AiVoice)) +
                          (TtsMode == "device" ? "&tts_mode=device" : "") +
                          ("&channel=" + Uri.EscapeDataString(UpdateService.Channel)) +
                          $"&token={Uri.EscapeDataString(_accessKey)}");
        // Only the host and path are logged. The query string carries the access key.
        LogService.Info("[voice-ws] connect " + uri.Host + uri.AbsolutePath);
        try
        {
            await _ws.ConnectAsync(uri, _cts.Token);
            LogService.Info("[voice-ws] CONNECTED model=" + _model);
            _readyTcs.TrySetResult(true);
            Connected?.Invoke();
            // Both loops start only after the handshake succeeds, so they never touch an unopened
            // socket.
            _ = Task.Run(() => DrainAsync(_cts.Token));
            _ = Task.Run(() => SenderAsync(_cts.Token));
        }
        catch (Exception ex)
        {
            LogService.Warn("[voice-ws] connect FAILED: " + ex.GetType().Name + ": " + ex.Message);
            _readyTcs.TrySetException(ex);
            Disconnected?.Invoke("connect-failed: " + ex.Message);
            // The failure is rethrown after the ready task has been faulted and Disconnected
            // raised, so both awaiting callers and event subscribers see it.
            throw;
        }
    }

    public void StartAudio()
    {
        var fmt = new WaveFormat(SampleRate, 16, Channels);
        _playbackBuffer = new BufferedWaveProvider(fmt)
        {
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromSeconds(8),
            // ReadFully=true is CRITICAL — without it WasapiOut sees a silent
            // BufferedWaveProvider whenever it pulls faster than our 50 ms chunks
            // arrive, declares "underflow" and eventually stops reading.
            ReadFully = true
        };
        var outMmd = AudioDevices.Instance.ResolveById(OutputDeviceId);
        // Shared mode with 200 ms latency. An unresolved OutputDeviceId falls back to the OS
        // default endpoint.
        _waveOut = outMmd is not null
            ? new WasapiOut(outMmd, AudioClientShareMode.Shared, false, 200)
            : new WasapiOut(AudioClientShareMode.Shared, 200);
        _waveOut.Init(_playbackBuffer);
        _waveOut.Play();
        if (outMmd is not null)
            LogService.Info("[voice-ws] output device: " + outMmd.FriendlyName);

        // Local device-TTS: when AcServer emits our action text, the SAPI player speaks
        // the parsed text locally instead of us waiting for Gemini Native to generate audio.
        if (TtsMode == "device")
        {
            _localTts = new LocalTtsPlayer(state =>
            {
                // Only state changes are forwarded. Repeated reports of the same state send no
                // control frame.
                if (state == _lastDeviceTtsState) return;
                _lastDeviceTtsState = state;
                _ = SendControlAsync(new { type = "device_tts_state", state });
            });
            _localTts.SelectVoiceForLanguage(_language);
            LogService.Info("[voice-ws] device-TTS mode active (Windows SAPI)");
        }

        if (MonitorMicLocally)
        {
            _monitorBuffer = new BufferedWaveProvider(fmt)
            {
                DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromSeconds(8),
                ReadFully = true
            };
            // The monitor always plays on the OS default device, independent of OutputDeviceId.
            _monitorOut = new WasapiOut(AudioClientShareMode.Shared, 200);
            _monitorOut.Init(_monitorBuffer);
            _monitorOut.Play();
            LogService.Info("[voice-ws] mic-monitor speaker started");
        }

        // With an external mic, playback, device-TTS and monitor are still set up; only WaveIn
        // capture is skipped.
        if (ExternalMic)
        {
            LogService.Info($"[voice-ws] audio started (sr={SampleRate} ch={Channels}) — EXTERNAL MIC");
            return;
        }

        // Resolve operator-chosen capture device. IMPORTANT: NAudio's WasapiCapture
        // does NOT actually honour the requestedDevice constructor parameter for
        // input capture (verified empirically — the audible mic was on the user's
        // selected device but actual flow came from elsewhere; in this case our
        // YETI USB was overridden by "Stereophonischer Mix" because that's the
        // Voicemeeter Default Input). Use WaveIn (MME) instead, which respects
        // the device index correctly.
        int waveInDev = ResolveWaveInDeviceNumber(InputDeviceId);
        _waveIn = new WaveInEvent
        {
            DeviceNumber = waveInDev,
            WaveFormat = fmt,
            BufferMilliseconds = 50,
            NumberOfBuffers = 4
        };
        _waveIn.DataAvailable += OnMicData;
        _waveIn.RecordingStopped += (_, e) =>
        {
            if (e.Exception is not null) LogService.Warn("[voice-ws] mic stopped: " + e.Exception.Message);
        };
        _waveIn.StartRecording();
        LogService.Info($"[voice-ws] audio started (sr={SampleRate} ch={Channels}, mic={WaveInEvent.GetCapabilities(waveInDev).ProductName})");
    }

    /// <summary>
    /// Map an MMDevice friendly-name (WASAPI) to a WaveIn device index. Looks up
    /// AudioDevices.Instance to find the friendly name of the requested device id,
    /// then iterates WaveInEvent.DeviceCount matching by name. Returns -1 (= system
    /// default) when no match is found.
    /// </summary>
    private static int ResolveWaveInDeviceNumber(string? mmDeviceId)
    {
        // −1 is the WaveIn index for the system default device. It is used for no id, an unknown
        // id, or no name match.
        if (string.IsNullOrWhiteSpace(mmDeviceId)) return -1;
        var mmd = AudioDevices.Instance.ResolveById(mmDeviceId);
        if (mmd is null) return -1;
        string target = mmd.FriendlyName ?? "";
        try
        {
            for (int i = 0; i < WaveInEvent.DeviceCount; i++)
            {
                var caps = WaveInEvent.GetCapabilities(i);
                string name = caps.ProductName ?? "";
                // WASAPI name "Yeti Stereo Microphone" matches WaveIn name "Yeti Stereo Microphone"
                // (often truncated to MMOSERVICENAMEMAX=31 chars — use StartsWith both ways).
                if (target.StartsWith(name, StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith(target, StringComparison.OrdinalIgnoreCase) ||
                    target.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return i;
                }
            }
        }
        catch (Exception ex) { LogService.Warn("[voice-ws] WaveIn enumeration failed: " + ex.Message); }
        return -1;
    }

    // Inject pre-recorded mic PCM (24 kHz s16le mono) into the outbound side as if it
    // were coming from the local mic. Used by ValneTia.HeadlessVoiceTest to exercise
    // a real human recording end-to-end. Frames of 4800 bytes are queued every 100 ms.
    //
    // ALSO feeds the same bytes into the local _monitorBuffer (if MonitorMicLocally
    // is enabled) so the audio monitor speaker plays an echo of what's being sent.
    public async Task InjectMicPcm(byte[] pcm, CancellationToken ct = default)
    {
        if (pcm is null || pcm.Length == 0) return;
        // 24000 samples/s × 2 bytes / 10 = 4800 bytes, which is 100 ms of audio. Each frame is
        // queued 100 ms after the previous one, in real time.
        const int chunkBytes = SampleRate * 2 / 10; // 100ms @ 16-bit mono @ 24 kHz = 4800 bytes
        int offset = 0;
        while (offset < pcm.Length)
        {
            ct.ThrowIfCancellationRequested();
            int n = Math.Min(chunkBytes, pcm.Length - offset);
            // Every frame is a full 4800 bytes. A short tail is zero-padded; for example, 10000
            // bytes of input gives 4800, 4800, then 400 bytes plus 4400 zero bytes.
            byte[] frame = new byte[chunkBytes];
            if (n == chunkBytes) Buffer.BlockCopy(pcm, offset, frame, 0, chunkBytes);
            else                 Buffer.BlockCopy(pcm, offset, frame, 0, n);
            // TryWrite never blocks. When 64 frames are already waiting, the oldest one is
            // dropped.
            _micQueue.Writer.TryWrite(frame);
            // Mirror into local monitor — operator hears their own / the recorded speech.
            try { _monitorBuffer?.AddSamples(frame, 0, frame.Length); } catch { }
            offset += n;
            await Task.Delay(100, ct);
        }
    }

    // Inject N ms of silence into the outbound stream — used to push the tail of a
    // test recording past Gemini's VAD end-of-speech boundary so it commits the
    // turn instead of waiting for more audio.
    public async Task InjectMicSilence(int ms, CancellationToken ct = default)
    {
        if (ms <= 0) return;
        // The size is 2 bytes per sample at 24 kHz; for example, 500 ms → 24000 × 2 × 500 / 1000 =
        // 24000 bytes of zeros.
        int bytes = (SampleRate * 2 * ms) / 1000;
        byte[] silence = new byte[bytes];
        await InjectMicPcm(silence, ct);
    }

    /// <summary>
    /// Wait until the local playback queue has drained (or the timeout fires).
    /// WasapiOut is in shared mode and pulls samples from BufferedWaveProvider
    /// in a tight real-time loop, so "BufferedBytes" tells us precisely how much
    /// of the AI's reply is still ahead — without this wait, callers that take
    /// the received PCM and hand it off (e.g. HeadlessVoiceTest persisting the
    /// WAV for GUI playback) snatch the buffer ~100-150 ms too early and the
    /// tail of every short reply ("Ja", last word of a sentence) gets cut off.
    /// </summary>
    /// <param name="thresholdMs">Stop once buffered duration falls at or below this.
    /// The value absorbs WasapiOut's own playback latency; 100 ms is a safe default.</param>
    /// <param name="timeoutMs">Hard ceiling on how long we wait — required because the
    /// shared-mode WasapiOut thread isn't 100 % deterministic and we'd rather log a
    /// partial tail than hang forever.</param>
    public async Task WaitForPlaybackDrainAsync(int thresholdMs = 100, int timeoutMs = 30000,
        CancellationToken ct = default)
    {
        // If StartAudio has not run, there is nothing to drain and the method returns at once.
        if (_playbackBuffer is null) return;
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            var buf = _playbackBuffer.BufferedDuration;
            if (buf.TotalMilliseconds <= thresholdMs)
            {
                // One more settle tick so the last samples actually leave the
                // shared-mode WasapiOut pipeline before we tear down.
                await Task.Delay(150, ct);
                return;
            }
            // The buffer is polled every 100 ms. On timeout the method returns normally, without
            // throwing.
            await Task.Delay(100, ct);
        }
    }

    /// <summary>
    /// Drains captured inbound PCM (AI voice) and returns it as a standard WAV
    /// container (with 44-byte RIFF/fmt/data header) ready for playback.
    /// Null result = capture disabled.
    /// Lets the standalone HeadlessVoiceTest persist round-trip audio so the GUI
    /// debug window can play it back later.
    /// </summary>
    public byte[]? TakeInboundWav()
    {
        // Null means capture is off. When capture is on but nothing was received, a 44-byte WAV
        // with an empty data chunk is returned.
        if (!CaptureInboundPcm) return null;
        byte[] pcm;
        lock (_inboundPcmLock)
        {
            // The snapshot and the reset happen under the same lock that DrainAsync writes under.
            // This way no received bytes fall between taking and clearing, and none are returned
            // twice.
            pcm = _inboundPcm.ToArray();
            _inboundPcm.SetLength(0);
        }
        // The header always declares 24 kHz 16-bit mono, whatever rate the server actually sent.
        return WrapWav(pcm);
    }

    private static byte[] WrapWav(byte[] pcm)
    {
        // 44-byte canonical PCM WAV header (no FMT extension chunk).
        byte[] header = new byte[44];
        using (var bw = new BinaryWriter(new MemoryStream(header)))
        {
            bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF chunk size is the total file length minus 8: 36 header bytes after this
            // field plus the data length.
            bw.Write(36 + pcm.Length);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            bw.Write(16);              // fmt chunk size
            bw.Write((short)1);        // PCM
            bw.Write((short)1);        // mono
            bw.Write(SampleRate);      // sample rate
            // The byte rate is 24000 × 2 = 48000 bytes per second for 16-bit mono. Block align
            // below is 2 bytes per sample frame.
            bw.Write(SampleRate * 2);  // byte rate (24k * 2)
            bw.Write((short)2);        // block align
            bw.Write((short)16);       // bits per sample
            bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            bw.Write(pcm.Length);
        }
        byte[] result = new byte[header.Length + pcm.Length];
        Buffer.BlockCopy(header, 0, result, 0, header.Length);
        Buffer.BlockCopy(pcm,    0, result, header.Length, pcm.Length);
        return result;
    }

    /// <summary>Captured int16 RMS below this is treated as silence and zeroed
    /// before being sent to the server. Gemini's VAD is group-level (every
    /// audio frame triggers re-evaluation across recent silence frames), so
    /// one stray sample above its own internal threshold can flip the user
    /// state to SPEAKING and de-commit the previously committed turn — even
    /// if the user only said a single word. The noise gate makes Gemini see
    /// clean zero frames for actual silence.
    /// Default 0 = no gate. Calibrate via ValneTia.HeadlessVoiceTest "noise-probe".</summary>
    public int NoiseGateRms { get; set; } = 0;

    /// <summary>Fires when a captured mic frame is RMS-meter-inspected. The GUI
    /// subscribes for the window's live volume meter. Invoked on the WaveIn
    /// capture thread — keep the subscriber cheap and dispatch to UI thread.</summary>
    public event Action<int>? MicRmsObserved;

    /// <summary>Multiplier applied to each captured PCM16 sample before send. 1.0 =
    /// passthrough (no change). >1.0 amplifies quiet mics — Gemini VAD-on-Audio is
    /// sensitive to mic level, so cheap headsets (RMS ~450) used to get stuck in
    /// BARGE_IN with up_to_end_of_turn. 4.0 reliably brings them above threshold.
    /// Hard-clips at ±32767. Settable from AudioSettingsWindow without restart.</summary>
    public float MicGain { get; set; } = 4.0f;

    /// <summary>Computes int16 RMS over a PCM16LE byte buffer. Exposed internal
    /// so a test project can verify the gating math without going through the
    /// live capture path.</summary>
    internal static int ComputeRmsPcm16(ReadOnlySpan<byte> frame)
    {
        // An empty or single-byte buffer yields 0 rather than dividing by zero.
        if (frame.Length < 2) return 0;
        long sumSq = 0;
        int sampleCount = 0;
        for (int i = 0; i + 1 < frame.Length; i += 2)
        {
            // Samples are decoded as little-endian int16. An odd trailing byte is ignored by the
            // loop condition.
            short s = (short)(frame[i] | (frame[i + 1] << 8));
            // Sample is int16; sumSq fits in int64 for many minutes of audio.
            sumSq += (long)s * s;
            sampleCount++;
        }
        if (sampleCount == 0) return 0;
        // This is the integer RMS, truncated. For example, samples 3 and −4 give sqrt((9 + 16) /
        // 2) ≈ 3.54 → 3.
        return (int)Math.Sqrt((double)sumSq / sampleCount);
    }

    private void OnMicData(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0) return;
        // The capture buffer is reused by WaveIn, so the recorded bytes are copied before being
        // queued for a later send.
        var copy = new byte[e.BytesRecorded];
        Buffer.BlockCopy(e.Buffer, 0, copy, 0, e.BytesRecorded);

        // Mic gain — applied BEFORE noise gate and send so the gate threshold
        // is calibrated against the same scale that reaches Gemini. Hard-clip
        // to int16 range so a huge gain can't wrap around.
        var gain = MicGain;
        // Exactly 1.0 skips the per-sample loop entirely, so the bytes are forwarded untouched.
        if (gain != 1.0f)
        {
            for (int i = 0; i + 1 < copy.Length; i += 2)
            {
                // The decoded sample is widened to int before scaling, so the clamp below can
                // catch values past the int16 range. For example, 10000 × 4.0 = 40000 clips to
                // 32767, and −9000 × 4.0 = −36000 clips to −32768.
                int s = (short)(copy[i] | (copy[i + 1] << 8));
                int amp = (int)(s * gain);
                if (amp > 32767) amp = 32767;
                else if (amp < -32768) amp = -32768;
                // The bytes are written back little-endian, matching the decode above. The low
                // byte goes first, then the high byte of the clamped value.
                copy[i]     = (byte)(amp & 0xFF);
                copy[i + 1] = (byte)((amp >> 8) & 0xFF);
            }
        }

        // RMS is measured after gain, so NoiseGateRms and the meter value use the post-gain scale.
        int rms = ComputeRmsPcm16(copy);
        // Subscriber exceptions are swallowed because this runs on the capture thread, and a throw
        // here would end capture.
        try { MicRmsObserved?.Invoke(rms); } catch { /* don't kill the capture thread */ }
        // Gate is applied AFTER notifying the UI meter so the wave still
        // animates (the meter shows what the OS captured) but Gemini sees
        // gated cuts and produces clean turn-committed events.
        if (NoiseGateRms > 0 && rms < NoiseGateRms)
        {
            Array.Clear(copy, 0, copy.Length);
        }

        _micQueue.Writer.TryWrite(copy);
    }

    private readonly System.IO.MemoryStream _inboundPcm = new();
    private readonly object _inboundPcmLock = new();
    public bool CaptureInboundPcm { get; set; } = false;

    /// <summary>When enabled, audio injected via InjectMicPcm is also played through
    /// the default output device, so the operator hears what is being sent.</summary>
    public bool MonitorMicLocally { get; set; } = false;
    public string TtsMode { get; set; } = "server";
    private string _lastDeviceTtsState = "idle";

    // Decouples the WaveIn capture event handler from the (can block) WebSocket write.
    // A reader task below pulls frames off this queue and ships them to the
    // socket sequentially. Bounded with DropOldest so backpressure during a slow network can
    // never stall the capture thread.
    private readonly System.Threading.Channels.Channel<byte[]> _micQueue =
        System.Threading.Channels.Channel.CreateBounded<byte[]>(
            new System.Threading.Channels.BoundedChannelOptions(64)
            {
                FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest
            });

    private readonly SemaphoreSlim _writeLock = new(1, 1);

    // Set after ConnectAsync completes (or fails). Outbound writers
    // must wait on this before sending, because a SendAsync issued before the
    // handshake has finished throws InvalidOperationException("An incomplete response
    // was received from the server").
    private TaskCompletionSource<bool> _readyTcs = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    private async Task SenderAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var frame in _micQueue.Reader.ReadAllAsync(ct))
            {
                // While the socket is not open, dequeued frames are discarded rather than held
                // back.
                if (_ws is null || _ws.State != WebSocketState.Open) continue;
                // ClientWebSocket allows only one send at a time, so audio frames and control
                // frames share this lock.
                await _writeLock.WaitAsync(ct);
                try
                {
                    await _ws.SendAsync(frame, WebSocketMessageType.Binary, endOfMessage: true, ct);
                    _txBytes += frame.Length;
                    _txFrames++;
                }
                catch (Exception ex)
                {
                    LogService.Warn("[voice-ws] send fail: " + ex.Message);
                    // After a failed send the loop exits. From then on no queued mic audio is sent
                    // on this connection.
                    break;
                }
                finally { _writeLock.Release(); }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            LogService.Warn("[voice-ws] sender loop: " + ex.Message);
        }
    }

    private async Task DrainAsync(CancellationToken ct)
    {
        var buf = new byte[16384];
        var ms = new MemoryStream();
        try
        {
            while (_ws is { State: WebSocketState.Open } && !ct.IsCancellationRequested)
            {
                ms.SetLength(0);
                WebSocketReceiveResult r;
                do
                {
                    // A message can arrive in several fragments. They are accumulated in ms until
                    // EndOfMessage, so a JSON frame is never parsed half-received.
                    r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        LogService.Info($"[voice-ws] server close: {r.CloseStatus} {r.CloseStatusDescription}");
                        Disconnected?.Invoke("server close: " + r.CloseStatusDescription);
                        return;
                    }
                    if (r.Count > 0) ms.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);

                // Empty messages are skipped without counting toward the rx statistics.
                if (ms.Length == 0) continue;
                _rxBytes += ms.Length;
                _rxFrames++;

                // Binary payloads go straight into the playback buffer, which is fixed at 24 kHz
                // 16-bit mono. The server audio must already be in that format to play at the
                // right speed.
                if (r.MessageType == WebSocketMessageType.Binary)
                {
                    // Audio → speaker buffer. Reads ms.GetBuffer() + ms.Length
                    // separately to avoid the intermediate ToArray() allocation.
                    var src = ms.GetBuffer();
                    int srcLen = (int)ms.Length;
                    if (srcLen > 0) _playbackBuffer?.AddSamples(src, 0, srcLen);
                    if (srcLen > 0 && CaptureInboundPcm)
                    {
                        lock (_inboundPcmLock) { _inboundPcm.Write(src, 0, srcLen); }
                    }
                }
                else if (r.MessageType == WebSocketMessageType.Text)
                {
                    // Only the first 200 characters of a control frame are logged, to keep log
                    // lines bounded.
                    var json = System.Text.Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                    LogService.Info("[voice-ws] ctrl ← " + (json.Length > 200 ? json.Substring(0, 200) + "…" : json));
                    try
                    {
                        using var doc = System.Text.Json.JsonDocument.Parse(json);
                        // Clone detaches the element from the JsonDocument, so the root passed to
                        // ControlMessageReceived stays valid after doc is disposed.
                        var root = doc.RootElement.Clone();

                        // Device-TTS mode: when AcServer relays an audio_start with our
                        // action text, hand it to the local SAPI player so it speaks the
                        // same string the GUI renders. cancel_audio also flushes the local
                        // queue. Only active when _localTts was constructed (TtsMode=="device").
                        if (_localTts is not null &&
                            root.TryGetProperty("type", out var typeEl) &&
                            typeEl.GetString() == "audio_start" &&
                            root.TryGetProperty("text", out var t) &&
                            t.ValueKind == System.Text.Json.JsonValueKind.String)
                        {
                            var t2 = t.GetString() ?? "";
                            if (!string.IsNullOrWhiteSpace(t2)) _localTts.EnqueueSentence(t2);
                        }
                        else if (_localTts is not null &&
                                 root.TryGetProperty("type", out var typeEl2) &&
                                 typeEl2.GetString() == "cancel_audio")
                        {
                            _localTts.StopAll();
                            // The remembered state is reset so the next state reported by the TTS
                            // player is not filtered out as a repeat.
                            _lastDeviceTtsState = "idle";
                        }

                        ControlMessageReceived?.Invoke(root);
                    }
                    catch (Exception ex) { LogService.Warn("[voice-ws] ctrl parse fail: " + ex.Message + " — " + json); }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            LogService.Warn("[voice-ws] drain error: " + ex.GetType().Name + ": " + ex.Message);
            Disconnected?.Invoke("drain-error: " + ex.Message);
        }
    }

    public async Task SendControlAsync(object payload, CancellationToken ct = default)
    {
        // Wait for the WebSocket handshake to actually finish before we use it.
        // Without this, a barge-in or turn-complete frame that races ahead of
        // ConnectAsync can die with "An incomplete response was received from the server".
        try { await _readyTcs.Task; }
        catch { return; }
        // A socket that has closed after a successful connect also drops the payload without
        // error.
        if (_ws is null || _ws.State != WebSocketState.Open) return;
        var json = System.Text.Json.JsonSerializer.Serialize(payload);
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        // This is the same lock as SenderAsync, so a control frame never interleaves with an audio
        // send.
        await _writeLock.WaitAsync(ct);
        try { await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct); }
        finally { _writeLock.Release(); }
    }

    public void Dispose()
    {
        try { _waveIn?.StopRecording(); } catch { }
        try { _waveIn?.Dispose(); } catch { }
        try { _waveOut?.Stop(); } catch { }
        try { _waveOut?.Dispose(); } catch { }
        try { _monitorOut?.Stop(); } catch { }
        try { _monitorOut?.Dispose(); } catch { }
        try { _localTts?.Dispose(); } catch { }
        // Completing the writer lets the sender's ReadAllAsync finish once the queue is empty.
        _micQueue.Writer.TryComplete();
        // Cancellation stops both background loops before the socket is disposed.
        try { _cts?.Cancel(); } catch { }
        try { _ws?.Dispose(); } catch { }
        var dur = (DateTime.Now - _started).TotalSeconds;
        LogService.Info($"[voice-ws] disposed · uptime={dur:F1}s · tx={_txFrames}/{_txBytes}B · rx={_rxFrames}/{_rxBytes}B");
    }
}
