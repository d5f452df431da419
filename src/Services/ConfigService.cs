/*
 * Manages the launcher's settings file and per-project cache and version files inside the data
 * directory resolved by AppPaths, and holds product constants. LoadSettings reads
 * launcher_settings.json and normalizes it, falling back to a fresh LauncherSettings. SaveSettings
 * writes a temporary file and then replaces the real one. Cache and version files are keyed by a
 * trimmed, lowercased project id. Most I/O failures are logged or swallowed, so callers get null,
 * 0 or default settings instead of exceptions.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using PrineTo.Models;

namespace PrineTo.Services
{
    public class ConfigService
    {
        private const string SETTINGS_FILE = "launcher_settings.json";

        public const string LAUNCHER_AUTHOR = "@Evlevex";
        public const string PRODUCT_BRAND   = "Velletor";
        public const string PRODUCT_NAME    = "ZalraZo";

        // The Launcher limits itself to starting the two client entry points.
        public const string GAME_EXE        = "valor.exe";
        public const string GAME_EXE_64     = "Valor64.exe";

        /// <summary>
        /// This is stored exactly as passed in; settings and caches go to DataDirectory instead.
        /// </summary>
        public string LauncherDirectory { get; }
        /// <summary>
        /// Где лежат настройки/логи/кэш. Обычно это не LauncherDirectory, а
        /// %LocalAppData% — после перехода на Velopack лаунчер живёт в
        /// <c>current\</c> и переустанавливается обновлением; данные рядом
        /// с exe там гонялись бы с эти обновлением и чистились при снапшоте.
        /// </summary>
        public string DataDirectory { get; }

        /// <summary>
        /// Пытался ли файл настроек существовать до загрузки. Отдельно от
        /// LoadSettings: тот может вернуть дефолтный набор и при живом файле,
        /// если он битый — а первый запуск обязан быть заметен в логе.
        /// </summary>
        public bool SettingsFileExisted { get; private set; }

        /// <summary>
        /// A failure to create the data directory is ignored here. SaveSettings creates it again
        /// before writing, while the cache writers do not.
        /// </summary>
        public ConfigService(string launcherDirectory, bool createDataDir = true)
        {
            LauncherDirectory = launcherDirectory;
            DataDirectory     = AppPaths.DataDirectory;
            if (createDataDir && !Directory.Exists(DataDirectory))
            {
                try { Directory.CreateDirectory(DataDirectory); }
                catch (Exception) { }
            }
        }

        // --- Настройки ---
        public LauncherSettings LoadSettings()
        {
            // This is reset on every call so the flag reflects only the latest load.
            SettingsFileExisted = false;
            try
            {
                string path = Path.Combine(DataDirectory, SETTINGS_FILE);
                if (File.Exists(path))
                {
                    // The flag is set before parsing, so a corrupt file that falls back to
                    // defaults is still reported as existing.
                    SettingsFileExisted = true;
                    string json = File.ReadAllText(path);
                    var loaded = JsonConvert.DeserializeObject<LauncherSettings>(json);
                    if (loaded != null)
                    {
                        Normalize(loaded);
                        // Migration only changes the in-memory object; nothing is written back
                        // here, so the caller must save to keep it.
                        if (loaded.MigrateLegacy("elvezo"))
                            FileLogger.Info("Настройки: прежняя папка игры перенесена в проект Elvezo");
                        return loaded;
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("LoadSettings", ex);
            }
            // This is reached when the file is missing, deserializes to null (for example a
            // literal null), or reading or parsing throws.
            return new LauncherSettings();
        }

        /// <summary>
        /// JSON deserialization builds the dictionary with the default case-sensitive comparer, so
        /// it is rebuilt case-insensitively. Keys differing only by case, such as "Arena" and
        /// "arena", make the copy throw, and LoadSettings then returns defaults.
        /// </summary>
        private static void Normalize(LauncherSettings s)
        {
            if (s.Projects == null)
                s.Projects = new System.Collections.Generic.Dictionary<string, ProjectSettings>(
                    StringComparer.OrdinalIgnoreCase);
            else if (!ReferenceEquals(s.Projects.Comparer, StringComparer.OrdinalIgnoreCase))
                s.Projects = new System.Collections.Generic.Dictionary<string, ProjectSettings>(
                    s.Projects, StringComparer.OrdinalIgnoreCase);

            // The keys are copied first because assigning into the dictionary while enumerating
            // its Keys would invalidate the enumerator.
            foreach (string key in new System.Collections.Generic.List<string>(s.Projects.Keys))
            {
                // Null entries become empty ProjectSettings, and null strings become empty, so
                // later code can read them without null checks.
                ProjectSettings p = s.Projects[key] ?? new ProjectSettings();
                if (p.GamePath == null) p.GamePath = "";
                if (p.Last64LaunchUtc == null) p.Last64LaunchUtc = "";
                if (p.Realmlist == null) p.Realmlist = "";
                s.Projects[key] = p;
            }
            if (s.SelectedProject == null) s.SelectedProject = "";
        }

        public void SaveSettings(LauncherSettings settings)
        {
            try
            {
                Directory.CreateDirectory(DataDirectory);
                string path = Path.Combine(DataDirectory, SETTINGS_FILE);
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(settings, Formatting.Indented));
                // The full JSON goes to the .tmp file first, and only then is it moved over the
                // real file.
                Download.NativeFile.MoveReplace(tmp, path);
                FileLogger.Info("Настройки сохранены: " + path);
            }
            catch (Exception ex)
            {
                FileLogger.Error("SaveSettings", ex);
            }
        }

        // --- Версионирование (локальный кэш на проект) ---
        private static string Safe(string projectId)
        {
            // For example, " Arena " becomes "arena", giving config_cache_arena.json and
            // version_arena.txt; a blank id maps to "default".
            return string.IsNullOrWhiteSpace(projectId)
                ? "default" : projectId.Trim().ToLowerInvariant();
        }

        public void SaveConfigCache(LauncherConfigResponse config, string projectId)
        {
            try
            {
                string json = JsonConvert.SerializeObject(config, Formatting.Indented);
                File.WriteAllText(Path.Combine(DataDirectory, "config_cache_" + Safe(projectId) + ".json"), json);
            }
            catch (Exception ex)
            {
                FileLogger.Error("SaveConfigCache", ex);
            }
        }

        /// <summary>
        /// This returns null when the file is missing or unreadable; parse errors are not logged.
        /// </summary>
        public LauncherConfigResponse LoadConfigCache(string projectId)
        {
            try
            {
                string path = Path.Combine(DataDirectory, "config_cache_" + Safe(projectId) + ".json");
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<LauncherConfigResponse>(File.ReadAllText(path));
            }
            catch { }
            return null;
        }

        /// <summary>
        /// For example, a file containing "12\n" yields 12. A missing file, non-numeric text or a
        /// read error yields 0.
        /// </summary>
        public int LoadLocalVersion(string projectId)
        {
            try
            {
                string path = Path.Combine(DataDirectory, "version_" + Safe(projectId) + ".txt");
                if (File.Exists(path))
                    return int.Parse(File.ReadAllText(path).Trim());
            }
            catch { }
            return 0;
        }

        public void SaveLocalVersion(int version, string projectId)
        {
            try
            {
                File.WriteAllText(Path.Combine(DataDirectory, "version_" + Safe(projectId) + ".txt"), version.ToString());
            }
            catch (Exception ex)
            {
                FileLogger.Error("SaveLocalVersion", ex);
            }
        }

        /// <summary>
        /// This always returns false, whatever remote version is passed.
        /// </summary>
        public bool IsLauncherUpdateAvailable(string remoteVersion)
        {
            // Launcher self-updating through this check is disabled.
            return false;
        }

        public static readonly string LAUNCHER_VERSION = typeof(ConfigService).Assembly.GetName().Version.ToString(3);
    }
}
