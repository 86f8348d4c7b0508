/*
 * Keeps the mesh settings (enabled flag, exit-node flag, selected peer key, advertised routes) in
 * one private State object, which is loaded from a JSON file in the user's application-data folder
 * at construction and rewritten whole after every setter and ClearAll. Reads and writes share one
 * lock, and saving runs inside it. Load and save failures are logged, not thrown, and a failed
 * load falls back to defaults.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ValneTia.Services.Mesh
{
    /// <summary>
    /// User preferences for the mesh subsystem. Persists to %APPDATA%\ValneTia\mesh_prefs.json.
    /// Thread-safe via lock — preferences change rarely.
    /// </summary>
    public sealed class MeshPrefs
    {
        private static readonly string PrefsDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValneTia");
        private static readonly string PrefsPath = Path.Combine(PrefsDir, "mesh_prefs.json");
        /// <summary>
        /// Snake-case naming sets the on-disk keys, for example SelectedPeerPubkey becomes
        /// selected_peer_pubkey, so renaming a State property stops the old value from loading.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            WriteIndented = true,
        };

        private readonly object _lock = new();
        private State _state = new();

        public MeshPrefs() => Load();

        public bool Enabled
        {
            get { lock (_lock) return _state.Enabled; }
            set { lock (_lock) { _state.Enabled = value; Save(); } }
        }

        public bool IsExitNode
        {
            get { lock (_lock) return _state.IsExitNode; }
            set { lock (_lock) { _state.IsExitNode = value; Save(); } }
        }

        /// <summary>
        /// The wg pubkey of the peer we want our default traffic routed through.
        /// Null = no specific peer selected yet.
        /// </summary>
        public string? SelectedPeerPubkey
        {
            // An empty stored key reads back as null, so callers see "" and null alike as no peer
            // chosen.
            get { lock (_lock) return string.IsNullOrEmpty(_state.SelectedPeerPubkey) ? null : _state.SelectedPeerPubkey; }
            set { lock (_lock) { _state.SelectedPeerPubkey = value; Save(); } }
        }

        /// <summary>
        /// Comma-separated CIDR list we advertise on our heartbeat as routes we can reach.
        /// </summary>
        public string AdvertisedRoutes
        {
            get { lock (_lock) return _state.AdvertisedRoutes; }
            // Null is stored as "", which keeps the getter from ever returning null.
            set { lock (_lock) { _state.AdvertisedRoutes = value ?? ""; Save(); } }
        }

        public void ClearAll()
        {
            lock (_lock) { _state = new State(); Save(); }
        }

        private void Load()
        {
            try
            {
                if (!File.Exists(PrefsPath)) return;
                var s = JsonSerializer.Deserialize<State>(File.ReadAllText(PrefsPath), JsonOpts);
                // A file holding the JSON literal null deserializes to null, which keeps the
                // defaults.
                if (s != null) _state = s;
            }
            catch (Exception ex)
            {
                LogService.Warn($"[mesh-prefs] load failed, resetting to defaults: {ex.Message}");
                _state = new State();
            }
        }

        /// <summary>
        /// Every caller holds _lock, so _state can't change mid-serialize; if the write fails,
        /// memory keeps the new value while the file keeps the old one.
        /// </summary>
        private void Save()
        {
            try
            {
                Directory.CreateDirectory(PrefsDir);
                var json = JsonSerializer.Serialize(_state, JsonOpts);
                File.WriteAllText(PrefsPath, json);
            }
            catch (Exception ex)
            {
                LogService.Error($"[mesh-prefs] save failed: {ex.Message}");
            }
        }

        private sealed class State
        {
            /// <summary>
            /// A missing file or key leaves the mesh enabled, because this default is true.
            /// </summary>
            public bool Enabled { get; set; } = true;
            public bool IsExitNode { get; set; }
            public string? SelectedPeerPubkey { get; set; }
            public string AdvertisedRoutes { get; set; } = "";
        }
    }
}
