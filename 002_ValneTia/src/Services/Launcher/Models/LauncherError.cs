namespace ValneTia.Services.Launcher.Models;

/// <summary>Why the launcher refused to start a browser: a machine-readable code and a readable message.</summary>
public sealed record LauncherError(string ErrorCode, string Message);
