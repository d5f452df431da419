/*
 * Keeps one small JSON marker per project in AppPaths.DataDirectory that records an unfinished
 * download job. Write stamps the project id into the data and saves it through a temporary file.
 * Read returns null for anything missing or unreadable. MarkUserCancelled chains Read, a SameDir
 * check on the game folder, and Write.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace PrineTo.Services.Download
{
    /// <summary>
    /// Отметка о незавершённой загрузке. Для каждого проекта хранится в отдельном файле.
    /// </summary>
    static class JobMarker
    {
        public static string FileNameFor(string projectId)
        {
            // Empty or whitespace ids share the name "default". Other ids are trimmed and
            // lower-cased, so " Main/A " and "main/a" both map to download_job_main_a.json.
            var p = string.IsNullOrWhiteSpace(projectId) ? "default" : projectId.Trim().ToLowerInvariant();
            foreach (var c in Path.GetInvalidFileNameChars())
                p = p.Replace(c, '_');
            return "download_job_" + p + ".json";
        }

        public static string PathFor(string projectId) => Path.Combine(AppPaths.DataDirectory, FileNameFor(projectId));

        public static void Write(string projectId, JobMarkerData data)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                var p = PathFor(projectId);
                var tmp = p + ".tmp";
                // Overwrites the caller's Project with the raw id, not the normalised file-name
                // form. The JSON is fully written to a .tmp sibling before it is moved over the
                // real name, and any failure is only logged, never thrown.
                data.Project = projectId ?? "";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(data, Formatting.Indented), new UTF8Encoding(false));
                NativeFile.MoveReplace(tmp, p);
            }
            catch (Exception ex) { FileLogger.Warn("Отметка загрузки не записана: " + ex.Message); }
        }

        public static JobMarkerData Read(string projectId)
        {
            try
            {
                var p = PathFor(projectId);
                if (!File.Exists(p)) return null;
                // A missing file, unparsable JSON and an I/O error all come back as null, so
                // callers cannot tell them apart.
                return JsonConvert.DeserializeObject<JobMarkerData>(File.ReadAllText(p, Encoding.UTF8));
            }
            catch { return null; }
        }

        public static void Delete(string projectId) => PartialState.DeleteQuiet(PathFor(projectId));

        /// <summary>
        /// Помечает отметку как отменённую пользователем, если она относится к той же папке игры.
        /// </summary>
        public static void MarkUserCancelled(string projectId, string gameDir)
        {
            var m = Read(projectId);
            // Does nothing when there is no marker, it is already cancelled, it has no GameDir, or
            // it belongs to another folder.
            if (m == null || m.UserCancelled || string.IsNullOrEmpty(m.GameDir) || !SameDir(m.GameDir, gameDir)) return;
            m.UserCancelled = true;
            Write(projectId, m);
        }

        public static bool SameDir(string a, string b)
        {
            try
            {
                // Compares full paths with trailing slashes dropped and case ignored, so
                // C:\Games\X\ equals c:\games\x. A path that GetFullPath rejects, or a null,
                // counts as different.
                return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                                     Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
