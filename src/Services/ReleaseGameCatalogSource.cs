/*
 * Fetches the signed release policy for the project on win-x64 and refuses it unless it is schema
 * 1, on the stable channel, for win-x64, not halted, and no newer than this launcher allows. It
 * then takes the catalog hash and size from the policy. A cached copy is tried first and is
 * checked against both values. On a miss, each mirror is tried in turn with its own deadline: the
 * body is streamed up to the declared size, hashed, and parsed into file entries. A successful
 * build is written back to the cache.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrineTo.Core;
using PrineTo.Models;

namespace PrineTo.Services
{
    /// <summary>
    /// Builds a game's file list from the <b>immutable release object</b> the
    /// signed policy names (catalogSha256 -> /update/catalogs/&lt;projectId&gt;/&lt;sha256&gt;.json).
    /// The object is fetched from the main route or its mirror, checked against the policy's
    /// size and SHA-256, and every file entry carries the signed hash.
    /// </summary>
    internal sealed class ReleaseGameCatalogSource : IManifestSource
    {
        /// <summary>
        /// Redirects are not followed, so a 3xx answer counts as a non-success status and that
        /// mirror is skipped.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        });
        /// <summary>
        /// The mirrors are tried in this order, and the first one that answers with a 2xx status
        /// decides the result.
        /// </summary>
        private static readonly string[] Mirrors =
        {
            "https://updates.velletor.example/update/catalogs/",
            "https://updates-mirror.velletor.example/update/catalogs/"
        };

        /// <summary>Tests: catalog mirrors used in place of <see cref="Mirrors"/>.</summary>
        internal static string[] MirrorsOverride { get; set; }

        /// <summary>
        /// Supplies the Id used for the policy lookup, the request path, the cache directory and
        /// the catalog's product check, and the Name used in messages.
        /// </summary>
        private readonly ProjectProfile _project;

        internal ReleaseGameCatalogSource(ProjectProfile project) { _project = project; }

        /// <summary>
        /// The outcomes are a cache hit, a build from the first answering mirror, NetworkError when
        /// every mirror fails, Cancelled, or InvalidResponse for a bad policy or catalog.
        /// </summary>
        public async Task<ManifestFetchResult> FetchAsync(CancellationToken ct)
        {
            try
            {
                // The policy is resolved on every call, before the cache is consulted, so a cached
                // catalog is only used while the current policy still names it.
                var descriptor = await ReleaseTrust.ResolvePolicyAsync(_project.Id, "win-x64", ct,
                    allowCached: true, background: false).ConfigureAwait(false);
                Version minimum = LauncherRelease.ParseVersion((string)descriptor["minimumLauncher"]);
                // Nullable casts make a missing field fail too: a missing schema gives null, which
                // is not 1, and a missing halted gives null, which is not false.
                if ((int?)descriptor["schema"] != 1 || (string)descriptor["channel"] != "stable" ||
                    (string)descriptor["arch"] != "win-x64" || (bool?)descriptor["halted"] != false ||
                    Version.Parse(ConfigService.LAUNCHER_VERSION) < minimum) return ManifestFetchResult.Fail(
                    ManifestFetchStatus.InvalidResponse, "Этот выпуск " + _project.Name + " недоступен.");
                // Missing values fall back to "" and 0, which then fail ValidHash or the size
                // check; the upper bound is 4 MiB, that is 4194304 bytes.
                string hash = (string)descriptor["catalogSha256"] ?? "";
                int size = (int?)descriptor["catalogSize"] ?? 0;
                string releaseVersion = (string)descriptor["version"] ?? "";
                if (!SignedGameManifest.ValidHash(hash) || size < 1 || size > 4 * 1024 * 1024)
                    return ManifestFetchResult.Fail(ManifestFetchStatus.InvalidResponse,
                        "В выпуске отсутствует список файлов.");
                // A null result means no usable cached copy, and the network path runs.
                var cached = TryLoadCachedCatalog(_project, hash, size, releaseVersion);
                if (cached != null) return cached;
                // When MirrorsOverride is set it replaces the list entirely rather than adding to
                // it.
                foreach (string baseUrl in MirrorsOverride ?? Mirrors)
                {
                    // The linked source fires on either the caller's token or this mirror's timer,
                    // and disposing it per mirror gives the next mirror a fresh 12 seconds.
                    using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        deadline.CancelAfter(TimeSpan.FromSeconds(12));
                        try
                        {
                        // Headers are read first so the body can be streamed and capped instead of
                        // buffered whole by HttpClient.
                        using (var response = await Client.GetAsync(
                            baseUrl + _project.Id + "/" + hash + ".json", HttpCompletionOption.ResponseHeadersRead,
                            deadline.Token).ConfigureAwait(false))
                        {
                            // Non-success statuses move on to the next mirror without logging.
                            if (!response.IsSuccessStatusCode) continue;
                            // Disposing the stream when the deadline fires unblocks a read that
                            // ignores the token; the resulting ObjectDisposedException is caught
                            // below as a mirror failure.
                            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (deadline.Token.Register(stream.Dispose))
                            using (var data = new MemoryStream(size))
                            {
                                var buffer = new byte[8192]; int read;
                                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, deadline.Token)
                                    .ConfigureAwait(false)) > 0)
                                {
                                    // This check runs before each write, so the buffer never
                                    // exceeds the declared size. For example, with size 1000, 900
                                    // bytes held and 200 more read, 1100 > 1000 and the read
                                    // throws.
                                    if (data.Length + read > size) throw new InvalidDataException("Неверный размер списка файлов.");
                                    data.Write(buffer, 0, read);
                                }
                                data.Position = 0;
                                // The length check catches a short body. The hash must equal the
                                // policy's string exactly, so any difference in the computed hex
                                // fails.
                                if (data.Length != size || VerifiedPackage.ComputeHash(data, deadline.Token) != hash)
                                    throw new InvalidDataException("Контрольная сумма списка файлов не совпадает.");
                                byte[] raw = data.ToArray();
                                var built = BuildCatalogResult(_project, raw, hash, releaseVersion);
                                // Only a successful build is cached. A failed build is returned as
                                // it is, without trying the remaining mirrors.
                                if (built.IsSuccess) SaveCachedCatalog(_project.Id, hash, raw);
                                return built;
                            }
                        }
                        }
                        catch (Exception ex) when (!ct.IsCancellationRequested &&
                            (ex is IOException || ex is HttpRequestException || ex is OperationCanceledException ||
                             ex is InvalidDataException || ex is ObjectDisposedException || ex is JsonException))
                        {
                            // Only the exception type is logged before the next mirror is tried.
                            FileLogger.Warn("Список " + _project.Name + " недоступен на зеркале: " + ex.GetType().Name);
                            continue;
                        }
                    }
                }
                // This is reached only when every mirror returned non-success or threw one of the
                // filtered exceptions.
                return ManifestFetchResult.Fail(ManifestFetchStatus.NetworkError,
                    "Не удалось получить подтверждённый список файлов " + _project.Name + ".");
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                // The mirror catch excludes caller cancellation, so any exception thrown while the
                // caller's token is cancelled ends up here as Cancelled.
                return ManifestFetchResult.Fail(ManifestFetchStatus.Cancelled, "Проверка отменена.");
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is JsonException ||
                                       ex is ArgumentException || ex is FormatException || ex is OverflowException)
            {
                // Policy or catalog faults outside the mirror loop map to InvalidResponse.
                // Exception types not listed here propagate to the caller.
                return ManifestFetchResult.Fail(ManifestFetchStatus.InvalidResponse,
                    "Подлинность списка файлов " + _project.Name + " не подтверждена.");
            }
        }

        /// <summary>
        /// Decodes the bytes as strict UTF-8, which throws on invalid sequences, and rejects
        /// duplicate JSON property names. It then lets SelectFiles pick the files and, on success,
        /// stamps the catalog hash and release version. The install base URL is overridden only for
        /// SignedCatalog projects.
        /// </summary>
        private static ManifestFetchResult BuildCatalogResult(ProjectProfile project, byte[] raw, string hash, string releaseVersion)
        {
            FileManifestResponse response = ParseInventory(JObject.Parse(
                new UTF8Encoding(false, true).GetString(raw), new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                }), project);
            var built = SupportedGameManifestSource.SelectFiles(response, project);
            if (built.IsSuccess)
            {
                built.Manifest.CatalogSha256 = hash;
                built.Manifest.ReleaseVersion = releaseVersion;
                if (project.ManifestKind == ManifestKind.SignedCatalog)
                    built.Manifest.InstallBaseUrl = project.FilesBaseUrl;
            }
            return built;
        }

        /// <summary>Per-project cache for the immutable, signed release catalog.
        /// The object is keyed by its own SHA-256, so a cache hit cannot serve a
        /// different catalog — the policy is still resolved on every check, and a
        /// hit re-verifies the object's size and SHA-256 before use.</summary>
        private static string CatalogCacheDir(string projectId)
        {
            return System.IO.Path.Combine(AppPaths.DataDirectory, "CatalogCache", projectId);
        }

        /// <summary>
        /// Returns a built result only when the cached file exists, is not a reparse point, has
        /// exactly the expected size and hash, and builds successfully; any other case, including
        /// any exception, gives null.
        /// </summary>
        private static ManifestFetchResult TryLoadCachedCatalog(ProjectProfile project, string hash, int size,
                                                                string releaseVersion)
        {
            try
            {
                string path = System.IO.Path.Combine(CatalogCacheDir(project.Id), hash + ".json");
                if (!System.IO.File.Exists(path) || GameClient.IsReparsePoint(path)) return null;
                byte[] raw;
                using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    if (stream.Length != size) return null;
                    // Hashing reads the stream forward, so the position is reset before the bytes
                    // are copied.
                    if (VerifiedPackage.Hash(stream) != hash) return null;
                    stream.Position = 0;
                    raw = new byte[size];
                    int filled = 0;
                    // Read may return fewer bytes than asked. A zero read before the buffer is
                    // full means the file shrank, and the copy is discarded.
                    while (filled < size)
                    {
                        int read = stream.Read(raw, filled, size - filled);
                        if (read <= 0) return null;
                        filled += read;
                    }
                }
                var built = BuildCatalogResult(project, raw, hash, releaseVersion);
                return built.IsSuccess ? built : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes the catalog under its hash name and then deletes the other catalogs in the
        /// project directory. Every failure is swallowed.
        /// </summary>
        private static void SaveCachedCatalog(string projectId, string hash, byte[] raw)
        {
            try
            {
                string dir = CatalogCacheDir(projectId);
                System.IO.Directory.CreateDirectory(dir);
                string file = System.IO.Path.Combine(dir, hash + ".json");
                // A unique temp name keeps concurrent saves from writing into the same file.
                string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    System.IO.File.WriteAllBytes(temp, raw);
                    // The final name is only ever pointed at a fully written file. Replace is used
                    // when the target exists, because Move fails onto an existing file.
                    if (System.IO.File.Exists(file)) System.IO.File.Replace(temp, file, null);
                    else System.IO.File.Move(temp, file);
                }
                finally
                {
                    // Removes the temp file if the write or the rename failed part-way.
                    try { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
                    catch { /* best effort */ }
                }
                // Prune catalogs for older policies (keep only the current one).
                string keep = hash + ".json";
                // The comparison ignores case, so the current catalog survives regardless of how
                // the file system reports its name.
                foreach (string other in System.IO.Directory.EnumerateFiles(dir, "*.json"))
                    if (!string.Equals(System.IO.Path.GetFileName(other), keep, StringComparison.OrdinalIgnoreCase))
                        try { System.IO.File.Delete(other); } catch { /* best effort */ }
            }
            catch { /* cache is best effort; an unverified catalog is never consumed */ }
        }

        /// <summary>
        /// Validates the catalog's header and every entry, throwing InvalidDataException on the
        /// first bad one. It returns the project's realmlist with the kept entries and their count
        /// and total size.
        /// </summary>
        internal static FileManifestResponse ParseInventory(JObject catalog, ProjectProfile project)
        {
            if ((int?)catalog["schema"] != 1 || (string)catalog["product"] != project.Id)
                throw new InvalidDataException("Неверный список файлов клиента.");
            JArray files = catalog["files"] as JArray;
            if (files == null || files.Count == 0)
                throw new InvalidDataException("Неверный список файлов клиента.");
            var manifest = new FileManifestResponse { Realmlist = project.Realmlist };
            var paths = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken token in files)
            {
                // The token types are checked before the casts, so a number-typed path or a
                // string-typed size is rejected rather than converted.
                var file = token as JObject;
                if (file == null || file["path"] == null || file["path"].Type != JTokenType.String ||
                    file["sha256"] == null || file["sha256"].Type != JTokenType.String ||
                    file["size"] == null || file["size"].Type != JTokenType.Integer)
                    throw new InvalidDataException("Неверная запись в списке файлов клиента.");
                // The signed catalog may list each path once; a second entry for the same
                // path is rejected as the malformed catalog it is.
                string path = ((string)file["path"]).Replace('\\', '/');
                string sha256 = (string)file["sha256"];
                long size = (long)file["size"];
                // The dedup key is added before the hash and size checks, and a second path with
                // the same key makes Add return false. A path that is unsafe, repeats a key, has a
                // bad hash or has a negative size rejects the whole catalog.
                if (!GameClient.IsSafeRelativePath(path) || !paths.Add(TextManifestParser.DedupKey(path)) ||
                    !SignedGameManifest.ValidHash(sha256) || size < 0)
                    throw new InvalidDataException("Неверный путь или контрольная сумма в списке файлов клиента.");
                // Connection paths are still validated and deduplicated, but they are left out of
                // Files.
                if (!OwnRealmManifestSource.IsConnectionPath(project, path)) manifest.Files.Add(new FileEntry
                {
                    Path = path,
                    Size = size,
                    SignedSha256 = sha256
                });
            }
            // Count and total cover kept entries only. For example, sizes 10, 20 and 5 where the 5
            // is a connection path give FileCount 2 and TotalSize 30.
            manifest.FileCount = manifest.Files.Count;
            manifest.TotalSize = manifest.Files.Sum(f => f.Size);
            return manifest;
        }
    }
}
