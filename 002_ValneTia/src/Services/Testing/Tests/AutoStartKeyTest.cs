using Microsoft.Win32;

namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Asserts <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Run\ValneTia</c>
/// exists and points at the currently-running WPF exe. WPF re-writes this
/// key on every launch via <c>AutoStartManager.RegisterAutoStart</c>; if
/// the path is stale, the user lost auto-launch-on-login and no signal
/// surfaced. This test catches that.
/// </summary>
public sealed class AutoStartKeyTest : ITest
{
    public string Name => "auto-start-key";
    public string DisplayName => "Auto-start — HKCU Run\\ValneTia points at current exe";
    public string Description =>
        "Reads HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\\ValneTia, asserts it exists and the path resolves to ValneTia.exe in the current install dir.";
    public string[] Tags => new[] { "service", "autostart", "smoke" };

    public Task RunAsync(TestContext ctx)
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run", writable: false)
            ?? throw new InvalidOperationException(
                @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run doesn't exist (very unusual)");

        // A non-string value (for example REG_EXPAND_SZ read as other type) comes back null here
        // and is reported as missing.
        var raw = key.GetValue("ValneTia") as string;
        if (string.IsNullOrEmpty(raw))
            throw new InvalidOperationException(
                @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run\ValneTia is missing — RegisterAutoStart never ran. WPF won't auto-launch on next user login. First-startup hook didn't fire.");

        ctx.Progress.Report(new TestEvent("metric", "raw value: " + raw,
            Data: new { raw }));

        // Format: "C:\path\to\ValneTia.exe" optionally followed by arguments.
        // Strip the surrounding quotes, or cut at the first space when unquoted.
        var trimmed = raw.Trim();
        // Example: "\"C:\\A B\\ValneTia.exe\" --tray" becomes C:\A B\ValneTia.exe; without
        // quotes, a path with spaces would be cut at the first space.
        if (trimmed.StartsWith('"'))
        {
            var end = trimmed.IndexOf('"', 1);
            // With no closing quote, the value is left with its leading quote and fails the
            // File.Exists check below.
            if (end > 0) trimmed = trimmed.Substring(1, end - 1);
        }
        else
        {
            // Unquoted: parse first whitespace-separated token
            var sp = trimmed.IndexOf(' ');
            if (sp > 0) trimmed = trimmed.Substring(0, sp);
        }

        // File existence is checked before comparing, so a moved install gives its own message
        // rather than a mismatch.
        if (!File.Exists(trimmed))
            throw new InvalidOperationException(
                $"Run-key path '{trimmed}' doesn't exist — install dir moved? " +
                "Stale auto-start entry will silently fail on next login.");

        // An unknown process path becomes "", which never matches an existing file, so the test
        // fails rather than passing on nothing.
        var current = Environment.ProcessPath ?? "";
        // Comparison is exact apart from case; different spellings of the same file, such as 8.3
        // short names, count as a mismatch.
        var matches = string.Equals(trimmed, current, StringComparison.OrdinalIgnoreCase);
        ctx.Progress.Report(new TestEvent(
            "metric", $"path: {trimmed}\ncurrent: {current}\nsame: {matches}",
            Data: new { path = trimmed, current, matches }));

        if (!matches)
            throw new InvalidOperationException(
                $"Run-key points at '{trimmed}' but the running WPF is at " +
                $"'{current}'. Auto-start would launch a different binary on " +
                "next login. Manually fix or restart this WPF (RegisterAutoStart rewrites on every launch).");

        ctx.Progress.Report(new TestEvent("step", "Run-key points at current exe",
            Step: "end", StepStatus: "pass"));
        return Task.CompletedTask;
    }
}
