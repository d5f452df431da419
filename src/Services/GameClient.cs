using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PrineTo.Models;

namespace PrineTo.Services
{
    /// <summary>
    /// Клиент игры выбранного проекта: профиль, проверки путей перед записью и удалением,
    /// запущенные процессы игры и набор файлов 64-битного клиента.
    ///
    /// Пути из списков файлов — чужой ввод: всё, что пишет или удаляет файлы в папке игры,
    /// сначала проверяет путь здесь (относительный, внутри папки, не за ссылкой).
    /// </summary>
    public static class GameClient
    {
        private static volatile ProjectProfile _profile = ProjectRegistry.Elvezo;

        /// <summary>
        /// Фоновый код читает профиль ещё до выбора проекта, поэтому по умолчанию — Elvezo.
        /// </summary>
        public static ProjectProfile Profile
        {
            get { return _profile; }
            // Null is ignored, so Profile is never null.
            set { if (value != null) _profile = value; }
        }

        public static string Exe64 { get { return Profile.Exe64; } }

        #region Пути

        private static readonly char[] Separators = { '\\', '/' };

        /// <summary>
        /// Characters Windows refuses in a file name, besides the separators and control
        /// characters. The list is fixed so the check gives the same answer on every OS.
        /// </summary>
        private static readonly char[] BadNameChars = { ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>
        /// Относительный путь внутрь папки игры: без корня, диска, UNC, «:» и «..».
        /// Принимает «/» и «\», сегменты «.» и пустые («./Data//enUS/realmlist.wtf»).
        /// </summary>
        public static bool IsSafeRelativePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // A leading separator is a rooted path, and two of them are a UNC path.
            if (path[0] == '\\' || path[0] == '/') return false;
            foreach (char c in path)
                if (c < 32 || Array.IndexOf(BadNameChars, c) >= 0) return false;
            try { if (Path.IsPathRooted(path)) return false; }
            catch { return false; }
            // At least one segment must name something, so "." or "./" alone is refused.
            bool named = false;
            foreach (string segment in path.Split(Separators))
            {
                string s = segment.Trim();
                // Windows drops trailing dots, so "..." and ". ." style segments are refused
                // together with "..".
                if (s.Length >= 2 && s.Trim('.', ' ').Length == 0) return false;
                if (s.Length > 0 && s != ".") named = true;
            }
            return named;
        }

        /// <summary>
        /// Существующая ссылка (symlink, junction). Отсутствующий путь — не ссылка.
        /// </summary>
        public static bool IsReparsePoint(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
            // Атрибуты не прочитались (нет доступа и т.п.) — считаем ссылкой и не трогаем.
            catch { return true; }
        }

        /// <summary>
        /// Сам путь или одна из папок между root и ним — ссылка. Сам root не проверяется
        /// (папку игры игрок может держать за junction). Путь вне root — тоже true.
        /// </summary>
        public static bool IsBehindReparsePoint(string root, string path)
        {
            string r, p;
            try
            {
                r = Path.GetFullPath(root).TrimEnd(Separators);
                p = Path.GetFullPath(path).TrimEnd(Separators);
            }
            catch { return true; }
            while (!string.Equals(p, r, StringComparison.OrdinalIgnoreCase))
            {
                // Walking past the top of the drive without meeting root means the path is not
                // under it.
                if (p.Length <= r.Length) return true;
                if (IsReparsePoint(p)) return true;
                p = Path.GetDirectoryName(p);
                if (p == null) return true;
                p = p.TrimEnd(Separators);
            }
            return false;
        }

        /// <summary>
        /// Полные пути без учёта регистра; строго: сам root — не «внутри».
        /// Например, root «D:\Game», путь «D:\Game\Data\x.mpq» — true, «D:\Game» и «D:\Gamer\x» — false.
        /// </summary>
        public static bool IsInsideDirectory(string root, string path)
        {
            try
            {
                string r = Path.GetFullPath(root).TrimEnd(Separators);
                string p = Path.GetFullPath(path).TrimEnd(Separators);
                if (p.Length <= r.Length + 1) return false;
                // The next character must be a separator, so "D:\Gamer" is not inside "D:\Game".
                // A drive root trims to "C:" (or "" on Unix), which this also covers.
                return p.StartsWith(r, StringComparison.OrdinalIgnoreCase)
                    && (p[r.Length] == '\\' || p[r.Length] == '/');
            }
            catch { return false; }
        }

