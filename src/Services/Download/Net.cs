/*
 * Provides the HTTP side of file downloads, which is choosing between a proxy path and a direct
 * path and moving between them, along with the helpers that write resumable downloads to disk.
 * HttpTransport builds one HttpClient per path on demand, under a single lock. Callers pass back
 * the path flag that GetClient returned when they call OnSuccess or OnPathFailure, and the
 * PathVerdict that comes back says whether to switch paths or to probe the other one. NativeFile
 * writes at explicit file offsets and replaces files through kernel32. PartialState stores resume
 * progress as JSON, writing it first to a write-through temp file and then moving that file into
 * place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrineTo.Services.Download
{
    // ================== ТРАНСПОРТ ==================

    internal sealed partial class HttpTransport : IDisposable
    {
        /// <summary>
        /// Built again on every access from the launcher version, and Create adds it to each client
        /// it makes.
        /// </summary>
        public static string UserAgent { get { return "TerraLauncher/" + ConfigService.LAUNCHER_VERSION; } }
        private const long ProbeBytes = 1048576; private const double MinProbeRate = 131072;
        private const long WindowMs = 30000;

        private readonly DownloadOptions _o;
        private readonly ByteCounter _net;
        /// <summary>
        /// Created on first use by GetClient, at most one per path, and released only in Dispose.
        /// </summary>
        private HttpClient _proxyClient, _directClient;
        private readonly ProxyAddress _platform;
        /// <summary>
        /// Lease handed out together with the platform proxy client and held until Dispose.
        /// </summary>
        private IDisposable _platformLease;
        /// <summary>
        /// Optional callback that rewrites the request URI before each send.
        /// </summary>
        private readonly Func<Uri, CancellationToken, Task<Uri>> _authorizeArena;
        /// <summary>
        /// The path currently in use, with true meaning direct; it is read and changed only under
        /// _lock.
        /// </summary>
        private bool _direct;
        // ---- watchdog/адаптивность ----
        private int _connectFailures, _silentFailures;
        private bool _altProbeRunning;
        private long _nextAltProbeMs; private int _altProbeFails;
        /// <summary>
        /// A value of -1 means no failure streak is running. The last-switch and net-event times
        /// start far in the past, so the 60 s and 10 s windows do not block at startup; for
        /// example, with now = 0, 0 - (-1000000) is greater than 60000.
        /// </summary>
        private long _failStreakStartMs = -1, _lastSwitchMs = -1000000, _netEventMs = -1000000, _lastTickMs = -1;
        private readonly object _lock = new object();
        private readonly long[] _bodyBytes = new long[2];
        /// <summary>
        /// Slot 0 holds the statistics that OnPathFailure reads for the proxy path.
        /// </summary>
        private readonly PathStat[] _ps = new PathStat[] { new PathStat(), new PathStat() };
        private bool _disposed;

        /// <summary>
        /// The authorize callback is awaited before sending. ResponseHeadersRead makes the call
        /// return as soon as headers arrive, so the caller streams the body and must dispose the
        /// response.
        /// </summary>
        internal async Task<HttpResponseMessage> SendFileAsync(HttpClient client, HttpRequestMessage request, CancellationToken ct)
        {
            if (_authorizeArena != null)
                request.RequestUri = await _authorizeArena(request.RequestUri, ct).ConfigureAwait(false);
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// The handler belongs to the client and is disposed with it. The infinite timeout leaves
        /// cancellation to the token alone. With decompression off, body bytes arrive as sent.
        /// Redirects are followed and cookies are not kept.
        /// </summary>
        public static HttpClient Create(bool useProxy)
        {
            var h = new HttpClientHandler();
            h.UseProxy = useProxy; h.AutomaticDecompression = DecompressionMethods.None;
            h.AllowAutoRedirect = true; h.UseCookies = false;
            var c = new HttpClient(h, true); c.Timeout = Timeout.InfiniteTimeSpan;
            c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UserAgent);
            return c;
        }

        /// <summary>
        /// With the platform proxy enabled, DownloadProxy.Decide is asked once, and the address is
        /// kept only when the decision is to use a proxy and an address is given. The transport
        /// starts on the direct path only when there is no platform proxy and the options do not
        /// ask for the system proxy.
        /// </summary>
        public HttpTransport(DownloadOptions o, ByteCounter net = null, bool usePlatformProxy = true,
            Func<Uri, CancellationToken, Task<Uri>> authorizeArena = null)
        {
            _o = o; _authorizeArena = authorizeArena;
            _net = net;
            if (usePlatformProxy)
            {
                ProxyDecision d = DownloadProxy.Decide();
                if (d.UseProxy && d.Address != null) _platform = d.Address;
                if (d.UseProxy || d.FellBack || DownloadProxy.ConfiguredUrl != null)
                    FileLogger.Info("Загрузка: " + (d.UseProxy
                           ? "через прокси платформы " + d.ProxyDisplay + " (" + d.Reason + ")"
                           : "напрямую — " + d.Reason));
            }
            _direct = _platform == null && !o.UseProxy;
        }
        public bool UsesPlatformProxy { get { return _platform != null; } }
        private bool HasProxyPath { get { return _platform != null || _o.UseProxy; } }
        private string ProxyKind { get { return _platform != null ? "прокси платформы" : "системный прокси"; } }
        /// <summary>
        /// Returns null when the system proxy does not apply to this URI, and OnPathFailure then
        /// gives up on fallback.
        /// </summary>
        private string ProxyNameFor(Uri u) { return _platform != null ? _platform.Display : SystemProxyFor(u); }
        /// <summary>
        /// There are three cases. Without a platform proxy, the only difference between paths is
        /// whether the system proxy is used. With a platform proxy, the direct path still follows
        /// _o.UseProxy for the system proxy. The proxy path gets a client and a lease from
        /// DownloadProxy.
        /// </summary>
        private HttpClient CreatePath(bool direct)
        {
            if (_platform == null) return Create(!direct);
            if (direct) return Create(_o.UseProxy);
            IDisposable lease;
            HttpClient c = DownloadProxy.CreateProxyClient(_platform, out lease, true);
            _platformLease = lease;
            return c;
        }
        /// <summary>
        /// Upper-cases the first character and returns an empty string unchanged.
        /// </summary>
        private static string Cap(string s) { return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }
        /// <summary>
        /// Reports a switch to direct as a failure and anything else as working, and only when a
        /// platform proxy is in use.
        /// </summary>
        private void NotePlatform(bool toDirect, string why)
        {
            if (_platform == null) return;
            if (toDirect) DownloadProxy.ReportFailure(why); else DownloadProxy.ReportWorking();
        }

        // ---- путь и клиенты ----

        public bool IsDirect { get { lock (_lock) return _direct; } }
        public HttpClient Client { get { bool _; return GetClient(out _); } }
        /// <summary>
        /// Throws ObjectDisposedException after Dispose. Clients are created inside the lock, so
        /// concurrent callers share one client per path. The direct flag returned here should go
        /// back into OnSuccess and OnPathFailure so that late reports from a path already abandoned
        /// are ignored.
        /// </summary>
        public HttpClient GetClient(out bool direct)
        {
            HttpClient c;
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException("HttpTransport");
                direct = _direct;
                if (_direct) c = _directClient ?? (_directClient = CreatePath(true));
                else c = _proxyClient ?? (_proxyClient = CreatePath(false));
            }
            return c;
        }

        /// <summary>
        /// Returns null when there is no default proxy, when the URI bypasses it, when the proxy
        /// resolves to the target's own scheme and server (meaning no proxy), or on any exception.
        /// Otherwise it returns the proxy's host:port.
        /// </summary>
        public static string SystemProxyFor(Uri u)
        {
            try
            {
                IWebProxy p = WebRequest.DefaultWebProxy;
                if (p == null || p.IsBypassed(u)) return null;
                Uri proxy = p.GetProxy(u);
                if (proxy == null || Uri.Compare(proxy, u, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
                    return null;
                return proxy.Authority;
            }
            catch { return null; }
        }

        /// <summary>
        /// After this stamp, OnPathFailure ignores every failure except 407 for 10 s.
        /// </summary>
        public void NoteNetEvent()
        {
            lock (_lock) _netEventMs = Clock.Ms;
        }

        /// <summary>
        /// Each Win entry is read as [timeMs, bytes, connMs]. The span runs from the first entry to
        /// the last plus 1000 ms, so entries at 5000 and 8000 give 4000, and a single entry gives
        /// 1000. An empty queue leaves everything at 0.
        /// </summary>
        private static void WindowSums(PathStat s, out long bytes, out long connMs, out long span)
        {
            bytes = 0; connMs = 0; span = 0;
            long first = -1, last = -1;
            foreach (long[] e in s.Win)
            {
                if (first < 0) first = e[0];
                last = e[0];
                bytes += e[1];
                connMs += e[2];
            }
            if (first >= 0) span = last - first + 1000;
        }

        /// <summary>
        /// A report from a path that is no longer current is dropped, so it cannot reset the
        /// counters of the new path.
        /// </summary>
        public void OnSuccess(bool direct)
        {
            lock (_lock)
            {
                if (direct != _direct) return;
                _connectFailures = 0;
                _silentFailures = 0;
                _failStreakStartMs = -1;
            }
        }

        public static bool IsProxyErrorStatus(int status)
        {
            return status == 407 || status == 502 || status == 503 || status == 504;
        }

        /// <summary>Ответ оригина — не повод уходить в fallback: Range не поддержан (416), файл
        /// пропал/переехал (404/410).</summary>
        private static bool IsOriginAnswer(int status)
        {
            return (status >= 200 && status < 300) || status == 416 || status == 404 || status == 410;
        }

        /// <summary>
        /// Returns an empty verdict when fallback is off, when there is no proxy path, when no
        /// proxy applies to the URI, after Dispose, for a stale path, or within 10 s of
        /// NoteNetEvent unless the error is a 407. Any other failure either switches to direct or
        /// asks the caller to probe the other path.
        /// </summary>
        public PathVerdict OnPathFailure(Uri u, bool direct, Exception ex,
                                           bool proxyAuth = false, int proxyStatus = 0)
        {
            PathVerdict v = new PathVerdict();
            if (!_o.AllowDirectFallback || !HasProxyPath) return v;
            string name = ProxyNameFor(u);
            if (name == null) return v;
            // A failure is hard if it is a 407, or a connect-level failure that arrived with no
            // proxy status.
            bool hardProxyError = proxyAuth || (proxyStatus == 0 && IsConnectFailure(ex));
            lock (_lock)
            {
                if (_disposed || direct != _direct) return v; // уже ушли/перестроились
                long now = Clock.Ms;
                if (now - _netEventMs < 10000 && !proxyAuth) return v;
                bool hardConnect;
                if (hardProxyError)
                {
                    _connectFailures++;
                    if (!_direct)
                    {
                        PathStat p = _ps[0];
                        bool recentBody = p.EverBody && now - p.LastBodyMs < 10000;
                        // On the proxy path, a 407 switches at once. Otherwise the second hard
                        // failure switches, but only if no body bytes arrived in the last 10 s:
                        // the first failure makes the count 1 and nothing happens, and the second
                        // makes it 2 and switches.
                        if (proxyAuth || (_connectFailures >= 2 && !recentBody))
                        {
                            SwitchLocked(true, now);
                            v.SwitchLog = Cap(ProxyKind) + " " + name + " недоступен (" + Short(ex, proxyAuth) + ") — качаем напрямую";
                            NotePlatform(true, Short(ex, proxyAuth));
                        }
                        return v;
                    }
                    hardConnect = true;
                }
                else hardConnect = false;

                // Hard failures on the direct path do not raise the silent count. The streak start
                // is stamped on the first failure after a success.
                if (!hardConnect) _silentFailures++;
                if (_failStreakStartMs < 0) _failStreakStartMs = now;
                bool toProbe;
                if (!_direct)
                {
                    PathStat p = _ps[0];
                    // If the proxy path never delivered a body, a probe starts after 2 silent
                    // failures, or after 1 if it was a header timeout. Otherwise it needs 3 silent
                    // failures, a streak of at least 60 s, and no body since the streak began. For
                    // example, failures at 0, 30 s and 65 s with the last body at -5 s trigger a
                    // probe.
                    if (!p.EverBody)
                        toProbe = _silentFailures >= 2 || (_silentFailures >= 1 && IsHeaderTimeout(ex));
                    else
                        toProbe = _silentFailures >= 3 && now - _failStreakStartMs >= 60000 && p.LastBodyMs < _failStreakStartMs;
                }
                else
                {
                    // On the direct path, all failures count, but a probe waits until more than 60
                    // s after the last switch.
                    toProbe = _silentFailures + _connectFailures >= 3 && now - _lastSwitchMs > 60000;
                }
                // Only one probe is requested at a time, and none before _nextAltProbeMs.
                // _altProbeRunning stays set here, so later failures do not ask for another probe.
                if (toProbe && !_altProbeRunning && now >= _nextAltProbeMs)
                { _altProbeRunning = true; v.ProbeAlternate = true;
                }
            }
            return v;
        }

        /// <summary>
        /// The continuation runs only for faulted tasks and reads Exception, so the fault counts as
        /// observed and is not raised as an unobserved task exception.
        /// </summary>
        private static void ObserveQuietly(Task t)
        {
            t.ContinueWith(x => { var _ = x.Exception; },
                           CancellationToken.None,
                           TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                           TaskScheduler.Default);
        }

        /// <summary>
        /// Walks the whole InnerException chain, because HttpClient wraps socket and web errors.
        /// </summary>
        public static bool IsHeaderTimeout(Exception ex)
        {
            for (Exception c = ex; c != null; c = c.InnerException)
            {
                if (c is TimeoutException) return true;
                var we = c as WebException;
                if (we != null && we.Status == WebExceptionStatus.Timeout) return true;
                var se = c as SocketException;
                if (se != null && se.SocketErrorCode == SocketError.TimedOut) return true;
            }
            return false;
        }
        private static string Short(Exception ex, bool proxyAuth) { return proxyAuth ? "HTTP 407" : ErrorText(ex); }

        /// <summary>
        /// Counts as a connect failure: refused, network or host unreachable, host not found, and
        /// proxy name resolution failure, at any depth of the chain.
        /// </summary>
        public static bool IsConnectFailure(Exception ex)
        {
            for (Exception c = ex; c != null; c = c.InnerException)
            {
                var we = c as WebException;
                if (we != null)
                { if (we.Status == WebExceptionStatus.ConnectFailure || we.Status == WebExceptionStatus.ProxyNameResolutionFailure) return true;
                }
                var se = c as SocketException;
                if (se != null)
                    switch (se.SocketErrorCode)
                    {
                        case SocketError.NetworkUnreachable:
                        case SocketError.ConnectionRefused:
                        case SocketError.HostUnreachable:
                        case SocketError.HostNotFound:
                            return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Keeps the innermost non-blank message, flattens line breaks, cuts to 160 characters plus
        /// an ellipsis, and puts the outer exception's type name in front. For example, an
        /// HttpRequestException wrapping a SocketException gives "HttpRequestException: " followed
        /// by the socket message. Null gives "".
        /// </summary>
        public static string ErrorText(Exception ex)
        {
            if (ex == null) return "";
            string s = ex.Message;
            for (Exception c = ex.InnerException; c != null; c = c.InnerException)
                if (!string.IsNullOrWhiteSpace(c.Message)) s = c.Message;
            if (s != null)
            {
                s = s.Replace('\r', ' ').Replace('\n', ' ').Trim();
                if (s.Length > 160) s = s.Substring(0, 160) + "…";
            }
            return ex.GetType().Name + ": " + s;
        }

        /// <summary>
        /// The result is clamped to 0..3600 seconds. A date form is measured from now, so a date in
        /// the past gives 0. A missing or unreadable header also gives 0.
        /// </summary>
        public static int RetryAfterSeconds(HttpResponseMessage resp)
        {
            try
            {
                RetryConditionHeaderValue ra = resp.Headers.RetryAfter;
                if (ra == null) return 0;
                if (ra.Delta.HasValue) return (int)Math.Max(0, Math.Min(3600.0, ra.Delta.Value.TotalSeconds));
                if (ra.Date.HasValue) return (int)Math.Max(0, Math.Min(3600.0, (ra.Date.Value - DateTimeOffset.UtcNow).TotalSeconds));
            }
            catch {}
            return 0;
        }

        /// <summary>
        /// A strong ETag is preferred; weak "W/" tags are skipped, because HTTP allows only strong
        /// validators in If-Range. Otherwise Last-Modified is used, parsed as UTC when no zone is
        /// given. Null means neither is usable.
        /// </summary>
        public static RangeConditionHeaderValue IfRange(string etag, string lastModified)
        {
            try { if (!string.IsNullOrEmpty(etag) && !etag.StartsWith("W/", StringComparison.Ordinal)) return new RangeConditionHeaderValue(EntityTagHeaderValue.Parse(etag)); } catch {}
            DateTimeOffset d;
            try
            {
                if (!string.IsNullOrEmpty(lastModified) &&
                    DateTimeOffset.TryParse(lastModified, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out d))
                    return new RangeConditionHeaderValue(d);
            }
            catch {}
            return null;
        }

        public static string ETagOf(HttpResponseMessage resp) { try { return resp.Headers.ETag == null ? null : resp.Headers.ETag.ToString(); } catch { return null; } }
        /// <summary>
        /// The "r" (RFC 1123) format produces text that IfRange can parse back.
        /// </summary>
        public static string LastModifiedOf(HttpResponseMessage resp) { try { return resp.Content == null || !resp.Content.Headers.LastModified.HasValue ? null : resp.Content.Headers.LastModified.Value.ToString("r"); } catch { return null; } }

        /// <summary>
        /// Runs under the lock, so GetClient cannot create a client partway through. Because
        /// _disposed is set first, later GetClient calls throw. A second call finds only nulls.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
                try { _proxyClient?.Dispose(); } catch {}
                try { _directClient?.Dispose(); } catch {}
                _proxyClient = _directClient = null;
                try { _platformLease?.Dispose(); } catch {}
                _platformLease = null;
            }
        }

        /// <summary>
        /// RefRate takes the higher of the steady rate and the peak window rate. LastBodyMs starts
        /// far in the past, so "recent body" checks are false until a body arrives.
        /// </summary>
        private sealed class PathStat
        {
            public bool EverBody;
            public double GoodRate;
            public double PeakWindowRate;
            public long Reported;
            public double RefRate { get { return Math.Max(GoodRate, PeakWindowRate); } }
            public long LastBodyMs = -1000000;
            public readonly Queue<long[]> Win = new Queue<long[]>();
            public readonly Queue<long> BodyFails = new Queue<long>();
        }
    }

    /// <summary>
    /// Monotonic milliseconds since this class was initialised; unaffected by changes to the wall
    /// clock.
    /// </summary>
    internal static class Clock
    {
        public static long Ms { get { return Sw.ElapsedMilliseconds; } }
        private static readonly Stopwatch Sw = Stopwatch.StartNew();
    }

    /// <summary>
    /// Interlocked keeps adds and 64-bit reads consistent across threads, including in 32-bit
    /// processes.
    /// </summary>
    internal sealed class ByteCounter
    {
        private long _value;
        public long Value { get { return Interlocked.Read(ref _value); } }
        public void Add(long n) { Interlocked.Add(ref _value, n); }
    }

    // ================== ЗАПИСЬ В ФАЙЛ И АТОМИЧНАЯ ЗАМЕНА ==================

    internal static class NativeFile
    {
        private const int MOVEFILE_REPLACE_EXISTING = 0x1;
        private const int MOVEFILE_WRITE_THROUGH = 0x8;
        public const int ERROR_HANDLE_DISK_FULL = 39;
        public const int ERROR_DISK_FULL = 112;
        public const int ERROR_SHARING_VIOLATION = 32;
        public const int ERROR_LOCK_VIOLATION = 33;
        public const int ERROR_ACCESS_DENIED = 5;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, IntPtr lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, ref NativeOverlapped lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FlushFileBuffers(Microsoft.Win32.SafeHandles.SafeFileHandle hFile);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);

        /// <summary>
        /// The buffer is pinned for the native call and the write loops until count bytes are done,
        /// each pass at offset plus done. A zero-byte write throws rather than spinning forever.
        /// The offset is split into OVERLAPPED halves: 0x100000010 gives Low 0x10 and High 1.
        /// </summary>
        public static void WriteAt(Microsoft.Win32.SafeHandles.SafeFileHandle handle, long offset, byte[] buffer, int count)
        {
            if (count <= 0) return;
            GCHandle gch = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                IntPtr basePtr = gch.AddrOfPinnedObject();
                int done = 0;
                while (done < count)
                {
                    long pos = offset + done;
                    NativeOverlapped ov = new NativeOverlapped { OffsetLow = unchecked((int)(pos & 0xFFFFFFFFL)), OffsetHigh = unchecked((int)(pos >> 32)) };
                    int written;
                    if (!WriteFile(handle, IntPtr.Add(basePtr, done), count - done, out written, ref ov))
                        throw IoError(Marshal.GetLastWin32Error(), "WriteFile");
                    if (written <= 0)
                        throw new IOException("WriteFile: записано 0 байт");
                    done += written;
                }
            }
            finally { gch.Free(); }
        }

        public static void Flush(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
        {
            if (!FlushFileBuffers(handle)) throw IoError(Marshal.GetLastWin32Error(), "FlushFileBuffers");
        }

        /// <summary>
        /// Replaces an existing target. Write-through makes the call return only after the move has
        /// been flushed to disk.
        /// </summary>
        public static void MoveReplace(string from, string to)
        {
            if (!MoveFileEx(from, to, MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH))
                throw IoError(Marshal.GetLastWin32Error(), "MoveFileEx");
        }

        /// <summary>
        /// Builds the HResult as 0x8007 plus the low 16 bits of the Win32 code, so Win32Code can
        /// recover it; for example, 112 becomes 0x80070070.
        /// </summary>
        public static IOException IoError(int win32, string what)
        {
            string msg;
            try { msg = new System.ComponentModel.Win32Exception(win32).Message; } catch { msg = "Win32 " + win32; }
            return new IOException(what + ": " + msg, unchecked((int)0x80070000 | (win32 & 0xffff)));
        }

        /// <summary>
        /// Returns the Win32 code only for HResults in the 0x8007xxxx form, and 0 for anything
        /// else.
        /// </summary>
        public static int Win32Code(Exception ex)
        {
            int h = ex.HResult;
            return ((uint)h & 0xFFFF0000) == 0x80070000 ? h & 0xffff : 0;
        }

        public static bool IsDiskFull(Exception ex)
        {
            for (Exception c = ex; c != null; c = c.InnerException)
            { int w = Win32Code(c); if (w == ERROR_DISK_FULL || w == ERROR_HANDLE_DISK_FULL) return true; }
            return false;
        }

        /// <summary>
        /// Access denied, including UnauthorizedAccessException, is treated the same as a sharing
        /// or lock violation.
        /// </summary>
        public static bool IsSharingViolation(Exception ex)
        {
            for (Exception c = ex; c != null; c = c.InnerException)
            {
                int w = Win32Code(c);
                if (w == ERROR_SHARING_VIOLATION || w == ERROR_LOCK_VIOLATION || w == ERROR_ACCESS_DENIED) return true;
                if (c is UnauthorizedAccessException) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Committed holds half-open [start, end) byte ranges that are already written. RequiresMd5 is
    /// left out of the JSON when it is false.
    /// </summary>
    internal sealed class PartialStateData
    {
        public const int CurrentFormat = 1;
        [JsonProperty("size")] public long Size { get; set; }
        [JsonProperty("etag")] public string ETag { get; set; }
        [JsonProperty("lastModified")] public string LastModified { get; set; }
        [JsonProperty("blockSize")] public long BlockSize { get; set; }
        [JsonProperty("requiresMd5", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool RequiresMd5 { get; set; }
        [JsonProperty("formatVersion")] public int FormatVersion { get; set; } = CurrentFormat;
        [JsonProperty("url")] public string Url { get; set; } = "";
        [JsonProperty("md5")] public string Md5 { get; set; } = "";
        [JsonProperty("committed")] public List<long[]> Committed { get; set; } = new List<long[]>();
    }

    internal static class PartialState
    {
        public const string DataSuffix = ".partial";
        public const string StateSuffix = ".partial.json";
        public const string TempSuffix = ".partial.json.tmp";

        /// <summary>
        /// Returns null for a missing or unparsable file, a wrong format version, a negative size,
        /// or bad ranges. Ranges must be sorted, may touch but not overlap, and must end within
        /// Size. For example, [[0,100],[100,250]] with size 250 passes, while [[0,100],[50,200]]
        /// fails.
        /// </summary>
        public static PartialStateData Load(string statePath)
        {
            try
            {
                if (!File.Exists(statePath)) return null;
                PartialStateData d = JsonConvert.DeserializeObject<PartialStateData>(File.ReadAllText(statePath, Encoding.UTF8));
                if (d == null || d.FormatVersion != PartialStateData.CurrentFormat || d.Size < 0) return null;
                if (d.Committed == null) d.Committed = new List<long[]>();
                long prevEnd = -1;
                foreach (long[] r in d.Committed)
                {
                    if (r == null || r.Length != 2 || r[0] < 0 || r[1] <= r[0] || r[1] > d.Size || r[0] < prevEnd) return null;
                    prevEnd = r[1];
                }
                return d;
            }
            catch { return null; }
        }

        /// <summary>
        /// statePath must end with StateSuffix, because the temp name is made by swapping that
        /// suffix. The JSON is written as UTF-8 without a BOM and flushed to disk before the move,
        /// so the state file holds either the old content or the new, never a partial write.
        /// </summary>
        public static void Save(string statePath, PartialStateData data)
        {
            string tmp = statePath.Substring(0, statePath.Length - StateSuffix.Length) + TempSuffix;
            byte[] bytes = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(data));
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
            }
            NativeFile.MoveReplace(tmp, statePath);
        }

        /// <summary>
        /// Clears the read-only flag first, since File.Delete fails on read-only files. All errors
        /// are swallowed.
        /// </summary>
        public static void DeleteQuiet(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                FileAttributes a = File.GetAttributes(path);
                if ((a & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(path, a & ~FileAttributes.ReadOnly);
                File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// All three suffixes need their own check, because ".partial.json" does not end with
        /// ".partial". The comparison ignores case.
        /// </summary>
        public static bool IsServiceFileName(string name)
        {
            return name.EndsWith(DataSuffix, StringComparison.OrdinalIgnoreCase) ||
                   name.EndsWith(StateSuffix, StringComparison.OrdinalIgnoreCase) ||
                   name.EndsWith(TempSuffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Files that are empty or larger than 16 MiB are rejected without being read. Valid JSON
        /// must be an object whose formatVersion, url and committed fields have the right types.
        /// Text that does not parse still counts if all three key names appear in it, so a
        /// truncated state file is still recognised.
        /// </summary>
        public static bool IsOurStateFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                FileInfo fi = new FileInfo(path);
                if (fi.Length <= 0 || fi.Length > 16 * 1024 * 1024) return false;
                string text = File.ReadAllText(path, Encoding.UTF8);

                try
                {
                    JObject obj = JToken.Parse(text) as JObject;
                    if (obj != null)
                    {
                        return obj["formatVersion"] != null && obj["formatVersion"].Type == JTokenType.Integer &&
                               obj["url"] != null && obj["url"].Type == JTokenType.String &&
                               obj["committed"] != null && obj["committed"].Type == JTokenType.Array;
                    }
                    return false;
                }
                catch (JsonException)
                {
                    return text.IndexOf("\"formatVersion\"", StringComparison.Ordinal) >= 0 &&
                           text.IndexOf("\"committed\"", StringComparison.Ordinal) >= 0 &&
                           text.IndexOf("\"url\"", StringComparison.Ordinal) >= 0;
                }
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// UserCancelled is left out of the JSON when it is false.
    /// </summary>
    internal sealed class JobMarkerData
    {
        [JsonProperty("formatVersion")]
        public int FormatVersion { get; set; } = 1;
        [JsonProperty("kind")] public string Kind { get; set; } = "";
        [JsonProperty("label")] public string Label { get; set; } = "";
        [JsonProperty("gameDir")] public string GameDir { get; set; } = "";
        [JsonProperty("remotePath")] public string RemotePath { get; set; } = "";
        [JsonProperty("project", DefaultValueHandling = DefaultValueHandling.Ignore)] public string Project { get; set; } = "";
        [JsonProperty("files")] public List<string> Files { get; set; } = new List<string>();
        [JsonProperty("startedUtc")] public string StartedUtc { get; set; } = "";
        [JsonProperty("launcherVersion")] public string LauncherVersion { get; set; } = "";
        [JsonProperty("userCancelled", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool UserCancelled { get; set; }
    }
}
