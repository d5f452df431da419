/*
 * Checks that release checks accept only content bound to a signed descriptor. Each test serves
 * descriptors, catalogs and indexes from a local HTTP server keyed on the raw request path. A
 * settings file points the verifier's mirrors at that server. The test then asserts what a
 * manifest source or the update probe returns. The descriptor carries the SHA-256 and byte length
 * of the catalog, so a catalog or index is accepted only when its hash matches. Tests change
 * static overrides (catalog mirrors, game profile, Arena origins) and put them back in finally
 * blocks, so later tests see the defaults.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PrineTo.Models;
using PrineTo.Services;
using Xunit;

namespace PrineTo.Tests
{
    /// <summary>
    /// Signed releases: the verifier (stand-in) gives the descriptor, whose catalog hash pins the
    /// Elvezo catalog, the Arena index and the client update probe.
    /// </summary>
    public class SignedReleaseTests
    {
        private static readonly byte[] Exe = Encoding.ASCII.GetBytes("client-64-exe");
        private static readonly byte[] Mpq = Encoding.ASCII.GetBytes("patch-data");

        /// <summary>
        /// Lowercase hex of the SHA-256. Signed hashes inside catalogs, descriptors and the
        /// requested index file names all use this form, so the assertions compare against it too.
        /// </summary>
        private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        private static byte[] Json(object value) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));

        /// <summary>
        /// Builds a schema-1 catalog listing each file's path, declared size and the hash of the
        /// given data. The size is passed separately, so a test can declare a size that differs
        /// from the data, as the realmlist entry with size 3 does.
        /// </summary>
        private static byte[] Catalog(string product, params (string Path, long Size, byte[] Data)[] files) => Json(new
        {
            schema = 1, product,
            files = files.Select(f => new { path = f.Path, size = f.Size, sha256 = Sha(f.Data) })
        });

        /// <summary>
        /// Pins the catalog by both its hash and its byte length. The tests expect its version
        /// "3.4.0" back as the manifest's ReleaseVersion.
        /// </summary>
        private static byte[] Descriptor(string product, byte[] catalog) => Json(new
        {
            schema = 1, product, channel = "stable", arch = "win-x64", halted = false, minimumLauncher = "0.0.1",
            catalogSha256 = Sha(catalog), catalogSize = catalog.Length, version = "3.4.0"
        });

        /// <summary>A server answering the raw request paths <paramref name="route"/> knows, 404 for the rest.</summary>
        private static LocalHttp Serve(Func<HttpListenerRequest, byte[]> route) => new LocalHttp(ctx =>
        {
            // A null route result means an unknown path, answered as 404 with an empty body.
            byte[] body = route(ctx.Request);
            return LocalHttp.Send(ctx, body ?? Array.Empty<byte>(), body == null ? 404 : 200);
        });

        /// <summary>Points the stand-in verifier's mirrors at <c>server/a/</c> and <c>server/b/</c> while alive.</summary>
        private sealed class VerifierMirrors : IDisposable
        {
            /// <summary>
            /// The file sits beside the ReleaseTrust assembly. While it exists, the verifier asks
            /// server/a/ for descriptors first and server/b/ second.
            /// </summary>
            private static readonly string Settings = Path.Combine(
                Path.GetDirectoryName(typeof(ReleaseTrust).Assembly.Location), "velletor-verify.json");

            public VerifierMirrors(LocalHttp server) => File.WriteAllText(Settings,
                JsonConvert.SerializeObject(new { mirrors = new[] { server.Url + "a/", server.Url + "b/" } }));

            /// <summary>
            /// Deleting the file at the end of the using scope returns the verifier to its default
            /// mirrors.
            /// </summary>
            public void Dispose() => File.Delete(Settings);
        }

        [Fact]
        public async Task ElvezoCheckReadsTheSignedCatalogFromAMirrorAndListsTheFilesToFetch()
        {
            byte[] dll = Encoding.ASCII.GetBytes("xvid");
            // The realmlist entry is signed here but missing from the expected manifest, so the
            // check must leave it out.
            byte[] catalog = Catalog("elvezo", ("Elvezo64.exe", Exe.Length, Exe), ("Data/common.mpq", Mpq.Length, Mpq),
                ("XvidDecoder.dll", dll.Length, dll), ("Data/enUS/realmlist.wtf", 3, Mpq));
            using var tmp = new TempDir();
            // The first catalog mirror has nothing: the second one serves the catalog.
            using var server = Serve(r =>
                r.RawUrl == "/a/elvezo/win-x64.json" ? Descriptor("elvezo", catalog) :
                r.RawUrl == "/cat1/elvezo/" + Sha(catalog) + ".json" ? catalog : null);
            using var verifier = new VerifierMirrors(server);
            // Saved so the finally block can restore the shared profile.
            var profile = GameClient.Profile;
            ReleaseGameCatalogSource.MirrorsOverride = new[] { server.Url + "cat0/", server.Url + "cat1/" };
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var result = await ManifestSources.For(ProjectRegistry.Elvezo, null).FetchAsync(cts.Token);

                Assert.True(result.IsSuccess, result.ErrorMessage);
                var manifest = result.Manifest;
                // The catalog has four entries, but only these three are expected.
                Assert.Equal(new[] { "Elvezo64.exe", "Data/common.mpq", "XvidDecoder.dll" }, manifest.Files.Select(f => f.Path));
                Assert.Equal(new[] { Sha(Exe), Sha(Mpq), Sha(dll) }, manifest.Files.Select(f => f.SignedSha256));
                Assert.Equal(Sha(catalog), manifest.CatalogSha256);
                Assert.Equal("3.4.0", manifest.ReleaseVersion);

                // The game folder: the exe is current, the data file is altered, the dll is missing.
                string game = tmp.Sub("game");
                File.WriteAllBytes(Path.Combine(game, "Elvezo64.exe"), Exe);
                // "PATCH-DATA" has the same 10 bytes of length as Mpq, so only the hash comparison
                // can flag it as changed.
                File.WriteAllBytes(Path.Combine(tmp.Sub("game/Data"), "common.mpq"), Encoding.ASCII.GetBytes("PATCH-DATA"));
                GameClient.Profile = ProjectRegistry.Elvezo;
                // The exe matches its signed hash and is skipped. The mpq differs and the dll is
                // absent, so both are listed in catalog order.
                Assert.Equal(new[] { "Data/common.mpq", "XvidDecoder.dll" },
                    DownloadService.GetUpdatedFilesFromManifest(manifest, game, ct: cts.Token));
            }
            finally
            {
                ReleaseGameCatalogSource.MirrorsOverride = null;
                GameClient.Profile = profile;
            }
        }

        [Fact]
        public async Task ElvezoCatalogWhoseHashDiffersFromTheDescriptorIsRefused()
        {
            byte[] catalog = Catalog("elvezo", ("Elvezo64.exe", Exe.Length, Exe));
            // Same size, other content: only the hash tells it from the signed one.
            byte[] forged = Catalog("elvezo", ("Elvezo64.exe", Exe.Length, Encoding.ASCII.GetBytes("CLIENT-64-EXE")));
            // With equal lengths the descriptor's catalogSize cannot reject the forgery; only
            // catalogSha256 can.
            Assert.Equal(catalog.Length, forged.Length);
            using var tmp = new TempDir();
            using var server = Serve(r =>
                r.RawUrl == "/a/elvezo/win-x64.json" ? Descriptor("elvezo", catalog) :
                r.RawUrl.EndsWith("/elvezo/" + Sha(catalog) + ".json") ? forged : null);
            using var verifier = new VerifierMirrors(server);
            ReleaseGameCatalogSource.MirrorsOverride = new[] { server.Url + "cat0/", server.Url + "cat1/" };
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var result = await ManifestSources.For(ProjectRegistry.Elvezo, null).FetchAsync(cts.Token);

                Assert.False(result.IsSuccess);
                Assert.Null(result.Manifest);
            }
            finally { ReleaseGameCatalogSource.MirrorsOverride = null; }
        }

        /// <summary>
        /// After the realmlist line, each line is path|size. The sizes 13 and 10 equal the lengths
        /// of "client-64-exe" and "patch-data". The realmlist.wtf line has no entry in the signed
        /// index and is not expected in the manifest.
        /// </summary>
        private const string ArenaText = "realmlist=203.0.113.30\nArenaSydalor64.exe|13\nData/patch-a.mpq|10\nData/enUS/realmlist.wtf|20\n";

        /// <summary>
        /// Runs the Arena check as the launcher joins it: a signed-in tester's account authorizes the
        /// manifest and the index; <paramref name="servedIndex"/> is what the files host sends for
        /// the index the descriptor signs (<paramref name="signedIndex"/>).
        /// </summary>
        private static async Task<ManifestFetchResult> FetchArenaAsync(byte[] signedIndex, byte[] servedIndex)
        {
            // The delivery grant hands out this token and prefix. File URLs are answered only when
            // they start with bcdn_token=Token& and end with the prefix path.
            const string Token = "HS256-abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQ";
            const string Prefix = "/qa/0123456789abcdef/";
            // API calls without "Bearer " plus this 64-character value get 404.
            string access = new string('a', 64);
            using var tmp = new TempDir();
            using var server = Serve(r =>
            {
                string url = r.RawUrl;
                if (url == "/a/arena/win-x64.json") return Descriptor("arena", signedIndex);
                if (url.StartsWith("/api/", StringComparison.Ordinal))
                    return r.Headers["Authorization"] != "Bearer " + access ? null
                        : url == "/api/launcher/v1/device"
                            ? Json(new { account = new { id = 7, name = "Tester", game_login = "tester", arena_allowed = true } })
                        : url == "/api/launcher/v1/projects/arena/delivery?cdn=production"
                            ? Json(new { prefix = Prefix, token = Token, expires = 1900000000L, expires_in = 60 })
                        : null;
                // Files are served only under the grant's path.
                if (!url.StartsWith("/bcdn_token=" + Token + "&", StringComparison.Ordinal)) return null;
                // The index is requested under the hash of the signed index, but the body sent is
                // servedIndex, which lets a test swap in an unsigned one.
                return url.EndsWith(Prefix + "manifest.txt") ? Encoding.UTF8.GetBytes(ArenaText)
                    : url.EndsWith(Prefix + "files/velletor-index-" + Sha(signedIndex) + ".json") ? servedIndex : null;
            });
            using var verifier = new VerifierMirrors(server);
            // The JSON round trip yields a separate ProjectProfile instance, so setting its URLs
            // leaves ProjectRegistry.Arena untouched.
            var arena = JsonConvert.DeserializeObject<ProjectProfile>(JsonConvert.SerializeObject(ProjectRegistry.Arena));
            arena.ManifestUrl = server.Url + "manifest.txt";
            arena.FilesBaseUrl = server.Url + "files";
            VelletorAccountService.ArenaFilesOriginOverride = new Uri(server.Url);
            VelletorAccountService.ArenaDeliveryOriginOverride = server.Url;
            // A preloaded session issued by this server and valid for an hour lets RestoreAsync
            // succeed without a sign-in.
            var store = new MemorySessionStore
            {
                Session = new LauncherAccountSession
                {
                    Issuer = server.Url, AccountId = 7, AccessToken = access, GameLogin = "tester",
                    ExpiresUtc = DateTime.UtcNow.AddHours(1)
                }
            };
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                using var account = new VelletorAccountService(new Uri(server.Url), store);
                using var api = new ValorApiService();
                // RestoreAsync is asserted to succeed before the fetch, because the fetch
                // authorizes through this restored account.
                Assert.True(await account.RestoreAsync(cts.Token));
                // The account's AuthorizeArenaDownloadAsync is passed as a delegate; the manifest
                // source calls it to get the delivery grant.
                return await ManifestSources.For(arena, api, account.AuthorizeArenaDownloadAsync).FetchAsync(cts.Token);
            }
            finally
            {
                VelletorAccountService.ArenaFilesOriginOverride = null;
                VelletorAccountService.ArenaDeliveryOriginOverride = null;
            }
        }

        /// <summary>
        /// Declares the exe with its real size and the mpq with mpqSize, so a caller can make the
        /// index disagree with the text manifest.
        /// </summary>
        private static byte[] ArenaIndex(long mpqSize, byte[] mpq) =>
            Catalog("arena", ("ArenaSydalor64.exe", Exe.Length, Exe), ("Data/patch-a.mpq", mpqSize, mpq));

        [Fact]
        public async Task ArenaManifestIsBoundToTheSignedIndexThroughTheTestersGrant()
        {
            // Signed and served index are the same bytes, so every binding should hold.
            byte[] index = ArenaIndex(Mpq.Length, Mpq);

            var result = await FetchArenaAsync(index, index);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            var manifest = result.Manifest;
            Assert.Equal(new[] { "ArenaSydalor64.exe", "Data/patch-a.mpq" }, manifest.Files.Select(f => f.Path));
            Assert.Equal(new[] { Sha(Exe), Sha(Mpq) }, manifest.Files.Select(f => f.SignedSha256));
            Assert.Equal(Sha(index), manifest.CatalogSha256);
            Assert.Equal("3.4.0", manifest.ReleaseVersion);
        }

        [Theory]
        [InlineData(false)] // the files host sends an index of the same size that the descriptor does not sign
        [InlineData(true)]  // the signed index gives another size than the text manifest
        public async Task ArenaManifestThatTheSignedIndexDoesNotConfirmIsRefused(bool signedButUnlike)
        {
            // With true, the index declares 11 bytes for patch-a.mpq while the text manifest says
            // 10, and it is both signed and served. With false, the served index has matching
            // sizes but hashes "PATCH-DATA", so its hash is not the signed one.
            byte[] index = ArenaIndex(Mpq.Length + (signedButUnlike ? 1 : 0), Mpq);
            byte[] served = signedButUnlike ? index : ArenaIndex(Mpq.Length, Encoding.ASCII.GetBytes("PATCH-DATA"));

            var result = await FetchArenaAsync(index, served);

            // Both cases must fail as InvalidResponse and yield no manifest.
            Assert.Equal(ManifestFetchStatus.InvalidResponse, result.Status);
            Assert.Null(result.Manifest);
        }

        [Fact]
        public async Task ClientUpdateProbeReturnsTheDescriptorsCatalogHash()
        {
            byte[] catalog = Catalog("elvezo", ("Elvezo64.exe", Exe.Length, Exe));
            using var tmp = new TempDir();
            // The first verifier mirror has nothing: the descriptor comes from the second.
            using var server = Serve(r => r.RawUrl == "/b/elvezo/win-x64.json" ? Descriptor("elvezo", catalog) : null);
            using var verifier = new VerifierMirrors(server);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));

            // The probe returns the catalogSha256 from the descriptor, compared with the hash of
            // the catalog bytes.
            Assert.Equal(Sha(catalog), await ClientUpdateChecker.FetchRemoteCatalogSha256Async("elvezo", cts.Token));
        }
    }
}
