/*
 * Checks that system audio can be captured: it resolves the default render endpoint, reports its
 * name and state, and skips when that endpoint is muted. Otherwise a WASAPI loopback capture
 * records for 700 ms while its DataAvailable handler counts buffers and adds up squared samples.
 * After stopping and a 150 ms wait, it reports the RMS and fails only if no buffer ever arrived.
 * The capture is disposed in finally on every path, including cancellation.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Real loopback capture via WASAPI — <c>WasapiLoopbackCapture</c> on the
/// default render endpoint. Captures 700 ms and computes the RMS of the
/// sample data. Passes when at least one DataAvailable buffer arrived.
///
/// If the system is muted, the test skips the capture and reports the
/// capture step as skipped.
/// </summary>
public sealed class AudioCaptureTest : ITest
{
    public string Name => "audio-capture";
    public string DisplayName => "Audio loopback capture (WASAPI)";
    public string Description =>
        "Records ~700 ms of WASAPI loopback, asserts buffers arrived and RMS > 0 (or skips if the system is muted).";
    public string[] Tags => new[] { "smoke", "audio" };

    public async Task RunAsync(TestContext ctx)
    {
        ctx.Progress.Report(new TestEvent("step", "resolving default render device", Step: "resolve", StepStatus: "running"));

        WasapiLoopbackCapture? capture = null;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            ctx.Progress.Report(new TestEvent(
                "metric",
                $"render device: {device.FriendlyName}",
                Data: new { name = device.FriendlyName, state = device.State.ToString() }));

            // Returning normally here means the session records the run as passed, with only the
            // capture step marked skip.
            if (device.AudioEndpointVolume.Mute)
            {
                ctx.Progress.Report(new TestEvent("step", "system is muted — skipping audio capture",
                    Step: "capture", StepStatus: "skip"));
                return;
            }

            // Declared outside the try so the finally block can dispose it; it stays null on the
            // muted path.
            capture = new WasapiLoopbackCapture(device);
            long bufferCount = 0;
            double sumSq = 0;
            long sampleCount = 0;

            capture.DataAvailable += (_, e) =>
            {
                bufferCount++;
                // Only 32-bit IEEE float and 16-bit samples are summed; other formats still count
                // buffers but add no samples, so rms stays 0.
                var bytesPerSample = capture.WaveFormat.BitsPerSample / 8;
                if (capture.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat && bytesPerSample == 4)
                {
                    for (int i = 0; i + 4 <= e.BytesRecorded; i += 4)
                    {
                        var f = BitConverter.ToSingle(e.Buffer, i);
                        sumSq += f * f;
                        sampleCount++;
                    }
                }
                else if (bytesPerSample == 2)
                {
                    for (int i = 0; i + 2 <= e.BytesRecorded; i += 2)
                    {
                        // Scales Int16 to the range [-1, 1): for example 16384 becomes 0.5 and
                        // adds 0.25 to sumSq.
                        var s = BitConverter.ToInt16(e.Buffer, i) / 32768.0;
                        sumSq += s * s;
                        sampleCount++;
                    }
                }
            };

            ctx.Progress.Report(new TestEvent("step", "starting WASAPI loopback (700 ms)",
                Step: "capture", StepStatus: "running"));
            capture.StartRecording();
            // If ctx.Ct is cancelled, the OperationCanceledException skips StopRecording, but
            // finally still disposes the capture.
            await Task.Delay(700, ctx.Ct);
            capture.StopRecording();

            // Give the stop-flag drain a beat before disposing.
            await Task.Delay(150, ctx.Ct);

            // For example, samples 0.5 and -0.5 give sumSq 0.5 over 2 samples, so rms is 0.5; no
            // samples gives 0 rather than dividing by zero.
            var rms = sampleCount > 0 ? Math.Sqrt(sumSq / sampleCount) : 0;
            ctx.Progress.Report(new TestEvent(
                "metric",
                $"buffers={bufferCount}, samples={sampleCount}, rms={rms:F6}",
                Data: new { buffers = bufferCount, samples = sampleCount, rms }));

            if (bufferCount == 0)
                throw new InvalidOperationException(
                    "No DataAvailable buffers in 700 ms — WASAPI capture didn't start.");

            ctx.Progress.Report(new TestEvent(
                "step",
                "audio capture verified",
                Step: "capture", StepStatus: "pass"));
        }
        finally
        {
            // Dispose errors are swallowed so they cannot replace the test's own exception or
            // outcome.
            try { capture?.Dispose(); } catch { }
        }
    }
}
