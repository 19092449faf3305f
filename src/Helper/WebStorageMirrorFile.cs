using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace solbeto.Helper
{
    /// <summary>
    /// The persistence half of the web-state mirror: one small JSON map at
    /// <c>%LocalAppData%\OBLAREX\WebState\web-storage.json</c> mapping scoped
    /// storage keys to raw values.
    ///
    /// Layout
    /// ------
    /// * <b>Non-shop keys</b> store under their own name — one store for the PC.
    /// * <b>Per-shop keys</b> store under <c>"{DbName}::{key}"</c> — see
    ///   <see cref="WebStorageMirror.StorageKey"/>.
    ///
    /// All access is serialized through one lock; the write is
    /// write-temp-then-move, and a corrupt file simply reads as empty.
    ///
    /// Which keys persist in which scope is decided by <see cref="WebStorageMirror"/>;
    /// this type owns only the storage itself.
    /// </summary>
    public sealed class WebStorageMirrorFile
    {
        private readonly string _path;
        /// <summary>
        /// This lock serializes callers of this instance only.
        /// </summary>
        private readonly object _gate = new object();

        public WebStorageMirrorFile(string path)
        {
            _path = path;
        }

        public static string DefaultPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "OBLAREX", "WebState", "web-storage.json");
        }

        /// <summary>
        /// Every valid stored value that applies to <paramref name="dbName"/>, keyed
        /// by raw key name. Values that fail <see cref="WebStorageMirror.IsValid"/>
        /// are dropped.
        /// </summary>
        public Dictionary<string, string> LoadForShop(string dbName)
        {
            var result = new Dictionary<string, string>();
            lock (_gate)
            {
                // The file is read again inside the lock on every call, so nothing stale is cached
                // between calls.
                var map = ReadMap();
                foreach (WebStorageSpec spec in WebStorageMirror.Specs)
                {
                    // A per-shop key with a blank dbName gets no storage key and is skipped.
                    string storageKey = WebStorageMirror.StorageKey(spec, dbName);
                    string value;
                    // Values are checked again on load, so a hand-edited file cannot restore a
                    // value that its gate refuses.
                    if (storageKey != null && map.TryGetValue(storageKey, out value)
                        && WebStorageMirror.IsValid(spec.Key, value))
                        result[spec.Key] = value;
                }
            }
            return result;
        }

        /// <summary>
        /// Merge captured values into the file. Unchanged values skip the write, and a
        /// value that fails its own gate is refused. False when the file could not be
        /// written.
        /// </summary>
        public bool Save(string dbName, IDictionary<string, string> captured)
        {
            // Nothing to save counts as success and leaves the file untouched.
            if (captured == null || captured.Count == 0) return true;
            lock (_gate)
            {
                var map = ReadMap();
                bool changed = false;
                foreach (KeyValuePair<string, string> pair in captured)
                {
                    // An unlisted key gives a null spec, then a null storage key, and is skipped
                    // below.
                    WebStorageSpec spec = WebStorageMirror.Find(pair.Key);
                    string storageKey = WebStorageMirror.StorageKey(spec, dbName);
                    if (storageKey == null) continue;
                    if (!WebStorageMirror.IsValid(pair.Key, pair.Value)) continue;
                    string existing;
                    // An identical value is not counted as a change, so saving the same snapshot
                    // twice writes only once.
                    if (map.TryGetValue(storageKey, out existing) && existing == pair.Value) continue;
                    map[storageKey] = pair.Value;
                    changed = true;
                }
                return !changed || WriteMap(map);
            }
        }

        /// <summary>
        /// Drop the logout set (<see cref="WebStorageMirror.KeysToClearOnLogout"/>).
        /// The remaining preferences survive. Returns false only when something was
        /// removed but the file could not be written.
        /// </summary>
        public bool ClearOnLogout(string dbName)
        {
            lock (_gate)
            {
                var map = ReadMap();
                bool changed = false;
                foreach (string key in WebStorageMirror.KeysToClearOnLogout())
                {
                    string storageKey = WebStorageMirror.StorageKey(WebStorageMirror.Find(key), dbName);
                    // Only this shop's scoped entries are removed; other shops' per-shop values
                    // stay.
                    if (storageKey != null && map.Remove(storageKey)) changed = true;
                }
                return !changed || WriteMap(map);
            }
        }

        private Dictionary<string, string> ReadMap()
        {
            try
            {
                if (File.Exists(_path))
                {
                    // A file holding the JSON literal null deserializes to null and falls through
                    // to an empty map.
                    var map = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                        File.ReadAllText(_path, Utf8NoBom));
                    if (map != null) return map;
                }
            }
            catch (Exception)
            {
                // Unreadable/corrupt — start from empty.
            }
            return new Dictionary<string, string>();
        }

        private bool WriteMap(Dictionary<string, string> map)
        {
            try
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The temp file sits next to the target so the swap happens on one volume. Readers
                // see either the old file or the new one, never a half-written one.
                string temp = _path + ".tmp";
                File.WriteAllText(temp, JsonConvert.SerializeObject(map), Utf8NoBom);
                // File.Replace needs an existing destination and File.Move fails if one exists,
                // hence the split.
                if (File.Exists(_path)) File.Replace(temp, _path, null);
                else File.Move(temp, _path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
    }
}
