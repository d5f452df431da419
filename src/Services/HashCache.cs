/*
 * Caches MD5 strings per relative file path. An entry counts only while the file's size and
 * last-write time, in UTC ticks, match what was recorded. One JSON file, hash_cache.json, holds
 * separate maps for several game directories, keyed by the normalized directory path, and each
 * instance loads and rewrites only its own map. Save merges into the file's current contents,
 * writes a write-through .tmp, turns the old file into .bak and moves the .tmp into place; loading
 * falls back to .bak when the main file is missing or unreadable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using PrineTo.Services.Download;

namespace PrineTo.Services
{
    public class HashCache
    {
        private class Entry
        {
            public long Size { get; set; }
            public long Mtime { get; set; }
            public string Md5 { get; set; } = "";
        }

        private readonly string _file;
        private readonly string _gameDir;
        private Dictionary<string, Entry> _map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();
        private bool _dirty;
        private static readonly object SaveLock = new object();

        public HashCache(string dataDirectory, string gameDirectory, bool fresh = false)
        {
            _file = Path.Combine(dataDirectory, "hash_cache.json");
            // Trailing slashes are trimmed and the path lowercased, so "C:\Game\" and "c:\game"
            // share one map; a null directory becomes the empty key.
            _gameDir = (gameDirectory ?? "").TrimEnd('\\', '/').ToLowerInvariant();

            // A fresh cache starts empty and dirty, so the next Save replaces this directory's
            // stored map with only the new entries.
            if (fresh) { _dirty = true; return; }

            try
            {
                bool mainExisted;
                var root = LoadRoot(_file, out mainExisted);
                // The loaded map is copied so that lookups ignore case; a load failure is logged
                // and leaves the map empty.
                if (root != null && root.TryGetValue(_gameDir, out Dictionary<string, Entry> m) && m != null)
                    _map = new Dictionary<string, Entry>(m, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                FileLogger.Error("HashCache load", ex);
            }
        }

        private static Dictionary<string, Dictionary<string, Entry>> ReadRoot(string path)
        {
            if (!File.Exists(path)) return null;
            return JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Entry>>>(
                File.ReadAllText(path));
        }

        /// <summary>Основной файл, а если он побился — его .bak.</summary>
        private static Dictionary<string, Dictionary<string, Entry>> LoadRoot(string file, out bool mainOk)
        {
            // mainOk becomes true only when the main file exists and parses to a non-null map;
            // Save uses it to decide whether there is a file to keep as .bak.
            mainOk = false;
            try
            {
                var root = ReadRoot(file);
                if (root != null) { mainOk = true; return root; }
            }
            catch (Exception ex)
            {
                FileLogger.Warn("Кэш хешей повреждён (" + ex.Message + ") — берём резервную копию");
            }
            try
            {
                var backup = ReadRoot(file + ".bak");
                if (backup != null)
                    FileLogger.Info("Кэш хешей: прочитана резервная копия " + Path.GetFileName(file) + ".bak");
                return backup;
            }
            catch (Exception ex)
            {
                FileLogger.Warn("Резервная копия кэша хешей тоже не читается: " + ex.Message);
            }
            return null;
        }

        public string Get(string relPath, FileInfo fi)
        {
            lock (_lock)
            {
                // Any change in size or last-write time misses and returns null, so the caller
                // recomputes the hash.
                if (_map.TryGetValue(relPath, out Entry e) && e.Size == fi.Length && e.Mtime == fi.LastWriteTimeUtc.Ticks)
                    return e.Md5;
            }
            return null;
        }

        public void Put(string relPath, FileInfo fi, string md5)
        {
            // Null or empty hashes are never stored.
            if (string.IsNullOrEmpty(md5)) return;
            lock (_lock)
            {
                _map[relPath] = new Entry { Size = fi.Length, Mtime = fi.LastWriteTimeUtc.Ticks, Md5 = md5 };
                _dirty = true;
            }
        }

        public void Save()
        {
            // The static SaveLock serializes saves from all instances in the process, so each
            // reload, merge and write starts from the previous save's result; _lock keeps Put out
            // during serialization.
            lock (SaveLock)
            lock (_lock)
            {
                if (!_dirty) return;
                try
                {
                    bool mainExisted;
                    // Reloading keeps maps that other game directories wrote; this directory's
                    // entry is then replaced whole.
                    var root = LoadRoot(_file, out mainExisted) ?? new Dictionary<string, Dictionary<string, Entry>>();
                    root[_gameDir] = _map;
                    string tmp = _file + ".tmp";
                    string bak = _file + ".bak";
                    // WriteThrough: байты на диск сразу.
                    var bytes = new System.Text.UTF8Encoding(false).GetBytes(
                        JsonConvert.SerializeObject(root));
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096,
                                                   FileOptions.WriteThrough))
                    {
                        fs.Write(bytes, 0, bytes.Length);
                        fs.Flush(true);
                    }
                    // Прежний целый файл становится резервной копией отдельным переименованием.
                    if (mainExisted)
                    {
                        try { NativeFile.MoveReplace(_file, bak); }
                        catch (Exception exBak)
                        {
                            // Копия — страховка, а не основа: срыв ее обновления не дает
                            // сбросить запись кэша, но и о нем узнает лог расследования.
                            FileLogger.Warn("Кэш хешей: резервная копия не обновлена: " + exBak.Message);
                        }
                    }
                    // _dirty is cleared only after the final move succeeds, so any earlier failure
                    // leaves the next Save to try again.
                    NativeFile.MoveReplace(tmp, _file);
                    _dirty = false;
                }
                catch (Exception ex)
                {
                    FileLogger.Error("HashCache save", ex);
                }
            }
        }
    }
}
