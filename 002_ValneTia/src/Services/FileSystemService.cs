namespace ValneTia.Services;

/// <summary>Reads, writes and deletes files.</summary>
public class FileSystemService
{
    public async Task<string> ReadFileAsync(string path, CancellationToken ct = default)
        => await File.ReadAllTextAsync(path, ct);

    /// <summary>Creates the file (and its folder) or replaces its content.</summary>
    public async Task<string> WriteFileAsync(string path, string content, CancellationToken ct = default)
    {
        // The full path makes a bare file name resolve against the current directory; dir is null
        // only for a root.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (dir != null) Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(path, content, ct);
        // The count is in characters, not bytes.
        return $"Wrote {content.Length} chars to {path}";
    }

    public Task<string> DeleteFileAsync(string path)
    {
        // File.Delete ignores a missing file, so the missing case is turned into an exception
        // here.
        if (!File.Exists(path)) throw new FileNotFoundException($"File not found: {path}", path);
        File.Delete(path);
        return Task.FromResult($"Deleted {path}");
    }
}
