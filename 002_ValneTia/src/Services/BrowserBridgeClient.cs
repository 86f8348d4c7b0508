/*
 * Sends GET and JSON POST requests to a loopback HTTP service on a fixed local port and always
 * returns the reply body as a JsonElement. Empty bodies become {} and non-JSON text is wrapped
 * under "raw", so callers never see a parse error. IsHealthyAsync calls GetAsync with a two-second
 * limit.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ValneTia.Services
{
    /// <summary>Kommunikáció a loopback HTTP bridge-dzsel.</summary>
    public sealed class BrowserBridgeClient
    {
        /// <summary>
        /// One shared client; its 70-second timeout also bounds calls made without a token.
        /// </summary>
        private readonly HttpClient _http = new HttpClient
        {
            BaseAddress = new Uri($"http://127.0.0.1:{28184}/"),
            Timeout = TimeSpan.FromSeconds(70)
        };

        public async Task<JsonElement> GetAsync(string path, System.Threading.CancellationToken ct = default)
        {
            var resp = await _http.GetAsync(path, ct);
            return await ReadJsonAsync(resp, ct);
        }

        public async Task<JsonElement> PostJsonAsync(string path, object body, System.Threading.CancellationToken ct = default)
        {
            // A null body is sent as {}.
            using var content = new StringContent(JsonSerializer.Serialize(body ?? new { }), Encoding.UTF8, "application/json");
            var resp = await _http.PostAsync(path, content, ct);
            return await ReadJsonAsync(resp, ct);
        }

        /// <summary>
        /// The status code is not checked, so error responses are parsed like successes.
        /// </summary>
        private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage resp, System.Threading.CancellationToken ct)
        {
            var s = await resp.Content.ReadAsStringAsync(ct);
            if (string.IsNullOrWhiteSpace(s))
                return JsonDocument.Parse("{}").RootElement.Clone();
            try
            {
                // Clone copies the element so it stays usable apart from its JsonDocument.
                return JsonDocument.Parse(s).RootElement.Clone();
            }
            catch
            {
                // Example: the body oops becomes {"raw":"oops"}.
                return JsonDocument.Parse("{\"raw\":" + JsonSerializer.Serialize(s) + "}").RootElement.Clone();
            }
        }

        public async Task<bool> IsHealthyAsync()
        {
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(2));
                var o = await GetAsync("browsers/health", cts.Token);
                // Only a JSON true counts; a missing ok, the string "true", or any exception
                // (including the two-second timeout) gives false.
                return o.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
            }
            catch { return false; }
        }
    }
}
