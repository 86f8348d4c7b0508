namespace ValneTia.Domain.Net;

/// <summary>
/// The API connection settings that <see cref="AiHttpClientFactory"/> applies to every client it
/// makes. The desktop program's ConfigService implements it.
/// </summary>
public interface IApiConfig
{
    string ServerUrl { get; }
    string AccessKey { get; }
    string DeviceId { get; }
}
