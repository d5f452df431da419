/*
 * Obtains a verified release descriptor for a product and architecture by running the
 * velletor-verify.exe helper that sits next to this assembly and parsing its standard output as
 * JSON. ResolvePolicyAsync tries two or three sources in turn, each through FetchAsync with its
 * own timeout, and returns the first descriptor whose "product" field matches. A failed source
 * moves the loop on to the next one. After the last source fails, the failure is logged, possibly
 * reported, and an InvalidDataException is thrown. Background lookups share a per-key failure
 * streak, so non-crash failures are reported only once they happen repeatedly. The remaining
 * classes are JSON shapes for remote project data, proxy settings and a signed envelope.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrineTo.Services
{
    public static class ReleaseTrust
    {
        /// <summary>
        /// Upper bound on verifier stdout: 4 * 1024 * 1024 = 4,194,304 bytes. FetchAsync throws
        /// before the buffer would go past it.
        /// </summary>
        private const int MaxDescriptorBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Number of consecutive non-crash background failures for one key at which reporting
        /// starts.
        /// </summary>
        private const int BackgroundReportThreshold = 3;

        /// <summary>
        /// Success removes the key and returns false. A negative exit code returns true at once and
        /// leaves the count unchanged. Any other failure increments the count atomically and
        /// reports once it reaches the threshold. Example: three failures in a row with exit 1 give
        /// false, false, true, and every later failure also gives true until a success resets the
        /// key.
        /// </summary>
        internal static bool ShouldReportBackgroundFailure(string key, int exitCode, bool succeeded)
        {
            if (succeeded) { int _; _backgroundFailureStreaks.TryRemove(key, out _); return false; }
            if (exitCode < 0) return true;
            return _backgroundFailureStreaks.AddOrUpdate(key, 1, (_, prev) => prev + 1) >= BackgroundReportThreshold;
        }

        /// <summary>
        /// Empties every streak so each test starts from zero counts.
        /// </summary>
        internal static void ResetBackgroundStreaksForTests() => _backgroundFailureStreaks.Clear();

        /// <summary>
        /// Streak counts keyed by "product/architecture" and compared without regard to case. The
        /// map is static, so every caller in the process shares it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> _backgroundFailureStreaks =
            new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Carries the verifier's nonzero exit code. Because it derives from IOException, the retry
        /// filter in ResolvePolicyAsync catches it.
        /// </summary>
        private sealed class VerifierExitException : IOException
        {
            public int ExitCode { get; }
            public VerifierExitException(int exitCode, string message) : base(message) { ExitCode = exitCode; }
        }

        /// <summary>
        /// Foreground lookup that uses only the two network sources and no cached fallback.
        /// </summary>
        public static Task<JObject> ResolveAsync(string product, string architecture, CancellationToken ct)
            => ResolvePolicyAsync(product, architecture, ct, false);

        /// <summary>
        /// allowCached adds a third source. background changes the timeouts and routes the final
        /// report through the failure streak. Product and architecture are checked against fixed
        /// lists before they reach the verifier's command line.
        /// </summary>
        internal static async Task<JObject> ResolvePolicyAsync(string product, string architecture, CancellationToken ct, bool allowCached, bool background = false)
        {
            if (product != "launcher" && product != "arena" && product != "elvezo")
                throw new ArgumentException("Unknown product", nameof(product));
            if (architecture != "win-x86" && architecture != "win-x64")
                throw new ArgumentException("Unknown architecture", nameof(architecture));
            var dir = Path.GetDirectoryName(typeof(ReleaseTrust).Assembly.Location);
            var binary = Path.Combine(dir, "velletor-verify.exe");
            // State directory handed to the verifier: under local application data unless
            // TERRA_LAUNCHER_DATA_DIR holds a non-blank value, in which case a folder under
            // AppPaths.DataDirectory is used.
            var state = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("TERRA_LAUNCHER_DATA_DIR"))
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velletor", "ReleaseTrust")
                : Path.Combine(AppPaths.DataDirectory, "ReleaseTrust");
            // Only an allowCached arena/win-x64 lookup gets short timeouts and a different source
            // number on its last attempt.
            var installedArena = allowCached && product == "arena" && architecture == "win-x64";
            var sources = allowCached ? 3 : 2;
            var streakKey = product + "/" + architecture;
            var lastError = "";
            var lastExit = 0;
            // The first crash (a negative verifier exit or a Win32Exception) is kept across
            // attempts, so it can still be reported if a later source succeeds.
            int? nativeCrashCode = null;
            string nativeCrashError = null;
            Exception nativeCrashEx = null;
            for (var mirror = 0; mirror < sources; mirror++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // The per-attempt token cancels when the caller's token does or when the
                    // attempt's timeout elapses.
                    using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // Timeout in seconds: 12 for the first two sources of an installed-arena
                        // lookup, otherwise 20 for the first two sources of a background lookup,
                        // otherwise 45. The third source always gets 45.
                        attempt.CancelAfter(TimeSpan.FromSeconds(installedArena && mirror < 2 ? 12 : background && mirror < 2 ? 20 : 45));
                        // The source number passed to the verifier is the loop index, except that
                        // the third attempt of an installed-arena lookup passes 3 instead of 2.
                        var descriptor = await FetchAsync(binary, installedArena && mirror == 2 ? 3 : mirror, product, architecture,
                            state, attempt.Token).ConfigureAwait(false);
                        // Decoder set to throw on invalid byte sequences instead of replacing
                        // them.
                        var text = new UTF8Encoding(false, true).GetString(descriptor);
                        // Duplicate keys make parsing fail, so one property cannot carry two
                        // values.
                        var root = JObject.Parse(text, new JsonLoadSettings
                        {
                            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                        });
                        // Rejects a descriptor issued for a different product.
                        if ((string)root["product"] != product)
                            throw new InvalidDataException("Release product mismatch.");
                        ShouldReportBackgroundFailure(streakKey, 0, true);
                        // A crash on an earlier source is still reported, with its code and
                        // exception, even though this source succeeded.
                        if (nativeCrashCode.HasValue)
                        {
                            var msg = "ReleaseTrust recovered after verifier crash (" +
                                product + "/" + architecture + "): " + nativeCrashError;
                            ErrorReporter.Report("tuf_verify_failed", msg,
                                product == "launcher" ? null : product, nativeCrashCode,
                                null, null, null, nativeCrashEx);
                        }
                        return root;
                    }
                }
                catch (Exception ex) when ((ex is IOException || ex is InvalidDataException ||
                    ex is OperationCanceledException || ex is JsonException || ex is Win32Exception) && !ct.IsCancellationRequested)
                {
                    // Only the listed exception types are retried, and only while the caller's
                    // token is not cancelled. An attempt timeout surfaces as
                    // OperationCanceledException and moves on to the next source, whereas caller
                    // cancellation propagates out. The first negative verifier exit is kept as the
                    // crash to report.
                    if (ex is VerifierExitException ve)
                    {
                        lastExit = ve.ExitCode;
                        if (ve.ExitCode < 0 && nativeCrashCode == null)
                        {
                            nativeCrashCode = ve.ExitCode;
                            nativeCrashError = FileLogger.FormatException(ex);
                            nativeCrashEx = ex;
                        }
                    }
                    else if (ex is Win32Exception w)
                    {
                        // A Win32Exception, for example a failed process start, becomes the crash
                        // record whatever the sign of its code, provided none is held yet.
                        lastExit = w.NativeErrorCode;
                        if (nativeCrashCode == null)
                        {
                            nativeCrashCode = w.NativeErrorCode;
                            nativeCrashError = FileLogger.FormatException(ex);
                            nativeCrashEx = ex;
                        }
                    }
                    else
                        lastExit = 0;
                    // Only the last error text is kept here; the earlier ones go to the log.
                    lastError = FileLogger.FormatException(ex);
                    // While sources remain, log a warning and try the next one. The warning text
                    // depends on whether the first or the second source has just failed.
                    if (mirror + 1 < sources)
                    {
                        string detail;
                        if (mirror == 0)
                        {
                            detail = "Проверяем резервный источник обновлений.";
                        }
                        else
                        {
                            detail = "Проверяем сохранённые подписи и сроки последнего выпуска.";
                        }
                        FileLogger.Warn($"{detail} [{product}/{architecture} mirror={mirror}: {lastError}]");
                        continue;
                    }
                    // All sources have failed. The report code prefers the kept crash code over
                    // the last exit code. Foreground lookups always report. Background lookups
                    // report only when ShouldReportBackgroundFailure agrees, which means at once
                    // for a negative code and otherwise from the third failure in a row.
                    FileLogger.Error($"ReleaseTrust: не удалось подтвердить выпуск {product}/{architecture} после {sources} источников ({lastError})");
                    var reportCode = nativeCrashCode ?? lastExit;
                    if (!background || ShouldReportBackgroundFailure(streakKey, reportCode, false))
                        ErrorReporter.Report("tuf_verify_failed",
                            "ReleaseTrust failed (" + product + "/" + architecture + "): " +
                            (nativeCrashError ?? lastError),
                            product == "launcher" ? null : product, nativeCrashCode, null, null, null, nativeCrashEx ?? ex);
                }
            }
            // Reached only when the last source's catch block falls through the end of the loop.
            throw new InvalidDataException("Нет подтверждённых данных выпуска.");
        }

        /// <summary>
        /// Runs the verifier once with the arguments: source number, product, architecture and the
        /// quoted state path. Returns its stdout bytes if it exits with code 0.
        /// </summary>
        private static async Task<byte[]> FetchAsync(string binary, int mirror, string product, string architecture,
            string state, CancellationToken ct)
        {
            var psi = new ProcessStartInfo
            {
                FileName = binary, WorkingDirectory = Path.GetDirectoryName(binary),
                Arguments = $"{mirror} {product} {architecture} \"{state}\"",
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var p = new Process { StartInfo = psi })
            {
                if (!p.Start()) throw new IOException("Не удалось запустить проверку выпуска.");
                // Cancelling the token kills the process, which also ends the pending read.
                using (ct.Register(() => Stop(p)))
                using (var buffer = new MemoryStream())
                {
                    try
                    {
                        var stderrTask = p.StandardError.ReadToEndAsync(); // слить stderr независимо, чтобы не залипнуло
                        var chunk = new byte[16 * 1024];
                        var stream = p.StandardOutput.BaseStream;
                        int n;
                        // Reads stdout in 16 KB chunks until the stream ends.
                        while ((n = await stream.ReadAsync(chunk, 0, chunk.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            // The size check runs before each write. With 4,190,000 bytes
                            // buffered, another 16,384-byte chunk gives 4,206,384, which is more
                            // than 4,194,304, so it throws.
                            if (buffer.Length + n > MaxDescriptorBytes)
                                throw new InvalidDataException("Список выпуска слишком велик.");
                            buffer.Write(chunk, 0, n);
                        }
                        // WaitForExit blocks, so it runs on the thread pool instead of the
                        // caller's thread.
                        await Task.Run(() => p.WaitForExit()).ConfigureAwait(false);
                        var stderr = "";
                        try
                        {
                            // Waits at most 500 ms more for stderr, so slow stderr cannot hold up
                            // the result.
                            var done = await Task.WhenAny(stderrTask, Task.Delay(500)).ConfigureAwait(false);
                            if (done == stderrTask) stderr = ((await stderrTask.ConfigureAwait(false)) ?? "").Trim();
                        }
                        catch { /* даже хвост вывода не должен перекрывать exit-код */ }
                        // Checked after the wait, so a process killed by cancellation comes out as
                        // cancellation and not as a nonzero exit.
                        ct.ThrowIfCancellationRequested();
                        // On a nonzero exit, stderr is flattened to one line, cut to 350
                        // characters, logged, and thrown inside VerifierExitException along with
                        // the exit code.
                        if (p.ExitCode != 0)
                        {
                            var tail = stderr.Replace('\r', ' ').Replace('\n', ' ').Trim();
                            if (tail.Length > 350) tail = tail.Substring(0, 350);
                            FileLogger.Warn($"velletor-verify.exe [mirror={mirror}, {product}/{architecture}] exit={p.ExitCode}" +
                                (tail.Length > 0 ? ": " + tail : ""));
                            throw new VerifierExitException(p.ExitCode, tail.Length > 0 ? $"Проверка подлинности выпуска не пройдена (exit {p.ExitCode}: {tail})."
                                : $"Проверка подлинности выпуска не пройдена (exit {p.ExitCode}).");
                        }
                        return buffer.ToArray();
                    }
                    finally { Stop(p); }
                }
            }
        }

        /// <summary>
        /// Kills the process if it is still running. Both ignored exceptions cover a process that
        /// has already exited, has no associated process, or cannot be terminated. It is called
        /// from both the cancellation callback and the finally block, so it may run twice.
        /// </summary>
        private static void Stop(Process process)
        {
            try { if (!process.HasExited) process.Kill(); }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
        }
    }

    /// <summary>
    /// Two-language text pair. RuText and EnText return trimmed values and read null as empty.
    /// </summary>
    public sealed class RemoteText
    {
        [JsonProperty("ru")] public string Ru { get; set; }
        [JsonProperty("en")] public string En { get; set; }
        [JsonIgnore] public string RuText => (Ru ?? "").Trim();
        [JsonIgnore] public string EnText => (En ?? "").Trim();
    }

    /// <summary>
    /// Maintenance message in two languages with an optional end time.
    /// </summary>
    public sealed class RemoteMaintenance
    {
        [JsonProperty("ru")] public string Ru { get; set; }
        [JsonProperty("en")] public string En { get; set; }
        [JsonProperty("until")] public DateTime? Until { get; set; }
    }

    /// <summary>
    /// Notice text with a level string and an optional expiry.
    /// </summary>
    public sealed class RemoteNotice
    {
        [JsonProperty("ru")] public string Ru { get; set; }
        [JsonProperty("en")] public string En { get; set; }
        [JsonProperty("level")] public string Level { get; set; }
        [JsonProperty("until")] public DateTime? Until { get; set; }
    }

    public sealed class RemoteHighlight
    {
        [JsonProperty("title")] public RemoteText Title { get; set; }
        [JsonProperty("text")] public RemoteText Text { get; set; }
    }

    /// <summary>
    /// Dated milestone. At is not nullable, so a missing "at" leaves DateTime's default value.
    /// </summary>
    public sealed class RemoteMilestone
    {
        [JsonProperty("at")] public DateTime At { get; set; }
        [JsonProperty("label")] public RemoteText Label { get; set; }
        [JsonProperty("status")] public RemoteText Status { get; set; }
        [JsonProperty("hint")] public RemoteText Hint { get; set; }
    }

    /// <summary>
    /// Per-project section of the remote payload, mapped from snake_case JSON keys such as
    /// card_status and status_url.
    /// </summary>
    public sealed class RemoteProjectData
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("maintenance")] public RemoteMaintenance Maintenance { get; set; }
        [JsonProperty("kicker")] public RemoteText Kicker { get; set; }
        [JsonProperty("motto")] public RemoteText Motto { get; set; }
        [JsonProperty("description")] public RemoteText Description { get; set; }
        [JsonProperty("card_status")] public RemoteText CardStatus { get; set; }
        [JsonProperty("hint")] public RemoteText Hint { get; set; }
        [JsonProperty("facts")] public List<RemoteText> Facts { get; set; }
        [JsonProperty("highlights")] public List<RemoteHighlight> Highlights { get; set; }
        [JsonProperty("milestones")] public List<RemoteMilestone> Milestones { get; set; }
        [JsonProperty("links")] public Dictionary<string, string> Links { get; set; }
        [JsonProperty("domain")] public string Domain { get; set; }
        [JsonProperty("notice")] public RemoteNotice Notice { get; set; }
        [JsonProperty("status_url")] public string StatusUrl { get; set; }
    }

    /// <summary>
    /// Proxy entry: URL, country list, and an enabled flag that stays false when absent.
    /// </summary>
    public sealed class RemoteProxy
    {
        [JsonProperty("url")] public string Url { get; set; }
        [JsonProperty("countries")] public List<string> Countries { get; set; }
        [JsonProperty("enabled")] public bool Enabled { get; set; }
    }

    /// <summary>
    /// Top-level payload: format and version numbers, issue time, projects by key, proxy settings
    /// and a list of config URLs.
    /// </summary>
    public sealed class RemotePayload
    {
        [JsonProperty("format")] public int Format { get; set; }
        [JsonProperty("version")] public long Version { get; set; }
        [JsonProperty("issued_at")] public DateTime? IssuedAt { get; set; }
        [JsonProperty("projects")] public Dictionary<string, RemoteProjectData> Projects { get; set; }
        [JsonProperty("proxy")] public RemoteProxy Proxy { get; set; }
        [JsonProperty("config_urls")] public List<string> ConfigUrls { get; set; }
    }

    /// <summary>
    /// Envelope that carries the payload as a string, alongside a signature and a key id.
    /// </summary>
    internal sealed class SignedEnvelope
    {
        [JsonProperty("payload")] public string Payload { get; set; }
        [JsonProperty("signature")] public string Signature { get; set; }
        [JsonProperty("key_id")] public string KeyId { get; set; }
    }
}
