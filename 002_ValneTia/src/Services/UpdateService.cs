using System.Reflection;

namespace ValneTia.Services;

/// <summary>The build's identity: version, git sha and update channel.</summary>
public sealed class UpdateService
{
    private static readonly Assembly Self = typeof(UpdateService).Assembly;

    public static string CurrentVersion { get; } = Self.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The commit the build was made from, or "dev" when unknown.</summary>
    public static string GitSha { get; } =
        Self.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+') is [_, var sha, ..]
            ? sha : "dev";

    /// <summary>"dev" or "release".</summary>
    public static string Channel { get; } =
        Self.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "Channel")?.Value ?? "release";
}
