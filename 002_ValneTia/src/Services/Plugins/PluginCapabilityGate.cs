/*
 * Decides whether a plugin manifest can run on this Windows host, returning a readable refusal
 * message, or null when it may proceed. Check first walks the declared capabilities and rejects
 * the first required one that is not on a fixed Windows list. Only if the manifest names browser
 * channels does it ask the app's service container which browser installers report Installed. It
 * then compares those channel names against the manifest's required-all and any-of lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ValneTia.Services.Plugins
{
    public static class PluginCapabilityGate
    {
        /// <summary>
        /// Case-insensitive, so a manifest key "HTTP" matches "http".
        /// </summary>
        private static readonly HashSet<string> WindowsSupported =
            new(StringComparer.OrdinalIgnoreCase)
            {
                "browser",
                "http",
                "mesh_vpn",
                "device_proxy",
                "input_bridge",
                "storage",
                "settings",
            };

        /// <summary>
        /// Builds a fresh set on each call; an installer missing from App.Services adds no channel.
        /// </summary>
        private static HashSet<string> InstalledChannels()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (App.Services.GetService(typeof(BrowserInstaller)) is BrowserInstaller bi
                && bi.GetState() == BrowserInstallState.Installed)
            {
                names.Add("aibrowser");
            }
            if (App.Services.GetService(typeof(BraveBrowserInstaller)) is BraveBrowserInstaller brave
                && brave.GetState() == BrowserInstallState.Installed)
            {
                names.Add("aibrowser-brave");
            }
            return names;
        }

        public static string Check(PluginPackage.Manifest meta)
        {
            foreach (var (key, val) in meta.Capabilities)
            {
                // Examples: true is required, {} is required, and {"required": "no"} is required
                // because only a JSON false opts out; false, a string or null is skipped.
                var required = val.ValueKind == JsonValueKind.True
                            || (val.ValueKind == JsonValueKind.Object
                                && !val.TryGetProperty("required", out _))
                            || (val.ValueKind == JsonValueKind.Object
                                && val.TryGetProperty("required", out var r)
                                && r.ValueKind != JsonValueKind.False);
                if (!required) continue;
                if (!WindowsSupported.Contains(key))
                    return $"capability '{key}' is not supported on Windows (this plugin is android-only). Either drop the capability from manifest.json or run on an Android device.";
            }

            if ((meta.BrowserChannelsRequired is { Count: > 0 }
              || meta.BrowserChannelsAnyOf is { Count: > 0 }))
            {
                // Reached only when a channel list is non-empty, so manifests without browser
                // channels never query the installers.
                var installed = InstalledChannels();
                if (meta.BrowserChannelsRequired is { Count: > 0 })
                {
                    var missing = System.Linq.Enumerable.Where(meta.BrowserChannelsRequired,
                        c => !installed.Contains(c)).ToList();
                    if (missing.Count > 0)
                        return $"browser channels_required not all installed: missing {string.Join(", ", missing)}. " +
                               $"Installed on this device: {(installed.Count == 0 ? "(none)" : string.Join(", ", installed))}.";
                }
                // Checked after the required-all list, so a missing required channel is reported
                // first.
                if (meta.BrowserChannelsAnyOf is { Count: > 0 }
                    && !System.Linq.Enumerable.Any(meta.BrowserChannelsAnyOf, c => installed.Contains(c)))
                {
                    return $"none of the declared browser channels are installed: " +
                           $"{string.Join(", ", meta.BrowserChannelsAnyOf)}. " +
                           $"Install one of them and retry.";
                }
            }
            // Null means every check passed.
            return null;
        }
    }
}
