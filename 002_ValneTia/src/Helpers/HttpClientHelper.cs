using System.Net.Http.Headers;
using System.Text;
using ValneTia.Domain.Net;

namespace ValneTia.Helpers;

/// <summary>
/// JSON requests with the access key as a bearer token. The body comes back whatever the status,
/// so callers can read the server's "error" field from a refusal.
/// </summary>
public static class HttpClientHelper
{
    public static Task<string> GetJsonAsync(string url, string accessKey, int timeoutSec) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Get, url), accessKey, timeoutSec);

    public static Task<string> PostJsonAsync(string url, string jsonBody, string accessKey, int timeoutSec) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(jsonBody, Encoding.UTF8, "application/json"),
        }, accessKey, timeoutSec);

    private static async Task<string> SendAsync(HttpRequestMessage req, string accessKey, int timeoutSec)
    {
        using var http = AiHttpClientFactory.Create(TimeSpan.FromSeconds(timeoutSec));
        using (req)
        {
            if (!string.IsNullOrEmpty(accessKey))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessKey);
            using var resp = await http.SendAsync(req);
            return await resp.Content.ReadAsStringAsync();
        }
    }
}
