/*
 * Wraps another manifest source and confirms its result against the catalog object named by the
 * signed release policy. The wrapped manifest is fetched first, then the policy is checked. Next
 * the catalog's URI is passed through the authorize callback, and the download is limited to the
 * policy's size and compared with its SHA-256. Bind then requires a one-to-one match of paths and
 * sizes and copies the signed hashes into the manifest. Apart from caller cancellation, every
 * failure becomes a single InvalidResponse.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrineTo.Core;
using PrineTo.Models;
using PrineTo.Services;

namespace PrineTo.Services
{
    // Binds one Updates response to a user-authorized per-project catalog.  The
    // generic inventory parser accepts a response the server chose to return;
    // here the response must match the signed descriptor's catalog.
    internal sealed class SignedGameManifest : IManifestSource
    {
        /// <summary>
        /// No redirects and no cookies: EnsureSuccessStatusCode throws on a 3xx, which ends as the
        /// generic failure.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        });

        private readonly ProjectProfile project;
        private readonly IManifestSource content;
        /// <summary>
        /// Maps the catalog's resource URI to the URI that is actually requested; a null callback
        /// fails the fetch.
        /// </summary>
        private readonly Func<Uri, CancellationToken, Task<Uri>> authorize;

        internal SignedGameManifest(ProjectProfile project, IManifestSource content,
            Func<Uri, CancellationToken, Task<Uri>> authorize)
        {
            this.project = project;
            this.content = content;
            this.authorize = authorize;
        }

        public async Task<ManifestFetchResult> FetchAsync(CancellationToken ct)
        {
            try
            {
                // A failed inner result, including its own cancellation, is passed through
                // unchanged.
                var original = await content.FetchAsync(ct).ConfigureAwait(false);
                if (!original.IsSuccess) return original;

                var descriptor = await ReleaseTrust.ResolvePolicyAsync(project.Id, "win-x64",
                    ct, allowCached: true, background: false).ConfigureAwait(false);
                Version minimum = LauncherRelease.ParseVersion((string)descriptor["minimumLauncher"]);
                if (Version.Parse(ConfigService.LAUNCHER_VERSION) < minimum)
                    throw new InvalidDataException("Для этой игры требуется обновление лаунчера до " + minimum + ".");
                if ((int?)descriptor["schema"] != 1 || (string)descriptor["channel"] != "stable" ||
                    (string)descriptor["arch"] != "win-x64" || (bool?)descriptor["halted"] != false)
                    throw new InvalidDataException("Выдача этого выпуска приостановлена.");
                // Only the "arena" project is accepted; any other Id throws and becomes
                // InvalidResponse.
                if (project.Id != "arena") throw new InvalidOperationException("Unexpected project.");
                string catalogHash = (string)descriptor["catalogSha256"] ?? "";
                int size = (int?)descriptor["catalogSize"] ?? 0;
                if (authorize == null || !ValidHash(catalogHash) || size < 1 || size > 4 * 1024 * 1024)
                    throw new InvalidDataException("Нет подтверждённого списка файлов Арены.");

                var resource = new Uri(new Uri(project.ManifestUrl), "/files/velletor-index-" + catalogHash + ".json");
                byte[] raw;
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The 25-second deadline covers authorization, headers and body together.
                    deadline.CancelAfter(TimeSpan.FromSeconds(25));
                    Uri authorized = await authorize(resource, deadline.Token).ConfigureAwait(false);
                    using (var response = await Client.GetAsync(authorized,
                        HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        using (var data = new MemoryStream(size))
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (deadline.Token.Register(input.Dispose))
                        {
                            var buffer = new byte[32 * 1024]; int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, deadline.Token)
                                .ConfigureAwait(false)) != 0)
                            {
                                // Reading stops once the bytes exceed the policy size, so the
                                // buffer never outgrows it.
                                if (data.Length + read > size) throw new InvalidDataException("Повреждён список файлов.");
                                data.Write(buffer, 0, read);
                            }
                            data.Position = 0;
                            if (data.Length != size || VerifiedPackage.Hash(data) != catalogHash)
                                throw new InvalidDataException("Подпись выпуска не подтверждает этот список файлов.");
                            raw = data.ToArray();
                        }
                    }
                }
                Bind(original.Manifest, JObject.Parse(new UTF8Encoding(false, true).GetString(raw)), project.Id);
                original.Manifest.CatalogSha256 = catalogHash;
                original.Manifest.ReleaseVersion = (string)descriptor["version"] ?? "";
                // Only Data and Data/ruRU, compared without case, remain as clean directories.
                original.Manifest.CleanDirs.RemoveAll(d =>
                    !d.Equals("Data", StringComparison.OrdinalIgnoreCase) &&
                    !d.Equals("Data/ruRU", StringComparison.OrdinalIgnoreCase));
                return original;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's token counts as cancellation; a deadline timeout falls through
                // to InvalidResponse.
                return ManifestFetchResult.Fail(ManifestFetchStatus.Cancelled, "Проверка отменена.");
            }
            catch (Exception)
            {
                return ManifestFetchResult.Fail(ManifestFetchStatus.InvalidResponse,
                    "Подлинность списка файлов проекта не подтверждена. Повторите проверку.");
            }
        }

        /// <summary>
        /// Accepts exactly 64 lowercase hex digits; \z rejects a trailing newline. Passing null
        /// throws, so callers pass "" instead.
        /// </summary>
        internal static bool ValidHash(string hash) { return Regex.IsMatch(hash, @"\A[0-9a-f]{64}\z"); }

        /// <summary>
        /// Fails unless the catalog has schema 1, the given product, and as many entries as the
        /// manifest, and unless the manifest rejected no paths.
        /// </summary>
        internal static void Bind(FileManifestResponse manifest, JObject catalog, string product)
        {
            if ((int?)catalog["schema"] != 1 || (string)catalog["product"] != product)
                throw new InvalidDataException("Неполный список файлов.");
            JArray files = catalog["files"] as JArray;
            if (files == null || files.Count == 0 || files.Count != manifest.Files.Count ||
                manifest.RejectedPathCount != 0) throw new InvalidDataException("Неполный список файлов.");
            // Two manifest paths that differ only in case or slash direction make ToDictionary
            // throw.
            var expected = manifest.Files.ToDictionary(f => f.Path.Replace('\\', '/'), StringComparer.OrdinalIgnoreCase);
            // A non-object entry fails the JObject cast, and that exception is caught by
            // FetchAsync.
            foreach (JObject item in files)
            {
                string path = (string)item["path"] ?? "", hash = (string)item["sha256"] ?? "";
                FileEntry file;
                // The catalog path is looked up as written, against keys normalized to forward
                // slashes; its size must equal the manifest's size.
                if (!GameClient.IsSafeRelativePath(path) || !expected.TryGetValue(path, out file) ||
                    (long?)item["size"] != file.Size || !ValidHash(hash))
                    throw new InvalidDataException("Список файлов не совпадает с выпуском.");
                file.SignedSha256 = hash;
                file.InstallOnly = false;
                // Removing the match makes a repeated catalog path fail on its second entry. With
                // equal counts, every manifest file is therefore matched exactly once.
                expected.Remove(path);
            }
        }
    }
}