        /// <summary>
        /// Данные игрока, которые очистка не трогает никогда: первая папка пути —
        /// из <c>DownloadService.NeverCleanTop</c> (WTF, Interface, Screenshots…).
        /// </summary>
        public static bool IsProtectedPath(string rel)
        {
            // DedupKey drops "." and empty segments, so ".\WTF\x" and "WTF//x" both start with WTF.
            string first = TextManifestParser.DedupKey(rel).Split('/')[0];
            return IsUserPreservedTopFolder(first);
        }

        /// <summary>
        /// То же плюс файлы, которые пишет сам лаунчер: Data\&lt;локаль&gt;\realmlist.wtf у проекта,
        /// который пишет realmlist (иначе каждая проверка удаляла бы его), и файлы самого
        /// лаунчера, если он лежит в папке игры.
        /// </summary>
        public static bool IsProtectedPath(string rel, ProjectProfile profile, string gameDir)
        {
            if (IsProtectedPath(rel)) return true;
            if (OwnRealmManifestSource.IsConnectionPath(profile ?? Profile, rel)) return true;
            string path = rel ?? "";
            string name = path.Substring(path.LastIndexOfAny(Separators) + 1);
            return IsLauncherOwnFile(name) && IsCurrentLauncherInside(gameDir);
        }

        /// <summary>
        /// Папка верхнего уровня с данными игрока. Список держит DownloadService.NeverCleanTop;
        /// для одного безопасного имени IsCleanDirAllowed отказывает только по этому списку.
        /// </summary>
        public static bool IsUserPreservedTopFolder(string name)
        {
            string n = (name ?? "").Trim();
            if (n.Length == 0 || n == "." || n.IndexOfAny(Separators) >= 0 || !IsSafeRelativePath(n)) return false;
            return !DownloadService.IsCleanDirAllowed(n);
        }

