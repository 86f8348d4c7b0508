using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValneTia.Services;

namespace ValneTia.Services.Plugins
{
    /// <summary>
    /// Plugin key-value storage, scoped <b>per plugin</b>: every method takes the
    /// owner plugin's scope so two plugins that use the same key can never read or
    /// clobber each other.
    ///
    /// One small JSON object per scope at
    /// <c>%LOCALAPPDATA%/ValneTia/plugin_storage/&lt;scope&gt;.json</c>, with
    /// read-modify-write serialized per scope. A value is any JSON element.
    /// </summary>
    public static class PluginStorage
    {
        private static readonly ConcurrentDictionary<string, object> _locks = new();
        private static readonly Regex _unsafeChars = new(@"[^A-Za-z0-9._-]", RegexOptions.Compiled);

        /// <summary>The on-disk file for a scope. The scope is sanitized and its length
        /// capped so it can never escape the folder.</summary>
        private static string FileFor(string scope)
        {
            // Every character outside letters, digits, '.', '_' and '-' becomes '_', so "my
            // plugin/x" maps to "my_plugin_x.json" and no path separator can survive.
            string safe = _unsafeChars.Replace(scope, "_");
            if (safe.Length > 96)
            {
                // Scopes sharing their first 96 sanitized characters land in the same file.
                safe = safe[..96];
            }

            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ValneTia", "plugin_storage");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, safe + ".json");
        }

        private static Dictionary<string, JsonElement> Read(string scope)
        {
            string path = FileFor(scope);
            if (!File.Exists(path))
            {
                return new Dictionary<string, JsonElement>();
            }

            try
            {
                string text = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return new Dictionary<string, JsonElement>();
                }

                using JsonDocument doc = JsonDocument.Parse(text);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return new Dictionary<string, JsonElement>();
                }

                // Clone() so the values outlive the JsonDocument we dispose here.
                var map = new Dictionary<string, JsonElement>();
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    map[p.Name] = p.Value.Clone();
                }

                return map;
            }
            catch (JsonException)
            {
                // A missing, blank, non-object or malformed file all read as an empty store, so
                // the next Set or Delete overwrites it with only the new contents. A file that
                // can't be read (locked, no access) throws instead, so its keys are not lost.
                return new Dictionary<string, JsonElement>();
            }
        }

        /// <summary>
        /// File.Create truncates first, so a failure mid-write leaves a partial file that later
        /// reads treat as empty.
        /// </summary>
        private static void Write(string scope, Dictionary<string, JsonElement> obj)
        {
            using FileStream stream = File.Create(FileFor(scope));
            using var w = new Utf8JsonWriter(stream);
            w.WriteStartObject();
            foreach (var (k, v) in obj)
            {
                w.WritePropertyName(k);
                v.WriteTo(w);
            }

            w.WriteEndObject();
        }

        /// <summary>
        /// Locks are keyed by the raw scope, not the sanitized file name, so two scopes that map to
        /// the same file (e.g. "a/b" and "a_b") get different locks and are not serialized against
        /// each other.
        /// </summary>
        private static object LockFor(string scope) => _locks.GetOrAdd(scope, _ => new object());

        /// <summary>The stored value for <paramref name="key"/>, or null if unset.</summary>
        public static JsonElement? Get(string scope, string key)
        {
            // A null or empty key is never stored, so Get returns null for it without touching the
            // file.
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            lock (LockFor(scope))
            {
                return Read(scope).TryGetValue(key, out var v) ? v : (JsonElement?)null;
            }
        }

        /// <summary>Store <paramref name="value"/> at <paramref name="key"/> (an absent or
        /// JSON-null value deletes the key), persisted immediately.</summary>
        public static void Set(string scope, string key, JsonElement? value)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            lock (LockFor(scope))
            {
                var obj = Read(scope);
                // Undefined covers a default JsonElement, which cannot be written, so it is
                // treated like JSON null and removes the key.
                if (value is null || value.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
                {
                    obj.Remove(key);
                }
                else
                {
                    // Clone detaches the value from the caller's JsonDocument, which may be
                    // disposed after Set returns.
                    obj[key] = value.Value.Clone();
                }

                Write(scope, obj);
            }
        }

        /// <summary>Remove a key, persisted immediately.</summary>
        public static void Delete(string scope, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            lock (LockFor(scope))
            {
                var obj = Read(scope);
                obj.Remove(key);
                // The file is rewritten even when the key was absent.
                Write(scope, obj);
            }
        }

        /// <summary>All key names in a scope.</summary>
        public static string[] List(string scope)
        {
            lock (LockFor(scope))
            {
                return Read(scope).Keys.ToArray();
            }
        }
    }
}
