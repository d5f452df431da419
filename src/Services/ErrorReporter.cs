/*
 * Collects launcher error reports, strips tokens, secrets and user names out of them, rate-limits
 * them and posts them as gzip-compressed JSON. Report queues a send on the thread pool.
 * SavePendingCrash and SavePendingRecovery instead write a JSON file to the data directory, and
 * FlushPendingAsync later sends that file and deletes it on success. Every send goes through
 * SendInternalAsync, which cleans the fields and derives a signature. It then reserves a slot in
 * rate-limit state shared through a lock and a JSON state file, builds the payload with log and
 * crash tails, and commits or releases the slot depending on the outcome. Failures in sending,
 * file I/O and provider calls are swallowed and become a false result or an empty value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrineTo.Services.Download;
using PrineTo.ViewModels;

namespace PrineTo.Services
{
    /// <summary>
    /// Fire-and-forget error reports for the launcher.
    /// Product code calls Report / SavePendingCrash / SavePendingRecovery only.
    /// Auth (bearer token) and context are supplied via TokenProvider/ContextProvider.
    /// </summary>
    internal static class ErrorReporter
    {
        /// <summary>
        /// Used whenever EndpointOverride is blank; SendInternalAsync chooses between the two per
        /// send.
        /// </summary>
        internal const string DefaultEndpoint = "https://reports.launcher.example/api/launcher/v1/error-reports";
        /// <summary>
        /// At most six successful sends in any rolling 24 hours, counting reports still in flight
        /// against the same cap.
        /// </summary>
        private const int MaxReportsPer24Hours = 6;
        /// <summary>
        /// An identical signature is refused while its last successful send is less than 60 minutes
        /// old.
        /// </summary>
        private const int DedupWindowMinutes = 60;
        /// <summary>
        /// Upper bound in characters for the launcher log tail placed in the payload.
        /// </summary>
        private const int MaxLogChars = 140_000;
        /// <summary>
        /// Upper bound in characters for crash text, also the default limit for ReadGameCrashFiles.
        /// </summary>
        internal const int MaxCrashChars = 64_000;
        /// <summary>
        /// 480 KiB, or 491,520 bytes, of gzip output; BuildGzipPayload trims the tails once when
        /// the first attempt is larger.
        /// </summary>
        private const int MaxCompressedBytes = 480 * 1024;
        /// <summary>
        /// Holds the persisted RateLimitState in the data directory.
        /// </summary>
        private const string StateFileName = "error_report_state.json";
        /// <summary>
        /// Only one pending crash file exists, so each SavePendingCrash call targets the same path.
        /// </summary>
        private const string PendingCrashFileName = "pending_crash_report.json";
        private const string PendingRecoveryFileName = "pending_recovery_report.json";

        /// <summary>
        /// Guards both the in-flight set and every read-modify-write of the state file, so the
        /// quota check and the reservation happen as one step.
        /// </summary>
        private static readonly object _stateLock = new object();
        // Signatures reserved (counted) but not yet resolved by Commit/Release.
        // MUST be mutated under _stateLock.
        private static readonly HashSet<string> _inFlightSignatures =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static int _inFlightCount;                    // == _inFlightSignatures.Count, O(1) for quota math

        private static HttpClient CreateHttpClient()
        {
            // AllowAutoRedirect = false: a 30x must not replay Authorization cross-host.
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                // Matches the 8-second cancellation in PostGzipAsync, so a hung endpoint costs at
                // most about 8 seconds per report.
                Timeout = TimeSpan.FromSeconds(8)
            };
            try
            {
                // ParseAdd throws if the version string is not a valid product token; the catch
                // keeps the client usable without a User-Agent.
                client.DefaultRequestHeaders.UserAgent.ParseAdd("ZalraZo/" + ConfigService.LAUNCHER_VERSION);
            }
            catch { }
            return client;
        }

        /// <summary>
        /// One client is shared by all sends, so no connection pool is created per report.
        /// </summary>
        private static readonly HttpClient _http = CreateHttpClient();

        /// <summary>
        /// Keeps the "Bearer " prefix in group 1 and replaces a following run of eight or more
        /// token characters, so "Bearer abcdefgh12" becomes "Bearer [REDACTED]".
        /// </summary>
        private static readonly Regex BearerRegex = new Regex(
            @"(Bearer\s+)[A-Za-z0-9._\-+/=]{8,}",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Keeps the key name and separator, including an opening quote, and replaces the value up
        /// to whitespace, &amp;, a quote, comma, semicolon, } or ]. For example,
        /// "access_token=xyz&amp;x=1" becomes "access_token=[REDACTED]&amp;x=1".
        /// </summary>
        private static readonly Regex SecretPairRegex = new Regex(
            @"\b(bcdn_token|access_token|device_code|code_verifier|password|passwd|secret|api_key|apikey|token)([=:]\s*[""']?)[^\s&""',;}\]]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Replaces everything after an AccessKey or Authorization key up to the end of the line,
        /// so a header value that spans several tokens is removed whole.
        /// </summary>
        private static readonly Regex HeaderSecretRegex = new Regex(
            @"\b(AccessKey|Authorization)(\s*[:=]\s*)[^\r\n]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Replaces the folder name after a drive's Users directory, so "C:\Users\name\AppData"
        /// becomes "C:\Users\&lt;user&gt;\AppData".
        /// </summary>
        private static readonly Regex UserProfileRegex = new Regex(
            @"([A-Za-z]:[\\/]Users[\\/])[^\\/\r\n]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Tests: redirect state and pending files to another directory.</summary>
        internal static string DataDirectoryOverride { get; set; }

        /// <summary>Tests: custom POST URL.</summary>
        internal static string EndpointOverride { get; set; }

        /// <summary>Tests: bypass HTTP and inspect the gzip payload.</summary>
        internal static Func<byte[], string, bool> SendOverride { get; set; }

        /// <summary>Tests: always treat network as up.</summary>
        internal static bool SkipNetworkCheckForTests { get; set; }

        /// <summary>Tests: stable UTC "now" for occurred_at and rate-limit checks.</summary>
        internal static DateTime? UtcNowOverride { get; set; }

        /// <summary>
        /// Both providers are only called through SafeGetToken and SafeGetContext, which turn an
        /// exception into null.
        /// </summary>
        internal static Func<string> TokenProvider;
        internal static Func<ErrorReportContextSnapshot> ContextProvider;

        /// <summary>
        /// Every timestamp in this class, including occurred_at, quota checks and crash.log age, is
        /// read through here so one override controls them all.
        /// </summary>
        private static DateTime UtcNow => UtcNowOverride ?? DateTime.UtcNow;

        /// <summary>
        /// A blank override falls back to the application data directory; state, pending files,
        /// crash.log and the default log path all resolve from here.
        /// </summary>
        private static string ResolveDataDirectory() =>
            string.IsNullOrWhiteSpace(DataDirectoryOverride)
                ? AppPaths.DataDirectory
                : DataDirectoryOverride;

        /// <summary>
        /// Set only when no directory override is active, so an id computed for an overridden
        /// directory is never reused for the real one.
        /// </summary>
        private static string _cachedInstallId;

        /// <summary>
        /// Returns a stable, anonymous 32-hex-character id for this machine, user and data
        /// directory.
        /// </summary>
        internal static string GetInstallId()
        {
            // Only cache the production (non-overridden) path; tests flip override between cases.
            if (_cachedInstallId != null && string.IsNullOrWhiteSpace(DataDirectoryOverride))
                return _cachedInstallId;
            try
            {
                // Joining with "|" keeps the machine name, user name and data directory distinct
                // before hashing, so the id changes if any one of them changes.
                var raw = Environment.MachineName + "|" + Environment.UserName + "|" + ResolveDataDirectory();
                using (var sha = SHA256.Create())
                {
                    var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    // Only the first 16 of the 32 hash bytes are kept. Stripping the dashes and
                    // lowercasing gives exactly 32 hex characters.
                    var id = BitConverter.ToString(bytes, 0, 16).Replace("-", "").ToLowerInvariant();
                    if (string.IsNullOrWhiteSpace(DataDirectoryOverride))
                        _cachedInstallId = id;
                    return id;
                }
            }
            catch
            {
                // A fixed 32-character fallback keeps install_id well formed when hashing or
                // reading the environment fails.
                return "00000000000000000000000000000000";
            }
        }

        /// <summary>
        /// Applies the four patterns in a fixed order and returns an empty string for null or empty
        /// input, so callers can pass any text straight in.
        /// </summary>
        internal static string SanitizeSecrets(string input)
        {
            if (string.IsNullOrEmpty(input)) return "";
            var result = input;
            // The Bearer pattern runs before the header pattern. "Authorization: Bearer
            // abcdefgh12" first becomes "Authorization: Bearer [REDACTED]", and the header pattern
            // then collapses the rest of the line to "[REDACTED]".
            result = BearerRegex.Replace(result, "$1[REDACTED]");
            result = SecretPairRegex.Replace(result, "$1$2[REDACTED]");
            result = HeaderSecretRegex.Replace(result, "$1$2[REDACTED]");
            result = UserProfileRegex.Replace(result, "$1<user>");
            return result;
        }

        /// <summary>
        /// Decides whether a report stems from the user's own situation rather than a launcher
        /// defect; such reports are dropped before any work is queued.
        /// </summary>
        internal static bool IsUserCausedNoise(string eventType, string summary)
        {
            // A blank summary is treated as noise, so a report with nothing to describe is never
            // sent.
            if (string.IsNullOrWhiteSpace(summary)) return true;
            var s = summary;
            // Disk-space failures, in the listed Russian phrases or "Not enough disk space", are
            // matched case-insensitively anywhere in the summary.
            if (string.Equals(eventType, "download_failed", StringComparison.OrdinalIgnoreCase))
            {
                if (s.IndexOf("Недостаточно места на диске", StringComparison.OrdinalIgnoreCase) >= 0
                    || s.IndexOf("Not enough disk space", StringComparison.OrdinalIgnoreCase) >= 0
                    || s.IndexOf("Недостаточно места", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            // The listed sign-in messages mark an auth failure as user-caused; any other
            // auth_failed summary is reported.
            if (string.Equals(eventType, "auth_failed", StringComparison.OrdinalIgnoreCase))
            {
                if (s.IndexOf("Вход не подтверждён", StringComparison.OrdinalIgnoreCase) >= 0
                    || s.IndexOf("Срок подтверждения истёк", StringComparison.OrdinalIgnoreCase) >= 0
                    || s.IndexOf("одобренных тестеров", StringComparison.OrdinalIgnoreCase) >= 0
                    || s.IndexOf("Войдите в аккаунт", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Validates on the caller's thread, then queues the send and returns at once; the caller
        /// never awaits or learns the result.
        /// </summary>
        internal static void Report(
            string eventType,
            string summary,
            string projectId = null,
            int? win32Code = null,
            string filePath = null,
            string fileAttributes = null,
            string crashTail = null,
            Exception exception = null)
        {
            // No reporting happens in design preview or when file logging is disabled; the same
            // guard opens every public entry point.
            if (MainViewModel.DesignPreview || FileLogger.Disabled)
                return;
            if (string.IsNullOrWhiteSpace(eventType) || string.IsNullOrWhiteSpace(summary))
                return;
            if (IsUserCausedNoise(eventType, summary))
                return;

            // The time and context are captured before queuing, so the report reflects the moment
            // of the error rather than when the thread-pool task runs.
            var occurred = UtcNow;
            var ctx = SafeGetContext();
            // An explicit projectId wins over the context's project; NormalizeProjectId turns a
            // blank result into null.
            var resolvedProject = NormalizeProjectId(projectId ?? ctx?.ProjectId);
            var resolvedWin32 = win32Code;
            // An explicit win32Code is kept as is; otherwise a code is taken from the exception,
            // and only positive values are used.
            if (resolvedWin32 == null && exception != null)
            {
                var w = NativeFile.Win32Code(exception);
                if (w > 0) resolvedWin32 = w;
            }
            var resolvedCrash = crashTail ?? "";
            // Explicit crash text takes precedence; the full exception text, including the stack
            // trace, is only the fallback.
            if (string.IsNullOrWhiteSpace(resolvedCrash) && exception != null)
                resolvedCrash = exception.ToString();

            // The returned task is discarded. SendInternalAsync catches its own exceptions, so
            // nothing unobserved escapes from it.
            _ = Task.Run(() => SendInternalAsync(
                eventType, summary, resolvedProject, resolvedWin32, filePath, fileAttributes,
                resolvedCrash, ctx, occurred));
        }

        /// <summary>Persist a pending crash before the UI marks the error; sent once on next startup.</summary>
        internal static void SavePendingCrash(Exception ex, string source, string projectId = null)
        {
            // Writes synchronously so the record reaches disk even if the process ends right
            // after; FlushPendingAsync on a later start sends it.
            if (MainViewModel.DesignPreview || FileLogger.Disabled)
                return;
            try
            {
                var dir = ResolveDataDirectory();
                Directory.CreateDirectory(dir);
                var ctx = SafeGetContext();
                // The summary has the form "[source] TypeName: message". Without an exception it
                // reads "[source] Unhandled crash", and that text also becomes the crash tail.
                var summary = ex != null
                    ? "[" + source + "] " + ex.GetType().Name + ": " + ex.Message
                    : "[" + source + "] Unhandled crash";
                // A missing exception yields 0, which the next line turns into null just like a
                // non-positive code.
                int? win32 = ex != null ? NativeFile.Win32Code(ex) : 0;
                if (win32 <= 0) win32 = null;
                var pending = new PendingReport
                {
                    EventType = "launcher_crash",
                    ProjectId = NormalizeProjectId(projectId ?? ctx?.ProjectId),
                    Win32Code = win32,
                    Summary = TrimMax(SanitizeSecrets(summary), 480),
                    CrashTail = TrimMax(SanitizeSecrets(ex != null ? ex.ToString() : summary), MaxCrashChars),
                    OccurredAt = UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };
                // Written through a temp file, so a crash during the write does not leave a
                // half-written pending report behind.
                WriteJsonAtomic(Path.Combine(dir, PendingCrashFileName), pending);
            }
            catch { }
        }

        /// <summary>
        /// Records an update rollback for sending on a later start; the summary reads "Update
        /// rollback new -&gt; old: reason".
        /// </summary>
        internal static void SavePendingRecovery(string oldVersion, string newVersion, string reason)
        {
            if (MainViewModel.DesignPreview || FileLogger.Disabled)
                return;
            try
            {
                var dir = ResolveDataDirectory();
                Directory.CreateDirectory(dir);
                var pending = new PendingReport
                {
                    EventType = "update_recovery",
                    Summary = TrimMax(SanitizeSecrets(
                        "Update rollback " + newVersion + " -> " + oldVersion + ": " + reason), 480),
                    CrashTail = TrimMax(SanitizeSecrets(reason), 8192),
                    OccurredAt = UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };
                WriteJsonAtomic(Path.Combine(dir, PendingRecoveryFileName), pending);
            }
            catch { }
        }

        /// <summary>
        /// Runs the flush on the thread pool and returns its task, so a caller may await it or
        /// ignore it.
        /// </summary>
        internal static Task FlushPendingAsync()
        {
            if (MainViewModel.DesignPreview || FileLogger.Disabled)
                return Task.CompletedTask;
            return Task.Run((Func<Task>)FlushPendingNowAsync);
        }

        /// <summary>
        /// The crash file is flushed before the recovery file, one after the other. Each successful
        /// send consumes its own quota slot.
        /// </summary>
        internal static async Task FlushPendingNowAsync()
        {
            if (MainViewModel.DesignPreview || FileLogger.Disabled)
                return;
            await FlushPendingFileAsync(PendingCrashFileName).ConfigureAwait(false);
            await FlushPendingFileAsync(PendingRecoveryFileName).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends one pending file and removes it when the send succeeds, when it is unusable, or
        /// when it is too old; otherwise it stays for the next start.
        /// </summary>
        private static async Task FlushPendingFileAsync(string fileName)
        {
            var path = Path.Combine(ResolveDataDirectory(), fileName);
            if (!File.Exists(path))
                return;
            try
            {
                var raw = File.ReadAllText(path, Encoding.UTF8);
                var pending = JsonConvert.DeserializeObject<PendingReport>(raw);
                // A file with no event type or summary can never produce a report, so it is
                // deleted instead of being retried forever.
                if (pending == null || string.IsNullOrWhiteSpace(pending.EventType)
                    || string.IsNullOrWhiteSpace(pending.Summary))
                {
                    SafeDelete(path);
                    return;
                }
                DateTime occurred;
                // The stored string is read as UTC. An unparsable value falls back to now, which
                // keeps the report inside the 7-day window.
                if (!DateTime.TryParse(pending.OccurredAt, null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal
                        | System.Globalization.DateTimeStyles.AssumeUniversal, out occurred))
                    occurred = UtcNow;
                // No point re-reporting a week-old crash.
                if ((UtcNow - occurred).TotalDays > 7)
                {
                    SafeDelete(path);
                    return;
                }
                var ctx = SafeGetContext();
                // The current context is used, not the one from save time, because PendingReport
                // does not store a context.
                var sent = await SendInternalAsync(
                    pending.EventType,
                    pending.Summary,
                    NormalizeProjectId(pending.ProjectId),
                    pending.Win32Code,
                    pending.FilePath,
                    pending.FileAttributes,
                    pending.CrashTail ?? "",
                    ctx,
                    occurred).ConfigureAwait(false);
                // A false result covers no network, an exhausted quota, a duplicate signature and
                // a failed POST; in all these cases the file is kept for the next attempt.
                if (sent)
                    SafeDelete(path);
            }
            catch (JsonException) { SafeDelete(path); }
            catch
            {
                // keep file for next start unless it is oversized
                try
                {
                    // Files over 256 KiB are discarded after a failure so a file that keeps
                    // failing cannot grow unchecked across restarts.
                    var fi = new FileInfo(path);
                    if (fi.Length > 256 * 1024)
                        SafeDelete(path);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns true only when the payload was accepted with a 2xx status or by SendOverride;
        /// every other path, including exceptions, returns false.
        /// </summary>
        internal static async Task<bool> SendInternalAsync(
            string eventType,
            string summary,
            string projectId,
            int? win32Code,
            string filePath,
            string fileAttributes,
            string crashTail,
            ErrorReportContextSnapshot ctx,
            DateTime occurredUtc)
        {
            try
            {
                // Checked before any work and before reserving quota, so being offline never uses
                // up a slot.
                if (!SkipNetworkCheckForTests && !IsNetworkAvailable())
                    return false;

                // The summary is sanitized and flattened to one line before the signature is
                // computed, so the signature matches the text that is actually sent.
                var cleanSummary = SanitizeSecrets(summary).Replace('\r', ' ').Replace('\n', ' ').Trim();
                cleanSummary = TrimMax(cleanSummary, 480);
                // Falls back to the event type if sanitizing and trimming leave nothing, so the
                // summary field is never empty.
                if (cleanSummary.Length == 0)
                    cleanSummary = eventType;

                var cleanFile = string.IsNullOrWhiteSpace(filePath)
                    ? null
                    : TrimMax(SanitizeSecrets(filePath.Trim()).Replace('\\', '/'), 250);
                var cleanAttrs = string.IsNullOrWhiteSpace(fileAttributes)
                    ? null
                    : TrimMax(fileAttributes.Trim(), 115);

                // Built from the cleaned values, so two reports whose summaries differ only in
                // numbers or long hex ids share one signature.
                var signature = ComputeSignature(eventType, projectId, win32Code, cleanFile, cleanSummary);
                // A refusal here means the 24-hour cap is reached, the same signature is in
                // flight, or it was sent within the dedup window.
                if (!TryReserveQuota(signature, UtcNow))
                    return false;

                var sent = false;
                try
                {
                    // Building the payload reads the log, crash.log and drive information from
                    // disk, so it is done only after a slot has been reserved.
                    var gzipBody = BuildGzipPayload(
                        eventType, cleanSummary, projectId, win32Code, cleanFile, cleanAttrs,
                        crashTail, ctx, occurredUtc);

                    var endpoint = !string.IsNullOrWhiteSpace(EndpointOverride)
                        ? EndpointOverride
                        : DefaultEndpoint;

                    if (SendOverride != null)
                    {
                        sent = SendOverride(gzipBody, endpoint);
                    }
                    else
                    {
                        sent = await PostGzipAsync(gzipBody, endpoint).ConfigureAwait(false);
                    }
                    return sent;
                }
                finally
                {
                    // Runs after the awaited POST completes. Success persists the send time and
                    // signature; any failure, including an exception, only frees the in-flight
                    // slot so it does not count.
                    if (sent) CommitQuota(signature, UtcNow);
                    else ReleaseQuota(signature);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds the JSON report and compresses it. When the result exceeds MaxCompressedBytes, it
        /// keeps the newest 32,000 log characters and the first 16,000 crash characters and
        /// compresses once more.
        /// </summary>
        internal static byte[] BuildGzipPayload(
            string eventType, string cleanSummary, string projectId, int? win32Code,
            string cleanFile, string cleanAttrs, string crashTail,
            ErrorReportContextSnapshot ctx, DateTime occurredUtc)
        {
            // Log and crash text are read here rather than passed in, so both reflect the state of
            // the files at send time.
            var logTail = ReadSanitizedLogTail(MaxLogChars);
            var crash = ReadSanitizedCrashText(crashTail, MaxCrashChars);
            var env = BuildEnvironment(ctx);

            // Optional fields are sent as explicit JSON nulls rather than being left out, so every
            // report has the same set of keys.
            var payload = new JObject
            {
                ["event_type"] = eventType,
                ["project_id"] = projectId != null ? (JToken)projectId : JValue.CreateNull(),
                ["launcher_version"] = ConfigService.LAUNCHER_VERSION,
                ["os_info"] = TrimMax(SystemInfo.Current.LogLine, 160),
                ["install_id"] = GetInstallId(),
                ["win32_code"] = win32Code.HasValue ? (JToken)win32Code.Value : JValue.CreateNull(),
                ["file_path"] = cleanFile != null ? (JToken)cleanFile : JValue.CreateNull(),
                ["file_attributes"] = cleanAttrs != null ? (JToken)cleanAttrs : JValue.CreateNull(),
                ["summary"] = cleanSummary,
                ["environment"] = env,
                ["log_tail"] = logTail.Length > 0 ? (JToken)logTail : JValue.CreateNull(),
                ["crash_tail"] = crash.Length > 0 ? (JToken)crash : JValue.CreateNull(),
                ["occurred_at"] = occurredUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")
            };

            var json = payload.ToString(Formatting.None);
            var gzip = CompressUtf8(json);
            // Most reports fit on the first attempt; the trimming below is only reached for very
            // large log or crash text.
            if (gzip.Length <= MaxCompressedBytes)
                return gzip;

            // Trim tails and retry once under the gzip cap.
            payload["log_tail"] = logTail.Length > 32000 ? (JToken)logTail.Substring(logTail.Length - 32000) : payload["log_tail"];
            payload["crash_tail"] = crash.Length > 16000 ? (JToken)crash.Substring(0, 16000) : payload["crash_tail"];
            json = payload.ToString(Formatting.None);
            return CompressUtf8(json);
        }

        /// <summary>
        /// Sends one POST; a redirect is not followed and counts as failure, because any status
        /// outside 200 to 299 returns false.
        /// </summary>
        private static async Task<bool> PostGzipAsync(byte[] gzipBody, string endpoint)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Post, endpoint))
            {
                var content = new ByteArrayContent(gzipBody);
                // The body is gzip bytes of UTF-8 JSON, so the Content-Type describes the JSON and
                // Content-Encoding tells the server to inflate it first.
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json")
                {
                    CharSet = "utf-8"
                };
                content.Headers.ContentEncoding.Add("gzip");
                req.Content = content;
                req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                // The Authorization header is added only when the provider returns a token of at
                // least 32 characters; otherwise the report goes without authentication.
                var token = SafeGetToken();
                if (!string.IsNullOrEmpty(token))
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                {
                    // ResponseHeadersRead completes as soon as the status line arrives, so the
                    // response body is never downloaded.
                    using (var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                    {
                        var code = (int)resp.StatusCode;
                        return code >= 200 && code < 300;
                    }
                }
            }
        }

        /// <summary>
        /// Collects environment details for the report; context values are added only when they are
        /// not blank.
        /// </summary>
        private static JObject BuildEnvironment(ErrorReportContextSnapshot ctx)
        {
            var env = new JObject
            {
                ["os_build"] = SystemInfo.Current.Build,
                ["x64_capable"] = SystemInfo.Current.CanRunX64,
                ["is_polygon"] = false
            };
            if (ctx != null)
            {
                if (!string.IsNullOrWhiteSpace(ctx.ProxyMode)) env["proxy_mode"] = ctx.ProxyMode;
                if (!string.IsNullOrWhiteSpace(ctx.Country)) env["country"] = ctx.Country;
                if (!string.IsNullOrWhiteSpace(ctx.Language)) env["language"] = ctx.Language;
                env["light_mode"] = ctx.LightMode;
                // A flag records whether a game directory is set, and its free space and count of
                // partial files are added only in that case.
                env["game_dir_set"] = !string.IsNullOrWhiteSpace(ctx.GameDirectory);
                if (!string.IsNullOrWhiteSpace(ctx.GameDirectory))
                {
                    var gd = TryGetFreeSpace(ctx.GameDirectory);
                    if (gd.HasValue) env["free_bytes"] = gd.Value;
                    env["partial_count"] = CountPartialFilesBounded(ctx.GameDirectory);
                }
            }
            // Free space on the data directory's drive is reported whether or not a context is
            // available.
            var dataFree = TryGetFreeSpace(ResolveDataDirectory());
            if (dataFree.HasValue)
                env["data_free_bytes"] = dataFree.Value;
            return env;
        }

        /// <summary>
        /// Looks up the free space of the drive that holds the path; it returns null when the path
        /// has no root, the drive is not ready, or a lookup throws.
        /// </summary>
        private static long? TryGetFreeSpace(string path)
        {
            try
            {
                var root = Path.GetPathRoot(Path.GetFullPath(path));
                if (string.IsNullOrEmpty(root)) return null;
                var drive = new DriveInfo(root);
                return drive.IsReady ? drive.AvailableFreeSpace : (long?)null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Counts *.partial files in the game directory, in its Data folder and in each direct
        /// subfolder of Data, skipping reparse points. It stops at 50, so a directory with 80 such
        /// files reports 50.
        /// </summary>
        private static int CountPartialFilesBounded(string gameDir)
        {
            try
            {
                if (!Directory.Exists(gameDir) || GameClient.IsReparsePoint(gameDir))
                    return 0;
                int count = 0;
                // Only the top level of each folder is listed, which keeps the scan fast on large
                // game installs.
                foreach (var _ in Directory.EnumerateFiles(gameDir, "*.partial"))
                {
                    if (++count >= 50) return count;
                }
                var data = Path.Combine(gameDir, "Data");
                if (Directory.Exists(data) && !GameClient.IsReparsePoint(data))
                {
                    foreach (var _ in Directory.EnumerateFiles(data, "*.partial"))
                    {
                        if (++count >= 50) return count;
                    }
                    foreach (var dir in Directory.EnumerateDirectories(data))
                    {
                        if (GameClient.IsReparsePoint(dir)) continue;
                        foreach (var _ in Directory.EnumerateFiles(dir, "*.partial"))
                        {
                            if (++count >= 50) return count;
                        }
                    }
                }
                return count;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns up to maxChars of the newest log text, prepending the rotated .prev file when
        /// the current log is short, and sanitizes the result.
        /// </summary>
        internal static string ReadSanitizedLogTail(int maxChars)
        {
            try
            {
                var dir = ResolveDataDirectory();
                var path = FileLogger.LogPath ?? Path.Combine(dir, "launcher.log");
                // With a directory override, the log is read from that directory even when
                // FileLogger has its own path.
                if (!string.IsNullOrWhiteSpace(DataDirectoryOverride))
                    path = Path.Combine(dir, "launcher.log");
                var prev = path + ".prev";
                var tail = ReadFileTail(path, maxChars);
                if (tail.Length < maxChars && File.Exists(prev))
                {
                    // 32 characters are kept free for the separator line. For example, a
                    // 100,000-character tail with a 140,000 limit leaves 39,968 for the .prev
                    // file; gaps of 1024 or less are not filled.
                    var need = maxChars - tail.Length - 32;
                    if (need > 1024)
                    {
                        var prevTail = ReadFileTail(prev, need);
                        tail = prevTail.Length > 0
                            ? prevTail + "\n--- [rotated launcher.log] ---\n" + tail
                            : tail;
                    }
                }
                return SanitizeSecrets(tail);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Combines the start of at most two game crash files under "=== name ===" headers, then
        /// trims and sanitizes the whole text.
        /// </summary>
        internal static string ReadGameCrashFiles(List<string> files, int maxChars = MaxCrashChars)
        {
            if (files == null || files.Count == 0) return "";
            var sb = new StringBuilder();
            foreach (var path in files.Take(2))
            {
                try
                {
                    if (!File.Exists(path) || GameClient.IsReparsePoint(path))
                        continue;
                    sb.Append("=== ").Append(Path.GetFileName(path)).AppendLine(" ===");
                    // Each file gets at most 32,000 characters and never more than the remaining
                    // budget; once the budget is used up, the request is zero or negative and
                    // ReadFileHead returns an empty string.
                    var head = ReadFileHead(path, Math.Min(32000, maxChars - sb.Length));
                    sb.AppendLine(head);
                    if (sb.Length >= maxChars) break;
                }
                catch { }
            }
            return SanitizeSecrets(TrimMax(sb.ToString(), maxChars));
        }

        /// <summary>
        /// Explicit crash text wins; otherwise crash.log in the data directory is used only if it
        /// was written in the last 24 hours, and then only its last 16,384 characters at most.
        /// </summary>
        private static string ReadSanitizedCrashText(string explicitCrash, int maxChars)
        {
            if (!string.IsNullOrWhiteSpace(explicitCrash))
                return TrimMax(SanitizeSecrets(explicitCrash), maxChars);
            var path = Path.Combine(ResolveDataDirectory(), "crash.log");
            if (File.Exists(path))
            {
                try
                {
                    var fi = new FileInfo(path);
                    if ((UtcNow - fi.LastWriteTimeUtc).TotalHours <= 24)
                        return SanitizeSecrets(ReadFileTail(path, Math.Min(maxChars, 16384)));
                }
                catch { }
            }
            return "";
        }

        /// <summary>
        /// Reads the end of a file that another process may still be writing or deleting, and
        /// returns at most maxChars characters.
        /// </summary>
        private static string ReadFileTail(string path, int maxChars)
        {
            if (!File.Exists(path) || maxChars <= 0) return "";
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    // Two bytes are read per requested character, capped at 320 KiB. A request for
                    // 140,000 characters reads the last 280,000 bytes.
                    var byteBudget = Math.Min(maxChars * 2, 320 * 1024);
                    var start = Math.Max(0L, fs.Length - byteBudget);
                    fs.Position = start;
                    var buf = new byte[fs.Length - start];
                    int read = 0;
                    while (read < buf.Length)
                    {
                        var n = fs.Read(buf, read, buf.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    var s = Encoding.UTF8.GetString(buf, 0, read);
                    // When reading starts in the middle of the file, the first, partial line is
                    // dropped, as long as a newline with text after it exists.
                    if (start > 0)
                    {
                        var cut = s.IndexOf('\n');
                        if (cut >= 0 && cut + 1 < s.Length) s = s.Substring(cut + 1);
                    }
                    return s.Length > maxChars ? s.Substring(s.Length - maxChars) : s;
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Reads the start of a file with the same sharing flags as ReadFileTail; budget is the
        /// smaller of file length, twice maxChars, and 128 KiB.
        /// </summary>
        private static string ReadFileHead(string path, int maxChars)
        {
            if (!File.Exists(path) || maxChars <= 0) return "";
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    var budget = (int)Math.Min(fs.Length, Math.Min(maxChars * 2, 128 * 1024));
                    var buf = new byte[budget];
                    int read = 0;
                    while (read < budget)
                    {
                        var n = fs.Read(buf, read, budget - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    var s = Encoding.UTF8.GetString(buf, 0, read);
                    return s.Length > maxChars ? s.Substring(0, maxChars) : s;
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Compresses the UTF-8 bytes of the JSON string with gzip and returns the whole compressed
        /// stream.
        /// </summary>
        private static byte[] CompressUtf8(string json)
        {
            var utf8 = Encoding.UTF8.GetBytes(json);
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable, and disposing the GZipStream first
                // writes the gzip footer, so ToArray must come after this block.
                using (var gzip = new GZipStream(ms, CompressionLevel.Optimal, true))
                    gzip.Write(utf8, 0, utf8.Length);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// If the network state cannot be queried, the network is assumed to be up, so the POST
        /// decides instead.
        /// </summary>
        private static bool IsNetworkAvailable()
        {
            try { return NetworkInterface.GetIsNetworkAvailable(); }
            catch { return true; }
        }

        private static ErrorReportContextSnapshot SafeGetContext()
        {
            try { return ContextProvider?.Invoke(); } catch { return null; }
        }

        /// <summary>
        /// Tokens that are blank or shorter than 32 characters are treated as missing, so no
        /// Authorization header is sent.
        /// </summary>
        private static string SafeGetToken()
        {
            try
            {
                var t = TokenProvider?.Invoke();
                return !string.IsNullOrWhiteSpace(t) && t.Length >= 32 ? t : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Trims, lowercases and caps the id at 32 characters; blank input gives null, which is
        /// sent as a JSON null.
        /// </summary>
        private static string NormalizeProjectId(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            var s = id.Trim().ToLowerInvariant();
            return s.Length > 32 ? s.Substring(0, 32) : s;
        }

        /// <summary>
        /// Keeps the first maxLen characters, so the end of an over-long value is lost.
        /// </summary>
        private static string TrimMax(string value, int maxLen)
        {
            if (value.Length > maxLen) return value.Substring(0, maxLen);
            return value;
        }

        /// <summary>
        /// Returns a 64-hex-character SHA-256 of the normalized fields, used as the dedup key. For
        /// example, "Read failed: 5 bytes at 1234" normalizes to "read failed: # bytes at #".
        /// </summary>
        private static string ComputeSignature(string eventType, string projectId,
            int? win32Code, string filePath, string summary)
        {
            // Hex runs of 16 or more characters and every run of digits become "#", so changing
            // offsets, counts and ids do not create new signatures.
            var normalized = Regex.Replace(summary.ToLowerInvariant(), @"\b[0-9a-f]{16,}\b|\d+", "#");
            normalized = Regex.Replace(normalized, @"\s+", " ").Trim();
            // Only the first 140 characters of the normalized summary count, so summaries that
            // differ only after that point are treated as duplicates.
            if (normalized.Length > 140) normalized = normalized.Substring(0, 140);
            var raw = string.Join("|", new[]
            {
                eventType,
                projectId ?? "",
                win32Code.HasValue ? win32Code.Value.ToString() : "",
                (filePath ?? "").ToLowerInvariant(),
                normalized
            });
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Atomically reserve a quota slot so parallel reports can't overshoot the cap.</summary>
        private static bool TryReserveQuota(string signature, DateTime nowUtc)
        {
            // The state file is reloaded on every call, so quota written by an earlier run or
            // process is respected.
            lock (_stateLock)
            {
                var state = LoadStateLocked();
                PruneState(state, nowUtc);
                // Sends still in flight count as used. With 5 sends recorded in the last 24 hours
                // and 1 in flight, 5 + 1 >= 6 refuses the new report.
                if (state.SentUtc.Count + _inFlightCount >= MaxReportsPer24Hours)
                    return false;
                // Refuses a second copy of a report while the first is still being sent, before
                // either is recorded.
                if (_inFlightSignatures.Contains(signature))
                    return false;
                DateTime lastSent;
                if (state.Signatures.TryGetValue(signature, out lastSent))
                {
                    // A signature sent 59 minutes ago is refused. At 60 minutes PruneState has
                    // already removed it, so the report passes.
                    if ((nowUtc - lastSent).TotalMinutes < DedupWindowMinutes)
                        return false;
                }
                // The reservation is kept in memory only; it is written to disk by CommitQuota or
                // dropped by ReleaseQuota.
                _inFlightSignatures.Add(signature);
                _inFlightCount++;
                return true;
            }
        }

        private static void ReleaseQuota(string signature)
        {
            lock (_stateLock)
            {
                // Removal is tied to the set, so releasing a signature that was never reserved
                // leaves the count unchanged.
                if (_inFlightSignatures.Remove(signature) && _inFlightCount > 0)
                    _inFlightCount--;
            }
        }

        private static void CommitQuota(string signature, DateTime nowUtc)
        {
            lock (_stateLock)
            {
                if (_inFlightSignatures.Remove(signature) && _inFlightCount > 0)
                    _inFlightCount--;
                // The state is reloaded under the lock, so records written by other commits since
                // the reservation are kept.
                var state = LoadStateLocked();
                PruneState(state, nowUtc);
                // The commit time is used, not the reservation time, so the dedup window starts
                // when the send finished.
                state.SentUtc.Add(nowUtc);
                state.Signatures[signature] = nowUtc;
                SaveStateLocked(state);
            }
        }

        private static void PruneState(RateLimitState state, DateTime nowUtc)
        {
            // Removes send times older than 24 hours, or more than an hour in the future, which
            // keeps a clock set back from blocking reports.
            var dayAgo = nowUtc.AddHours(-24);
            state.SentUtc.RemoveAll(t => t < dayAgo || t > nowUtc.AddHours(1));
            // Signatures at or past the 60-minute window, or dated more than an hour ahead, are
            // dropped; what remains is exactly what can block a duplicate.
            var expired = state.Signatures
                .Where(kv => (nowUtc - kv.Value).TotalMinutes >= DedupWindowMinutes || kv.Value > nowUtc.AddHours(1))
                .Select(kv => kv.Key).ToList();
            foreach (var k in expired)
                state.Signatures.Remove(k);
        }

        /// <summary>
        /// Persisted quota data: a list of successful send times for the daily cap, and a map from
        /// signature to last send time for the dedup window.
        /// </summary>
        private sealed class RateLimitState
        {
            public List<DateTime> SentUtc { get; set; } = new List<DateTime>();
            public Dictionary<string, DateTime> Signatures { get; set; } =
                new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing, unreadable or empty state file yields fresh state; the caller must already
        /// hold _stateLock.
        /// </summary>
        private static RateLimitState LoadStateLocked()
        {
            var path = Path.Combine(ResolveDataDirectory(), StateFileName);
            try
            {
                if (!File.Exists(path))
                    return new RateLimitState();
                var json = File.ReadAllText(path, Encoding.UTF8);
                return JsonConvert.DeserializeObject<RateLimitState>(json) ?? new RateLimitState();
            }
            catch { return new RateLimitState(); }
        }

        /// <summary>
        /// Write failures are swallowed, so a send that succeeded still returns true even when its
        /// quota record is lost.
        /// </summary>
        private static void SaveStateLocked(RateLimitState state)
        {
            try
            {
                var dir = ResolveDataDirectory();
                Directory.CreateDirectory(dir);
                WriteJsonAtomic(Path.Combine(dir, StateFileName), state);
            }
            catch { }
        }

        // GUID-suffixed tmp avoids collisions between concurrent writers.
        private static void WriteJsonAtomic(string path, object obj)
        {
            // The temp file sits next to the target so the final move stays on the same volume.
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tmp, JsonConvert.SerializeObject(obj), Encoding.UTF8);
                NativeFile.MoveReplace(tmp, path);
            }
            finally
            {
                // Runs whether or not the move succeeded, so a failed write leaves no temp file
                // behind.
                SafeDelete(tmp);
            }
        }

        private static void SafeDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        /// <summary>
        /// Disk form of a deferred report, written by SavePendingCrash and SavePendingRecovery and
        /// read back by FlushPendingFileAsync.
        /// </summary>
        private sealed class PendingReport
        {
            public string EventType { get; set; } = "";
            public string ProjectId { get; set; }
            public int? Win32Code { get; set; }
            public string Summary { get; set; } = "";
            public string FilePath { get; set; }
            public string FileAttributes { get; set; }
            public string CrashTail { get; set; }
            /// <summary>
            /// Stored as a UTC string in the form "yyyy-MM-ddTHH:mm:ssZ" and parsed back as
            /// universal time when flushed.
            /// </summary>
            public string OccurredAt { get; set; } = "";
        }
    }
}
