/*
 * Decides whether the installed launcher should move to a newer release and stages that release's
 * package. LauncherRelease.Parse turns a release policy JSON into a strictly checked record:
 * version, minimum version, size, SHA-256, halt flag, exactly two mirrors and optional recovery
 * packages. LauncherUpdater.ResolveAsync obtains that policy for the operating system's
 * architecture. CheckAsync passes the release to VerifiedPackage.DownloadAsync while holding an
 * exclusive lock file, then waits until the caller allows replacement. It then resolves the policy
 * again and stages the package only if the policy still names the same package. MonitorAsync
 * repeats CheckAsync every ten minutes until cancelled.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using Velopack;
using Velopack.Locators;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Linq;
using PrineTo;
using PrineTo.Services;
using PrineTo.Models;

namespace PrineTo.Services
{
    public sealed class LauncherRelease
    {
        public Version Version { get; }
        public Version Minimum { get; }
        public long Size { get; }
        public string Sha256 { get; }
        public bool Halted { get; }
        public Uri[] Mirrors { get; }
        /// <summary>
        /// Keyed by the three-part version text, for example "1.9.3". Only Parse adds entries, and
        /// it rejects a repeated key.
        /// </summary>
        internal Dictionary<string, RecoveryPackage> Fallbacks { get; } = new Dictionary<string, RecoveryPackage>();

        private LauncherRelease(Version version, Version minimum, long size, string sha256, bool halted, Uri[] mirrors)
        {
            Version = version; Minimum = minimum; Size = size; Sha256 = sha256; Halted = halted; Mirrors = mirrors;
        }

        public static LauncherRelease Parse(string json, string architecture)
        {
            // The default Newtonsoft setting lets a later duplicate property replace the earlier
            // one. Error makes the parse throw instead, so a descriptor can never carry two values
            // for one field.
            JObject o = JObject.Parse(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // A missing field casts to null and fails its comparison or type test, so an absent
            // field is rejected just like a wrong one. For example, no "schema" gives null != 1
            // and throws.
            if ((int?)o["schema"] != 1 || (string)o["product"] != "launcher" || (string)o["channel"] != "stable" || (string)o["arch"] != architecture || o["size"]?.Type != JTokenType.Integer || o["halted"]?.Type != JTokenType.Boolean) throw new InvalidDataException("Invalid launcher release descriptor.");
            Version version = ParseVersion((string)o["version"]), minimum = ParseVersion((string)o["minimum"]);
            long size = (long)o["size"]; string sha = (string)o["sha256"] ?? "";
            // Enforces minimum <= version and a size from 1 to 1073741824 bytes. The hash must be
            // exactly 64 lowercase hex digits, so uppercase is rejected. "urls" must be an array
            // of exactly two entries.
            if (minimum > version || size < 1 || size > 1073741824L || !Regex.IsMatch(sha, "\\A[0-9a-f]{64}\\z") || !(o["urls"] is JArray urls) || urls.Count != 2) throw new InvalidDataException("Invalid package size, hash, mirrors or allowed version.");
            // Each mirror must be a string forming an absolute URI with the allowed scheme, no
            // user info and no fragment. One bad entry aborts the whole parse rather than being
            // skipped.
            Uri[] mirrors = urls.Select(token => { if (token.Type != JTokenType.String || !Uri.TryCreate((string)token, UriKind.Absolute, out Uri u) || !AllowedTransport(u) || u.UserInfo.Length != 0 || u.Fragment.Length != 0) throw new InvalidDataException("Invalid package address."); return u; }).ToArray();
            var release = new LauncherRelease(version, minimum, size, sha, (bool)o["halted"], mirrors);
            // "fallbacks" is optional. When present it must be an array of at most 64 entries, or
            // the whole descriptor is rejected.
            if (o["fallbacks"] != null)
            {
                if (!(o["fallbacks"] is JArray fallbacks) || fallbacks.Count > 64) throw new InvalidDataException("Invalid recovery list.");
                foreach (JToken token in fallbacks)
                {
                    Version candidate = ParseVersion((string)token["version"]);
                    string hash = (string)token["sha256"] ?? "";
                    long packageSize = (long?)token["size"] ?? 0;
                    // A candidate must satisfy minimum <= candidate < version. With version 2.0.0
                    // and minimum 1.5.0, 1.9.3 is accepted, while 2.0.0 and 1.4.9 throw, as does a
                    // second 1.9.3. A missing or non-integer size reads as 0 above and then fails
                    // the type test.
                    if (candidate >= version || candidate < minimum || token["size"]?.Type != JTokenType.Integer || packageSize < 1 || packageSize > 1073741824L || !SignedGameManifest.ValidHash(hash) || release.Fallbacks.ContainsKey(candidate.ToString())) throw new InvalidDataException("Invalid recovery package.");
                    release.Fallbacks.Add(candidate.ToString(), new RecoveryPackage(hash, packageSize));
                }
            }
            return release;
        }

        /// <summary>Tests only: the scheme mirrors must use instead of https (a loopback server speaks http).</summary>
        internal static string SchemeOverride { get; set; }

        internal static bool AllowedTransport(Uri uri) => uri.Scheme == (SchemeOverride ?? Uri.UriSchemeHttps);
        internal static Version ParseVersion(string text)
        {
            if (!Version.TryParse(text, out Version parsed) || parsed.Build < 0 || parsed.Revision != -1 || parsed.ToString() != text) throw new InvalidDataException("Expected a three-part version.");
            return parsed;
        }

        internal sealed class RecoveryPackage
        {
            internal string Hash { get; }
            internal long Size { get; }
            internal RecoveryPackage(string hash, long size) { Hash = hash; Size = size; }
        }
    }

    internal static class LauncherUpdater
    {
        /// <summary>
        /// Reflects the operating system rather than the process, so a 32-bit process on 64-bit
        /// Windows still asks for the win-x64 release.
        /// </summary>
        private static readonly string Architecture = Environment.Is64BitOperatingSystem ? "win-x64" : "win-x86";

        /// <summary>
        /// The resolved policy is rendered as compact JSON and re-parsed, so every source that
        /// allowCached and background may select passes the same strict checks in Parse.
        /// </summary>
        internal static async Task<LauncherRelease> ResolveAsync(CancellationToken ct, bool allowCached = false, bool background = false)
            => LauncherRelease.Parse((await ReleaseTrust.ResolvePolicyAsync("launcher", Architecture, ct, allowCached, background).ConfigureAwait(false)).ToString(Newtonsoft.Json.Formatting.None), Architecture);

        internal static async Task CheckAsync(Func<bool> canReplace, CancellationToken ct, bool background = false)
        {
            // Returns before any network request when the app is not a Velopack installation.
            var manager = new UpdateManager(AppDomain.CurrentDomain.BaseDirectory);
            if (!manager.IsInstalled) return;
            var local = Version.Parse(ConfigService.LAUNCHER_VERSION);
            LauncherRelease release = await ResolveAsync(ct, background: background).ConfigureAwait(false);
            // Skips when the release is halted, not newer than the running version, or already
            // recorded as rejected by UpdateRecovery.
            if (release.Halted || local >= release.Version || UpdateRecovery.Rejected(release.Version.ToString())) return;
            string fileName = manager.AppId + "-" + release.Version + "-full.nupkg";
            string destination = Path.Combine(VelopackLocator.Current.PackagesDir, fileName);
            Directory.CreateDirectory(VelopackLocator.Current.PackagesDir);
            // The lock file is opened with FileShare.None, so a concurrent check in another
            // process fails to open it with an IOException. MonitorAsync logs that failure and
            // retries later. The lock is released when the stream is disposed.
            using (new FileStream(Path.Combine(VelopackLocator.Current.PackagesDir, "velletor-update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                await VerifiedPackage.DownloadAsync(release, destination, ct).ConfigureAwait(false);
                while (!canReplace()) await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                // The policy is re-read after a possibly long wait. If it is now halted or names a
                // different version, size or hash, the method returns without staging.
                LauncherRelease latest = await ResolveAsync(ct, background: background).ConfigureAwait(false);
                if (latest.Halted || latest.Version != release.Version || latest.Size != release.Size || latest.Sha256 != release.Sha256) return;
                // The stream from OpenVerified stays open across the metadata checks and the Stage
                // call, and is disposed only afterwards.
                using (FileStream held = await Task.Run(() => VerifiedPackage.OpenVerified(destination, latest), ct).ConfigureAwait(false))
                {
                    var asset = VelopackAsset.FromNupkgNoChecksum(destination);
                    // The package's own metadata must describe a full package with this app id,
                    // the same version text and the expected file name.
                    if (asset.Type != VelopackAssetType.Full || asset.PackageId != manager.AppId || asset.Version.ToString() != latest.Version.ToString() || asset.FileName != fileName)
                        throw new InvalidDataException("Внутренние данные пакета расходятся с подписанным выпуском.");
                    ct.ThrowIfCancellationRequested();
                    // canReplace is asked again because the caller's state may have changed during
                    // verification. A false answer abandons this attempt.
                    if (!canReplace()) return;
                    FileLogger.Info("Применяем проверенное обновление лаунчера " + latest.Version);
                    UpdateRecovery.Stage(manager.AppId, latest);
                }
            }
        }

        internal static async Task MonitorAsync(Func<bool> canReplace, CancellationToken ct)
        {
            // The first check runs immediately and later ones follow ten-minute pauses.
            while (!ct.IsCancellationRequested)
            {
                // Cancellation stops the loop only when this token was cancelled. Other
                // cancellations, such as HTTP timeouts, fall through as ordinary failures that are
                // logged and retried.
                try { await CheckAsync(canReplace, ct, background: true).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception e) { FileLogger.Warn("Обновление лаунчера отложено: " + e.Message); }
                // Cancellation during the pause also ends the loop.
                try { await Task.Delay(TimeSpan.FromMinutes(10), ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
        }
    }
}
