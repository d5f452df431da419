/*
 * Holds the result of a file check for one project and reuses it for a short time. Each snapshot
 * sits in a lock-guarded dictionary keyed by project id, so a new Store replaces the old entry.
 * TryGetFresh hands a snapshot back only if several checks pass: no resumable job, the same
 * normalized folder, an age within the TTL, and, when exe64 is given, the executable exists and
 * its size matches the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Linq;

using PrineTo.Models;

namespace PrineTo.Services
{
    public sealed class ProjectCheckSnapshot
    {
        public string ProjectId { get; }
        public string GameDirectory { get; }
        public FileManifestResponse Manifest { get; }
        public List<string> PendingUpdates { get; }
        public string StatusText { get; }
        public string MessageText { get; }
        public string UpdateButtonText { get; }
        public DateTime VerifiedAtUtc { get; }
        /// <summary>
        /// A null pendingUpdates becomes an empty list, so such a snapshot counts as ready to play.
        /// </summary>
        public bool ReadyToPlay { get { return PendingUpdates.Count == 0; } }

        public ProjectCheckSnapshot(
            string projectId,
            string gameDirectory,
            FileManifestResponse manifest,
            IEnumerable<string> pendingUpdates,
            string statusText,
            string messageText,
            string updateButtonText,
            DateTime verifiedAtUtc)
        {
            ProjectId = projectId ?? "";
            // The same NormalizeDirectory form is used in TryGetFresh, so "C:\Games\X\" stored
            // here equals "C:\Games\X" passed there.
            GameDirectory = ProjectCheckCache.NormalizeDirectory(gameDirectory);
            // Manifest must not be null because TryGetFresh reads Manifest.Files without a null
            // check on Manifest.
            Manifest = manifest ?? throw new ArgumentNullException("manifest");
            PendingUpdates = pendingUpdates != null ? new List<string>(pendingUpdates) : new List<string>();
            StatusText = statusText ?? "";
            MessageText = messageText ?? "";
            UpdateButtonText = updateButtonText ?? "ОБНОВИТЬ";
            VerifiedAtUtc = verifiedAtUtc;
        }
    }

    /// <summary>
    /// Кэширует проверку конкретной выбранной сборки на короткое время.
    /// Возврат в лаунчер или повторный выбор проекта не запускают повторный
    /// обход всех файлов. Смена папки или незавершённая загрузка запись не используют.
    /// </summary>
    public sealed class ProjectCheckCache
    {
        public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(15);

        private readonly object _lock = new object();
        /// <summary>
        /// Project ids are compared ignoring case, so "Elvezo" and "elvezo" share one entry.
        /// </summary>
        private readonly Dictionary<string, ProjectCheckSnapshot> _entries =
            new Dictionary<string, ProjectCheckSnapshot>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gives the full path without trailing separators: "C:\Games\Elvezo\" becomes
        /// "C:\Games\Elvezo". A path GetFullPath rejects falls back to the trimmed text.
        /// </summary>
        public static string NormalizeDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            try { return Path.GetFullPath(path).TrimEnd('\\', '/'); }
            catch { return path.Trim().TrimEnd('\\', '/'); }
        }

        public void Store(ProjectCheckSnapshot snapshot)
        {
            // A snapshot with no id or folder is dropped quietly, since it could never be matched
            // later.
            if (snapshot == null || string.IsNullOrEmpty(snapshot.ProjectId) ||
                string.IsNullOrEmpty(snapshot.GameDirectory))
                return;
            lock (_lock) { _entries[snapshot.ProjectId] = snapshot; }
        }

        public void Invalidate(string projectId)
        {
            if (string.IsNullOrWhiteSpace(projectId)) return;
            lock (_lock) { _entries.Remove(projectId); }
        }

        public void Clear()
        {
            lock (_lock) { _entries.Clear(); }
        }

        /// <summary>
        /// Returns null whenever the snapshot cannot be reused, which tells the caller to run a
        /// full check. utcNow and ttl replace the current UTC time and DefaultTtl when given.
        /// </summary>
        public ProjectCheckSnapshot TryGetFresh(
            string projectId,
            string gameDirectory,
            string exe64,
            bool hasResumableJob,
            DateTime? utcNow = null,
            TimeSpan? ttl = null)
        {
            // A resumable job means the files are incomplete, so a cached result never applies.
            if (string.IsNullOrWhiteSpace(projectId) ||
                string.IsNullOrWhiteSpace(gameDirectory) || hasResumableJob)
                return null;
            string dir = NormalizeDirectory(gameDirectory);
            if (dir.Length == 0 || !Directory.Exists(dir)) return null;

            ProjectCheckSnapshot cached;
            lock (_lock)
            {
                // The lock covers only the lookup; the checks below read the snapshot outside it.
                if (!_entries.TryGetValue(projectId, out cached) || cached == null)
                    return null;
            }
            if (!string.Equals(cached.GameDirectory, dir, StringComparison.OrdinalIgnoreCase))
                return null;

            DateTime now = utcNow ?? DateTime.UtcNow;
            TimeSpan allowed = ttl ?? DefaultTtl;
            // For example, verified at 10:00 and now 10:16 gives an age of 16 minutes, which is
            // over the 15-minute default, so the result is null. A negative age, meaning a
            // timestamp in the future, is rejected as well.
            TimeSpan age = now - cached.VerifiedAtUtc;
            if (age < TimeSpan.Zero || age > allowed)
                return null;

            // Дополнительно проверяем исполняемый файл. Это остаётся
            // кешем, но защищает от ручного удаления клиента вне лаунчера.
            if (!string.IsNullOrWhiteSpace(exe64))
            {
                string exePath = Path.Combine(dir, exe64);
                if (!File.Exists(exePath)) return null;
                // The size is compared only for a ready snapshot whose manifest lists files.
                // Separators are unified so that "Bin\a.exe" matches "Bin/a.exe".
                if (cached.ReadyToPlay && cached.Manifest.Files != null)
                {
                    FileEntry exeEntry = cached.Manifest.Files.FirstOrDefault(f => f != null &&
                        string.Equals(f.Path.Replace('\\', '/'), exe64.Replace('\\', '/'),
                            StringComparison.OrdinalIgnoreCase));
                    // If there is no entry or its size is 0, the existence check alone is enough.
                    if (exeEntry != null && exeEntry.Size > 0)
                    {
                        try
                        {
                            // An I/O error while reading the length also makes the cache entry
                            // unusable.
                            if (new FileInfo(exePath).Length != exeEntry.Size) return null;
                        }
                        catch { return null; }
                    }
                }
            }
            return cached;
        }
    }
}
