using NAudio.CoreAudioApi;

namespace ValneTia.Services.Voice;

/// <summary>One active audio endpoint, as AudioDevices lists it.</summary>
public sealed record AudioDeviceInfo(string Id, string FriendlyName, bool IsDefault, DataFlow Flow);
