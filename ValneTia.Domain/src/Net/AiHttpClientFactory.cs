namespace ValneTia.Domain.Net;

/// <summary>
/// Makes the HttpClients of the program. Each call returns a new client that the caller owns and
/// disposes; after <see cref="Configure"/> every new client carries this device's id.
/// </summary>
public static class AiHttpClientFactory
{
    private static volatile IApiConfig? _config;

    public static void Configure(IApiConfig config) => _config = config;

    /// <summary>A null timeout means none: the body may be a stream with no end.</summary>
    public static HttpClient Create(TimeSpan? timeout = null)
    {
        var http = new HttpClient { Timeout = timeout ?? Timeout.InfiniteTimeSpan };
        var deviceId = _config?.DeviceId;
        if (!string.IsNullOrEmpty(deviceId))
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Device-Id", deviceId);
        return http;
    }
}
