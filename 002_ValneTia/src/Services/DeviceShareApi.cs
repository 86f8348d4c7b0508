/*
 * Calls the device-share endpoints of a remote server, sending the access key as a Bearer token on
 * every request. Each public method builds its own client through Http, sends one request and
 * disposes the client afterwards. A non-success status becomes an exception carrying the status
 * code. Listing parses a shares array into ShareGrant values.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ValneTia.Domain.Net;

namespace ValneTia.Services;

/// <summary>
/// Client for the Remote-Control website API. Shares are GRANTED by the DEVICE OWNER:
/// an owner adds an email + permissions for one of their devices; the grantee then signs
/// in with that email and sees the device. Endpoints:
///   POST   /devices/{deviceId}/shares            {email, permissions, expiresInSeconds}
///   GET    /devices/{deviceId}/shares
///   DELETE /devices/{deviceId}/shares/{id}
/// </summary>
public static class DeviceShareApi
{
    private static HttpClient Http(string accessKey)
    {
        var h = AiHttpClientFactory.Create();
        h.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessKey);
        return h;
    }

    public static async Task<List<ShareGrant>> ListSharesAsync(string serverUrl, string accessKey, string deviceId)
    {
        using var http = Http(accessKey);
        // TrimEnd stops a trailing '/' in serverUrl from doubling the slash, and escaping keeps
        // deviceId inside one path segment.
        var resp = await http.GetAsync(serverUrl.TrimEnd('/') + "/devices/" + Uri.EscapeDataString(deviceId) + "/shares");
        var body = await resp.Content.ReadAsStringAsync();
        // The body is read before this check so that the error message can include it.
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"HTTP {(int)resp.StatusCode}: {body}");
        var list = new List<ShareGrant>();
        using var doc = JsonDocument.Parse(body);
        // A missing shares property or a non-array value yields an empty list rather than an
        // error.
        if (doc.RootElement.TryGetProperty("shares", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var s in arr.EnumerateArray()) list.Add(DeviceShareInfo.GrantFrom(s, "id"));
        return list;
    }

    public static async Task ShareAsync(string serverUrl, string accessKey, string deviceId,
        string email, SharePermissions perms, long expiresInSeconds)
    {
        using var http = Http(accessKey);
        // An expiry of zero or less leaves expiresInSeconds out of the JSON, so 0 ("Never") sends
        // no field while 3600 sends it. The object cast lets both anonymous types share one
        // variable.
        var body = expiresInSeconds <= 0
            ? (object)new { email, permissions = perms.ToJsonObject() }
            : new { email, permissions = perms.ToJsonObject(), expiresInSeconds };
        var resp = await http.PostAsync(serverUrl.TrimEnd('/') + "/devices/" + Uri.EscapeDataString(deviceId) + "/shares",
            new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        var resBody = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"HTTP {(int)resp.StatusCode}: {resBody}");
    }

    public static async Task UnshareAsync(string serverUrl, string accessKey, string deviceId, int shareId)
    {
        using var http = Http(accessKey);
        var resp = await http.DeleteAsync(
            $"{serverUrl.TrimEnd('/')}/devices/{Uri.EscapeDataString(deviceId)}/shares/{shareId}");
        // Only the status code is reported, since this response body is never read.
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"HTTP {(int)resp.StatusCode}");
    }
}
