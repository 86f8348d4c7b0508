/*
 * Wraps one MMDeviceEnumerator, created on first Instance access, to list active capture and
 * render endpoints, probe for a microphone, turn stored ids into live devices, and pass endpoint
 * notifications on as one DevicesChanged event. The constructor registers the object for
 * notifications, and Dispose unregisters only if that succeeded before disposing the enumerator.
 * Enumerator failures are logged and become empty lists, null or true rather than exceptions.
 */
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace ValneTia.Services.Voice
{
    /// <summary>
    /// Singleton wrapping <see cref="MMDeviceEnumerator"/>. Centralises mic and speaker
    /// enumeration, change notifications (unplug/replug), and device-id resolution so
    /// both capture and playback code reference a single source.
    /// </summary>
    public sealed class AudioDevices : IMMNotificationClient
    {
        private static AudioDevices? _instance;
        public static AudioDevices Instance => _instance ??= new AudioDevices();

        public event Action? DevicesChanged;
        private readonly MMDeviceEnumerator _enumerator = new();
        /// <summary>
        /// Set only when callback registration succeeded, so Dispose unregisters only what was
        /// registered.
        /// </summary>
        private bool _registered;

        private AudioDevices()
        {
            try
            {
                _enumerator.RegisterEndpointNotificationCallback(this);
                _registered = true;
            }
            catch (Exception ex)
            {
                LogService.Warn($"[audio-devices] notification register failed: {ex.Message}");
            }
        }

        public IReadOnlyList<AudioDeviceInfo> ListInputs()  => ListEndpoints(DataFlow.Capture);
        public IReadOnlyList<AudioDeviceInfo> ListOutputs() => ListEndpoints(DataFlow.Render);

        /// <summary>
        /// A failed probe returns true, so an enumerator error is not reported as "no microphone".
        /// </summary>
        public bool HasInputDevice()
        {
            try { return _enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).Count > 0; }
            catch (Exception ex) { LogService.Warn($"[audio-devices] capture probe failed: {ex.Message}"); return true; }
        }

        private List<AudioDeviceInfo> ListEndpoints(DataFlow flow)
        {
            var list = new List<AudioDeviceInfo>();
            try
            {
                string? defaultId = null;
                // The communications-role default sets the IsDefault flag; if there is none,
                // defaultId stays null and no entry is marked default.
                try { defaultId = _enumerator.GetDefaultAudioEndpoint(flow, Role.Communications).ID; } catch { /* none */ }
                var coll = _enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active);
                for (int i = 0; i < coll.Count; i++)
                {
                    var d = coll[i];
                    list.Add(new AudioDeviceInfo(d.ID, d.FriendlyName, d.ID == defaultId, flow));
                }
            }
            catch (Exception ex) { LogService.Warn($"[audio-devices] enumerate ({flow}) failed: {ex.Message}"); }
            // If enumeration throws partway, the devices added before the failure are still
            // returned, possibly none.
            return list;
        }

        /// <summary>Resolve a persisted device-id to a live MMDevice; null when missing.</summary>
        public MMDevice? ResolveById(string id)
        {
            // Blank ids return null without calling the enumerator, and a GetDevice failure also
            // gives null.
            if (string.IsNullOrWhiteSpace(id)) return null;
            try { return _enumerator.GetDevice(id); }
            catch { return null; }
        }

        /// <summary>
        /// State, add, remove and default changes all raise the same parameterless event, while
        /// property changes are ignored.
        /// </summary>
        public void OnDeviceStateChanged(string deviceId, DeviceState newState) => RaiseChange();
        public void OnDeviceAdded(string deviceId)                              => RaiseChange();
        public void OnDeviceRemoved(string deviceId)                            => RaiseChange();
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) => RaiseChange();
        public void OnPropertyValueChanged(string deviceId, PropertyKey key)                  { }

        private void RaiseChange()
        {
            // Subscriber exceptions are logged here instead of reaching the notification callback
            // that raised them.
            try { DevicesChanged?.Invoke(); } catch (Exception ex) { LogService.Warn($"[audio-devices] event fan-out: {ex.Message}"); }
        }

        public void Dispose()
        {
            if (_registered)
            {
                try { _enumerator.UnregisterEndpointNotificationCallback(this); } catch { }
                // Cleared so a second Dispose does not try to unregister again.
                _registered = false;
            }
            try { _enumerator.Dispose(); } catch { }
        }
    }
}
