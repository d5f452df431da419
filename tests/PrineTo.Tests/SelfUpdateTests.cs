/*
 * Checks the launcher's self-update: LauncherRelease.Parse turns a JSON descriptor into a release,
 * and VerifiedPackage.DownloadAsync fetches it from the release's mirrors. The download must
 * resume a cut transfer from the next mirror and refuse bytes whose size or SHA-256 differ. Each
 * download test stands up a LocalHttp loopback server whose handler scripts the answers and counts
 * requests, and a TempDir holding the destination. The static SchemeOverride is shared state, so
 * it is set only around Parse and restored in finally.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PrineTo.Services;
using Xunit;

namespace PrineTo.Tests
{
    /// <summary>Launcher self-update: the release descriptor's rules and the verified package download.</summary>
    public class SelfUpdateTests
    {
        /// <summary>
        /// 262144 deterministic bytes; half of them, 131072, is the offset the resume must ask for.
        /// </summary>
        private static readonly byte[] Package = Enumerable.Range(0, 256 * 1024).Select(i => (byte)(i * 7)).ToArray();

        /// <summary>
        /// Lowercase hex is the form the descriptor must carry; the uppercase digest below is
        /// refused.
        /// </summary>
        private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

        /// <summary>
        /// Every field passes the rules: version 1.5.0 is at least minimum 1.2.0, and the two
        /// mirrors are tried in order.
        /// </summary>
        private static JObject Descriptor(string mirror0, string mirror1, byte[] package) => new JObject
        {
            ["schema"] = 1, ["product"] = "launcher", ["channel"] = "stable", ["arch"] = "win-x64",
            ["size"] = package.Length, ["halted"] = false, ["version"] = "1.5.0", ["minimum"] = "1.2.0",
            ["sha256"] = Sha(package), ["urls"] = new JArray(mirror0, mirror1)
        };

        /// <summary>The release as the updater gets it, its mirrors on the loopback server (http).</summary>
        private static LauncherRelease Release(LocalHttp server, byte[] package)
        {
            LauncherRelease.SchemeOverride = "http";
            try { return LauncherRelease.Parse(Descriptor(server.Url + "a/pkg", server.Url + "b/pkg", package).ToString(), "win-x64"); }
            finally { LauncherRelease.SchemeOverride = null; }
        }

        [Fact]
        public async Task SelfUpdateDownloadResumesAfterACutAndDeliversTheVerifiedPackage()
        {
            using var tmp = new TempDir();
            var ranges = new ConcurrentQueue<string>();
            int requests = 0;
            using var server = new LocalHttp(async ctx =>
            {
                ranges.Enqueue(ctx.Request.RawUrl + " " + ctx.Request.Headers["Range"]);
                // The increment is atomic because the listener can run handlers concurrently.
                if (Interlocked.Increment(ref requests) == 1)
                {
                    // The first answer promises the whole package and the connection drops halfway.
                    ctx.Response.ContentLength64 = Package.Length;
                    // Half the body is flushed, then the delay lets it reach the client before
                    // Abort. The client sees a body shorter than the promised length rather than a
                    // clean end.
                    await ctx.Response.OutputStream.WriteAsync(Package, 0, Package.Length / 2);
                    await ctx.Response.OutputStream.FlushAsync();
                    await Task.Delay(200);
                    ctx.Response.Abort();
                    return;
                }
                // "bytes=131072-" gives 131072, and the tail is sent as a 206 partial answer.
                long from = long.Parse(ctx.Request.Headers["Range"].Replace("bytes=", "").TrimEnd('-'));
                ctx.Response.AddHeader("Content-Range", "bytes " + from + "-" + (Package.Length - 1) + "/" + Package.Length);
                await LocalHttp.Send(ctx, Package.Skip((int)from).ToArray(), 206);
            });
            // A fresh packages folder lets the final listing prove nothing else is left beside the
            // package.
            string destination = Path.Combine(tmp.Sub("packages"), "ZalraZo-1.5.0-full.nupkg");
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

            await VerifiedPackage.DownloadAsync(Release(server, Package), destination, cts.Token);

            Assert.Equal(Package, File.ReadAllBytes(destination));
            // The second mirror is asked for the rest only: a Range from what the first one gave.
            Assert.Equal(new[] { "/a/pkg ", "/b/pkg bytes=" + Package.Length / 2 + "-" }, ranges);
            // No partial or temporary file survives the resume.
            Assert.Equal(new[] { destination }, Directory.GetFiles(Path.GetDirectoryName(destination)));
        }

        [Fact]
        public async Task SelfUpdateDownloadRefusesAPackageWhoseHashOrSizeDiffers()
        {
            // Same size, other bytes: only the hash tells it; one byte more: the size tells it.
            byte[] forged = Package.ToArray();
            // Flipping one bit keeps the length, so only the hash differs.
            forged[1000] ^= 1;
            foreach (byte[] served in new[] { forged, Package.Concat(new byte[1]).ToArray() })
            {
                using var tmp = new TempDir();
                int requests = 0;
                // Every request, whatever its Range, gets the whole served body.
                using var server = new LocalHttp(ctx => { Interlocked.Increment(ref requests); return LocalHttp.Send(ctx, served); });
                string destination = Path.Combine(tmp.Sub("packages"), "ZalraZo-1.5.0-full.nupkg");
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

                var error = await Assert.ThrowsAsync<IOException>(() => VerifiedPackage.DownloadAsync(Release(server, Package), destination, cts.Token));

                // Both the hash and the size mismatch surface as InvalidDataException wrapped in
                // an IOException.
                Assert.IsType<InvalidDataException>(error.InnerException);
                // Four requests reach the two mirrors before the download gives up.
                Assert.Equal(4, requests);
                // Nothing is kept: no package, and no partial a later attempt would resume.
                Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(destination)));
            }
        }

        [Fact]
        public void LauncherReleaseIsAcceptedOnlyWhenEveryRuleHolds()
        {
            // Https mirrors pass without the override.
            var descriptor = Descriptor("https://updates.example/launcher.nupkg", "https://mirror.example/launcher.nupkg", Package);
            var release = LauncherRelease.Parse(descriptor.ToString(), "win-x64");
            Assert.Equal(new Version(1, 5, 0), release.Version);
            Assert.Equal(new Version(1, 2, 0), release.Minimum);
            Assert.Equal(new[] { "updates.example", "mirror.example" }, release.Mirrors.Select(u => u.Host));

            // Each case breaks one field: an http mirror, a minimum above the 1.5.0 version,
            // another product, an arch other than the requested win-x64, and an uppercase hash.
            // DeepClone leaves the valid descriptor untouched for the next case.
            foreach (var (field, broken) in new[]
            {
                ("urls", "[\"http://updates.example/launcher.nupkg\", \"https://mirror.example/launcher.nupkg\"]"),
                ("minimum", "\"1.6.0\""),
                ("product", "\"arena\""),
                ("arch", "\"win-x86\""),
                ("sha256", "\"0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF\""),
            })
            {
                var bad = (JObject)descriptor.DeepClone();
                bad[field] = JToken.Parse(broken);
                Assert.Throws<InvalidDataException>(() => LauncherRelease.Parse(bad.ToString(), "win-x64"));
            }
        }
    }
}
