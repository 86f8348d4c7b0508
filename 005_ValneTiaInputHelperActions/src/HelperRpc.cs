using System.Text.Json;

namespace ValneTia.InputHelper;

/// <summary>The helper's reply lines: <c>{"ok":false,"error":m}</c> and
/// <c>{"ok":true,"text":d,"image":{"data":b64,"mime":m}}</c>.</summary>
internal static class HelperRpc
{
    public static string Err(string msg) => JsonSerializer.Serialize(new { ok = false, error = msg });

    /// <summary>
    /// The JSON names "text" and "mime" come from these parameter names, so renaming them changes
    /// the reply.
    /// </summary>
    public static string OkImage(string text, string base64, string mime) =>
        JsonSerializer.Serialize(new { ok = true, text, image = new { data = base64, mime } });
}
