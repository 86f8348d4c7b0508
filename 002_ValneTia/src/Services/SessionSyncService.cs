using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ValneTia.Domain.Net;

namespace ValneTia.Services;

/// <summary>
/// The Claude Code sessions this user can resume: the CLI's local transcripts
/// (CLAUDE_CONFIG_DIR or ~/.claude, projects/*/&lt;id&gt;.jsonl) merged with the sessions the server
/// keeps for the account (<c>{ServerUrl}/app/sessions</c>).
/// </summary>
public sealed class SessionSyncService
{
    public sealed class SessionInfo
    {
        public string SessionId { get; init; } = "";
        public string? Title { get; set; }
        public string Model { get; set; } = "";
        public DateTime UpdatedAt { get; set; } = DateTime.MinValue;
        public bool IsLocal { get; set; }
        public bool IsOnServer { get; set; }
        public string? LocalPath { get; set; }
    }

    private readonly ConfigService _config;

    public SessionSyncService(ConfigService config) => _config = config;

    private static string ProjectsDir => Path.Combine(
        Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR") is { Length: > 0 } dir
            ? dir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude"),
        "projects");

    /// <summary>Local and server sessions, newest first; the server part is left out when it can't be reached.</summary>
    public async Task<List<SessionInfo>> ListAsync()
    {
        var byId = new Dictionary<string, SessionInfo>();
        if (Directory.Exists(ProjectsDir))
            foreach (var file in Directory.EnumerateFiles(ProjectsDir, "*.jsonl", SearchOption.AllDirectories))
                byId[Path.GetFileNameWithoutExtension(file)] = ReadLocal(file);
        try
        {
            using var http = Client();
            var body = await http.GetStringAsync(Url(""));
            foreach (var s in JsonDocument.Parse(body).RootElement.GetProperty("sessions").EnumerateArray())
            {
                var id = s.GetProperty("session_id").GetString()!;
                if (!byId.TryGetValue(id, out var info)) byId[id] = info = new SessionInfo { SessionId = id };
                info.IsOnServer = true;
                if (s.TryGetProperty("title", out var t) && t.GetString() is { Length: > 0 } title) info.Title = title;
                if (s.TryGetProperty("model", out var m) && m.GetString() is { Length: > 0 } model) info.Model = model;
                if (s.TryGetProperty("updated_at", out var u) && u.TryGetDateTime(out var at) && at.ToUniversalTime() > info.UpdatedAt)
                    info.UpdatedAt = at.ToUniversalTime();
            }
        }
        catch (Exception ex) { LogService.Warn($"[sessions] server list failed: {ex.Message}"); }
        return byId.Values.OrderByDescending(s => s.UpdatedAt).ToList();
    }

    /// <summary>Renames a session where it lives: a summary line in the transcript, and on the server.</summary>
    public async Task RenameAsync(SessionInfo session, string title)
    {
        if (session.LocalPath != null)
            await File.AppendAllTextAsync(session.LocalPath,
                JsonSerializer.Serialize(new { type = "summary", summary = title }) + "\n");
        if (session.IsOnServer)
        {
            using var http = Client();
            using var content = new StringContent(JsonSerializer.Serialize(new { title }), Encoding.UTF8, "application/json");
            (await http.PatchAsync(Url(session.SessionId), content)).EnsureSuccessStatusCode();
        }
        session.Title = title;
    }

    public async Task DeleteAsync(SessionInfo session)
    {
        if (session.LocalPath != null) File.Delete(session.LocalPath);
        if (session.IsOnServer)
        {
            using var http = Client();
            (await http.DeleteAsync(Url(session.SessionId))).EnsureSuccessStatusCode();
        }
    }

    /// <summary>
    /// The folder the CLI runs in for a turn. The CLI keeps sessions per working folder and
    /// <c>--resume</c> looks only in its own, so a session resumes in the folder its transcript
    /// records (<c>cwd</c>). New sessions run in the user's profile folder; a session only on the
    /// server is first fetched into that folder's transcripts.
    /// </summary>
    public async Task<string> WorkingFolderAsync(string? sessionId, CancellationToken ct)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrEmpty(sessionId)) return home;
        var local = Directory.Exists(ProjectsDir)
            ? Directory.EnumerateFiles(ProjectsDir, sessionId + ".jsonl", SearchOption.AllDirectories).FirstOrDefault() : null;
        if (local != null) return RecordedFolder(local) ?? home;
        try
        {
            using var http = Client();
            var transcript = await http.GetByteArrayAsync(Url(sessionId), ct);
            var file = Path.Combine(ProjectsDir, ProjectFolderName(home), sessionId + ".jsonl");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllBytesAsync(file, transcript, ct);
        }
        catch (Exception ex) { LogService.Warn($"[sessions] fetching {sessionId} failed: {ex.Message}"); }
        return home;
    }

    /// <summary>The CLI's transcript folder name for a working folder: every other character than A-Z, a-z, 0-9 becomes '-'.</summary>
    private static string ProjectFolderName(string folder) =>
        new(folder.Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray());

    /// <summary>The <c>cwd</c> of a transcript's lines that belongs to the folder it is kept in.</summary>
    private static string? RecordedFolder(string file)
    {
        var folderName = Path.GetFileName(Path.GetDirectoryName(file));
        foreach (var line in File.ReadLines(file))
        {
            try
            {
                if (JsonDocument.Parse(line).RootElement.TryGetProperty("cwd", out var cwd)
                    && cwd.GetString() is { } folder && ProjectFolderName(folder) == folderName) return folder;
            }
            catch (JsonException) { /* a line this reader doesn't know */ }
        }
        return null;
    }

    /// <summary>Title (the last summary, else the first user message), model and time of a transcript.</summary>
    private static SessionInfo ReadLocal(string file)
    {
        var info = new SessionInfo
        {
            SessionId = Path.GetFileNameWithoutExtension(file),
            IsLocal = true,
            LocalPath = file,
            UpdatedAt = File.GetLastWriteTimeUtc(file),
        };
        string? firstUser = null, summary = null;
        foreach (var line in File.ReadLines(file))
        {
            try
            {
                var e = JsonDocument.Parse(line).RootElement;
                var type = e.GetProperty("type").GetString();
                if (type == "summary") summary = e.GetProperty("summary").GetString();
                else if (e.TryGetProperty("message", out var msg))
                {
                    if (type == "user" && firstUser == null && msg.GetProperty("content") is { ValueKind: JsonValueKind.String } c)
                        firstUser = c.GetString();
                    if (type == "assistant" && msg.TryGetProperty("model", out var model) && model.GetString() is { Length: > 0 } m)
                        info.Model = m;
                }
            }
            catch (Exception) { /* a line this reader doesn't know */ }
        }
        info.Title = summary ?? (firstUser is { Length: > 60 } ? firstUser[..60] + "…" : firstUser);
        return info;
    }

    private HttpClient Client()
    {
        var http = AiHttpClientFactory.Create(TimeSpan.FromSeconds(15));
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _config.AccessKey);
        return http;
    }

    private string Url(string id) =>
        $"{_config.ServerUrl.TrimEnd('/')}/app/sessions" + (id.Length > 0 ? "/" + Uri.EscapeDataString(id) : "");
}
