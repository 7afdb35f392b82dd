using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Newtonsoft.Json;

namespace Norvetec.Core.Persistence
{
    /// <summary>
    /// The default IPersistentStore: one JSON file per key, on disk,
    /// grouped by plugin CATEGORY and record type.
    ///
    /// Each instance writes ONLY under its own record type's folder:
    /// Root/&lt;Category&gt;/&lt;RecordType&gt;/&lt;key&gt;.json
    /// (StoragePaths.ForCategoryAndType), with Root =
    /// BepInEx/config/Norvetec and &lt;Category&gt; the plugin
    /// category handed to the constructor. pluginCategory names a
    /// PLUGIN area (Access, Guilds, ...); typeof(T).Name is what
    /// keeps one record type out of another's folder, so ListKeys
    /// and Delete, which work on the folder alone, never touch
    /// another type's files.
    ///
    /// Keys are independent: writes to different keys do not form one
    /// atomic transaction. A process exit between two key writes can
    /// leave a partial batch; every single key stays a self-consistent
    /// JSON file.
    ///
    /// Written atomically: data goes to &lt;key&gt;.tmp first, the
    /// live &lt;key&gt;.json is swapped for it, and the previous
    /// version is kept as &lt;key&gt;.bak. A save interrupted by a
    /// crash therefore leaves the last good file intact, and Load
    /// recovers from the .bak if the primary file is missing or
    /// unreadable.
    /// </summary>
    public class JsonPersistentStore<T> : IPersistentStore<T> where T : class
    {
        /// <summary>
        /// Only .json files count as records; .tmp and .bak sit beside them and are ignored by
        /// ListKeys.
        /// </summary>
        private const string DataExtension   = ".json";
        private const string TempExtension   = ".tmp";
        private const string BackupExtension = ".bak";

        private readonly string _folder;
        private readonly ManualLogSource _log;
        private readonly JsonSerializerSettings _settings;

        public JsonPersistentStore(string pluginCategory, ManualLogSource log)
        {
            // Grouped by CATEGORY inside the root folder,
            // then by record type - never all types jumbled in one bucket.
            _folder = StoragePaths.ForCategoryAndType(pluginCategory, typeof(T));
            _log = log;
            _settings = new JsonSerializerSettings
            {
                // Indented text: these files are meant to be humanly
                // readable on a server.
                Formatting = Formatting.Indented,
                // TypeNameHandling.None forever. Records are
                // plain shapes; a type tag in a file an admin could edit
                // would be a deserialization gadget.
                TypeNameHandling = TypeNameHandling.None,
                NullValueHandling = NullValueHandling.Ignore,
            };
        }

        // UTF-8 WITHOUT the byte-order mark. The default File.WriteAllText
        // overloads with Encoding.UTF8 add a BOM; persisted JSON is kept
        // free of it so it round-trips cleanly however it is read.
        private static readonly System.Text.UTF8Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);

        private string PathFor(string key, string extension)
        {
            // Every path goes through SanitizeKey, so a null or empty key throws ArgumentException
            // here before any file access.
            return System.IO.Path.Combine(_folder, SanitizeKey(key) + extension);
        }

        /// <summary>
        /// Turns a key into a safe single file name (defence in
        /// depth). Any character that is not a letter, digit,
        /// '-', '_' or '.' becomes '_', and leading and trailing dots are
        /// dropped. The result is capped at 128 characters.
        ///
        /// Because the substitution is many-to-one ("a:b", "a?b" and
        /// "a_b" all become "a_b"), two different keys CAN resolve to the
        /// same file. Keys must therefore be generated, never taken from
        /// player input. This policy rewrites but never rejects.
        /// </summary>
        internal static string SanitizeKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("key required");

            // Capacity equals input length: sanitising only substitutes or trims, never lengthens.
            var sb = new System.Text.StringBuilder(key.Length);
            foreach (char c in key)
            {
                bool ok =
                    (c >= 'a' && c <= 'z') ||
                    (c >= 'A' && c <= 'Z') ||
                    (c >= '0' && c <= '9') ||
                    c == '-' || c == '_' || c == '.';
                sb.Append(ok ? c : '_');
            }

