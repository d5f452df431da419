using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PrineTo.Models;

namespace PrineTo.Services
{
    /// <summary>
    /// Lightweight client-package change checks for project tabs and the launcher.
    ///
    /// Normal project state must never probe the network (see ProjectUpdateState).
    /// Only the selected project on the idle Main screen may trigger FetchRemoteCatalogSha256Async.
    /// </summary>
    public static class ClientUpdateChecker
    {
        /// <summary>How often the selected idle screen re-checks the remote catalog hash.</summary>
        public static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(3);

        /// <summary>Minimum gap between two selected-screen probes.</summary>
        public static readonly TimeSpan TabProbeCooldown = TimeSpan.FromSeconds(30);

        /// <summary>Network ceiling for the small ReleaseTrust policy document probe.</summary>
        public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(45);

        /// <summary>Test seam: (projectId, ct) returns remote catalog sha256 or null/empty.</summary>
        internal static Func<string, CancellationToken, Task<string>> ProbeOverride { get; set; }

        public static bool SupportsSignedCatalogUpdates(ProjectProfile project)
        {
            if (project == null) return false;
            // "arena" counts as signed-catalog regardless of its ManifestKind.
            return project.Id == "arena"
                || project.ManifestKind == ManifestKind.SignedCatalog;
        }

        /// <summary>
        /// True when the client file list described by the two manifests is identical:
        /// same file count and same verified card (Path / Size / SignedSha256 / Hash) per path.
        /// </summary>
        public static bool ManifestsMatch(FileManifestResponse left, FileManifestResponse right)
        {
            if (left == null || right == null) return false;

            // Primary: the signed/verified catalog hash that identifies the whole file set.
            bool leftHasCatalog = SignedGameManifest.ValidHash(left.CatalogSha256 ?? "");
            bool rightHasCatalog = SignedGameManifest.ValidHash(right.CatalogSha256 ?? "");
            // When both sides carry a valid catalog hash, that hash alone decides and the file
            // lists are not compared. With only one valid hash, the per-file comparison below
            // applies.
            if (leftHasCatalog && rightHasCatalog)
                return string.Equals(
                    left.CatalogSha256, right.CatalogSha256, StringComparison.OrdinalIgnoreCase);

            var a = left.Files;
            var b = right.Files;
            if (a == null || b == null) return false;
            if (a.Count != b.Count) return false;

            // Compare by catalog path; require every (path,size,sig,hash) tuple to match.
            var leftByPath = a
                .Where(f => f != null && !string.IsNullOrEmpty(f.Path))
                .ToDictionary(
                    f => f.Path.Replace('\\', '/'),
                    StringComparer.OrdinalIgnoreCase);
            // Left entries without a path are dropped, so any such entry makes the counts differ
            // and the match fail. Paths compare case-insensitively with either slash.
            if (leftByPath.Count != b.Count) return false;

            foreach (var fb in b)
            {
                if (fb == null || string.IsNullOrEmpty(fb.Path)) return false;
                FileEntry fa;
                if (!leftByPath.TryGetValue(fb.Path.Replace('\\', '/'), out fa)) return false;
                if (fa.Size != fb.Size) return false;
                // A null hash and an empty one compare as equal here.
                if (!string.Equals(fa.SignedSha256 ?? "", fb.SignedSha256 ?? "", StringComparison.OrdinalIgnoreCase))
                    return false;
                if (!string.Equals(fa.Hash ?? "", fb.Hash ?? "", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>True when the local persisted catalog stamp differs from remote (update needed).</summary>
        public static bool NeedsCatalogRefresh(string localCatalogSha256, string remoteCatalogSha256)
        {
            // A missing or malformed remote hash never requests a refresh. An empty local stamp
            // with a valid remote hash always does.
            if (!SignedGameManifest.ValidHash(remoteCatalogSha256 ?? ""))
                return false;
            return !string.Equals(localCatalogSha256 ?? "", remoteCatalogSha256,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Pure anti-spam guard for the selected-screen poller: within cooldown, do not probe again.
        /// </summary>
        public static bool IsProbeCooldownActive(
            DateTime? lastProbeUtc,
            DateTime utcNow,
            TimeSpan cooldown)
        {
            if (!lastProbeUtc.HasValue) return false;
            TimeSpan delta = utcNow - lastProbeUtc.Value;
            // A last probe in the future (clock moved back) gives a negative delta and ends the
            // cooldown. Example: last probe 10:00:00, now 10:00:20, cooldown 30 s gives active.
            return delta >= TimeSpan.Zero && delta < cooldown;
        }

        /// <summary>
        /// One small trusted catalog-hash read. Never runs outside the selected idle screen.
        /// Returns null on offline/failure (caller keeps its current classification).
        /// </summary>
        public static async Task<string> FetchRemoteCatalogSha256Async(
            string projectId,
            CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(projectId)) return null;

            // The override skips the network-availability check and the policy checks; only the
            // hash format is validated.
            var probe = ProbeOverride;
            if (probe != null)
            {
                try
                {
                    string p = await probe(projectId, ct).ConfigureAwait(false);
                    return SignedGameManifest.ValidHash(p ?? "")
                        ? p.ToLowerInvariant() : null;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { return null; }
            }

            try
            {
                if (!NetworkInterface.GetIsNetworkAvailable())
                    return null;
            }
            catch { }

            try
            {
                using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    timeoutCts.CancelAfter(ProbeTimeout);
                    // Lightweight policy/hash read only — no unpack/catalog body download here.
                    JObject policy = await ReleaseTrust.ResolvePolicyAsync(
                        projectId, "win-x64", timeoutCts.Token,
                        false, true).ConfigureAwait(false);
                    // Every field must match exactly. A missing field reads as null and fails, so
                    // "halted" must be present and false.
                    if ((int?)policy["schema"] != 1) return null;
                    if ((string)policy["channel"] != "stable") return null;
                    if ((string)policy["arch"] != "win-x64") return null;
                    if ((bool?)policy["halted"] != false) return null;
                    string remote = ((string)policy["catalogSha256"] ?? "")
                        .Trim().ToLowerInvariant();
                    return SignedGameManifest.ValidHash(remote) ? remote : null;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return null; /* offline or malformed — caller keeps local truth */ }
        }

        /// <summary>Short display form: first 12 hex chars, or "—" when missing.</summary>
        internal static string ShortHash(string hash)
        {
            if (string.IsNullOrWhiteSpace(hash)) return "—";
            string h = hash.Trim();
            return h.Length <= 12 ? h : h.Substring(0, 12);
        }
    }
}
