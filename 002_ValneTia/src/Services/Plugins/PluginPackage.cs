using System.Text.Json;

namespace ValneTia.Services.Plugins;

public static class PluginPackage
{
    /// <summary>What a plugin's manifest declares about the device it needs.</summary>
    public sealed class Manifest
    {
        /// <summary>Capability name → true, false, or an object with "required".</summary>
        public Dictionary<string, JsonElement> Capabilities { get; set; } = new();
        /// <summary>Browser channels ("aibrowser", "aibrowser-brave") that must all be installed.</summary>
        public List<string>? BrowserChannelsRequired { get; set; }
        /// <summary>Browser channels of which at least one must be installed.</summary>
        public List<string>? BrowserChannelsAnyOf { get; set; }
    }
}
