using System.Globalization;
using System.Text.Json;

namespace ValneTia.Services;

/// <summary>What a share lets the grantee do: the capabilities of <see cref="ShareOptions.Capabilities"/>.</summary>
public sealed class SharePermissions
{
    public bool ScreenView { get; set; }
    public bool InputControl { get; set; }
    public bool RunCommand { get; set; }
    public bool RunPlugin { get; set; }
    public bool Manage { get; set; }

    /// <summary>The flags in the order of <see cref="ShareOptions.Capabilities"/>.</summary>
    private bool[] Flags => [ScreenView, InputControl, RunCommand, RunPlugin, Manage];

    public bool Any() => Flags.Any(f => f);

    /// <summary>The labels of the granted capabilities, e.g. "View screen, Run plugins".</summary>
    public string Summary() =>
        Any() ? string.Join(", ", ShareOptions.Capabilities.Where((_, i) => Flags[i]).Select(c => c.Label)) : "no permissions";

    /// <summary>{"screen_view":true,"input_control":false,...} as the server takes it.</summary>
    public object ToJsonObject() =>
        ShareOptions.Capabilities.Select((c, i) => (c.Key, Flags[i])).ToDictionary(p => p.Key, p => p.Item2);

    /// <summary>Reads the object <see cref="ToJsonObject"/> writes; only a JSON true grants a capability.</summary>
    public static SharePermissions FromJson(JsonElement el)
    {
        var f = ShareOptions.Capabilities.Select(c => el.ValueKind == JsonValueKind.Object
            && el.TryGetProperty(c.Key, out var v) && v.ValueKind == JsonValueKind.True).ToArray();
        return new() { ScreenView = f[0], InputControl = f[1], RunCommand = f[2], RunPlugin = f[3], Manage = f[4] };
    }
}

/// <summary>One share of a device; <see cref="Pending"/> until the grantee signs in with that email.</summary>
public sealed record ShareGrant(int Id, string GranteeEmail, bool Pending, SharePermissions Permissions, DateTimeOffset? ExpiresAt);

public static class DeviceShareInfo
{
    /// <summary>
    /// A share as the server lists it: {"id":7,"email":"a@b.c","pending":true,
    /// "permissions":{"screen_view":true,...},"expiresAt":"2026-01-31T12:00:00Z" or null}.
    /// </summary>
    public static ShareGrant GrantFrom(JsonElement el, string idProp)
    {
        string? Str(string name) => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        return new ShareGrant(
            el.GetProperty(idProp).GetInt32(),
            Str("email") ?? "",
            el.TryGetProperty("pending", out var p) && p.ValueKind == JsonValueKind.True,
            SharePermissions.FromJson(el.TryGetProperty("permissions", out var perms) ? perms : default),
            DateTimeOffset.TryParse(Str("expiresAt"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : null);
    }

    /// <summary>"never", "expired" or the local date and time.</summary>
    public static string FmtExpiry(DateTimeOffset? at) =>
        at is not { } t ? "never" : t <= DateTimeOffset.Now ? "expired" : t.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
}
