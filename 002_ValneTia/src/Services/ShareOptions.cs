namespace ValneTia.Services;

/// <summary>Choices offered when granting a share.</summary>
public static class ShareOptions
{
    /// <summary>Capability keys + labels, in the server's normalisation order.</summary>
    public static readonly (string Key, string Label)[] Capabilities =
    [
        ("screen_view",   "View screen"),
        ("input_control", "Control (keyboard / mouse)"),
        ("run_command",   "Run commands / AI chat"),
        ("run_plugin",    "Run plugins"),
        ("manage",        "Manage device (update, settings, apps)"),
    ];

    /// <summary>Expiry presets; 0 = never expires.</summary>
    public static readonly (string Label, long Seconds)[] ExpiryPresets =
    [
        ("Never",     0),
        ("1 minute",  60),
        ("5 minutes", 300),
        ("10 minutes",600),
        ("1 hour",    3_600),
        ("10 hours",  36_000),
        ("1 day",     86_400),
        ("1 week",    604_800),
        ("2 weeks",   1_209_600),
        ("1 month",   2_592_000),
        ("3 months",  7_776_000),
        ("6 months",  15_552_000),
        ("1 year",    31_536_000),
        ("5 years",   157_680_000),
        ("10 years",  315_360_000),
        ("20 years",  630_720_000),
    ];
}
