using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValneTia.Services;

/// <summary>
/// Reads the per-manager config — the source for the server-token and port
/// that gate the client itself. Lives in the %LOCALAPPDATA%\ValneTia
/// directory.
/// </summary>
public static class ManagerConfig
{
    public static string ConfigDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ValneTia");

    public static string ConfigPath => Path.Combine(ConfigDir, "manager-config.json");

    public sealed class Schema
    {
        /// <summary>
        /// Applies only when the JSON omits Port; an explicit value, including zero, replaces it.
        /// </summary>
        public int Port { get; set; } = 28184;
        public string ServerToken { get; set; } = "";
        public string Version { get; set; } = "";
        public long InstalledAt { get; set; }
        public string? Notes { get; set; }
        /// <summary>Git SHA of the desktop client build at the last UPDATE. Informational.</summary>
        public string? GitSha { get; set; }
    }

    public static Schema? TryRead()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return null;
            var json = File.ReadAllText(ConfigPath);
            // Returns null for a missing or unreadable file and for JSON that fails to parse, so
            // callers cannot tell those cases apart.
            return JsonSerializer.Deserialize<Schema>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            LogService.Warn($"[manager-config] read failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Persists <paramref name="cfg"/> to the manager-config file. Throws on I/O
    /// failure — a caller that asked us to write needs to know if it did NOT happen.
    /// </summary>
    public static void Save(Schema cfg)
    {
        // CreateDirectory does nothing if the directory exists, so it is safe on every save.
        Directory.CreateDirectory(ConfigDir);
        var json = JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(ConfigPath, json);
    }

    /// <summary>
    /// Records the client build's git SHA into the manager-config file so a later
    /// UPDATE can tell whether the client code actually changed.
    /// No-op when the file doesn't exist yet.
    /// </summary>
    public static void UpdateGitSha(string gitSha)
    {
        var existing = TryRead();
        // Without an existing file nothing is written, so a default Schema with an empty token is
        // never saved here.
        if (existing is null) return;
        existing.GitSha = gitSha;
        Save(existing);
    }

    /// <summary>
    /// 48 random bytes, base64url-encoded.
    /// </summary>
    public static string NewServerToken()
    {
        Span<byte> entropy = stackalloc byte[48];
        RandomNumberGenerator.Fill(entropy);
        // 48 bytes is a multiple of 3, so the base64 text is exactly 64 characters with no
        // padding; the TrimEnd is then a no-op.
        return Convert.ToBase64String(entropy)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }
}
