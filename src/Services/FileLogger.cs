/*
 * Appends timestamped lines to one log file whose location is fixed by Initialize. Every write
 * takes a single lock, checks the size, rotates if needed, then opens, appends and closes the
 * file, so no handle stays open between calls. Errors anywhere, including in Initialize, are
 * swallowed. Writes made before a path is set, or while Disabled is true, are dropped.
 */
using System;
using System.IO;
using System.Text;

namespace PrineTo.Services
{
    /// <summary>
    /// Журнал лаунчера: строки UTF-8 в &lt;dataDir&gt;\launcher.log, при переполнении старый
    /// файл уходит в launcher.log.prev (его читает ErrorReporter). Потокобезопасен и никогда
    /// не бросает; вызов до инициализации просто ничего не пишет.
    /// </summary>
    public static class FileLogger
    {
        /// <summary>
        /// Rotation limit of 4 MiB. The size is checked before appending, so the file can exceed
        /// the limit by one line. Only one previous generation is kept, because the old .prev file
        /// is deleted first.
        /// </summary>
        private const long MaxBytes = 4 * 1024 * 1024;
        private static readonly object Gate = new object();

        /// <summary>Null до инициализации.</summary>
        public static string LogPath { get; private set; }

        /// <summary>Ничего не писать вовсе (превью).</summary>
        public static bool Disabled { get; set; }

        public static void Initialize(string dataDir)
        {
            try
            {
                Directory.CreateDirectory(dataDir);
                lock (Gate) LogPath = Path.Combine(dataDir, "launcher.log");
            }
            catch { }
        }

        /// <summary>Инициализирует, только если ещё не было.</summary>
        public static void EnsureInitialized(string dataDir)
        {
            // LogPath is read here outside Gate, so two callers racing on first use may both run
            // Initialize; each assigns under the lock, and the last one wins.
            if (LogPath == null) Initialize(dataDir);
        }

        public static void Info(string message) => Write("INFO", message);
        public static void Warn(string message) => Write("WARN", message);
        public static void Error(string message) => Write("ERROR", message);
        public static void Error(string message, Exception ex) => Write("ERROR", message + ": " + FormatException(ex));

        /// <summary>Одна строка: тип: сообщение, затем внутренние исключения.</summary>
        public static string FormatException(Exception ex)
        {
            if (ex == null) return "";
            var sb = new StringBuilder();
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (sb.Length > 0) sb.Append(" ---> ");
                sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
            }
            // Line breaks inside exception messages become spaces so an entry stays on one log
            // line. The message text passed to Write is not cleaned this way.
            return sb.ToString().Replace('\r', ' ').Replace('\n', ' ');
        }

        private static void Write(string level, string message)
        {
            if (Disabled) return;
            try
            {
                lock (Gate)
                {
                    if (LogPath == null) return;
                    var info = new FileInfo(LogPath);
                    if (info.Exists && info.Length > MaxBytes)
                    {
                        var prev = LogPath + ".prev";
                        File.Delete(prev);
                        File.Move(LogPath, prev);
                    }
                    var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine;
                    // The share flags let other processes read the log, and rename or delete it,
                    // while this handle has it open for appending.
                    using (var fs = new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    {
                        var bytes = Encoding.UTF8.GetBytes(line);
                        fs.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch { }
        }
    }
}
