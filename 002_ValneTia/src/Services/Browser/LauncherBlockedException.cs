using ValneTia.Services.Launcher.Models;

namespace ValneTia.Services.Browser;

/// <summary>
/// Thrown when the launcher refuses to launch. Carrying the whole
/// <see cref="LauncherError"/> lets callers report the failure without
/// losing the machine-readable <c>ErrorCode</c>.
/// </summary>
public sealed class LauncherBlockedException : Exception
{
    public LauncherError Err { get; }

    public LauncherBlockedException(LauncherError err)
        : base($"[{err.ErrorCode}] {err.Message}")
    {
        // Keeping the structured error means handlers can branch on ErrorCode instead of parsing
        // the "[code] message" text.
        Err = err;
    }
}
