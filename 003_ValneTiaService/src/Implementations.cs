/*
 * Shares one HttpClient across the process and reads and writes the service's JSON config under
 * the machine-wide application data folder. Load and Save both first create the folder and, only
 * when running as LocalSystem, reset its ACL. Load turns any exception into a logged warning and
 * an empty Data. Save writes a .tmp file and then moves it over config.json, logging and
 * rethrowing if the move fails.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValneTia.Domain;

namespace ValneTia.Service;

/// <summary>
/// IHttpClientFactory 的默认实现：静态共享一个 HttpClient，
/// 复用同一进程内的连接池。
/// </summary>
internal sealed class DefaultHttpClientFactory : IHttpClientFactory
{
    /// <summary>
    /// One instance serves every caller, so this two-minute timeout applies to all requests in the
    /// process.
    /// </summary>
    private static readonly HttpClient _shared = new()
    {
        Timeout = TimeSpan.FromMinutes(2),
    };

    /// <summary>
    /// The name is ignored and every call returns the same client, so disposing it or changing its
    /// settings would affect every other user.
    /// </summary>
    public HttpClient CreateClient(string name) => _shared;
}

/// <summary>读写 C:\ProgramData\ValneTia\service\config.json。</summary>
[SupportedOSPlatform("windows")]
internal sealed class ServiceConfig
{
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ValneTia", "service");

    /// <summary>
    /// The trailing underscore keeps this member from hiding System.IO.Path, which these
    /// initializers call.
    /// </summary>
    public static readonly string Path_ = Path.Combine(Dir, "config.json");

    /// <summary>
    /// Only Save uses these options; Load uses defaults, which still honour the JsonPropertyName
    /// names. Null properties are left out on write and read back as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public sealed class Data
    {
        [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
        [JsonPropertyName("access_key")] public string? AccessKey { get; set; }
        [JsonPropertyName("server_url")] public string? ServerUrl { get; set; }
        [JsonPropertyName("model")] public string? Model { get; set; }

        [JsonPropertyName("service_frp_port_hint")] public int? ServiceFrpPortHint { get; set; }

        [JsonPropertyName("last_pushed_at")] public DateTime? LastPushedAt { get; set; }
    }

    public static Data Load()
    {
        try
        {
            EnsureDirAcl();
            // A missing file is the normal first-run case and returns an empty Data without
            // logging anything.
            if (!File.Exists(Path_)) return new Data();
            string txt = File.ReadAllText(Path_);
            // A file containing the JSON literal null deserializes to null, which is replaced with
            // an empty Data.
            return JsonSerializer.Deserialize<Data>(txt) ?? new Data();
        }
        catch (Exception ex)
        {
            ServiceLog.Warn($"ServiceConfig.Load: {ex.Message}");
            return new Data();
        }
    }

    public static void Save(Data data)
    {
        EnsureDirAcl();
        // The temp file sits in the same folder, so the move stays on one volume and readers see
        // either the old file or the complete new one.
        string tmp = Path_ + ".tmp";
        string json = JsonSerializer.Serialize(data, JsonOpts);
        File.WriteAllText(tmp, json);
        try
        {
            // If the move fails, the failure is logged and thrown to the caller; the previous
            // config.json stays in place and the new contents remain in the .tmp file.
            File.Move(tmp, Path_, overwrite: true);
        }
        catch (Exception ex)
        {
            ServiceLog.Warn($"ServiceConfig.Save move: {ex.Message}");
            throw;
        }
    }

    private static void EnsureDirAcl()
    {
        Directory.CreateDirectory(Dir);
        if (!IsRunningAsSystem()) return; // 非 SYSTEM 跳过
        try
        {
            var di = new DirectoryInfo(Dir);
            var ds = di.GetAccessControl();
            // Inherited entries are dropped rather than copied. Explicit entries for other
            // accounts that are already on the folder are not removed here.
            ds.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            // 替换为：SYSTEM(FULL) + BUILTIN\Administrators(FULL) + BUILTIN\Users(RX)
            ds.SetAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            ds.SetAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            ds.SetAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            // Failures here are only logged, so Load and Save go on with whatever permissions the
            // folder already has.
            di.SetAccessControl(ds);
        }
        catch (Exception ex) { ServiceLog.Warn($"ServiceConfig.EnsureDirAcl: {ex.Message}"); }
    }

    private static bool IsRunningAsSystem()
    {
        try
        {
            using var me = WindowsIdentity.GetCurrent();
            var sys = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            // Compares the user SID from the process token with LocalSystem. An exception counts
            // as not SYSTEM, which skips the ACL step.
            return me.User != null && me.User.Equals(sys);
        }
        catch { return false; }
    }
}
