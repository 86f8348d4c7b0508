using System.Diagnostics;

namespace ValneTia.Services;

/// <summary>Lists the running processes.</summary>
public class ProcessService
{
    /// <summary>One line per process (PID, name, working set), optionally only names containing
    /// <paramref name="filter"/>.</summary>
    public Task<string> ListProcessesAsync(string? filter = null)
    {
        var lines = new List<string>();
        foreach (var p in Process.GetProcesses().OrderBy(p => p.ProcessName, StringComparer.OrdinalIgnoreCase))
        {
            using (p)
            {
                if (!string.IsNullOrEmpty(filter) && !p.ProcessName.Contains(filter, StringComparison.OrdinalIgnoreCase)) continue;
                long mem;
                try { mem = p.WorkingSet64 / (1024 * 1024); } catch { mem = 0; }   // the process may have ended
                lines.Add($"{p.Id,7}  {p.ProcessName}  {mem} MB");
            }
        }
        return Task.FromResult($"{lines.Count} processes:\n" + string.Join("\n", lines));
    }
}