            // Trimming dots means "..", "." and "..a" cannot name the parent or current folder or
            // a hidden file.
            string safe = sb.ToString().Trim('.');
            // E.g. "..." trims to "", which becomes "_" so the file name is never just the
            // extension.
            if (safe.Length == 0) safe = "_";   // a key of only dots
            // The cap applies after substitution, so two long keys sharing their first 128 safe
            // characters map to the same file.
            if (safe.Length > 128) safe = safe.Substring(0, 128);
            return safe;
        }

        public T Load(string key)
        {
            string file = PathFor(key, DataExtension);
            // A null return covers missing file, empty file, deserialised null and a read or parse
            // error alike.
            T result = TryReadFile(file);
            if (result != null) return result;

            // Primary missing or corrupt - try the last good version.
            string backup = PathFor(key, BackupExtension);
            if (System.IO.File.Exists(backup))
            {
                T recovered = TryReadFile(backup);
                if (recovered != null)
                {
                    if (_log != null)
                        _log.LogWarning("[Core] Recovered '" + key
                            + "' from backup; primary was missing or corrupt.");
                    return recovered;
                }
            }

            // Callers cannot tell "never saved" from "both copies unreadable"; both arrive as
            // null.
            return null; // genuinely not there (or everything was corrupt)
        }

        private T TryReadFile(string file)
        {
            try
            {
                if (!System.IO.File.Exists(file)) return null;
                // Reading with a BOM-less UTF-8 encoding still accepts a BOM if an editor added
                // one, since StreamReader detects it.
                string json = System.IO.File.ReadAllText(file, Utf8NoBom);
                if (string.IsNullOrEmpty(json)) return null;
                return JsonConvert.DeserializeObject<T>(json, _settings);
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.LogError("[Core] Failed reading '" + file + "': " + ex.Message);
                return null;
            }
        }

        public void Save(string key, T value)
        {
            // Null is refused because Load uses null to mean "absent", so a saved null could not
            // be told apart.
            if (value == null) throw new ArgumentNullException("value");

            string file   = PathFor(key, DataExtension);
            string temp   = PathFor(key, TempExtension);
            string backup = PathFor(key, BackupExtension);

            try
            {
                // Created on every save so a store opened before its folder existed, or whose
                // folder was removed, still writes.
                System.IO.Directory.CreateDirectory(_folder);

                // 1. Write the complete new content to the temp file.
                System.IO.File.WriteAllText(temp,
                    JsonConvert.SerializeObject(value, _settings),
                    Utf8NoBom);

                // 2. Swap it in over the live file, keeping the old
                //    version as .bak. File.Replace is atomic on NTFS;
                //    on the very first save there is nothing to replace.
                if (System.IO.File.Exists(file))
                    System.IO.File.Replace(temp, file, backup, true);
                else
                    System.IO.File.Move(temp, file);
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.LogError("[Core] Failed saving '" + key + "': " + ex.Message);
                // Cleanup runs before the rethrow; the live .json and .bak are left as they were,
                // and the caller still sees the failure.
                TryDelete(temp); // do not leave half-written temp files behind
                throw;
            }
        }

        public void Delete(string key)
        {
            // Backup and temp are removed too, otherwise Load would resurrect the record from
            // .bak.
            TryDelete(PathFor(key, DataExtension));
            TryDelete(PathFor(key, BackupExtension));
            TryDelete(PathFor(key, TempExtension));
        }

        private void TryDelete(string file)
        {
            try
            {
                if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
            }
            catch (Exception ex)
            {
                // Best-effort: a file we could not remove is not fatal.
                if (_log != null)
                    _log.LogWarning("[Core] Could not delete '" + file + "': " + ex.Message);
            }
        }

        public IEnumerable<string> ListKeys(string prefix)
        {
            var result = new List<string>();
            try
            {
                if (!System.IO.Directory.Exists(_folder)) return result;

                // The prefix goes through the same sanitiser as keys, so
                // it can never be used to step outside this folder.
                string search = string.IsNullOrEmpty(prefix)
                    ? ""
                    : SanitizeKey(prefix);

                // The sanitised prefix still passes "*" and "?" through as '_', so the search
                // pattern only ever carries the trailing wildcard.
                foreach (string file in System.IO.Directory.GetFiles(
                    _folder, search + "*" + DataExtension))
                {
                    // Returns file names, which are the sanitised form; a key altered by
                    // sanitising comes back in its rewritten form.
                    result.Add(System.IO.Path.GetFileNameWithoutExtension(file));
                }
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.LogError("[Core] Failed listing keys in '" + _folder + "': " + ex.Message);
            }
            return result;
        }

    }
}
