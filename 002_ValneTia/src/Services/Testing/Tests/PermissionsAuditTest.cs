using System.Security.Principal;

namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Audits what this process may do: reports whether it runs elevated, and asserts it can write
/// where the program keeps its files (the config folder and the log folder).
/// </summary>
public sealed class PermissionsAuditTest : ITest
{
    public string Name => "permissions-audit";
    public string DisplayName => "Permissions — elevation and writable data folders";
    public string Description => "Reports elevation; writes and deletes a probe in the config and log folders.";
    public string[] Tags => new[] { "service", "state" };

    public Task RunAsync(TestContext ctx)
    {
        using (var identity = WindowsIdentity.GetCurrent())
        {
            var elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            ctx.Progress.Report(new TestEvent("metric", $"user: {identity.Name} · elevated: {elevated}",
                Data: new { user = identity.Name, elevated }));
        }

        foreach (var (step, dir) in new[] { ("config", Path.GetDirectoryName(ConfigService.ConfigPath)!), ("logs", LogService.LogDir) })
        {
            ctx.Progress.Report(new TestEvent("step", $"write probe in {dir}", Step: step, StepStatus: "running"));
            var probe = Path.Combine(dir, $".valnetia_probe_{Guid.NewGuid():N}");
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(probe, "probe");
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                throw new InvalidOperationException($"cannot write in {dir}: {ex.Message}");
            }
            finally
            {
                try { File.Delete(probe); } catch { }
            }
            ctx.Progress.Report(new TestEvent("step", $"{dir} writable", Step: step, StepStatus: "pass"));
        }
        return Task.CompletedTask;
    }
}
