using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ValneTia.Services;

/// <summary>The desktop's top-level windows.</summary>
public class WindowManagementService
{
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    /// <summary>One line per visible titled window: handle, title, owning process.</summary>
    public Task<string> ListWindowsAsync()
    {
        var lines = new List<string>();
        EnumWindows((hWnd, _) =>
        {
            int len = GetWindowTextLength(hWnd);
            if (!IsWindowVisible(hWnd) || len == 0) return true;
            var title = new StringBuilder(len + 1);
            GetWindowText(hWnd, title, title.Capacity);
            GetWindowThreadProcessId(hWnd, out var pid);
            string proc;
            try { using var p = Process.GetProcessById((int)pid); proc = p.ProcessName; } catch { proc = "?"; }
            lines.Add($"0x{hWnd.ToInt64():X}  {title}  ({proc} {pid})");
            return true;
        }, IntPtr.Zero);
        return Task.FromResult($"{lines.Count} windows:\n" + string.Join("\n", lines));
    }
}
