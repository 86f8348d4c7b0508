using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading;

namespace ValneTia.Services.Voice
{
    /// <summary>
    /// Thin wrapper around <see cref="SpeechSynthesizer"/> (System.Speech) targeting the
    /// default audio device. Designed to be fed sentence-by-sentence as the assistant streams
    /// text, so audio can start while later sentences are still being generated.
    /// </summary>
    /// <remarks>
    /// Threading: the local sentence queue and speaking flag are guarded by a lock, and
    /// synthesis uses the non-blocking SpeakAsync/SpeakAsyncCancelAll calls.
    /// </remarks>
    public sealed class LocalTtsPlayer : IDisposable
    {
        private readonly SpeechSynthesizer _synth;
        private readonly Action<string> _onStateChanged;
        /// <summary>
        /// Only cancelled and disposed in Dispose; nothing in this class creates it, so it stays
        /// null here.
        /// </summary>
        private CancellationTokenSource? _cancelCts;
        private bool _speaking;
        private readonly object _lock = new();
        private readonly Queue<string> _queue = new();

        public LocalTtsPlayer(Action<string> onStateChanged)
        {
            _onStateChanged = onStateChanged ?? throw new ArgumentNullException(nameof(onStateChanged));
            _synth = new SpeechSynthesizer();
            // Rate ranges from -10 to 10, with 0 as normal speed.
            _synth.Rate = -1;     // slightly slower than default
            _synth.Volume = 100;

            _synth.SpeakStarted += OnSapiSpeakStarted;
            _synth.SpeakCompleted += OnSapiSpeakCompleted;
            _synth.SetOutputToDefaultAudioDevice();

            LogService.Info($"[local-tts] initialised; voices: " +
                string.Join(", ", _synth.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo.Name)));
        }

        /// <summary>
        /// Pick an enabled installed voice whose culture's two-letter ISO language name matches
        /// <paramref name="isoLanguage"/>. Keeps the current voice if none matches.
        /// </summary>
        public bool SelectVoiceForLanguage(string isoLanguage)
        {
            if (string.IsNullOrWhiteSpace(isoLanguage)) return false;
            try
            {
                // The first enabled match wins, so with several voices for one language the choice
                // follows installed-voice order; "EN" and "en" both match.
                var target = _synth.GetInstalledVoices()
                    .Where(v => v.Enabled)
                    .FirstOrDefault(v =>
                        v.VoiceInfo.Culture.TwoLetterISOLanguageName
                            .Equals(isoLanguage, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                {
                    LogService.Info($"[local-tts] no installed voice for {isoLanguage} — keeping default");
                    return false;
                }
                _synth.SelectVoice(target.VoiceInfo.Name);
                LogService.Info($"[local-tts] selected voice: {target.VoiceInfo.Name} ({target.VoiceInfo.Culture})");
                return true;
            }
            catch (Exception ex)
            {
                LogService.Warn($"[local-tts] voice select failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Enqueue a complete sentence for synthesis. Queued sentences are spoken one after
        /// another as each SpeakAsync call completes.
        /// </summary>
        public void EnqueueSentence(string sentence)
        {
            if (string.IsNullOrWhiteSpace(sentence)) return;
            lock (_lock)
            {
                _queue.Enqueue(sentence);
                // A sentence is already playing, so SpeakCompleted will pick this one up; calling
                // SpeakNext here would start overlapping speech.
                if (_speaking) return;          // already chaining via SpeakCompleted
            }
            SpeakNext();
        }

        /// <summary>Cut off everything currently playing and flush the local queue.</summary>
        public void StopAll()
        {
            // The queue is cleared before cancelling so the SpeakCompleted raised by the
            // cancellation finds nothing left and reports idle instead of speaking the next
            // sentence.
            lock (_lock) _queue.Clear();
            try { _synth.SpeakAsyncCancelAll(); } catch { /* best effort */ }
        }

        private void SpeakNext()
        {
            string text;
            lock (_lock)
            {
                // An empty queue resets the speaking flag so the next EnqueueSentence starts
                // playback again.
                if (_queue.Count == 0) { _speaking = false; return; }
                text = _queue.Dequeue();
                _speaking = true;
            }
            // SpeakAsync is called outside the lock because it may raise events on other threads
            // that take the same lock.
            try { _synth.SpeakAsync(text); }
            catch (Exception ex)
            {
                LogService.Warn($"[local-tts] SpeakAsync failed: {ex.Message}");
                // After a failed start, playback does not move on to later sentences; the next
                // EnqueueSentence restarts the chain.
                lock (_lock) _speaking = false;
            }
        }

        private void OnSapiSpeakStarted(object? sender, SpeakStartedEventArgs e)
        {
            try { _onStateChanged("speaking"); } catch { /* UI side */ }
        }

        private void OnSapiSpeakCompleted(object? sender, SpeakCompletedEventArgs e)
        {
            bool more;
            // Checked and dequeued under separate locks; SpeakNext re-checks the count, so a
            // StopAll in between just ends with speaking false. An empty queue clears the flag
            // under the same lock, so a sentence enqueued right after it starts playback itself.
            lock (_lock) { more = _queue.Count > 0; if (!more) _speaking = false; }
            if (more) SpeakNext();
            else
            {
                // Idle is reported only when the queue is empty, so a run of sentences yields one
                // idle at the end, not one per sentence.
                try { _onStateChanged("idle"); } catch { /* UI side */ }
            }
        }

        public void Dispose()
        {
            try { _synth.SpeakAsyncCancelAll(); } catch { }
            try { _synth.SpeakStarted -= OnSapiSpeakStarted; } catch { }
            try { _synth.SpeakCompleted -= OnSapiSpeakCompleted; } catch { }
            try { _synth.Dispose(); } catch { }
            _cancelCts?.Cancel();
            _cancelCts?.Dispose();
        }
    }
}
