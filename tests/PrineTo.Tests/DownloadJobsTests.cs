/*
 * Runs the launcher's download service end to end against an HttpListener file server on loopback.
 * The Serve handler hands out a text manifest and file bodies from the _files dictionary, honours
 * byte ranges and can throttle one file. Each test changes _files, _missing, _manifest or _slow
 * before starting the server, then builds the service through Service, which also installs a
 * matching project profile as the global GameClient.Profile. Options, proxy settings and the
 * profile are static, so Dispose puts each back after every test. The other tests call the static
 * helpers directly on files written into a temp game folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PrineTo.Models;
using PrineTo.Services;
using PrineTo.Services.Download;
using Xunit;

namespace PrineTo.Tests
{
    /// <summary>
    /// Download jobs against a file server on 127.0.0.1: install, file check, broken downloads,
    /// pause/resume/cancel, settings, realmlist, extra-file cleanup, the SOCKS5 proxy path and the
    /// player's country that decides whether downloads go through it.
    /// </summary>
    public class DownloadJobsTests : IDisposable
    {
        /// <summary>
        /// Every test starts with these two files; both keys are manifest-relative paths with
        /// forward slashes.
        /// </summary>
        private const string Exe = "Local64.exe";
        private const string Patch = "Data/enUS/patch-a.mpq";

        private readonly TempDir _tmp = new TempDir();
        private readonly string _game;
        /// <summary>
        /// Captured at construction so Dispose can restore the static options after a test replaces
        /// them, as the broken-download test does.
        /// </summary>
        private readonly DownloadOptions _options = DownloadService.Options;
        /// <summary>
        /// Serves as both the server's content and the manifest source: the key is the relative
        /// path and the value the exact bytes. Tests add entries before the manifest is built.
        /// </summary>
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>
        {
            [Exe] = Bytes(3000, 1),
            [Patch] = Bytes(70000, 2),
        };
        /// <summary>
        /// Paths that stay in the manifest but that Serve answers with 404.
        /// </summary>
        private readonly HashSet<string> _missing = new HashSet<string>();
        /// <summary>
        /// The text served at /manifest.txt. A test rebuilds it whenever it changes _files or wants
        /// a wrong size listed.
        /// </summary>
        private string _manifest;
        private string _slow;                     // served at ~400 KB/s
        /// <summary>
        /// _slowOpen counts slow responses still being written and _slowRequests counts every
        /// request for the slow file. Server threads touch both, hence the Interlocked and Volatile
        /// access.
        /// </summary>
        private int _slowOpen, _slowRequests;
        /// <summary>
        /// The start offset of the latest request for the slow file. It is -1 before any request, 0
        /// for a request from the start, and above 0 for a ranged resume.
        /// </summary>
        private long _slowLastFrom = -1;
        private readonly ConcurrentQueue<int> _fileClientPorts = new ConcurrentQueue<int>();   // client ports of file requests
        private ValorApiService _api;
        private DownloadService _svc;

        public DownloadJobsTests()
        {
            _game = _tmp.Sub("game");
            new ConfigService(AppContext.BaseDirectory);   // the launcher's start creates its data dir
            // The manifest is built from the default two files; tests that change _files rebuild
            // it.
            _manifest = ManifestText(_files);
        }

        public void Dispose()
        {
            // The services are disposed first, so no transfer is still running when the statics
            // and the temp folder are reset.
            _svc?.Dispose();
            _api?.Dispose();
            // Static state shared by all tests returns to its defaults: no proxy, player mode
            // "auto" and the Elvezo profile.
            DownloadService.Options = _options;
            DownloadProxy.Configure(null, null);
            DownloadProxy.SetPlayer("auto", "");
            GameClient.Profile = ProjectRegistry.Elvezo;
            _tmp.Dispose();
        }

        [Fact]
        public async Task FullInstall_PutsEveryListedFileInPlace_RaisesCompleted_AndDropsTheJobMarker()
        {
            using var srv = new LocalHttp(Serve);
            var (done, error) = await RunFullAsync(srv);

            Assert.Null(error);
            Assert.Equal("Загрузка завершена!", done);
            // Every file must land byte for byte at its relative path under the game folder.
            foreach (var f in _files) Assert.Equal(f.Value, File.ReadAllBytes(Path.Combine(_game, f.Key)));
            // The job marker for the "local" profile id must be gone once the job has finished.
            Assert.False(File.Exists(JobMarker.PathFor("local")));
            Assert.False(DownloadService.HasInterruptedJob(_game));
        }

        [Fact]
        public void FileCheck_ReportsChangedAndMissingFiles_PassesTheIntactOne_AndCachesItsHash()
        {
            // No server is started here; the current project still points at port 1 on 127.0.0.1.
            GameClient.Profile = Profile("http://127.0.0.1:1/");
            // Listed in the manifest but never written to disk, so it must count as missing.
            _files["Data/enUS/patch-b.mpq"] = Bytes(500, 3);
            var manifest = TextManifestParser.Parse(ManifestText(_files)).Manifest;
            Put(Exe, _files[Exe]);
            Put(Patch, Bytes(_files[Patch].Length, 9));   // same size, other bytes

            var cache = new HashCache(AppPaths.DataDirectory, _game);
            // The check compares each listed file with its manifest MD5. It should report the
            // changed patch and the missing patch-b, while the intact exe passes and its hash goes
            // into the cache.
            var updates = DownloadService.GetUpdatedFilesFromManifest(manifest, _game, null, default, cache);
            cache.Save();

            Assert.Equal(new[] { Patch, "Data/enUS/patch-b.mpq" }, updates.OrderBy(x => x, StringComparer.Ordinal));
            Assert.True(File.Exists(Path.Combine(AppPaths.DataDirectory, "hash_cache.json")));
            var reloaded = new HashCache(AppPaths.DataDirectory, _game);
            // A fresh HashCache reads the saved file back and returns the exe's MD5 for its
            // unchanged FileInfo.
            Assert.Equal(Md5(_files[Exe]), reloaded.Get(Exe, new FileInfo(Path.Combine(_game, Exe))));
        }

        [Theory]
        [InlineData("404")]
        [InlineData("size")]
        public async Task BrokenDownload_EndsInFailedFiles_NeverInSuccess(string fault)
        {
            // Short give-up windows let the job abandon the faulty file well within RunFullAsync's
            // 20-second limit.
            DownloadService.Options = new DownloadOptions { NotFoundGiveUpSec = 5, ServerMismatchGiveUpSec = 5 };
            // In the "404" case the patch stays listed but the server answers 404. In the "size"
            // case the manifest claims 70001 bytes for the 70000-byte patch, so the served body
            // never matches.
            if (fault == "404") _missing.Add(Patch);
            else _manifest = ManifestText(_files, Patch, _files[Patch].Length + 1);
            using var srv = new LocalHttp(Serve);

            var (done, error) = await RunFullAsync(srv);

            Assert.NotEqual("Загрузка завершена!", done);
            // The fault may surface either as an error event or as the patch in
            // LastSummary.Failed, and either is accepted.
            Assert.True(error != null || _svc.LastSummary.Failed.Contains(Patch), "no error and no failed file");
            // The broken file must not be left in place, and the job must stay resumable.
            Assert.False(File.Exists(Path.Combine(_game, Patch)));
            Assert.True(DownloadService.HasResumableJob(_game));
        }

        [Fact]
        public async Task PauseStopsTheTransfer_ResumeGoesOnFromTheSavedBytes_CancelMarksTheJobUserCancelled()
        {
            // Four MiB at about 409600 bytes per second takes roughly ten seconds, long enough to
            // pause in the middle of the file.
            _files[Patch] = Bytes(4 * 1024 * 1024, 4);
            _manifest = ManifestText(_files);
            _slow = Patch;
            using var srv = new LocalHttp(Serve);
            string done = null;
            var svc = Service(srv);
            svc.DownloadCompleted += (_, m) => done = m;
            Task job = svc.DownloadFullClientAsync(GameClient.Profile.FilesBaseUrl, _game);

            // Waits until the first request for the patch, starting at byte 0, is open on the
            // server.
            await Until(() => Interlocked.Read(ref _slowLastFrom) == 0 && Volatile.Read(ref _slowOpen) > 0, "transfer");
            // Gives the client time to write some bytes, so a later resume has a non-zero offset.
            await Task.Delay(500);
            // Pause toggles: this call pauses and the next call resumes.
            svc.Pause();
            Assert.True(svc.IsPaused);
            // The paused transfer must close its connection, which Serve shows as _slowOpen
            // dropping to zero.
            await Until(() => Volatile.Read(ref _slowOpen) == 0, "paused connection to close");
            int requests = Volatile.Read(ref _slowRequests);
            // No new request for the slow file may arrive during 800 ms of pause.
            await Task.Delay(800);
            Assert.Equal(requests, Volatile.Read(ref _slowRequests));

            svc.Pause();
            Assert.False(svc.IsPaused);
            await Until(() => Volatile.Read(ref _slowRequests) > requests, "resumed request");
            // A positive start offset means the resumed request asked for a Range from the saved
            // bytes instead of from zero.
            Assert.True(Interlocked.Read(ref _slowLastFrom) > 0, "resume started the file over");

            svc.Cancel();
            await job.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("Загрузка отменена", done);
            // The marker stays and records the cancel as the user's, so the job is no longer
            // offered for resume.
            Assert.True(JobMarker.Read("local").UserCancelled);
            Assert.False(DownloadService.HasResumableJob(_game));
            Assert.False(File.Exists(Path.Combine(_game, Patch)));
        }

        [Fact]
        public void Settings_SaveAndLoadTheProjectFolderLanguageProxyModeAndAfterLaunch()
        {
            var s = new LauncherSettings { SelectedProject = "arena", Language = "en-US", DownloadProxyMode = "never", AfterLaunch = "close" };
            s.For("arena").GamePath = _game;
            new ConfigService(AppContext.BaseDirectory).SaveSettings(s);

            Assert.True(File.Exists(Path.Combine(AppPaths.DataDirectory, "launcher_settings.json")));
            var config = new ConfigService(AppContext.BaseDirectory);
            var loaded = config.LoadSettings();
            Assert.True(config.SettingsFileExisted);
            Assert.Equal("arena", loaded.SelectedProject);
            // Saved as "arena" but read back as "Arena", so the per-project lookup must match
            // regardless of case.
            Assert.Equal(_game, loaded.For("Arena").GamePath);
            Assert.Equal("en-US", loaded.Language);
            Assert.Equal("never", loaded.DownloadProxyMode);
            Assert.Equal("close", loaded.AfterLaunch);
        }

        [Fact]
        public void Realmlist_IsWrittenForEveryLocaleAndIntoConfigWtf_AndAHostOffTheListIsRefused()
        {
            Directory.CreateDirectory(Path.Combine(_game, "Data", "enUS"));
            // An existing Config.wtf holding another setting and an old realmList line.
            Put("WTF/Config.wtf", Encoding.ASCII.GetBytes("SET gxWindow \"1\"\r\nSET realmList \"old.example\"\r\n"));

            var r = RealmlistWriter.Write(_game, "203.0.113.30");

            Assert.True(r.Ok, string.Join("; ", r.Errors));
            // Both locale files are expected, although only Data/enUS existed beforehand.
            foreach (string locale in new[] { "enUS", "ruRU" })
                Assert.Equal("set realmlist 203.0.113.30\r\n", File.ReadAllText(Path.Combine(_game, "Data", locale, "realmlist.wtf")));
            // Only the realmList value changes; the other line and the CRLF endings stay as they
            // were.
            Assert.Equal("SET gxWindow \"1\"\r\nSET realmList \"203.0.113.30\"\r\n", File.ReadAllText(Path.Combine(_game, "WTF", "Config.wtf")));
            Assert.True(ProjectRegistry.Arena.IsRealmlistAllowed(ArenaGameRoute.Direct));
            Assert.True(ProjectRegistry.Arena.IsRealmlistAllowed(ArenaGameRoute.Relay));
            // A host outside the allowed list is refused.
            Assert.False(ProjectRegistry.Arena.IsRealmlistAllowed("203.0.113.99"));
        }

        [Fact]
        public void ExtraFileCleanup_RemovesStrayFiles_AndKeepsUserFoldersAndTheRealmlist()
        {
            var profile = Profile("http://127.0.0.1:1/");
            _files["Interface/GlueXML/Glue.dll"] = Bytes(10, 3);     // a listed file in a user folder
            var manifest = TextManifestParser.Parse(ManifestText(_files)).Manifest;
            foreach (var f in _files) Put(f.Key, f.Value);
            // These files are outside the manifest but are either the realmlist or in folders the
            // cleanup keeps.
            string[] kept = { "Data/enUS/realmlist.wtf", "WTF/Config.wtf", "Interface/GlueXML/Mine.dll", "Screenshots/shot.mpq" };
            foreach (string rel in kept) Put(rel, Bytes(10, 5));
            Put("Data/stray.mpq", Bytes(10, 6));
            Put("stray.mpq", Bytes(10, 7));

            // Only the two stray .mpq files are both outside the manifest and outside the kept
            // folders, so Found is 2 and both are removed.
            var result = DownloadService.CleanupExtraFilesSafe(manifest, _game, profile);

            Assert.Equal(ExtraSkip.None, result.Skip);
            Assert.Equal(2, result.Found);
            Assert.False(File.Exists(Path.Combine(_game, "Data", "stray.mpq")));
            Assert.False(File.Exists(Path.Combine(_game, "stray.mpq")));
            foreach (string rel in kept.Concat(_files.Keys)) Assert.True(File.Exists(Path.Combine(_game, rel)), rel);
        }

        [Fact]
        public async Task Download_ThroughThePlatformSocks5Proxy_ReachesTheFileServer()
        {
            using var srv = new LocalHttp(Serve);
            using var socks = new Socks5Server();
            // The SOCKS5 server listens on a loopback port, and "always" sends downloads through
            // it whatever the country.
            DownloadProxy.Configure("socks5://127.0.0.1:" + socks.Port, null);
            DownloadProxy.SetPlayer("always", "");

            var (done, error) = await RunFullAsync(srv);

            Assert.Null(error);
            Assert.Equal("Загрузка завершена!", done);
            Assert.NotEmpty(_fileClientPorts);
            // Each request the file server saw must come from a port the SOCKS5 server opened
            // upstream. A direct connection would show a port the SOCKS5 server does not know.
            Assert.All(_fileClientPorts, port => Assert.True(socks.UpstreamPorts.ContainsKey(port), "a file request bypassed the proxy"));
            foreach (var f in _files) Assert.Equal(f.Value, File.ReadAllBytes(Path.Combine(_game, f.Key)));
        }

        [Fact]
        public async Task PlayerCountryFromTheFirstServiceThatKnowsItDecidesTheDownloadProxy()
        {
            // The /country path answers with a JSON country; any other path gets 503 "busy".
            using var server = new LocalHttp(ctx => ctx.Request.RawUrl == "/country"
                ? LocalHttp.Send(ctx, Encoding.UTF8.GetBytes("{\"country\":\"de\"}"))
                : LocalHttp.Send(ctx, Encoding.UTF8.GetBytes("busy"), 503));
            // The first service fails, so the country has to come from the second.
            PlayerGeo.CountryServicesOverride = new[] { server.Url + "down", server.Url + "country" };
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var geo = await PlayerGeo.DetectAsync(false, true, 3000, cts.Token);

                // The lower-case "de" comes back upper-cased, and the source is the host of the
                // service that answered.
                Assert.Equal("DE", geo.Country);
                Assert.Equal("127.0.0.1", geo.CountrySource);
                const string proxy = "http://127.0.0.1:3128";
                // In auto mode the proxy is used only when the country falls under a listed code:
                // DE counts under EU but not under RU or BY. The "always" and "never" modes ignore
                // the country.
                Assert.True(DownloadProxy.Decide(proxy, new[] { "EU" }, "auto", geo.Country).UseProxy);
                Assert.False(DownloadProxy.Decide(proxy, new[] { "RU", "BY" }, "auto", geo.Country).UseProxy);
                Assert.True(DownloadProxy.Decide(proxy, new[] { "RU" }, "always", geo.Country).UseProxy);
                Assert.False(DownloadProxy.Decide(proxy, new[] { "EU" }, "never", geo.Country).UseProxy);
            }
            finally { PlayerGeo.CountryServicesOverride = null; }
        }
        // ---- helpers ----

        /// <summary>A Text-manifest project like Arena, with its list and files on the local server.</summary>
        private static ProjectProfile Profile(string url) => new ProjectProfile
        {
            Id = "local", Name = "Local", ManifestKind = ManifestKind.Text,
            ManifestUrl = url + "manifest.txt", FilesBaseUrl = url + "files",
            LegacyExecutable = "Wow.exe", Exe64 = Exe, Required64 = new[] { Exe }, ProcessNames = new[] { "Local64" },
            WritesRealmlist = true, Realmlist = "127.0.0.1", AllowedRealmlists = new[] { "127.0.0.1" },
            Cleanup = CleanupMode.Valor, RemovedFolderName = "_Local_removed",
        };

        /// <summary>Selects the project as the launcher does: profile, then its manifest source.</summary>
        private DownloadService Service(LocalHttp srv)
        {
            var p = Profile(srv.Url);
            // The service reads the global profile, so the profile is set before the service and
            // its manifest provider are built.
            GameClient.Profile = p;
            _api = new ValorApiService();
            // Kept in fields so Dispose frees them even when an assertion fails.
            _svc = new DownloadService(_api) { ManifestProvider = ManifestSources.AsProvider(ManifestSources.For(p, _api)) };
            return _svc;
        }

        private async Task<(string done, string error)> RunFullAsync(LocalHttp srv)
        {
            // Each handler keeps the last message of its event; an event that never fired leaves
            // null in the tuple.
            string done = null, error = null;
            var svc = Service(srv);
            svc.DownloadCompleted += (_, m) => done = m;
            svc.DownloadError += (_, m) => error = m;
            // WaitAsync throws TimeoutException after 20 seconds, so a stuck job fails the test
            // instead of hanging it.
            await svc.DownloadFullClientAsync(GameClient.Profile.FilesBaseUrl, _game).WaitAsync(TimeSpan.FromSeconds(20));
            return (done, error);
        }

        private async Task Serve(HttpListenerContext ctx)
        {
            string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
            if (path == "/manifest.txt") { await LocalHttp.Send(ctx, Encoding.UTF8.GetBytes(_manifest)); return; }
            // Any path not under /files/ maps to an empty key, which is never in _files and so
            // gets 404.
            string rel = path.StartsWith("/files/", StringComparison.Ordinal) ? path.Substring(7) : "";
            // Recorded before the lookup, so 404 requests are also counted for the proxy test.
            _fileClientPorts.Enqueue(ctx.Request.RemoteEndPoint.Port);
            if (!_files.TryGetValue(rel, out byte[] body) || _missing.Contains(rel)) { await LocalHttp.Send(ctx, new byte[0], 404); return; }

            var res = ctx.Response;
            long from = 0, to = body.Length - 1;
            // A fixed ETag, so every response describes the same file version.
            res.AddHeader("ETag", "\"v1\"");
            // Only a single "bytes=from-" or "bytes=from-to" range is honoured. For example,
            // "bytes=1000-" on the 70000-byte patch gives 206, Content-Range bytes
            // 1000-69999/70000 and 69000 body bytes.
            Match m = Regex.Match(ctx.Request.Headers["Range"] ?? "", @"^bytes=(\d+)-(\d*)$");
            if (m.Success)
            {
                from = long.Parse(m.Groups[1].Value);
                // An end past the body is clamped to the last byte.
                if (m.Groups[2].Length > 0) to = Math.Min(to, long.Parse(m.Groups[2].Value));
                res.StatusCode = 206;
                res.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + body.Length);
            }
            res.ContentLength64 = to - from + 1;
            bool slow = rel == _slow && to > 0;
            // Counted before the first byte is written, so tests can see the request as open.
            if (slow) { Interlocked.Increment(ref _slowRequests); Interlocked.Exchange(ref _slowLastFrom, from); Interlocked.Increment(ref _slowOpen); }
            // A failed write, such as a paused client closing its connection, aborts the response;
            // the finally always lowers _slowOpen for slow requests.
            try
            {
                for (long pos = from; pos <= to;)
                {
                    // A slow response sends 16384 bytes per 40 ms, about 409600 bytes per second;
                    // any other response sends the whole remaining range in one write.
                    int n = (int)Math.Min(slow ? 16384 : int.MaxValue, to - pos + 1);
                    await res.OutputStream.WriteAsync(body, (int)pos, n);
                    pos += n;
                    if (slow) await Task.Delay(40);
                }
                res.Close();
            }
            catch (Exception) { res.Abort(); }
            finally { if (slow) Interlocked.Decrement(ref _slowOpen); }
        }

        private void Put(string rel, byte[] bytes)
        {
            // Missing parent folders are created before the write; rel may use forward slashes.
            string full = Path.Combine(_game, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, bytes);
        }

        private static async Task Until(Func<bool> condition, string what)
        {
            // Polls every 20 ms and fails with the given label once 8 seconds have passed.
            for (var sw = System.Diagnostics.Stopwatch.StartNew(); !condition(); await Task.Delay(20))
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(8), "timed out waiting: " + what);
        }

        /// <summary>
        /// One line per file in the form path|size|md5, joined with \n. When rel is given, that
        /// entry gets size in place of its real length.
        /// </summary>
        private static string ManifestText(Dictionary<string, byte[]> files, string rel = null, long size = 0)
            => string.Join("\n", files.Select(f => f.Key + "|" + (f.Key == rel ? size : f.Value.Length) + "|" + Md5(f.Value)));

        /// <summary>
        /// Lower-case hex MD5, the form the manifest carries.
        /// </summary>
        private static string Md5(byte[] b) => Convert.ToHexString(MD5.HashData(b)).ToLowerInvariant();

        /// <summary>
        /// Deterministic content: seed 1 starts 7, 38, 69, and different seeds give different bytes
        /// at the same length. The i / 251 term stops the pattern from repeating every 256 bytes.
        /// </summary>
        private static byte[] Bytes(int n, int seed) => Enumerable.Range(0, n).Select(i => (byte)(i * 31 + seed * 7 + i / 251)).ToArray();
    }
}
