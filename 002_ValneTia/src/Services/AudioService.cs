using NAudio.CoreAudioApi;

namespace ValneTia.Services;

/// <summary>The Windows master volume: the default render endpoint through CoreAudio.</summary>
public class AudioService
{
    /// <summary>
    /// The scalar 0..1 is shown as a rounded percent, so 0.456 reads 46%.
    /// </summary>
    public Task<string> GetVolumeAsync() => Task.FromResult(OnDefaultDevice(d =>
        $"Volume: {(int)Math.Round(d.AudioEndpointVolume.MasterVolumeLevelScalar * 100)}% ({d.FriendlyName}, Muted: {d.AudioEndpointVolume.Mute})"));

    public Task<string> SetVolumeAsync(int level)
    {
        // The range is checked before the device is opened. 50 becomes scalar 0.5.
        if (level is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(level), level, "volume must be 0..100");
        return Task.FromResult(OnDefaultDevice(d =>
        {
            d.AudioEndpointVolume.MasterVolumeLevelScalar = level / 100f;
            return $"Volume set to {level}%";
        }));
    }

    public Task<string> SetMuteAsync(bool muted) => Task.FromResult(OnDefaultDevice(d =>
    {
        d.AudioEndpointVolume.Mute = muted;
        return muted ? "Audio muted" : "Audio unmuted";
    }));

    /// <summary>
    /// A fresh enumerator and device on each call follow changes of the default output device. Both
    /// are disposed once the action returns.
    /// </summary>
    private static string OnDefaultDevice(Func<MMDevice, string> action)
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        return action(device);
    }
}
