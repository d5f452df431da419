using System;
using System.Collections.Generic;
using System.IO;

using System.Text;
using System.Text.RegularExpressions;

namespace PrineTo.Services
{
    /// <summary>
    /// Запись адреса реалма в файлы клиента.
    ///
    ///   1. Data\&lt;локаль&gt;\realmlist.wtf — одна строка «set realmlist адрес».
    ///      Каждая существующая локаль, минимум ruRU (её папка создаётся при
    ///      необходимости).
    ///   2. WTF\Config.wtf и WTF\Config-x64.wtf — только если файл уже есть:
    ///      строка SET realmList "адрес" заменяется или добавляется, остальные
    ///      строки и окончания строк сохраняются.
    ///
    /// Адрес принимается только корректный (хост или IP, возможно с портом).
    /// Файлы за ссылками (reparse points) и вне папки игры не трогаются.
    /// </summary>
    public static class RealmlistWriter
    {
        /// <summary>
        /// Matches locale folders such as "ruRU" or "enGB". Names like "ruru" or "Russian" are
        /// skipped.
        /// </summary>
        private static readonly Regex LocaleDir = new Regex(@"^[a-z]{2}[A-Z]{2}$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// realmlist.wtf — одна строка, ASCII, окончание CRLF.
        /// </summary>
        public static string RealmlistFileText(string host)
        {
            return "set realmlist " + host + "\r\n";
        }

        /// <summary>
        /// Ok turns false after any single error, even when other files were written, so Written
        /// and Errors can both be non-empty.
        /// </summary>
        public sealed class Result
        {
            public List<string> Written { get; } = new List<string>();
            public List<string> Unchanged { get; } = new List<string>();
            public List<string> Errors { get; } = new List<string>();
            public bool Ok { get { return Errors.Count == 0; } }
        }

        public static Result Write(string gameDirectory, string host)
        {
            var r = new Result();
            // Both checks run before anything is touched, so a bad folder or address writes
            // nothing.
            if (string.IsNullOrWhiteSpace(gameDirectory) || !Directory.Exists(gameDirectory))
            {
                r.Errors.Add("папка игры не найдена");
                return r;
            }
            host = (host ?? "").Trim();
            if (!TextManifestParser.IsValidRealmHost(host))
            {
                r.Errors.Add("неверный адрес реалма: " + host);
                return r;
            }
            // A fixed root without trailing separators for the inside-folder checks below.
            string game = Path.GetFullPath(gameDirectory).TrimEnd('\\', '/');

            // 1. Data\<локаль>\realmlist.wtf — ruRU и все найденные папки локалей.
            var locales = new List<string> { "ruRU" };
            // ruRU stays in the list even when Data is missing. A scan error is recorded and ruRU
            // is still attempted.
            string dataDir = Path.Combine(game, "Data");
            try
            {
                if (Directory.Exists(dataDir) && !GameClient.IsReparsePoint(dataDir))
                {
                    foreach (var sub in Directory.GetDirectories(dataDir))
                    {
                        string name = Path.GetFileName(sub);
                        // The duplicate check ignores case, so a found "ruRU" is not added twice.
                        if (LocaleDir.IsMatch(name) &&
                            !locales.Exists(l => string.Equals(l, name, StringComparison.OrdinalIgnoreCase)))
                            locales.Add(name);
                    }
                }
            }
            catch (Exception ex) { r.Errors.Add("Data: " + ex.Message); }

            string want1 = RealmlistFileText(host);
            foreach (string locale in locales)
            {
                string rel = Path.Combine("Data", locale, "realmlist.wtf");
                string path = Path.Combine(game, rel);
                try
                {
                    string parent = Path.GetDirectoryName(path);
                    if (!GameClient.IsInsideDirectory(game, path))
                        { r.Errors.Add(rel + ": вне папки игры"); continue; }
                    // A missing locale folder, normally ruRU, is created before the link check
                    // runs on it.
                    if (!Directory.Exists(parent)) Directory.CreateDirectory(parent);
                    if (GameClient.IsBehindReparsePoint(game, parent) ||
                        (File.Exists(path) && GameClient.IsReparsePoint(path)))
                        { r.Errors.Add(rel + ": за ссылкой — не трогаем"); continue; }
                    // Only byte-exact content counts as unchanged. An LF ending or a different
                    // case gets rewritten, and an unreadable file reads as null and is rewritten
                    // too.
                    if (File.Exists(path) && ReadAllTextSafe(path) == want1)
                        { r.Unchanged.Add(rel); continue; }
                    WriteAtomic(path, Encoding.ASCII.GetBytes(want1));
                    r.Written.Add(rel);
                }
                catch (Exception ex) { r.Errors.Add(rel + ": " + ex.Message); }
            }

            // 2. WTF\Config.wtf / WTF\Config-x64.wtf — только существующие файлы, меняется лишь строка realmList.
            foreach (string name in new[] { "Config.wtf", "Config-x64.wtf" })
            {
                string rel = Path.Combine("WTF", name);
                string path = Path.Combine(game, rel);
                try
                {
                    // A missing config file is skipped and leaves no entry in the result.
                    if (!File.Exists(path)) continue;
                    if (GameClient.IsReparsePoint(path) ||
                        GameClient.IsBehindReparsePoint(game, Path.GetDirectoryName(path)))
                        { r.Errors.Add(rel + ": за ссылкой — не трогаем"); continue; }
                    var fixedBytes = SetRealmListInConfig(File.ReadAllBytes(path), host);
                    if (fixedBytes == null) { r.Unchanged.Add(rel); continue; }
                    WriteAtomic(path, fixedBytes);
                    r.Written.Add(rel);
                }
                catch (Exception ex) { r.Errors.Add(rel + ": " + ex.Message); }
            }
            return r;
        }

        /// <summary>
        /// Needs whitespace after realmList, so "SET realmListName" is kept. Leading spaces and any
        /// letter case still match.
        /// </summary>
        private static readonly Regex RealmListLine = new Regex(
            @"^\s*SET\s+realmList\s", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Записать realmList в байты Config*.wtf: первая подходящая строка
        /// заменяется адресом, повторы удаляются; строки нет — она добавляется
        /// в конец. Окончание строк — как в остальном файле. Если результат
        /// совпадает с исходным файлом — null (трогать нечего).
        /// </summary>
        public static byte[] SetRealmListInConfig(byte[] content, string host)
        {
            // Code page 28591 maps every byte to one character and back, so non-ASCII bytes
            // elsewhere in the file survive unchanged.
            var enc = Encoding.GetEncoding(28591);
            string text = enc.GetString(content ?? Array.Empty<byte>());
            // CRLF if any CRLF appears, else LF if any LF, else CRLF. A file mixing both is
            // rewritten with CRLF throughout.
            string eol = text.Contains("\r\n") ? "\r\n" : text.Contains("\n") ? "\n" : "\r\n";
            string line = "SET realmList \"" + host + "\"";
            // A lone CR is not treated as a line break here.
            var lines = new List<string>(text.Replace("\r\n", "\n").Split('\n'));
            // A trailing newline leaves an empty last element. Dropping it stops the join from
            // adding a blank line.
            if (text.EndsWith("\n", StringComparison.Ordinal) &&
                lines.Count > 0 && lines[lines.Count - 1].Length == 0)
                lines.RemoveAt(lines.Count - 1);
            int count = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                if (!RealmListLine.IsMatch(lines[i])) continue;
                // i-- keeps the index on the line that moved into the removed slot.
                if (count == 0) lines[i] = line; else lines.RemoveAt(i--);
                count++;
            }
            if (count == 0)
            {
                // An empty file splits into one empty line. Clearing it makes the result just the
                // realmList line.
                if (lines.Count == 1 && lines[0].Length == 0) lines.Clear(); // пустой файл
                lines.Add(line);
            }
            // The output always ends with eol: "A\r\nSET realmList \"x\"" with host "h" becomes
            // "A\r\nSET realmList \"h\"\r\n".
            string want = string.Join(eol, lines) + eol;
            return want == text ? null : enc.GetBytes(want);
        }

        private static string ReadAllTextSafe(string path)
        {
            try { return Encoding.ASCII.GetString(File.ReadAllBytes(path)); } catch { return null; }
        }

        // Атомарная запись: временный файл рядом, затем замена целевого файла.

        private static void WriteAtomic(string path, byte[] bytes)
        {
            // The temp file sits next to the target. A leftover from an earlier run is
            // overwritten.
            string tmp = path + ".terra.tmp";
            File.WriteAllBytes(tmp, bytes);
            try
            {
                // Снимаем атрибут «только чтение», иначе замена не пройдёт.
                if (File.Exists(path))
                {
                    var attr = File.GetAttributes(path);
                    if ((attr & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
                }
                // On failure the temp file is removed and the exception rethrown, so Write records
                // it under Errors.
                Download.NativeFile.MoveReplace(tmp, path);
            }
            catch { try { File.Delete(tmp); } catch { } throw; }
        }
    }
}