        /// <summary>
        /// Корень диска, системная папка или папка профиля: чистить «лишнее» там нельзя.
        /// Пустой или неверный путь — тоже небезопасен.
        /// </summary>
        public static bool IsUnsafeCleanupRoot(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return true;
            string full;
            try
            {
                full = Path.GetFullPath(dir).TrimEnd(Separators);
                string root = (Path.GetPathRoot(full) ?? "").TrimEnd(Separators);
                if (full.Length <= root.Length) return true;
            }
            catch { return true; }
            // Only the folders themselves are refused. A game inside them, such as
            // "C:\Program Files\Elvezo", is fine.
            foreach (Environment.SpecialFolder folder in UnsafeFolders)
            {
                string special;
                try { special = Environment.GetFolderPath(folder); }
                catch { continue; }
                if (string.IsNullOrEmpty(special)) continue;
                if (string.Equals(full, special.TrimEnd(Separators), StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static readonly Environment.SpecialFolder[] UnsafeFolders =
        {
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.System,
            Environment.SpecialFolder.SystemX86,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolder.Desktop,
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData
        };

        /// <summary>
        /// Files the launcher ships (the set UpdateRecovery.Stage copies) plus Velopack's
        /// Update.exe, which sits one level above the app folder.
        /// </summary>
        private static readonly string[] LauncherFiles =
        {
            "ZalraZo.exe", "ZalraZo.exe.config", "Velopack.dll", "Newtonsoft.Json.dll",
            "Ookii.Dialogs.Wpf.dll", "velletor-verify.exe", "Update.exe"
        };

        /// <summary>
        /// Имя файла (без папки) — один из файлов самого лаунчера.
        /// </summary>
        public static bool IsLauncherOwnFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return false;
            foreach (string own in LauncherFiles)
                if (string.Equals(fileName, own, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Запущенный лаунчер лежит в root или внутри неё (игрок выбрал для игры папку лаунчера).
        /// </summary>
        public static bool IsCurrentLauncherInside(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) return false;
            try
            {
                string self = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Separators);
                string r = Path.GetFullPath(root).TrimEnd(Separators);
                return string.Equals(self, r, StringComparison.OrdinalIgnoreCase) || IsInsideDirectory(root, self);
            }
            catch { return false; }
        }

        #endregion

        #region Процессы

        /// <summary>
        /// Игра текущего проекта (любой из его процессов) запущена из dir; null — из любой папки.
        /// </summary>
        public static bool IsGameRunning(string dirOrNull)
        {
            return IsProjectGameRunning(Profile.ProcessNames, dirOrNull);
        }

        /// <summary>
        /// 64-битный клиент текущего проекта запущен из dir.
        /// </summary>
        public static bool IsClientRunning(string dir)
        {
            List<Process> found = GetRunningClientProcesses(dir);
            foreach (Process p in found)
            {
                try { p.Dispose(); }
                catch { }
            }
            return found.Count > 0;
        }

        /// <summary>
        /// Процессы 64-битного клиента (Exe64) из dir. Их освобождает вызывающий.
        /// </summary>
        public static List<Process> GetRunningClientProcesses(string dir)
        {
            return FindProcesses(new[] { Profile.Process64 }, dir, false);
        }

        /// <summary>
        /// Запущен ли из dir (null — из любой папки) хоть один из процессов проекта.
        /// </summary>
        public static bool IsProjectGameRunning(string[] processNames, string dir)
        {
            return FindProcesses(processNames, dir, true).Count > 0;
        }

        /// <summary>
        /// A process whose image path cannot be read counts as running from dir: it cannot be
        /// shown to be elsewhere. With stopAtFirst the scan ends at the first match and every
        /// Process object is disposed here.
        /// </summary>
        private static List<Process> FindProcesses(string[] processNames, string dir, bool stopAtFirst)
        {
            var found = new List<Process>();
            if (processNames == null) return found;
            var seen = new HashSet<int>();
            foreach (string name in processNames)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                Process[] processes;
                try { processes = Process.GetProcessesByName(name.Trim()); }
                catch { continue; }
                foreach (Process p in processes)
                {
                    bool keep = false;
                    if (!(stopAtFirst && found.Count > 0) && seen.Add(p.Id))
                    {
                        string image = dir == null ? null : ImagePath(p);
                        keep = dir == null || image == null || IsInsideDirectory(dir, image);
                    }
                    if (keep) found.Add(p);
                    else
                    {
                        try { p.Dispose(); }
                        catch { }
                    }
                }
            }
            if (stopAtFirst)
            {
                foreach (Process p in found)
                {
                    try { p.Dispose(); }
                    catch { }
                }
            }
            return found;
        }

        /// <summary>Full path of the process image, or null when it cannot be read.</summary>
        private static string ImagePath(Process p)
        {
            try { return p.MainModule?.FileName; }
            catch { return null; }
        }

        #endregion

        #region 64-битный клиент

        /// <summary>
        /// План докачки 64-битного клиента: чего нет на сервере, что скачать и сколько байт.
        /// </summary>
        public sealed class Fetch64Plan
        {
            /// <summary>
            /// Nothing to download and nothing missing from the server list.
            /// </summary>
            public bool Ready { get; internal set; }
            public List<string> NotOnServer { get; } = new List<string>();
            public IEnumerable<FileEntry> ToDownload { get; internal set; } = Enumerable.Empty<FileEntry>();
            public long Bytes { get; internal set; }
        }

        /// <summary>
        /// Пути 64-битного клиента: Required64 всегда, Required64IfListed — если они есть в списке,
        /// и архивы Archive64Prefix…Archive64Extension из списка. Без списка — только Required64.
        /// Paths are compared through DedupKey, ignoring case.
        /// </summary>
        private static List<string> Paths64(FileManifestResponse manifest, Dictionary<string, FileEntry> listed)
        {
            ProjectProfile p = Profile;
            var paths = new List<string>();
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rel in p.Required64 ?? Array.Empty<string>())
                if (!string.IsNullOrEmpty(rel) && keys.Add(TextManifestParser.DedupKey(rel))) paths.Add(rel);
            if (manifest == null) return paths;
            foreach (string rel in p.Required64IfListed ?? Array.Empty<string>())
                if (!string.IsNullOrEmpty(rel) && listed.ContainsKey(TextManifestParser.DedupKey(rel))
                    && keys.Add(TextManifestParser.DedupKey(rel))) paths.Add(rel);
            if (!string.IsNullOrEmpty(p.Archive64Prefix))
            {
                // A null extension accepts any file under the prefix.
                foreach (var item in listed)
                    if (item.Key.StartsWith(p.Archive64Prefix, StringComparison.OrdinalIgnoreCase)
                        && (string.IsNullOrEmpty(p.Archive64Extension) || item.Key.EndsWith(p.Archive64Extension, StringComparison.OrdinalIgnoreCase))
                        && keys.Add(item.Key)) paths.Add(item.Value.Path);
            }
            return paths;
        }

        /// <summary>
        /// Entries of the list by DedupKey. The first entry wins, as in the parser.
        /// </summary>
        private static Dictionary<string, FileEntry> Listed(FileManifestResponse manifest)
        {
            var listed = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
            if (manifest?.Files == null) return listed;
            foreach (FileEntry f in manifest.Files)
            {
                if (f == null || !IsSafeRelativePath(f.Path)) continue;
                string key = TextManifestParser.DedupKey(f.Path);
                if (!listed.ContainsKey(key)) listed.Add(key, f);
            }
            return listed;
        }

        private static string LocalPath(string dir, string rel)
        {
            if (string.IsNullOrWhiteSpace(dir) || !IsSafeRelativePath(rel)) return null;
            return Path.Combine(dir, rel);
        }

        /// <summary>
        /// Файлы 64-битного клиента, которых нет в папке игры. manifestOrNull — последний список
        /// с сервера или null (тогда проверяется только Required64).
        /// </summary>
        public static IReadOnlyList<string> MissingFor64(string dir, FileManifestResponse manifestOrNull)
        {
            var missing = new List<string>();
            foreach (string rel in Paths64(manifestOrNull, Listed(manifestOrNull)))
            {
                string local = LocalPath(dir, rel);
                if (local == null || !File.Exists(local)) missing.Add(rel);
            }
            return missing;
        }

        /// <summary>
        /// Что докачать перед запуском. Только наличие и размер — без хэшей, план строится в UI-потоке.
        /// Отсутствующий файл, которого нет и в списке сервера, попадает в NotOnServer.
        /// </summary>
        public static Fetch64Plan PlanFetch64(FileManifestResponse manifest, string dir)
        {
            var plan = new Fetch64Plan();
            Dictionary<string, FileEntry> listed = Listed(manifest);
            var download = new List<FileEntry>();
            foreach (string rel in Paths64(manifest, listed))
            {
                string local = LocalPath(dir, rel);
                bool exists = local != null && File.Exists(local);
                FileEntry entry;
                if (!listed.TryGetValue(TextManifestParser.DedupKey(rel), out entry))
                {
                    if (!exists) plan.NotOnServer.Add(rel);
                    continue;
                }
                // Size 0 in the list disables the size check, as in GetUpdatedFilesFromManifest.
                if (!exists || (entry.Size > 0 && new FileInfo(local).Length != entry.Size))
                {
                    download.Add(entry);
                    plan.Bytes += Math.Max(0L, entry.Size);
                }
            }
            plan.ToDownload = download;
            plan.Ready = plan.NotOnServer.Count == 0 && download.Count == 0;
            return plan;
        }

        /// <summary>
        /// Проверка 64-битного клиента после докачки: отсутствующие файлы и файлы, не совпавшие
        /// со списком (размер, MD5 или SHA-256 — как у обычной проверки, заново, без кэша хэшей).
        /// </summary>
        public static List<string> Verify64(FileManifestResponse manifest, string dir)
        {
            var bad = new List<string>(MissingFor64(dir, manifest));
            Dictionary<string, FileEntry> listed = Listed(manifest);
            var entries = new List<FileEntry>();
            foreach (string rel in Paths64(manifest, listed))
            {
                FileEntry entry;
                if (listed.TryGetValue(TextManifestParser.DedupKey(rel), out entry)) entries.Add(entry);
            }
            if (entries.Count == 0 || string.IsNullOrWhiteSpace(dir)) return bad;
            // InstallBaseUrl marks a signed catalog, which switches the check to SHA-256.
            var only64 = new FileManifestResponse { Files = entries, InstallBaseUrl = manifest.InstallBaseUrl };
            foreach (string rel in DownloadService.GetUpdatedFilesFromManifest(only64, dir, force: true))
                if (!bad.Exists(b => string.Equals(TextManifestParser.DedupKey(b), TextManifestParser.DedupKey(rel), StringComparison.OrdinalIgnoreCase)))
                    bad.Add(rel);
            return bad;
        }

        #endregion
    }
}
