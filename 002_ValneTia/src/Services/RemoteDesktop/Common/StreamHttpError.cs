/*
 * Turns a failed stream request's HTTP status and response body into one short line. It reads
 * string "detail" and "error" fields from a JSON object body, picks the most specific cause, and
 * appends it to "HTTP {status}".
 */
using System;
using System.Text.Json;

namespace ValneTia.Services.RemoteDesktop.Common;

/// <summary>
/// 流拿不到时的可读原因。纯 HTTP 状态码用户无法判断。
/// 服务端返回 {error="stream_unavailable", detail="..."}（detail 带原因词），另 404 映射 "device not found"。
/// Describe 把这些转成人话。
/// </summary>
public static class StreamHttpError
{
    /// <summary>
    /// Limits only the cause text; the "HTTP nnn — " prefix is not counted.
    /// </summary>
    const int MaxLength = 220;

    public static string Describe(int status, string body)
    {
        string? detail = null;
        string? error = null;
        // A body that is blank, not JSON, or not a JSON object leaves both fields null, so only
        // the status is returned.
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    detail = Text(doc.RootElement, "detail");
                    error = Text(doc.RootElement, "error");
                }
            }
            catch (JsonException)
            {
            }
        }

        // Priority is detail, then the fixed 404 text, then error; a 404 carrying only an error
        // field still gets the 404 text.
        var cause = !string.IsNullOrEmpty(detail)
            ? detail
            : status == 404
                ? "device not found, offline, or not signed in to this account"
                : error;

        var head = $"HTTP {status}";
        if (string.IsNullOrEmpty(cause))
        {
            return head;
        }

        if (cause.Length > MaxLength)
        {
            // A 300-character cause keeps 219 characters plus the ellipsis, 220 in all.
            cause = cause[..(MaxLength - 1)] + "…";
        }

        return head + " — " + cause;
    }

    static string? Text(JsonElement obj, string name)
    {
        // A non-string value counts as absent, and trimming turns a whitespace-only value into
        // empty, which Describe also skips.
        if (!obj.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString()?.Trim();
    }
}
