/*
 * Builds and runs the chain of manifest sources that yields a game client's file list.
 * ManifestSources.For returns a signed catalog source as is, or wraps a text or API source in
 * optional realm and arena layers and finally in SupportedGameManifestSource. Each wrapper awaits
 * its inner source, passes failures through unchanged and rebuilds only successful manifests.
 * TextManifestParser turns the plain-text format into a FileManifestResponse, counting bad and
 * duplicate lines. TextManifestSource fetches that text, parses it and clears a realmlist the
 * project does not allow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using PrineTo.Models;

namespace PrineTo.Services
{
    /// <summary>Выбор источника манифеста по <see cref="ProjectProfile.ManifestKind"/>.</summary>
    public static class ManifestSources
    {
        /// <summary>
        /// A SignedCatalog profile returns before any wrapper, so none of the filters below apply
        /// to it. Otherwise layers go inside out, so an arena text profile that writes a realmlist
        /// yields
        /// SupportedGameManifestSource(SignedGameManifest(OwnRealmManifestSource(TextManifestSource))).
        /// </summary>
        public static IManifestSource For(ProjectProfile profile, ValorApiService api, Func<Uri, CancellationToken, Task<Uri>> authorizeArena = null)
        {
            // Only profile is checked here; a null api or authorizeArena is passed on as given.
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            if (profile.ManifestKind == ManifestKind.SignedCatalog) return new ReleaseGameCatalogSource(profile);
            // authorizeArena reaches only the text source and the arena layer; the API source
            // never receives it.
            IManifestSource source = (profile.ManifestKind == ManifestKind.Text)
                    ? new TextManifestSource(api, profile.ManifestUrl, profile, authorizeArena)
                    : (IManifestSource)new ValorApiManifestSource(api);
            if (profile.WritesRealmlist) source = new OwnRealmManifestSource(source, profile);
            if (profile.Id == "arena") source = new SignedGameManifest(profile, source, authorizeArena);
            return new SupportedGameManifestSource(source, profile);
        }

        /// <summary>Текущие загрузчики работают с функцией манифеста — так их можно перевести на источник без переписывания потоков.</summary>
        public static Func<CancellationToken, Task<FileManifestResponse>> AsProvider(IManifestSource source)
            => async ct => { var r = await source.FetchAsync(ct).ConfigureAwait(false); return r.Status == ManifestFetchStatus.Ok ? r.Manifest : null; };
    }

    /// <summary>
    /// Outermost layer of every non-catalog chain. It rejects incomplete lists and lists lacking
    /// the 64-bit client, then removes legacy executables.
    /// </summary>
    internal sealed class SupportedGameManifestSource : IManifestSource
    {
        private readonly IManifestSource _source;
        private readonly ProjectProfile _project;
        internal SupportedGameManifestSource(IManifestSource source, ProjectProfile project) { _source = source; _project = project; }
        public async Task<ManifestFetchResult> FetchAsync(CancellationToken ct)
        {
            ManifestFetchResult result = await _source.FetchAsync(ct).ConfigureAwait(false);
            return result.IsSuccess ? SelectFiles(result.Manifest, _project) : result;
        }
        /// <summary>
        /// If FileCount is positive it must equal Files.Count plus RejectedPathCount. For example,
        /// 10 = 8 + 2 passes, but 10 with 8 files and 1 rejected fails. A FileCount of zero skips
        /// this check.
        /// </summary>
        internal static ManifestFetchResult SelectFiles(FileManifestResponse manifest, ProjectProfile project)
        {
            if (manifest.FileCount > 0 && manifest.FileCount != manifest.Files.Count + manifest.RejectedPathCount)
                return ManifestFetchResult.Fail(ManifestFetchStatus.InvalidResponse, "Неполный список файлов клиента");
            // Presence of Exe64 is tested, ignoring case, before legacy executables are removed.
            if (!manifest.Files.Any(f => string.Equals(f.Path, project.Exe64, StringComparison.OrdinalIgnoreCase)))
                return ManifestFetchResult.Fail(ManifestFetchStatus.InvalidResponse, "На сервере нет 64-битного клиента.");
            // TotalSize and FileCount are recomputed from the filtered list, so the count
            // invariant above still holds for the next consumer. CleanDirs and Flags go into new
            // collections, and Flags get a case-insensitive comparer.
            List<FileEntry> files = manifest.Files.Where(f => !project.IsLegacyExecutable(f.Path)).ToList();
            var selected = new FileManifestResponse
            {
                Files = files, TotalSize = files.Sum(f => f.Size), FileCount = files.Count + manifest.RejectedPathCount, RejectedPathCount = manifest.RejectedPathCount,
                Realmlist = manifest.Realmlist, InstallBaseUrl = manifest.InstallBaseUrl, CatalogSha256 = manifest.CatalogSha256, ReleaseVersion = manifest.ReleaseVersion,
                CleanDirs = new List<string>(manifest.CleanDirs), Flags = new Dictionary<string, string>(manifest.Flags, StringComparer.OrdinalIgnoreCase)
            };
            return ManifestFetchResult.Ok(selected);
        }
    }

    /// <summary>
    /// Forces the project's pinned realm onto a successful manifest and drops every realmlist.wtf
    /// file it lists.
    /// </summary>
    public sealed class OwnRealmManifestSource : IManifestSource
    {
        private readonly IManifestSource _content; private readonly ProjectProfile _project;
        /// <summary>
        /// IgnoreCase means any four letters match, for example "ruRU" as well as "ruru".
        /// </summary>
        private static readonly Regex Locale = new Regex("^[a-z]{2}[A-Z]{2}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        public OwnRealmManifestSource(IManifestSource content, ProjectProfile project)
        {
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _project = project ?? throw new ArgumentNullException(nameof(project));
            // Requires a project that writes its realmlist and whose pinned realm is both a valid
            // host and on its own allow list.
            if (!_project.WritesRealmlist || !TextManifestParser.IsValidRealmHost(_project.Realmlist) || !_project.IsRealmlistAllowed(_project.Realmlist)) throw new ArgumentException("Project must have a valid pinned own realm", nameof(project));
        }
        /// <summary>
        /// Normalises the path with DedupKey first, so "./Data//ruRU/realmlist.wtf" becomes
        /// Data/ruRU/realmlist.wtf and matches. Deeper or shallower paths do not match, and unsafe
        /// relative paths never count as connection files.
        /// </summary>
        public static bool IsConnectionPath(ProjectProfile project, string path)
        {
            if (!project.WritesRealmlist || !GameClient.IsSafeRelativePath(path)) return false;
            string[] parts = TextManifestParser.DedupKey(path).Split('/');
            return parts.Length == 3 && parts[0].Equals("Data", StringComparison.OrdinalIgnoreCase) &&
                   Locale.IsMatch(parts[1]) && parts[2].Equals("realmlist.wtf", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<ManifestFetchResult> FetchAsync(CancellationToken ct)
        {
            ManifestFetchResult result = await _content.FetchAsync(ct).ConfigureAwait(false);
            if (!result.IsSuccess) return result;
            FileManifestResponse raw = result.Manifest;
            // Same count check as SelectFiles, run before filtering so the removed files do not
            // upset it.
            if (raw.FileCount > 0 && raw.FileCount != raw.Files.Count + raw.RejectedPathCount)
                return ManifestFetchResult.Fail(ManifestFetchStatus.InvalidResponse, "Неполный список файлов клиента");
            // Realmlist is then taken from the project, whatever the inner source reported.
            List<FileEntry> files = raw.Files.Where(f => !IsConnectionPath(_project, f.Path)).ToList();
            var manifest = new FileManifestResponse
            {
                Files = files, TotalSize = files.Sum(f => f.Size), FileCount = files.Count + raw.RejectedPathCount,
                RejectedPathCount = raw.RejectedPathCount, Realmlist = _project.Realmlist,
                InstallBaseUrl = raw.InstallBaseUrl, CatalogSha256 = raw.CatalogSha256, ReleaseVersion = raw.ReleaseVersion,
                CleanDirs = new List<string>(raw.CleanDirs), Flags = new Dictionary<string, string>(raw.Flags, StringComparer.OrdinalIgnoreCase)
            };
            return ManifestFetchResult.Ok(manifest);
        }
    }

    public sealed class ValorApiManifestSource : IManifestSource
    {
        private readonly ValorApiService _api;
        public ValorApiManifestSource(ValorApiService api) { _api = api; }
        /// <summary>
        /// Result passes straight through with no filtering in this layer.
        /// </summary>
        public Task<ManifestFetchResult> FetchAsync(CancellationToken ct) => _api.GetFileManifestWithStatusAsync(ct);
    }

    /// <summary>Манифест в текстовом формате + состояние ответа сервера.</summary>
    public sealed class TextManifestSource : IManifestSource
    {
        private readonly ValorApiService _api;
        private readonly string _url;
        private readonly ProjectProfile _profile;
        private readonly Func<Uri, CancellationToken, Task<Uri>> _authorizeArena;

        /// <param name="authorizeArena">Подписанная авторизация для первого запроса; null — обычный адрес.</param>
        public TextManifestSource(ValorApiService api, string url, ProjectProfile profile = null, Func<Uri, CancellationToken, Task<Uri>> authorizeArena = null) { _api = api; _url = url; _profile = profile; _authorizeArena = authorizeArena; }

        public async Task<ManifestFetchResult> FetchAsync(CancellationToken ct)
        {
            // A non-OK fetch keeps its status and message; only a body with OK status is parsed.
            ValorApiService.TextFetchResult fetch = await _api.GetTextWithStatusAsync(_url, ct, _authorizeArena).ConfigureAwait(false);
            if (fetch.Status != ManifestFetchStatus.Ok)
                return ManifestFetchResult.Fail(fetch.Status, fetch.ErrorMessage);
            TextManifestParseResult parsed = TextManifestParser.Parse(fetch.Body);
            // Runs before the emptiness check, so a disallowed realmlist is cleared but never
            // fails the fetch by itself.
            FilterRealmlist(parsed.Manifest, _profile);
            // An empty list fails as InvalidResponse. The message says whether every line was
            // malformed or the body had no file lines at all.
            if (parsed.Manifest.Files.Count == 0)
                return ManifestFetchResult.Fail(ManifestFetchStatus.InvalidResponse, parsed.BadLines > 0 ? $"В списке файлов нет ни одной верной строки (ошибок: {parsed.BadLines})" : "Пустой список файлов");
            return ManifestFetchResult.Ok(parsed.Manifest);
        }

        /// <summary>Сбрасывает realmlist из списка файлов, если адрес не входит в разрешённые для проекта.</summary>
        public static void FilterRealmlist(FileManifestResponse manifest, ProjectProfile profile)
        {
            // A null manifest or profile, or a blank realmlist, leaves the manifest unchanged.
            if (manifest == null || profile == null || string.IsNullOrWhiteSpace(manifest.Realmlist)) return;
            if (profile.IsRealmlistAllowed(manifest.Realmlist)) return;
            FileLogger.Warn("Список файлов " + profile.Id + ": realmlist=" + manifest.Realmlist + " не из разрешённых адресов (" + string.Join(", ", profile.AllowedRealmlists ?? Array.Empty<string>()) + ") — игнорируем");
            // Cleared to an empty string rather than null.
            manifest.Realmlist = "";
        }
    }

    /// <summary>
    /// BadLines and Duplicates are separate counts, and a repeated path is never also counted as
    /// bad.
    /// </summary>
    public sealed class TextManifestParseResult
    {
        public FileManifestResponse Manifest { get; set; } = new FileManifestResponse();
        public int BadLines { get; set; }
        public int Duplicates { get; set; }
    }

    /// <summary>
    /// Разбор текстового формата манифеста. Строки «путь|размер|md5» (md5 необязателен).
    /// Строка может начинаться с <c>?</c> — файл только для установки.
    /// «#флаг=значение» — параметры без файла.
    /// Строки «ключ=значение» без «|»: <c>realmlist=</c> — адрес сервера,
    /// <c>clean=</c> — папка для очистки, остальные ключи — флаги.
    /// </summary>
    public static class TextManifestParser
    {
        /// <summary>
        /// A flag name starts with a letter or underscore. Its value may be empty but cannot
        /// contain whitespace.
        /// </summary>
        private static readonly Regex FlagToken = new Regex(@"^[A-Za-z_][A-Za-z0-9_.-]*=\S*$", RegexOptions.CultureInvariant);
        private static readonly Regex Md5Re = new Regex("^[0-9a-fA-F]{32}$", RegexOptions.CultureInvariant);

        /// <summary><c>host:port</c> (порт необязателен): DNS-имя или IPv4, без схемы, пути и пробелов.</summary>
        private static readonly Regex HostRe = new Regex(@"^[A-Za-z0-9](?:[A-Za-z0-9.\-]{0,251}[A-Za-z0-9])?(?::\d{1,5})?$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Null or empty is invalid. Otherwise the host is at most 253 characters, with an optional
        /// colon and one to five digits.
        /// </summary>
        public static bool IsValidRealmHost(string host) => !string.IsNullOrEmpty(host) && HostRe.IsMatch(host);

        public static TextManifestParseResult Parse(string text)
        {
            var res = new TextManifestParseResult();
            FileManifestResponse manifest = res.Manifest;
            // Повтор пути: берётся первая строка, остальные считаются в Duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            // Null text parses as empty and yields an empty manifest.
            string body = text ?? "";
            // A leading byte order mark is dropped so the first line's path or key is read
            // cleanly.
            if (body.Length > 0 && body[0] == '\uFEFF') body = body.Substring(1);
            // Splitting on '\n' alone still handles CRLF, because the Trim below removes the
            // trailing '\r'.
            string[] lines = body.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                int lineNo = i + 1;
                string line = lines[i].Trim();
                if (line.Length == 0) continue;
                // For example, "#a=1 note b=2" stores a=1 and b=2 and ignores "note". A later
                // value for the same name overwrites an earlier one.
                if (line[0] == '#')
                {
                    // «#флаг=значение» — флаги; слова, не похожие на флаг, пропускаются.
                    string[] words = line.Substring(1).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string word in words)
                    {
                        if (!FlagToken.IsMatch(word)) continue;
                        int eq = word.IndexOf('=');
                        manifest.Flags[word.Substring(0, eq)] = word.Substring(eq + 1);
                    }
                    continue;
                }
                // Строки «ключ=значение» без «|»: realmlist, clean и прочие флаги.
                if (line.IndexOf('|') < 0 && line.IndexOf('=') > 0)
                {
                    // '=' must not be the first character, so a line such as "=x" falls through to
                    // file parsing and is counted as bad there.
                    int eq = line.IndexOf('=');
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    if (key.Equals("realmlist", StringComparison.OrdinalIgnoreCase))
                    {
                        // An invalid realmlist counts as a bad line and keeps any earlier valid
                        // value.
                        if (IsValidRealmHost(value)) manifest.Realmlist = value;
                        else { res.BadLines++; FileLogger.Warn($"Список файлов, строка {lineNo}: неверный realmlist «{value}» — пропущен"); }
                        continue;
                    }
                    if (key.Equals("clean", StringComparison.OrdinalIgnoreCase))
                    {
                        // Одна папка на строку; путь нормализуется и проверяется.
                        string dir = value.Replace('\\', '/').Trim().TrimEnd('/');
                        while (dir.StartsWith("./", StringComparison.Ordinal)) dir = dir.Substring(2);
                        // For example, "./Data\Cache/" becomes "Data/Cache". Equal folders
                        // differing only by case are stored once, and an unsafe path counts as a
                        // bad line.
                        if (dir.Length > 0 && GameClient.IsSafeRelativePath(dir))
                        {
                            if (!manifest.CleanDirs.Exists(d => string.Equals(d, dir, StringComparison.OrdinalIgnoreCase))) manifest.CleanDirs.Add(dir);
                        }
                        else { res.BadLines++; FileLogger.Warn($"Список файлов, строка {lineNo}: неверная папка clean=«{value}» — пропущена"); }
                        continue;
                    }
                    // Any other key becomes a flag, and a repeated key overwrites the earlier
                    // value.
                    if (key.Length > 0) manifest.Flags[key] = value;
                    continue;
                }
                bool installOnly = false;
                // A '?' prefix marks the entry install-only; the rest of the line is parsed as
                // usual.
                if (line[0] == '?') { installOnly = true; line = line.Substring(1).Trim(); }
                string[] parts = line.Split('|');
                // Needs two or three '|' fields, so "a|1|hash|x" is bad.
                if (parts.Length < 2 || parts.Length > 3) { BadFile(res, lineNo, line, "ожидается путь|размер|md5"); continue; }
                string filePath = parts[0].Trim().Replace('\\', '/');
                string sizeText = parts[1].Trim();
                string md5 = parts.Length > 2 ? parts[2].Trim() : "";
                if (filePath.Length == 0) { BadFile(res, lineNo, line, "пустой путь"); continue; }
                // NumberStyles.None accepts digits only, so "-5", "+5", "1,000" and "1e3" are all
                // bad sizes.
                if (!long.TryParse(sizeText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long size) || size < 0) { BadFile(res, lineNo, line, "неверный размер"); continue; }
                if (md5.Length > 0 && !Md5Re.IsMatch(md5)) { BadFile(res, lineNo, line, "неверный MD5"); continue; }
                // Compares normalised, case-insensitive keys. For example, "./A//b|12" after
                // "a/b|10" is counted as a duplicate and the first line wins.
                if (!seen.Add(DedupKey(filePath))) { res.Duplicates++; FileLogger.Warn(string.Format("Список файлов, строка {0}: повтор пути {1} — берётся первая строка", lineNo, filePath)); continue; }
                // MD5 is stored lowercase, or as an empty string when absent.
                manifest.Files.Add(new FileEntry { Path = filePath, Size = size, Hash = md5.ToLowerInvariant(), InstallOnly = installOnly });
                total += size;
            }
            manifest.TotalSize = total; manifest.FileCount = manifest.Files.Count;
            // Bad lines add to RejectedPathCount, and FileCount is then recomputed after
            // SanitizePaths so that FileCount equals Files.Count plus RejectedPathCount, the
            // invariant the wrappers check.
            manifest.RejectedPathCount += res.BadLines;
            manifest.SanitizePaths(); manifest.FileCount = manifest.Files.Count + manifest.RejectedPathCount;
            return res;
        }

        /// <summary>Ключ дубликата: «./a//b» и «a/b» дают один ключ (без GetFullPath — ввод чужой).</summary>
        internal static string DedupKey(string path)
        {
            // Empty segments and "." segments are dropped, and the remaining segments are trimmed.
            // ".." is kept as it is, so "a/../b" stays distinct from "b".
            string[] segs = (path ?? "").Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var keep = new List<string>(segs.Length);
            foreach (string s in segs) { if (s == ".") continue; keep.Add(s.Trim()); }
            return string.Join("/", keep);
        }

        /// <summary>
        /// Every bad line is counted, but only the first five are logged, to keep a broken list
        /// from flooding the log.
        /// </summary>
        private static void BadFile(TextManifestParseResult res, int lineNo, string line, string why)
        { res.BadLines++; if (res.BadLines <= 5) FileLogger.Warn($"Список файлов, строка {lineNo}: {why} — «{line}»"); }
    }
}
