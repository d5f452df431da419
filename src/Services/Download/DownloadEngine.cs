/*
 * Downloads a list of files over HTTP with ranged GETs into ".partial" files, then verifies and
 * installs each one. RunAsync turns the specs into FileJob records, checks free space, and runs a
 * maintenance loop, a commit loop and MaxConnections workers. Each worker takes either a file to
 * activate or a Block to fetch from PickWorkLocked, and writes the bytes through WriteChunk.
 * Finished blocks go to Pending; the commit loop flushes them into Committed and the state file,
 * and FinishFileAsync checks and installs a file whose blocks are done. Shared state sits behind
 * _lock, a FileJob's Gen voids stale connections, and Pulse wakes waiters after each change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using PrineTo.Core;
using PrineTo.Models;

namespace PrineTo.Services.Download
{
    /// <summary>
    /// RunAsync cancels the instance's token sources and disposes its HttpTransport when it
    /// finishes, so one instance serves one run.
    /// </summary>
    internal sealed class DownloadEngine
    {
        /// <summary>
        /// Size of each worker's read buffer, 512 KiB. FetchCoreAsync writes the buffer out when it
        /// is full, at the end of the range, or 300 ms after the previous write.
        /// </summary>
        const int ChunkSize = 524288;
        /// <summary>
        /// 4 MiB is dropped from the end of a .partial that has no state file before its start is
        /// reused. For example, a 10 MiB .partial keeps 6 MiB, and one under 4 MiB keeps nothing.
        /// </summary>
        const long LegacyTailDrop = 4194304L;
        /// <summary>
        /// VersionChangedLocked fails a file once its VersionChanges count passes this value, that
        /// is, on the ninth change.
        /// </summary>
        const int MaxVersionChanges = 8;
        /// <summary>
        /// 64 MiB. A persisted file with this much in Pending kicks the commit loop early, and the
        /// same amount is added as headroom to the free-space requirement.
        /// </summary>
        const long CommitBytes = 67108864L;
        /// <summary>
        /// A file whose requests keep ending in HttpError for more than 5 minutes is failed.
        /// </summary>
        const long HttpErrorGiveUpMs = 300000L;
        /// <summary>
        /// Minimum gap between manifest fetches: 30 s for a normal refresh and 5 s for a forced
        /// one. The 5 s value is also the stall limit right after a network event and the interval
        /// between in-flight commits.
        /// </summary>
        const long ManifestMinGapMs = 30000L;
        const long ManifestForceGapMs = 5000L;
        /// <summary>
        /// A manifest fetch that has not finished within 20 s is abandoned and counted as a
        /// failure.
        /// </summary>
        const int ManifestTimeoutMs = 20000;
        /// <summary>
        /// Number of slots in _probeGate, so no more than two probe requests run at once.
        /// </summary>
        const int MaxProbes = 2;
        /// <summary>
        /// A file missing from the manifest is removed only when a newer snapshot, taken at least
        /// 30 s after the first miss, still lacks it.
        /// </summary>
        const long RemoveConfirmMs = 30000L;
        /// <summary>
        /// Returned to the user as the run's error whenever a write, a state save or the start-up
        /// space check hits a full disk. The text says the downloaded data is kept.
        /// </summary>
        public const string DiskFullMessage = "Недостаточно места на диске. Освободите место и нажмите «Повторить» — скачанное сохранится.";

        readonly DownloadOptions _o;
        readonly string _gameDir;
        readonly string _label;
        readonly string _baseUrl;
        readonly List<JobFileSpec> _specs;
        readonly Func<CancellationToken, Task<FileManifestResponse>> _fetchManifest;
        readonly Action<DownloadProgressEventArgs> _progress;
        readonly ByteCounter _net;
        readonly HashCache _hashCache;
        readonly HttpTransport _http;
        /// <summary>
        /// 0 while running. The first Stop call sets it and later calls leave it unchanged.
        /// RunAsync reports 1 as Cancelled and 2 as Stopped.
        /// </summary>
        int _stopKind;
        /// <summary>
        /// Read without _lock by AcquireWorkAsync, ProbeAsync and RaiseProgress, hence volatile.
        /// </summary>
        volatile bool _paused;
        int _slowRecycles;
        /// <summary>
        /// Current cap on connections, starting at MaxConnections. ThrottleLocked halves it on a
        /// 429 and ThrottleTick raises it back one step at a time.
        /// </summary>
        int _effLimit;
        /// <summary>
        /// ThrottleTick does not raise _effLimit before this time: 60 s after a 429, then 10 s
        /// between raises.
        /// </summary>
        long _throttleUntil;
        /// <summary>
        /// Time of the last halving. Further 429s within 2 s of it do not halve the limit again.
        /// </summary>
        long _lastThrottleMs;
        /// <summary>
        /// Transport-error backoff deadline set by TransportErrorLocked. NotBeforeLocked combines
        /// it with the two Retry-After deadlines below: one for the server and one for proxy
        /// errors.
        /// </summary>
        long _globalNotBefore;
        long _retryAfterUntil;
        long _proxyRetryAfterUntil;
        /// <summary>
        /// Set to 1 on resume from pause. RaiseProgress swaps it back to 0 and restarts its speed
        /// window, so speed is measured from the resume.
        /// </summary>
        int _resumeMark;
        /// <summary>
        /// Exponent of the transport backoff. Good headers or a path switch reset it to 0.
        /// </summary>
        int _backoffStep;
        long _lastStepMs;
        /// <summary>
        /// Counts errors in the current burst for the warning log. OnHeadersOk logs the burst's
        /// length and clears it.
        /// </summary>
        int _burstErrors;
        long _burstStartMs;
        long _burstLastLogMs;
        /// <summary>
        /// First fatal error message. Once it is set, workers exit and RunAsync reports Error with
        /// this text.
        /// </summary>
        string _fatal;
        /// <summary>
        /// Manifest refresh state: the running fetch and its start time, the last accepted
        /// snapshot, consecutive failures that push _manifestRetryMs out, a sequence number stamped
        /// on snapshots, and the last rejection reason logged.
        /// </summary>
        Task<ManifestSnap> _manifestTask;
        long _manifestTaskStartMs;
        ManifestSnap _lastSnap;
        int _manifestFails;
        int _manifestSeq;
        long _manifestRetryMs;
        string _manifestRejectLogged;
        /// <summary>
        /// Later manifests are screened with SuspiciousManifestReason only when the starting
        /// manifest passed that check itself.
        /// </summary>
        readonly bool _baselineHealthy;
        /// <summary>
        /// _arenaDelivery is on when an authorizeArena callback was given. _contentAddressed is on
        /// when the baseline has an InstallBaseUrl, and then each file's URL is the base plus its
        /// SHA-256. Either one makes _signedDelivery true, which requires a valid SHA-256 per file
        /// and routes opening and installing through GameIntegrity.
        /// </summary>
        readonly bool _arenaDelivery;
        readonly bool _signedDelivery;
        readonly bool _contentAddressed;
        /// <summary>
        /// Entry count of the starting manifest. When it is at least 20, a later manifest with
        /// fewer than 90% of it is rejected.
        /// </summary>
        readonly int _baselineCount;
        readonly Uri _baseUri;
        /// <summary>
        /// ServerMismatchGiveUpSec in milliseconds: how long a file may wait for the server or the
        /// list to settle before it fails.
        /// </summary>
        readonly long _giveUpMs;
        /// <summary>
        /// Set after hash cache puts. The maintenance loop saves the cache while this is set and at
        /// least 20 s have passed since the last save.
        /// </summary>
        bool _hashDirty;
        long _hashSaveMs;
        long _lastEmaMs;
        /// <summary>
        /// _lastEmaMs is when Watchdog last updated per-fetcher rates. _lastBytesMs is when the
        /// byte counter last changed; it drives the "no data for N s" text.
        /// </summary>
        long _lastBytesMs;
        /// <summary>
        /// Highest percent reported so far, so the reported progress never goes down.
        /// </summary>
        int _maxPercent;
        bool _subscribed;

        /// <summary>
        /// One FileJob per distinct spec, in spec order. That order decides which pending file is
        /// activated next.
        /// </summary>
        readonly List<FileJob> _files = new List<FileJob>();
        /// <summary>
        /// Guards all scheduling state. Where code also holds a FileJob's WriteLock or StateLock,
        /// it takes _lock first and the other lock inside it.
        /// </summary>
        readonly object _lock = new object();
        /// <summary>
        /// _stop is cancelled by Stop, SetFatal and disk-full outcomes, and it cancels finishers,
        /// probes and manifest fetches. _maintCts is cancelled only in RunAsync's finally block,
        /// which ends the maintenance and commit loops.
        /// </summary>
        readonly CancellationTokenSource _stop = new CancellationTokenSource();
        readonly CancellationTokenSource _maintCts = new CancellationTokenSource();
        /// <summary>
        /// Pulse completes the current task and installs a new one. Waiters read _pulse.Task under
        /// _lock before releasing it and awaiting, so a change made after they looked still wakes
        /// them.
        /// </summary>
        TaskCompletionSource<bool> _pulse = NewTcs();
        /// <summary>
        /// KickCommit completes this to wake CommitLoopAsync before its 500 ms tick.
        /// </summary>
        TaskCompletionSource<bool> _commitKick = NewTcs();
        /// <summary>
        /// Every running Fetcher. Its count, plus probes in flight or waiting, is kept under
        /// _effLimit.
        /// </summary>
        readonly List<Fetcher> _active = new List<Fetcher>();
        /// <summary>
        /// Rates of finished requests that received at least 1 MiB over at least 300 ms of body,
        /// kept for SlowCheckSec. They are part of the median that SlowCheckLocked compares slow
        /// connections against.
        /// </summary>
        readonly List<KeyValuePair<long, double>> _recentRates = new List<KeyValuePair<long, double>>();
        /// <summary>
        /// Starts far in the past so the first slow-connection message is logged.
        /// </summary>
        long _slowLogMs = -1000000;
        /// <summary>
        /// Finisher, failure-commit and wait-check tasks. RunAsync waits for them after the workers
        /// exit.
        /// </summary>
        readonly List<Task> _background = new List<Task>();
        long _lastNetValue = -1;
        /// <summary>
        /// Pairs of (time, byte counter) covering roughly the last 3 s, used for the displayed
        /// speed.
        /// </summary>
        readonly Queue<KeyValuePair<long, long>> _speedSamples = new Queue<KeyValuePair<long, long>>();
        /// <summary>
        /// Log and LogWarn only enqueue, so they can be called under _lock. DrainLogs writes the
        /// entries to FileLogger from the maintenance loop, during a pause, or at the end of
        /// RunAsync.
        /// </summary>
        readonly ConcurrentQueue<KeyValuePair<bool, string>> _logs = new ConcurrentQueue<KeyValuePair<bool, string>>();
        /// <summary>
        /// Relative path of the client executable from the game profile. A file with this path
        /// becomes the sentinel that is installed last.
        /// </summary>
        readonly string _sentinel64 = GameClient.Profile.Exe64;

        /// <summary>
        /// Only stores settings and derives flags. No file or network work happens until RunAsync.
        /// </summary>
        public DownloadEngine(DownloadOptions options, string baseUrl, string gameDir, string label,
                              List<JobFileSpec> specs,
                              Func<CancellationToken, Task<FileManifestResponse>> fetchManifest,
                              Action<DownloadProgressEventArgs> progress,
                              ByteCounter net, HashCache hashCache, bool startPaused,
                              FileManifestResponse baseline = null, Func<Uri, CancellationToken, Task<Uri>> authorizeArena = null)
        {
            _o = options;
            // The trailing slash is trimmed so URLs are built as base + "/" + path with a single
            // separator.
            _baseUrl = baseUrl.TrimEnd('/');
            _gameDir = gameDir;
            _label = label;
            _specs = specs;
            _fetchManifest = fetchManifest;
            _progress = progress;
            _net = net;
            _hashCache = hashCache;
            // A single transport serves all requests; authorizeArena, when given, is passed on to
            // it.
            _http = new HttpTransport(options, net, true, authorizeArena);
            _arenaDelivery = authorizeArena != null;
            _contentAddressed = baseline?.InstallBaseUrl != null;
            _signedDelivery = _arenaDelivery || _contentAddressed;
            _paused = startPaused;
            _effLimit = options.MaxConnections;
            // For example, ServerMismatchGiveUpSec 600 gives 600000 ms, which GiveUpText shows as
            // 10 minutes.
            _giveUpMs = options.ServerMismatchGiveUpSec * 1000L;

            // A baseline that itself looks suspicious turns off the suspicious-manifest check for
            // later refreshes. The shrink check still uses _baselineCount.
            _baselineHealthy = baseline != null
                               && DownloadService.SuspiciousManifestReason(baseline) == null;
            _baselineCount = baseline?.Files?.Count ?? 0;
            // A malformed base URL falls back to a localhost Uri, so _baseUri is non-null for path
            // ticks and alternate probes.
            try { _baseUri = new Uri(_baseUrl + "/"); } catch { _baseUri = new Uri("http://localhost/"); }
        }

        /// <summary>
        /// RunContinuationsAsynchronously keeps waiters' continuations off the thread that
        /// completes the task. Pulse is called under _lock in places such as BlockDoneLocked, so
        /// inline continuations would run while the lock is held.
        /// </summary>
        static TaskCompletionSource<bool> NewTcs()
        {
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Swaps in a fresh source first, then completes the old one. Every waiter that captured
        /// the old task wakes once, and later waiters wait for the next signal.
        /// </summary>
        void Pulse() { Interlocked.Exchange(ref _pulse, NewTcs()).TrySetResult(true); }
        void KickCommit() { Interlocked.Exchange(ref _commitKick, NewTcs()).TrySetResult(true); }

        /// <summary>
        /// Queued with false for info and true for warning; DrainLogs writes them out later.
        /// </summary>
        void Log(string msg) { _logs.Enqueue(new KeyValuePair<bool, string>(false, msg)); }
        void LogWarn(string msg) { _logs.Enqueue(new KeyValuePair<bool, string>(true, msg)); }
        /// <summary>
        /// Writes everything queued so far to FileLogger, in order.
        /// </summary>
        void DrainLogs()
        {
            while (_logs.TryDequeue(out var m))
                if (m.Key) FileLogger.Warn(m.Value); else FileLogger.Info(m.Value);
        }
        static string Fmt(long b) { return DownloadService.FormatBytes(b); }

        // ---------- управление ----------
        // Пауза: соединения рвутся, скачанное сохраняется на диск.
        public void Stop(int kind)
        {
            // Only the first Stop sets the kind, so a later call can't turn a cancel into a stop.
            // Cancelling and aborting run on the thread pool so the caller is not blocked; written
            // bytes are recorded by the final commit in RunAsync.
            lock (_lock) { if (_stopKind == 0) _stopKind = kind; }
            Task.Run(() => { try { _stop.Cancel(); } catch { }
                             AbortAll(AbortKind.Stop); Pulse(); });
        }

        /// <summary>
        /// Setting _paused first stops new work at once. The rest runs on the thread pool so the
        /// caller returns immediately.
        /// </summary>
        public void SetPaused(bool paused)
        {
            _paused = paused;
            Task.Run(async () =>
            {
                if (paused)
                {
                    // Pause aborts every fetcher, waits up to 2 s in 50 ms steps for _active to
                    // empty, then commits including unfinished blocks, so everything written is
                    // recorded during the pause.
                    AbortAll(AbortKind.Pause);
                    // ждём, пока соединения закроются, и сохраняем скачанное
                    long deadline = Clock.Ms + 2000;
                    while (Clock.Ms < deadline)
                    {
                        lock (_lock) { if (_active.Count == 0) break; }
                        await Task.Delay(50).ConfigureAwait(false);
                    }
                    try { CommitAll(true); }
                    catch (Exception ex) { LogWarn("Пауза: не удалось сохранить состояние: " + ex.Message); }
                    DrainLogs();
                }
                else
                {
                    // Resume clears the transport backoff and the per-block delays so work
                    // restarts without waiting out an old backoff. Retry-After deadlines from the
                    // server stay in force.
                    lock (_lock)
                    {
                        _globalNotBefore = 0;
                        foreach (var f in _files)
                        {
                            foreach (var b in f.Blocks)
                                b.NotBefore = 0;
                        }
                    }
                    // Tells RaiseProgress to restart its speed window.
                    Interlocked.Exchange(ref _resumeMark, 1);
                }
                // Wakes AcquireWorkAsync after either change.
                Pulse();
            });
        }

        // глобальная задержка: учитываем паузу сервера (429) и ошибки,
        // из-за которых сервер перестал выдавать данные
        long NotBeforeLocked()
        {
            // The latest of the three deadlines wins. For example, a backoff until 10 s and a
            // Retry-After until 30 s give 30 s.
            return Math.Max(_globalNotBefore, Math.Max(_retryAfterUntil, _proxyRetryAfterUntil));
        }

        void ServerDelayLocked(long now, int retryAfterSec, bool viaProxy = false)
        {
            // Retry-After is capped at 300 s and never shortens an existing deadline. For example,
            // Retry-After 600 at now 1000 sets 301000 unless the deadline is already later.
            // viaProxy selects the proxy deadline, which OnPathSwitched clears on a switch to
            // direct.
            if (retryAfterSec <= 0) return;
            long until = now + Math.Min(300, retryAfterSec) * 1000L;
            if (viaProxy) _proxyRetryAfterUntil = Math.Max(_proxyRetryAfterUntil, until);
            else _retryAfterUntil = Math.Max(_retryAfterUntil, until);
        }

        void AbortAll(AbortKind kind)
        {
            List<Fetcher> list;
            // Copies _active under the lock and aborts outside it. Fetchers remove themselves from
            // _active as they end, which would otherwise change the list during iteration.
            lock (_lock) list = new List<Fetcher>(_active);
            foreach (var f in list) f.Abort(kind);
        }

        void WakeAll(long now)
        {
            // Used after wake-up and network changes. It clears the transport backoff and block
            // delays, pulls waiting files' next check to within 1 s, and makes delayed pending
            // files eligible now. Retry-After deadlines are left alone.
            lock (_lock)
            {
                _globalNotBefore = 0;
                foreach (var f in _files)
                {
                    foreach (var b in f.Blocks)
                        b.NotBefore = 0;
                    if (f.Status == FileStatus.Waiting && f.NextCheckMs > now + 1000)
                        f.NextCheckMs = now + 1000;
                    if (f.Status == FileStatus.Pending && f.NotBefore > now)
                        f.NotBefore = now;
                }
            }
            Pulse();
        }

        // ---------- запуск ----------

        public async Task<EngineResult> RunAsync()
        {
            // res is filled from the files' final statuses after cleanup.
            var res = new EngineResult();
            var fetchers = new List<Task>();
            Task maint = null, commitLoop = null;
            try
            {
                try
                {
                    // Prepare can throw, for example on a file without a valid signed SHA-256. The
                    // catch below turns that into the run's fatal error.
                    Prepare();
                    // A failed space check returns before any worker starts. The finally block
                    // still runs, and Unsubscribe does nothing because nothing was subscribed.
                    var space = CheckDiskSpace();
                    if (space != null)
                    {
                        res.Outcome = EngineOutcome.Error;
                        res.Error = space;
                        return res;
                    }
                    Subscribe();
                    long now = Clock.Ms;
                    // The speed and EMA clocks start now, so the first progress tick does not see
                    // a huge gap.
                    _lastBytesMs = now; _lastEmaMs = now;

                    maint = Task.Run(MaintenanceLoopAsync);
                    commitLoop = Task.Run(CommitLoopAsync);
                    // One worker per allowed connection. Each exits when everything is terminal,
                    // or on a stop or fatal error.
                    for (int i = 0; i < _o.MaxConnections; i++)
                        fetchers.Add(Task.Run(WorkerLoopAsync));

                    await Task.WhenAll(fetchers).ConfigureAwait(false);
                    // The workers are done, so any alternate-path probes still running are
                    // stopped.
                    try { _probeCts.Cancel(); } catch { }
                    long bgDeadline = -1;
                    // Finishers, failure commits and wait checks can outlive the workers. Normally
                    // they are awaited in 500 ms slices; after a stop or fatal error they get at
                    // most 3 s in total before state is saved without them.
                    while (true)
                    {
                        Task[] bg;
                        bool abort;
                        lock (_lock)
                        {
                            // Re-read each round, because running tasks can add new ones.
                            bg = _background.Where(t => !t.IsCompleted).ToArray();
                            abort = _stopKind != 0 || _fatal != null;
                        }
                        if (bg.Length == 0) break;
                        if (abort)
                        {
                            // при остановке фоновые задачи ждём не дольше 3 с
                            if (bgDeadline < 0) bgDeadline = Clock.Ms + 3000;
                            long left = bgDeadline - Clock.Ms;
                            if (left <= 0)
                            {
                                LogWarn($"Загрузчик: фоновых задач не дождались за 3 с ({bg.Length}) — сохраняем состояние без них");
                                break;
                            }
                            await Task.WhenAny(Task.WhenAll(bg), Task.Delay((int)left)).ConfigureAwait(false);
                        }
                        else
                            await Task.WhenAny(Task.WhenAll(bg), Task.Delay(500)).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    FileLogger.Error("Загрузчик: сбой", ex);
                    // Only the first fatal message is kept.
                    lock (_lock) { if (_fatal == null) _fatal = ex.Message; }
                }
            }
            finally
            {
                // Cleanup order matters. The loops are cancelled and awaited first so no commit
                // races FinalCommitAndClose. Then handles are closed, the hash cache is saved,
                // events are unhooked, the transport is disposed and each file's parent-directory
                // locks are released.
                try { _probeCts.Cancel(); } catch { }
                try { _maintCts.Cancel(); } catch { }
                try { if (maint != null) await maint.ConfigureAwait(false); } catch { }
                try { if (commitLoop != null) await commitLoop.ConfigureAwait(false); } catch { }
                try { FinalCommitAndClose(); }
                catch (Exception ex) { FileLogger.Error("Загрузчик: сохранение состояния", ex); }
                try { _hashCache?.Save(); } catch { }
                Unsubscribe();
                _http.Dispose();
                foreach (var f in _files) f.Parents?.Dispose();
                DrainLogs();
            }

            // Failed files are reported with their reason when they have one. A fatal error
            // outranks a stop, and a stop outranks completion.
            lock (_lock)
            {
                foreach (var f in _files)
                {
                    if (f.Status == FileStatus.Failed)
                    {
                        res.Failed.Add(f.Rel);
                        if (f.FailReason.Length > 0) res.FailReasons[f.Rel] = f.FailReason;
                    }
                    if (f.Status == FileStatus.Removed) res.Removed.Add(f.Rel);
                    if (f.Status == FileStatus.Done) res.Installed++;
                }
                if (_fatal != null) { res.Outcome = EngineOutcome.Error; res.Error = _fatal; }
                else if (_stopKind == 1) res.Outcome = EngineOutcome.Cancelled;
                else if (_stopKind == 2) res.Outcome = EngineOutcome.Stopped;
                else res.Outcome = EngineOutcome.Completed;
            }
            return res;
        }

        // ---------- подготовка ----------

        void Prepare()
        {
            // Duplicates are detected case-insensitively after turning backslashes into slashes;
            // the first spec for a path wins.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var spec in _specs)
            {
                if (spec == null || string.IsNullOrEmpty(spec.Rel)) continue;
                string rel = spec.Rel.Replace('\\', '/');
                if (!seen.Add(rel)) continue;

                // A spec size of 0 or less means unknown (-1). The MD5 is trimmed and may be
                // empty. The URL is the base plus the SHA-256 in content-addressed mode, otherwise
                // the base plus the escaped relative path.
                var f = new FileJob
                {
                    Index = _files.Count, Rel = spec.Rel,
                    ManifestSize = spec.Size > 0 ? spec.Size : -1,
                    Md5 = (spec.Md5 ?? "").Trim(),
                    Sha256 = spec.Sha256,
                    Url = _baseUrl + "/" + (_contentAddressed ? spec.Sha256 : EscapeRelPath(spec.Rel)),
                };
                // The job is added before the path check, so a rejected entry still shows up as
                // Failed in the result.
                _files.Add(f);

                string full;
                bool safe;
                try
                {
                    // The resolved path must pass GameClient.IsSafeRelativePath and lie inside the
                    // game folder. Any exception while resolving it counts as a rejection.
                    full = Path.GetFullPath(Path.Combine(_gameDir, spec.Rel));
                    safe = GameClient.IsSafeRelativePath(spec.Rel) && GameClient.IsInsideDirectory(_gameDir, full);
                }
                catch { full = ""; safe = false; }
                if (!safe)
                {
                    FileLogger.Error("Недопустимый путь в списке — не скачиваем: " + spec.Rel);
                    f.Status = FileStatus.Failed;
                    f.FailReason = "недопустимый путь в списке файлов";
                    continue;
                }
                f.Target = full;
                f.Partial = full + ".partial";
                f.StatePath = full + ".partial.json";
                // Files at or above SegmentThreshold are split into blocks and keep a state file.
                // A file of unknown size (-1) starts as small.
                f.IsLarge = f.ManifestSize >= _o.SegmentThreshold;

                if (_signedDelivery)
                {
                    // In signed delivery every file must carry a valid SHA-256; otherwise the
                    // whole run fails here.
                    if (!SignedGameManifest.ValidHash(f.Sha256)) throw new InvalidDataException("Выпуск не подтверждает файл.");
                    f.Parents = new GameIntegrity();
                    f.Parents.LockParents(_gameDir, full, true);
                }

                // PreCommitted lets progress count the bytes a matching state file already records
                // before the file is activated. For example, committed ranges [0,100) and
                // [200,300) give 200.
                var st = PartialState.Load(f.StatePath);
                if (st != null && st.Url == f.Url
                    && (f.ManifestSize <= 0 || st.Size == f.ManifestSize))
                {
                    long pre = 0;
                    foreach (var p in st.Committed) pre += p[1] - p[0];
                    f.PreCommitted = pre;
                }
            }

            // сентинел ставится последним — только если остальное скачивается
            if (_files.Any(f => f.Status != FileStatus.Failed && !IsSentinelName(f.Rel)))
                foreach (var f in _files)
                    if (f.Status != FileStatus.Failed && IsSentinelName(f.Rel))
                        f.IsSentinel = true;
        }

        bool IsSentinelName(string rel)
        {
            // Compared case-insensitively after turning backslashes into slashes. Nothing matches
            // when the profile gives no name.
            string r = Norm(rel);
            return !string.IsNullOrEmpty(_sentinel64) && string.Equals(r, _sentinel64, StringComparison.OrdinalIgnoreCase);
        }

        string CheckDiskSpace()
        {
            try
            {
                // Bytes still needed: each file's manifest size minus what its .partial already
                // holds, capped at that size. Files of unknown size and failed files are skipped.
                long need = 0;
                foreach (var f in _files)
                {
                    if (f.Status == FileStatus.Failed || f.ManifestSize <= 0) continue;
                    long have = 0;
                    try
                    {
                        var fi = new FileInfo(f.Partial);
                        if (fi.Exists) have = Math.Min(fi.Length, f.ManifestSize);
                    }
                    catch { }
                    need += f.ManifestSize - have;
                }
                if (need <= 0) return null;

                // No check is made for network (UNC) paths or when no root can be found.
                string root = Path.GetPathRoot(Path.GetFullPath(_gameDir)) ?? "";
                // сетевые пути не проверяем
                if (root.Length == 0 || root.StartsWith("\\\\", StringComparison.Ordinal)) return null;
                long free = new DriveInfo(root).AvailableFreeSpace;
                // The requirement is need plus 5% plus 64 MiB. For example, need 1000 MiB requires
                // 1114 MiB free.
                long required = need + need / 20 + CommitBytes;
                if (free < required)
                {
                    FileLogger.Warn("Мало места: нужно " + Fmt(required) + ", доступно " + Fmt(free));
                    return DiskFullMessage;
                }
            }
            catch { }
            // Also reached when any error occurs during the check, which lets the download
            // proceed.
            return null;
        }

        // ---------- сетевые события ----------

        void Subscribe()
        {
            // Each hook is attached in its own try, so one unavailable event source does not
            // prevent the others.
            try { SystemEvents.PowerModeChanged += OnPowerModeChanged; } catch { }
            try { NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged; } catch { }
            try { NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged; } catch { }
            _subscribed = true;
        }

        void Unsubscribe()
        {
            // Does nothing when Subscribe never ran, as on the early return from RunAsync after a
            // failed space check.
            if (!_subscribed) return;
            _subscribed = false;
            try { SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch { }
            try { NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged; } catch { }
            try { NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged; } catch { }
        }

        void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            try
            {
                if (e.Mode == PowerModes.Resume)
                {
                    Log("Пробуждение ПК — переподключаемся");
                    // после сна соединения уже не работают, но ещё не оборваны —
                    // не ждём их сторожа
                    _lastNetEventMs = Clock.Ms; _http.NoteNetEvent();
                    // Connections opened before sleep are aborted with kind Wake, and WakeAll then
                    // lets work restart right away.
                    AbortAll(AbortKind.Wake);
                    WakeAll(Clock.Ms);
                }
                else if (e.Mode == PowerModes.Suspend)
                {
                    Log("ПК засыпает — сохраняем скачанное");
                    // Before sleep, commits everything written, including unfinished blocks.
                    CommitAll(true);
                }
            }
            catch { }
        }

        void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // Every availability change is recorded for the stall limit, but only becoming
            // available wakes the queue.
            _lastNetEventMs = Clock.Ms; _http.NoteNetEvent();
            if (e.IsAvailable) WakeAll(Clock.Ms);
        }

        void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            _lastNetEventMs = Clock.Ms; _http.NoteNetEvent();
            // An address change wakes work at once. Connections still on the old route end on
            // their own or through the shortened stall limit.
            WakeAll(Clock.Ms);
        }

        /// <summary>
        /// Probe requests in flight and probes waiting for a slot. AcquireWorkAsync counts both
        /// against _effLimit, so probes take connection slots away from block fetches.
        /// </summary>
        int _probesInFlight;
        int _probesWaiting;
        /// <summary>
        /// Written from event-handler threads; Interlocked keeps the 64-bit reads and writes whole.
        /// It starts far in the past so no recent event is assumed.
        /// </summary>
        long _lastNetEventMsRaw = -1000000;
        long _lastNetEventMs
        {
            get { return Interlocked.Read(ref _lastNetEventMsRaw); }
            set { Interlocked.Exchange(ref _lastNetEventMsRaw, value); }
        }

        // ---------- воркер ----------

        async Task WorkerLoopAsync()
        {
            // Each worker keeps one buffer for all its fetches. RunFetcherAsync completes before
            // the next work item, so two fetches never use the buffer at once.
            byte[] buf = new byte[ChunkSize];
            while (true)
            {
                Work w;
                // A scheduler exception is logged and retried after 500 ms instead of ending the
                // worker.
                try { w = await AcquireWorkAsync().ConfigureAwait(false); }
                catch (Exception ex)
                {
                    // ошибка планировщика не должна тихо валить этот воркер —
                    // иначе очередь замирает
                    LogWarn("Загрузчик: ошибка планировщика: " + ex.Message);
                    await Task.Delay(500).ConfigureAwait(false);
                    continue;
                }
                // Exit is a shared sentinel instance, compared by reference.
                if (w == Work.Exit) return;

                // Activation runs here, outside _lock, because it opens files and reads the state
                // file.
                if (w.Activate != null) ActivateFile(w.Activate);
                else if (w.Fetch != null) await RunFetcherAsync(w.Fetch, buf).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// True when every file is Done, Failed or Removed, and also when there are no files.
        /// </summary>
        bool AllTerminalLocked()
        {
            foreach (var f in _files)
                if (f.Status != FileStatus.Done && f.Status != FileStatus.Failed && f.Status != FileStatus.Removed)
                    return false;
            return true;
        }

        async Task<Work> AcquireWorkAsync()
        {
            // Loops until work is found or the run should end. It exits on a stop, a fatal error
            // or all files terminal; otherwise it waits on the pulse or a timer and looks again.
            while (true)
            {
                Task pulse;
                int wait = 500;
                lock (_lock)
                {
                    if (_stopKind != 0 || _fatal != null) return Work.Exit;
                    if (AllTerminalLocked()) return Work.Exit;

                    if (!_paused)
                    {
                        long now = Clock.Ms;
                        long nb = NotBeforeLocked();
                        // Still inside a backoff or Retry-After window, so it sleeps until the
                        // window ends, between 20 and 500 ms. For example, 1200 ms left waits 500
                        // ms and then rechecks.
                        if (now < nb)
                            wait = (int)Math.Max(20, Math.Min(500, nb - now));
                        else if (_active.Count + _probesInFlight + _probesWaiting < _effLimit)
                        {
                            // Probes running or waiting count against the same limit as fetchers.
                            Work w = PickWorkLocked(now);
                            if (w != null) return w;
                        }
                    }
                    // The pulse task is captured under the lock, so a change made after this point
                    // still wakes this wait.
                    pulse = _pulse.Task;
                }
                // Waits for a pulse, or at most 500 ms (or the shorter backoff wait).
                await Task.WhenAny(pulse, Task.Delay(wait)).ConfigureAwait(false);
            }
        }

        Work PickWorkLocked(long now)
        {
            // One pass over the files, in list order, finds the first free block of the first
            // Active small file and of the first Active large file, and counts the files being
            // loaded in each class. Priority then runs: small block, small activation, large
            // block, large activation, end-game duplicate.
            Block bigBlock = null, smallBlock = null;
            int smallLoaders = 0, bigLoaders = 0;
            foreach (var f in _files)
            {
                if (f.Status == FileStatus.Active || f.Status == FileStatus.Activating)
                {
                    if (f.IsLarge) bigLoaders++; else smallLoaders++;
                }
                if (f.Status != FileStatus.Active) continue;
                if (f.IsLarge ? bigBlock != null : smallBlock != null) continue;
                foreach (var b in f.Blocks)
                {
                    // A block is free when it is not done, nobody is fetching it, and its retry
                    // delay has passed.
                    if (b.Done || b.Fetchers.Count > 0 || b.NotBefore > now) continue;
                    if (f.Probing && !b.IsProbe) continue;   // файл без ETag/размера качается только блоком-пробой
                    if (f.IsLarge) { bigBlock = b; break; }
                    smallBlock = b;
                    break;
                }
            }

            int smallSlots = 0;
            foreach (var a in _active) if (a.Small) smallSlots++;
            // While a large block waits, small fetchers are capped at half the connection limit,
            // at least 1 and at most MaxParallelFiles. For example, limit 8 and MaxParallelFiles 6
            // give 4. With no large block ready, the cap is MaxParallelFiles.
            int maxSmall = bigBlock != null ? Math.Max(1, Math.Min(_o.MaxParallelFiles, _effLimit / 2))
                                            : _o.MaxParallelFiles;
            if (smallSlots < maxSmall)
            {
                if (smallBlock != null) return NewFetcherLocked(smallBlock, false, now);
                // A new small file starts only while fewer than MaxParallelFiles small files are
                // active or activating.
                if (smallLoaders < _o.MaxParallelFiles)
                {
                    var f = NextPendingLocked(false, now);
                    if (f != null) return ActivationLocked(f);
                }
            }

            if (bigBlock != null) return NewFetcherLocked(bigBlock, false, now);
            // At most two large files are active or activating at once.
            if (bigLoaders < 2)
            {
                var f = NextPendingLocked(true, now);
                if (f != null) return ActivationLocked(f);
            }

            // Nothing else to do, so the slowest block near the end may get a duplicate.
            return EndGameLocked(now);
        }

        FileJob NextPendingLocked(bool large, long now)
        {
            // Returns the first eligible file in list order. Files whose finisher has not exited
            // (Finishing) are skipped so they aren't reactivated under it.
            foreach (var f in _files)
                if (f.Status == FileStatus.Pending && f.IsLarge == large
                    && f.NotBefore <= now && !f.Finishing) return f;
            return null;
        }

        Work ActivationLocked(FileJob f)
        {
            // Marking the file Activating under the lock keeps other workers from picking it.
            // ActivateFile then does the file work outside the lock.
            f.Status = FileStatus.Activating;
            return new Work { Activate = f };
        }

        Work NewFetcherLocked(Block b, bool dup, long now)
        {
            var f = b.File;
            // The request starts at the block's first unwritten byte, so a retry or duplicate does
            // not refetch what is already written.
            long from = b.Written.FirstGap(b.Start, b.End);
            // The block is already fully written, so it is finished now and its other fetchers are
            // aborted on the thread pool, because _lock is held here. Returning null means this
            // round yields no work; the pulse from BlockDoneLocked brings the next round.
            if (from >= b.End && f.Size >= 0)   // нечего качать
            {
                foreach (var other in BlockDoneLocked(b, null))
                    Task.Run(delegate { other.Abort(AbortKind.Loser); });
                return null;
            }

            // The fetcher snapshots Gen, size and validators. Later checks compare against these,
            // so a file reset in between voids the fetcher.
            var fetcher = new Fetcher
            {
                Block = b, Gen = f.Gen, From = from, End = b.End, KnownSize = f.Size,
                IsDuplicate = dup, Small = !f.IsLarge,
                ETag = f.ETag, LastModified = f.LastModified,
                StartMs = now, LastByteMs = now,
            };
            b.Fetchers.Add(fetcher);
            _active.Add(fetcher);
            // Duplicates are counted for the completion log.
            if (dup) f.Duplicates++;
            return new Work { Fetch = fetcher };
        }

        // в конце загрузки самый медленный блок догоняем дублем
        Work EndGameLocked(long now)
        {
            // Looks for the sole fetcher of an unfinished block with at least 1 MiB left, and
            // picks the one with the most estimated seconds remaining above 3 s. Receiving
            // fetchers use their EMA after 2 s of body; fetchers still waiting for headers after 3
            // s are assumed to run at 1 KiB/s. For example, 6 MiB left at 1 MiB/s is 6 s, so a
            // duplicate starts. Whichever fetcher covers the block first wins, and the other is
            // aborted as Loser.
            Fetcher best = null;
            double bestSecLeft = 3;
            foreach (var f in _active)
            {
                var b = f.Block;
                var fl = b.File;
                // Skips blocks that are already duplicated, stale or aborted fetchers, and files
                // that are probing, of unknown size, or sequential.
                if (f.Aborted || b.Done || b.Fetchers.Count != 1 || f.Gen != fl.Gen
                    || fl.Status != FileStatus.Active || fl.Probing || fl.Size < 0 || fl.Sequential)
                    continue;
                long left = b.End - b.Written.FirstGap(b.Start, b.End);
                if (left < 1024 * 1024) continue;
                double est;
                if (f.Phase == 1)
                {
                    if (!f.EmaInit || now - f.WinStartMsAtBody < 2000) continue;
                    est = Math.Max(f.Ema, 1024);
                }
                else
                {
                    if (now - f.StartMs <= 3000) continue;
                    est = 1024; // без данных — считаем очень медленным
                }
                double secLeft = left / est;
                if (secLeft > bestSecLeft) { bestSecLeft = secLeft; best = f; }
            }
            return best != null ? NewFetcherLocked(best.Block, true, now) : null;
        }

        // ---------- подготовка/завершение файла (вне lock) ----------

        void ActivateFile(FileJob file)
        {
            // Builds the file's download state from disk in one of three ways: reuse a matching
            // state file, salvage a .partial that has no state file, or start over. The new stream
            // and state are published under _lock, and any previous stream is disposed afterwards.
            try
            {
                string dir = Path.GetDirectoryName(file.Target);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                bool reset;
                // ResetOnActivate, set after data was discarded, forces a fresh start that ignores
                // any state file.
                lock (_lock) reset = file.ResetOnActivate;

                try { CloseHandle(file, false); } catch (Exception ex) { LogWarn(file.Rel + ": не удалось закрыть прежний .partial: " + ex.Message); } // сбой закрытия .partial не должен отменять переход в Active и переподключение

                // With reset, the state is not loaded, so nothing from the old version is reused.
                var st = reset ? null : PartialState.Load(file.StatePath);
                bool havePartial = File.Exists(file.Partial);
                long plen = havePartial ? new FileInfo(file.Partial).Length : -1;

                var committed = new RangeSet();
                string etag = null, lmod = null;
                long size = file.ManifestSize;
                bool keep = false;
                bool requiresMd5 = false;

                string how;
                // Resume when the state file matches this URL, size and MD5, and the current
                // .partial length.
                if (st != null && havePartial && StateMatches(st, file, plen))
                {
                    foreach (var p in st.Committed) committed.Add(p[0], p[1]);
                    // In arena delivery, when the saved MD5 equals the list's MD5, the saved ETag
                    // and Last-Modified are dropped. The file then starts probing and learns its
                    // validators from the first response.
                    bool md5LikeServer = _arenaDelivery && file.Md5.Length != 0 &&
                                         string.Equals(file.Md5, st.Md5, StringComparison.OrdinalIgnoreCase);
                    etag = md5LikeServer ? null : st.ETag;
                    lmod = md5LikeServer ? null : st.LastModified;
                    size = st.Size;
                    keep = true;
                    // The MD5 requirement carries over only if some data is kept.
                    requiresMd5 = st.RequiresMd5 && !committed.IsEmpty;
                    how = committed.IsEmpty ? "с начала" : "докачка, уже есть " + Fmt(committed.Total);
                }
                else if (st == null && !reset && havePartial && !File.Exists(file.StatePath)
                         && file.Md5.Length > 0 && file.ManifestSize > 0
                         && plen > 0 && plen < file.ManifestSize)
                {
                    // .partial прежней версии лаунчера (состояния ещё не было):
                    // берём начало без последних байт — их мог смазать обрыв при записи
                    long kept = Math.Max(0, plen - LegacyTailDrop);
                    if (kept > 0) { committed.Add(0, kept); requiresMd5 = true; }
                    keep = true;
                    size = file.ManifestSize;
                    how = ".partial прежней версии: берём " + Fmt(kept) + ", проверим по MD5";
                }
                else
                {
                    // A state file that does not match is deleted so it is not tried again.
                    if (File.Exists(file.StatePath))
                        lock (file.StateLock) PartialState.DeleteQuiet(file.StatePath);
                    how = havePartial ? "с начала (старый .partial не подходит)" : "с начала";
                }

                // With unknown size no stream is opened yet; ApplyLearned opens one once the
                // server reports the size.
                FileStream stream = size >= 0 ? OpenPartial(file.Partial, keep, size) : null;
                FileStream staleStream = null;
                bool done;
                lock (_lock)
                {
                    file.ResetOnActivate = false;
                    // A stop arrived during activation, so the new stream is dropped and the file
                    // returns to Pending.
                    if (_stopKind != 0)
                    {
                        try { stream?.Dispose(); } catch { }
                        file.Status = FileStatus.Pending;
                        return;
                    }
                    lock (file.WriteLock)
                    {
                        // A new Gen voids every fetcher and commit snapshot taken before it. The
                        // old stream is disposed after the lock is released.
                        file.Gen++;
                        if (file.Stream != null && !object.ReferenceEquals(file.Stream, stream))
                            staleStream = file.Stream;
                        file.Stream = stream;
                        file.Handle = stream != null ? stream.SafeFileHandle : null;
                    }
                    // Committed starts from what the state file proves; Pending and the block list
                    // start empty.
                    file.Committed.Clear(); file.Committed.AddAll(committed);
                    file.Pending.Clear();
                    file.Blocks.Clear();
                    file.ETag = etag; file.LastModified = lmod; file.Size = size;
                    file.RequiresMd5 = requiresMd5;
                    // A file that once had its Range ignored stays sequential after reactivation.
                    file.Sequential = file.RangeBroken;
                    if (size >= 0) file.IsLarge = size >= _o.SegmentThreshold;
                    file.StartedMs = Clock.Ms;
                    // BytesAtStart lets the completion log count only bytes fetched in this
                    // activation. PreCommitted is no longer needed once real ranges are known.
                    file.BytesAtStart = committed.Total;
                    file.PreCommitted = 0;
                    file.Wait = WaitReason.None;

                    // Everything is already committed, so downloading is skipped and the file goes
                    // to the finisher.
                    done = size >= 0 && committed.Covers(0, size);
                    if (done)
                    {
                        file.Status = FileStatus.Completing;
                        StartFinisherLocked(file);
                    }
                    else
                    {
                        BuildBlocksLocked(file, committed);
                        // Without ETag and Last-Modified, or without a size, only the first block
                        // (the probe) may be fetched until a response supplies them.
                        file.Probing = (file.ETag == null && file.LastModified == null) || file.Size < 0;
                        if (file.Probing && file.Blocks.Count > 0) file.Blocks[0].IsProbe = true;
                        file.Status = FileStatus.Active;
                        // A persisted file saves a fresh state file soon when its validators are
                        // unknown or an MD5 check is still owed.
                        file.StateDirty = file.Persist && (etag == null || requiresMd5);
                    }
                }
                if (staleStream != null) try { staleStream.Dispose(); } catch { }

                Log("Файл " + file.Rel + ": " + (size >= 0 ? Fmt(size) : "размер неизвестен")
                    + ", " + how + (done ? " — уже скачан, проверяем" : (file.IsLarge ? ", блоками по " + Fmt(_o.BlockSize) : "")));
            }
            catch (Exception ex)
            {
                // A full disk stops the whole run instead of retrying the file.
                if (NativeFile.IsDiskFull(ex))
                {
                    SetFatal(DiskFullMessage, ex);
                    return;
                }
                lock (_lock)
                {
                    // Retries after 2, 4, 6 and 8 s; the fifth failure fails the file.
                    file.ActivationFailures++;
                    if (file.ActivationFailures >= 5)
                        FailFileLocked(file, "не удалось открыть файл: " + ex.Message);
                    else
                    {
                        file.Status = FileStatus.Pending;
                        file.NotBefore = Clock.Ms + 2000L * file.ActivationFailures;
                    }
                }
                LogWarn(file.Rel + ": не удалось начать (" + ex.Message + ")");
            }
            finally { Pulse(); }
        }

        static bool StateMatches(PartialStateData st, FileJob file, long partialLen)
        {
            // A saved state is reused only when all of these hold: the URL matches exactly; the
            // size matches the list when the list has one; a state without validators has the same
            // MD5 as the list; every committed range fits in the current .partial; and data that
            // can only be checked by MD5 has an MD5 to check against.
            if (!string.Equals(st.Url, file.Url, StringComparison.Ordinal)) return false;
            // размер в состоянии должен совпадать со списком файлов
            if (file.ManifestSize > 0 && st.Size != file.ManifestSize) return false;
            // без ETag/Last-Modified состояние годится, только если MD5 в списке тот же
            if (st.ETag == null && st.LastModified == null && file.Md5.Length > 0 && st.Md5.Length > 0
                && !string.Equals(file.Md5, st.Md5, StringComparison.OrdinalIgnoreCase)) return false;
            foreach (var p in st.Committed)
                if (p[1] > partialLen) return false;
            // Data with no ETag or Last-Modified and no MD5 in the list could come from any
            // version, so it is not reused.
            if (st.ETag == null && st.LastModified == null && st.Committed.Count > 0 && file.Md5.Length == 0)
                return false;
            if (st.RequiresMd5 && st.Committed.Count > 0 && file.Md5.Length == 0)
                return false;
            return true;
        }

        // keep=true: оставить .partial; false: заново с нуля.
        FileStream OpenPartial(string path, bool keep, long size)
        {
            // Opens the .partial for writing and sets its length to size + 1; with keep false it
            // is truncated first.
            FileStream fs;
            if (_signedDelivery)
            {
                // Signed delivery opens the file through GameIntegrity.
                fs = GameIntegrity.OpenPartial(path, true);
                if (!keep) fs.SetLength(0);
            }
            else
            {
                // снять «только для чтения» — иначе открытие на запись падает с Access Denied
                try
                {
                    if (File.Exists(path))
                    {
                        var atr = File.GetAttributes(path);
                        if ((atr & FileAttributes.ReadOnly) != 0)
                            File.SetAttributes(path, atr & ~FileAttributes.ReadOnly);
                    }
                }
                catch { }
                // bufferSize 1 turns off FileStream's own buffering; data is written at offsets
                // through the SafeFileHandle by NativeFile.WriteAt. Other processes may read the
                // file meanwhile.
                fs = new FileStream(path, keep ? FileMode.OpenOrCreate : FileMode.Create,
                                    FileAccess.ReadWrite, FileShare.Read, 1, FileOptions.None);
            }
            try
            {
                // The .partial is kept one byte longer than the file while it downloads.
                // TrimPartial cuts it to size before install, and ResumeLocked checks Length ==
                // Size + 1 to tell whether the stream still fits the current Size. On failure the
                // stream is disposed and the exception rethrown.
                if (fs.Length != size + 1) fs.SetLength(size + 1);
                _ = fs.SafeFileHandle;
                return fs;
            }
            catch { fs.Dispose(); throw; }
        }

        void BuildBlocksLocked(FileJob file, RangeSet have)
        {
            // Builds blocks for the gaps in have, so data already written is not requested again,
            // except in sequential mode.
            file.Blocks.Clear();
            if (file.Size < 0)
            {
                // без известного размера на блоки не разбиваем — качаем одним куском
                file.Blocks.Add(new Block { File = file, Start = 0, End = _o.BlockSize, IsProbe = true });
                return;
            }
            if (file.Sequential)
            {
                // «одним потоком по порядку»: один блок от первого пробела до конца файла
                long gap0 = have.FirstGap(0, file.Size);
                if (gap0 < file.Size) file.Blocks.Add(new Block { File = file, Start = gap0, End = file.Size });
                return;
            }
            // Otherwise each gap in what is held becomes one or more blocks.
            foreach (var kv in have.Gaps(0, file.Size))
                AddBlocksLocked(file, kv.Key, kv.Value);
        }

        // переход в «одним потоком по порядку». Данные, записанные в полёте,
        // не теряются — они учитываются через Pending.
        List<Fetcher> MakeSequentialLocked(FileJob file, bool rangeBroken, string why)
        {
            // Switches the file to one ordered stream. Bytes written into unfinished blocks move
            // to Pending so they still count, Gen is bumped so in-flight writes are dropped, and
            // blocks are rebuilt from the first gap. Returns the file's fetchers for the caller to
            // abort outside _lock.
            var fetchers = TakeFileFetchersLocked(file);
            if (!file.Sequential) Log(file.Rel + ": " + why + " — качаем одним потоком по порядку");
            file.Sequential = true;
            if (rangeBroken) file.RangeBroken = true;
            foreach (var b in file.Blocks)
                if (!b.Done) file.Pending.AddAll(b.Written);
            lock (file.WriteLock) file.Gen++;
            var have = file.Committed.Clone();
            have.AddAll(file.Pending);

            file.Blocks.Clear();
            // Everything is already held, so the file goes to the finisher instead of being
            // rebuilt.
            if (file.Size >= 0 && have.Covers(0, file.Size))
            {
                file.Status = FileStatus.Completing;
                StartFinisherLocked(file);
                return fetchers;
            }
            BuildBlocksLocked(file, have);
            file.Probing = false;
            return fetchers;
        }

        void AddBlocksLocked(FileJob file, long start, long end)
        {
            // A small file gets one block per gap.
            if (!file.IsLarge)
            {
                if (end > start) file.Blocks.Add(new Block { File = file, Start = start, End = end });
                return;
            }
            // границы — кратные размеру блока: разные запуски режут одинаково,
            // сервер видит одни и те же диапазоны
            long bs = _o.BlockSize;
            // Boundaries fall on multiples of BlockSize. For example, with 8 MiB blocks the gap [5
            // MiB, 20 MiB) becomes [5,8), [8,16) and [16,20) MiB.
            for (long s = start; s < end; )
            {
                long e = Math.Min(end, (s / bs + 1) * bs);
                file.Blocks.Add(new Block { File = file, Start = s, End = e });
                s = e;
            }
        }

        // ---------- загрузка ----------

        async Task RunFetcherAsync(Fetcher f, byte[] buf)
        {
            // Pos is the absolute file offset of the buffer's first byte; Filled is the number of
            // bytes read but not yet written.
            var c = new FetchCtx { Pos = f.From };
            FetchEnd end;

            try
            {
                end = await FetchCoreAsync(f, buf, c).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                c.Error = ex;
                // Exceptions become outcomes here: disk full, local write error, abort, or
                // transport error.
                end = Classify(f, ex);
            }

            // дочитанный, но ещё не записанный хвост буфера дописываем
            if (c.Validated && c.Filled > 0)
            {
                // Bytes read before the stream failed are written only if the headers were
                // validated. A disk-full error replaces any outcome; other write errors replace
                // only Done, Aborted or Transport.
                try { if (WriteChunk(f, c.Pos, buf, c.Filled)) c.Pos += c.Filled; }
                catch (Exception ex)
                {
                    if (NativeFile.IsDiskFull(ex)) { end = FetchEnd.DiskFull; c.Error = ex; }
                    else if (end == FetchEnd.Done || end == FetchEnd.Aborted || end == FetchEnd.Transport)
                    { end = FetchEnd.LocalIo; c.Error = ex; }
                }
                c.Filled = 0;
            }

            var resp0 = c.Resp;
            // A finished response is disposed here; any other is disposed on the thread pool, off
            // the worker.
            if (resp0 != null)
            {
                if (end == FetchEnd.Done) { try { resp0.Dispose(); } catch { } }
                else ThreadPool.UnsafeQueueUserWorkItem(_ => { try { resp0.Dispose(); } catch { } }, null);
            }
            // After this, an Abort finds no response to dispose.
            f.ClearResponse();
            OnFetcherEnded(f, end, c);
        }

        FetchEnd Classify(Fetcher f, Exception ex)
        {
            // Disk full wins, then local write errors, then an abort already flagged; anything
            // else is a transport error.
            if (NativeFile.IsDiskFull(ex)) return FetchEnd.DiskFull;
            if (ex is LocalIoException) return FetchEnd.LocalIo;
            if (f.Aborted) return FetchEnd.Aborted;
            return FetchEnd.Transport;
        }

        async Task<FetchEnd> FetchCoreAsync(Fetcher f, byte[] buf, FetchCtx c)
        {
            FileJob file = f.File;
            // Requests [From, End) with an inclusive Range header. If-Range carries the version
            // already held, so a server with a different version answers 200 with the whole file,
            // which Validate reports as a version change when the validator or size differs.
            c.Uri = new Uri(file.Url);
            var req = new HttpRequestMessage(HttpMethod.Get, c.Uri);
            req.Headers.Range = new RangeHeaderValue(f.From, f.End - 1);
            var ifRange = HttpTransport.IfRange(f.ETag, f.LastModified);
            if (ifRange != null) req.Headers.IfRange = ifRange;

            // The client picks a direct or proxy path. The path is recorded on the context and on
            // the fetcher for path statistics and the watchdog.
            bool direct; HttpClient client = _http.GetClient(out direct);
            c.Direct = direct; c.PathKnown = true;
            f.Direct = direct; f.PathKnown = true;
            HttpResponseMessage resp;
            using (var hcts = CancellationTokenSource.CreateLinkedTokenSource(f.Cts.Token))
            {
                // Only the wait for headers is bounded here; Watchdog watches the body.
                hcts.CancelAfter(TimeSpan.FromSeconds(_o.HeaderTimeoutSec));
                try
                {
                    resp = await _http.SendFileAsync(client, req, hcts.Token).ConfigureAwait(false);
                    // Diagnostic log of each range exchange, turned on by an environment variable
                    // for each delivery mode.
                    if (_arenaDelivery && Environment.GetEnvironmentVariable("VELLETOR_ARENA_CDN_TRACE") == "1"
                        || _contentAddressed && Environment.GetEnvironmentVariable("VELLETOR_CDN_TRACE") == "1")
                        FileLogger.Info("QA Bunny range: " + c.Uri.AbsolutePath
                                        + " host=" + (resp.RequestMessage?.RequestUri?.Host ?? req.RequestUri.Host)
                                        + " request=" + req.Headers.Range?.ToString()
                                        + " status=" + ((int)resp.StatusCode).ToString()
                                        + " reply=" + resp.Content.Headers.ContentRange?.ToString());
                }
                catch (OperationCanceledException) when (!f.Cts.IsCancellationRequested)
                {
                    // A cancellation not caused by the fetcher's own token is the header timeout.
                    // Rethrown as TimeoutException, it is classified as a transport error with a
                    // readable message.
                    throw new TimeoutException($"сервер не ответил за {_o.HeaderTimeoutSec} с");
                }
            }
            // SetResponse fails, and disposes the response, when the fetcher was aborted while
            // waiting for it.
            if (!f.SetResponse(resp))
                throw new OperationCanceledException("соединение прервано");
            c.Resp = resp;
            c.GotHeaders = true;
            // The transport is told of success unless the status points to a proxy problem: 407 on
            // the direct path, or a proxy error status on the proxy path.
            if (direct ? resp.StatusCode != HttpStatusCode.ProxyAuthenticationRequired
                       : !HttpTransport.IsProxyErrorStatus((int)resp.StatusCode)) _http.OnSuccess(direct);

            // The headers are checked against what the fetcher expects; any problem ends the
            // request before the body is read.
            var v = Validate(f, resp);
            c.V = v;
            if (v.End != FetchEnd.Done) return v.End;
            // ApplyLearned fails when the file was reset or left Active in the meantime, and the
            // request then ends as Superseded.
            if (!ApplyLearned(f, v)) return FetchEnd.Superseded;
            c.Validated = true;
            OnHeadersOk();

            var body = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
            long lastWrite = Clock.Ms;
            f.LastByteMs = lastWrite;
            // Rate sampling restarts when the body starts. This is done under _lock because
            // Watchdog reads these fields there.
            lock (_lock)
            {
                f.WinStartMsAtBody = lastWrite;
                f.EmaMark = 0; f.EmaInit = false; f.Samples.Clear();
                f.Samples.Add(new[] { lastWrite, Interlocked.Read(ref f.Received) });
            }
            // Phase 1 switches Watchdog from the connect timeout to the stall timeout.
            f.Phase = 1;

            // 200 вместо 206: лишнее в начале выбрасываем, пока не догонит позиция
            long skip = v.SkipBytes;
            // Skipped bytes count as traffic but are not written. For example, a whole-file 200
            // for a block at 8 MiB reads and drops the first 8 MiB.
            while (skip > 0)
            {
                int n = await body.ReadAsync(buf, 0, (int)Math.Min(buf.Length, skip)).ConfigureAwait(false);
                if (n <= 0) throw new IOException("сервер закрыл соединение раньше времени");
                skip -= n; _net.Add(n); _http.AddBody(direct, n); Interlocked.Add(ref f.Received, n); f.LastByteMs = Clock.Ms;
                if (f.Aborted) return FetchEnd.Aborted;
            }

            long end = f.End;
            // Reads until the range end. Because the buffer is also written 300 ms after the
            // previous write, slow connections still get data to disk often; at 100 KiB/s a 512
            // KiB buffer would otherwise take 5 s to fill.
            while (c.Pos + c.Filled < end)
            {
                // Never reads past the range end, so bytes of the next block are not taken.
                int want = (int)Math.Min(buf.Length - c.Filled, end - c.Pos - c.Filled);
                int n = await body.ReadAsync(buf, c.Filled, want).ConfigureAwait(false);
                if (n <= 0) throw new IOException("сервер закрыл соединение раньше времени");
                c.Filled += n; _net.Add(n); _http.AddBody(direct, n); Interlocked.Add(ref f.Received, n);
                long now = Clock.Ms;
                f.LastByteMs = now;
                if (c.Filled == buf.Length || c.Pos + c.Filled >= end || now - lastWrite >= 300)
                {
                    int len = c.Filled; c.Filled = 0;
                    bool more = WriteChunk(f, c.Pos, buf, len);
                    c.Pos += len;
                    lastWrite = now;
                    // WriteChunk said to stop: another fetcher finished the block, or the file was
                    // reopened.
                    if (!more) return FetchEnd.Superseded;
                }
                // Checked after each read. If an abort during a read makes that read throw,
                // Classify reports Aborted because the flag is already set.
                if (f.Aborted) return FetchEnd.Aborted;
            }
            return FetchEnd.Done;
        }

        // Версию файла проверяем по ETag; если у сервера его нет — по Last-Modified.
        static bool VersionDiffers(Fetcher f, Verdict v, out bool unknown)
        {
            // Compares ETags when both sides have one, otherwise Last-Modified when both have it.
            // When a validator is held but the server sent none, the version is reported as
            // unknown rather than different.
            unknown = false;
            if (f.ETag != null && v.ETag != null)
                return !string.Equals(v.ETag, f.ETag, StringComparison.Ordinal);
            if (f.LastModified != null && v.LastModified != null)
                return !string.Equals(v.LastModified, f.LastModified, StringComparison.Ordinal);
            unknown = f.ETag != null || f.LastModified != null;
            return false;
        }

        Verdict Validate(Fetcher f, HttpResponseMessage r)
        {
            // Turns the response status and headers into a Verdict. Only End = Done lets the body
            // be read, and BodyEnd then limits how much is read.
            FileJob file = f.File;
            var v = new Verdict { Status = (int)r.StatusCode, ETag = HttpTransport.ETagOf(r), LastModified = HttpTransport.LastModifiedOf(r) };
            int code = v.Status;
            long expect = f.KnownSize;

            if (code == 206)
            {
                var cr = r.Content.Headers.ContentRange;
                // A 206 must carry a bytes Content-Range with both ends.
                if (cr == null || !cr.HasRange || !cr.From.HasValue || !cr.To.HasValue
                    || !string.Equals(cr.Unit, "bytes", StringComparison.OrdinalIgnoreCase))
                    return v.With(FetchEnd.Protocol, "206 без Content-Range");
                v.Total = cr.HasLength ? (cr.Length ?? -1L) : -1;

                bool unknownETag;
                // Version and size are checked before the range itself, so a changed file is
                // reported as a change and not as a protocol error.
                if (VersionDiffers(f, v, out unknownETag))
                    return v.With(FetchEnd.VersionChanged, "другой ETag");
                if (expect >= 0 && v.Total >= 0 && v.Total != expect)
                    return v.With(FetchEnd.VersionChanged, "другой размер");
                // With no validator from the server and no MD5 to check afterwards, a mix of
                // versions could not be detected.
                if (unknownETag && file.Md5.Length == 0)
                    return v.With(FetchEnd.Protocol, "ответ без ETag и Last-Modified — версию файла не проверить");
                // The total size is needed to verify the file.
                if (v.Total < 0) return v.With(FetchEnd.Protocol, "Content-Range без размера файла");
                if (file.ManifestSize > 0 && v.Total != file.ManifestSize)
                    return v.With(FetchEnd.ManifestMismatch, "размер не совпадает со списком файлов");

                // With unknown size, the probe block's end is clamped to the total. For example,
                // probing [0, 8 MiB) on a 3 MiB file expects Content-Range 0-3145727.
                long expE = expect >= 0 ? f.End : Math.Min(f.End, v.Total);
                if (cr.From.Value != f.From || cr.To.Value != expE - 1)
                    return v.With(FetchEnd.Protocol, $"Content-Range {cr.From}-{cr.To} вместо {f.From}-{expE - 1}");
                var len = r.Content.Headers.ContentLength;
                // Content-Length, when present, must equal the range length.
                if (len.HasValue && len.Value != expE - f.From)
                    return v.With(FetchEnd.Protocol, "Content-Length не совпадает с диапазоном");

                v.BodyEnd = expE;
                v.End = FetchEnd.Done;
                return v;
            }

            if (code == 200)
            {
                // For a 200, the total comes from Content-Length, or -1 if that is absent.
                v.Total = r.Content.Headers.ContentLength ?? -1;
                bool unknownETag;
                if (VersionDiffers(f, v, out unknownETag) || (expect >= 0 && v.Total >= 0 && v.Total != expect))
                    return v.With(FetchEnd.VersionChanged, "200 вместо 206");
                if (unknownETag && file.Md5.Length == 0)
                    return v.With(FetchEnd.Protocol, "ответ без ETag и Last-Modified — версию файла не проверить");
                if (file.ManifestSize > 0 && v.Total >= 0 && v.Total != file.ManifestSize)
                    return v.With(FetchEnd.ManifestMismatch, "размер не совпадает со списком файлов");

                // запрос с начала файла — ответ берём целиком
                if (f.From == 0 && v.Total >= 0)
                {
                    // An empty file is done, with nothing to read.
                    if (v.Total == 0) { v.EmptyFile = true; v.BodyEnd = 0; v.End = FetchEnd.Done; return v; }
                    // A request from byte 0 can use the full response as it is; reading stops at
                    // BodyEnd.
                    v.BodyEnd = expect >= 0 ? f.End : Math.Min(f.End, v.Total);
                    v.End = FetchEnd.Done;
                    return v;
                }
                // сервер докачку не поддерживает (RangeBroken): весь ответ — целый файл,
                // начало до нужного диапазона выбрасываем
                if (file.RangeBroken && expect >= 0 && v.Total == expect && f.End <= expect)
                {
                    // When the server is known to ignore Range, a 200 of the expected size is used
                    // by skipping to From. For example, a block at [16 MiB, 24 MiB) skips 16 MiB.
                    v.SkipBytes = f.From;
                    v.BodyEnd = f.End;
                    v.End = FetchEnd.Done;
                    return v;
                }
                // Otherwise the server, or something on the path, ignored Range, and
                // OnFetcherEnded switches the file to sequential mode.
                return v.With(FetchEnd.RangeIgnored, "сервер не поддерживает докачку (200 вместо 206)");
            }

            if (code == 416)
            {
                var cr = r.Content.Headers.ContentRange;
                v.Total = cr != null && cr.HasLength ? (cr.Length ?? -1) : -1;
                // A 416 on a request from 0 for a file of unknown size, reporting total 0, means
                // the file is empty.
                if (v.Total == 0 && expect < 0 && f.From == 0)
                { v.EmptyFile = true; v.BodyEnd = 0; v.End = FetchEnd.Done; return v; }
                if (v.Total >= 0 && expect >= 0 && v.Total != expect)
                    return v.With(FetchEnd.VersionChanged, "416, другой размер");
                if (v.Total >= 0 && file.ManifestSize > 0 && v.Total != file.ManifestSize)
                    return v.With(FetchEnd.ManifestMismatch, "416, размер не совпадает со списком");
                return v.With(FetchEnd.Protocol, "HTTP 416");
            }
            // Missing files, 429, proxy authentication, timeouts and 5xx each get their own
            // outcome, and Retry-After is kept for 429, 408 and 5xx. Every other status is a plain
            // HttpError.
            if (code == 404 || code == 410) return v.With(FetchEnd.NotFound, $"HTTP {code}");
            if (code == 429) { v.RetryAfter = HttpTransport.RetryAfterSeconds(r); return v.With(FetchEnd.Throttled, "HTTP 429"); }
            if (code == 407) return v.With(FetchEnd.ProxyAuth, "HTTP 407");
            if (code == 408 || code >= 500)
            {
                v.RetryAfter = HttpTransport.RetryAfterSeconds(r);
                return v.With(FetchEnd.Server, $"HTTP {code}");
            }
            return v.With(FetchEnd.HttpError, $"HTTP {code}");
        }

        // --- дальше lock ---

        bool ApplyLearned(Fetcher f, Verdict v)
        {
            // Applies what the response taught: validators, size, sequential mode and the end of
            // probing. Returns false when the fetcher is stale or the file is not Active, which
            // ends the request as Superseded.
            FileJob file = f.File;
            long newSize = -1;
            lock (_lock)
            {
                if (f.Gen != file.Gen || file.Status != FileStatus.Active) return false;

                // Validators are learned only when none were held; a mismatch with known ones was
                // already caught by Validate.
                if (file.ETag == null && file.LastModified == null)
                {
                    // версии ещё не знали — запоминаем её из ответа
                    if (v.ETag != null || v.LastModified != null)
                    {
                        file.ETag = v.ETag; file.LastModified = v.LastModified;
                        if (file.Persist) file.StateDirty = true;
                    }
                }
                // The size was unknown, so it is taken from the response, the probe block and its
                // request are trimmed to it, and blocks are added for the rest; for example, total
                // 20 MiB with an 8 MiB probe adds [8, 20) MiB. With a known size, the request may
                // instead end early at BodyEnd.
                if (file.Size < 0)
                {
                    long tot = v.EmptyFile ? 0 : v.Total;
                    if (tot < 0) return false;
                    file.Size = tot;
                    file.IsLarge = tot >= _o.SegmentThreshold;
                    newSize = tot;
                    var b0 = f.Block;
                    if (tot == 0)
                    {
                        // пустой файл: качать нечего
                        file.Blocks.Clear();
                        b0.Done = true;
                    }
                    else
                    {
                        if (b0.End > tot) b0.End = tot;
                        f.End = Math.Min(f.End, tot);
                        f.KnownSize = tot;
                        foreach (var kv in new RangeSet().Gaps(b0.End, tot))
                            AddBlocksLocked(file, kv.Key, kv.Value);
                    }
                }
                else if (v.BodyEnd >= 0 && v.BodyEnd < f.End)
                    f.End = v.BodyEnd;

                // No validator and no MD5, so the file switches to one ordered stream. Idle
                // unfinished blocks are dropped, and this block is stretched to the end of the
                // file.
                if (file.ETag == null && file.LastModified == null && file.Md5.Length == 0
                    && !file.Sequential && file.Size > 0)
                {
                    var b0 = f.Block;
                    // ETag нет и сверить нечем — безопаснее качать одним потоком,
                    // чем рисковать склейкой разных версий файла
                    file.Sequential = true;
                    file.Blocks.RemoveAll(b => !ReferenceEquals(b, b0) && !b.Done && b.Fetchers.Count == 0);
                    if (b0.End < file.Size) b0.End = file.Size;
                    Log(file.Rel + ": сервер не отдаёт ETag / Last-Modified, MD5 в списке нет — качаем одним потоком по порядку");
                }

                // The probe has answered, so the other blocks may now be fetched.
                if (file.Probing)
                {
                    file.Probing = false;
                    foreach (var b in file.Blocks) b.IsProbe = false;
                }
            }
            // With a newly learned size, the .partial is reopened from scratch at that size,
            // outside _lock. If the file was reset meanwhile, the new stream is thrown away.
            if (newSize >= 0)
            {
                var stream = OpenPartial(file.Partial, false, newSize);
                lock (_lock)
                {
                    if (f.Gen != file.Gen) { stream.Dispose(); return false; }
                    lock (file.WriteLock)
                    {
                        // The old stream is swapped out under WriteLock, so no write goes to it
                        // afterwards.
                        try { file.Stream?.Dispose(); } catch { }
                        file.Stream = stream; file.Handle = stream.SafeFileHandle;
                    }
                    // An empty file goes straight to the finisher, and returning false ends this
                    // request.
                    if (newSize == 0)
                    {
                        file.Status = FileStatus.Completing;
                        StartFinisherLocked(file);
                        Pulse();
                        return false;
                    }
                }
            }
            // Wakes workers, because new blocks or the end of probing may have freed work.
            Pulse();
            return true;
        }

        void OnHeadersOk()
        {
            // Good headers end an error burst (logging its length), reset the backoff exponent and
            // lift the transport backoff.
            lock (_lock)
            {
                if (_burstErrors > 0)
                {
                    long dur = (Clock.Ms - _burstStartMs) / 1000;
                    Log($"Соединение восстановлено: ошибок {_burstErrors} за {dur} с");
                    _burstErrors = 0;
                }
                _backoffStep = 0;
                _globalNotBefore = 0;
            }
        }

        // false — больше ничего не писать (блок уже готов или файл переоткрыт)
        bool WriteChunk(Fetcher f, long pos, byte[] buf, int n)
        {
            // Writes at the absolute offset under WriteLock, checking Gen and the handle first so
            // nothing goes to a reopened or closed file. It then records the range under _lock and
            // completes the block if it is now covered. Returns false when the fetcher should stop
            // writing.
            FileJob file = f.File;
            Block b = f.Block;
            if (n <= 0) return true;
            if (b.Done) return false;
            List<Fetcher> others = null;
            bool more = true;
            lock (file.WriteLock)
            {
                if (f.Gen != file.Gen || file.Handle == null) return false;
                try
                {
                    // Write errors are wrapped so Classify reports LocalIo rather than a network
                    // failure.
                    NativeFile.WriteAt(file.Handle, pos, buf, n);
                }
                catch (Exception ex) { throw new LocalIoException(ex); }
            }
            lock (_lock)
            {
                if (f.Gen != file.Gen) return false;
                f.WrittenPos = pos + n;
                if (b.Done) return false;
                b.Written.Add(pos, pos + n);
                // The block is covered, so its other fetchers are aborted as Loser outside the
                // lock. more is true only if this write reached the fetcher's own end; otherwise
                // another fetcher filled the rest and this one stops.
                if (b.Written.Covers(b.Start, b.End))
                {
                    others = BlockDoneLocked(b, f);
                    more = (pos + n >= f.End);
                }
            }
            if (others != null)
                foreach (var o in others) o.Abort(AbortKind.Loser);
            return more;
        }

        List<Fetcher> BlockDoneLocked(Block b, Fetcher winner)
        {
            // Moves a covered block to Pending and removes it from the block list. When no blocks
            // remain for an Active file of known size, the file goes to the finisher. Returns the
            // block's other fetchers for the caller to abort.
            FileJob file = b.File;
            b.Done = true;
            file.Blocks.Remove(b);
            file.Pending.Add(b.Start, b.End);
            // A persisted file with at least 64 MiB pending gets an early commit.
            if (file.Persist && file.Pending.Total >= CommitBytes) KickCommit();
            var others = new List<Fetcher>();
            foreach (var other in b.Fetchers)
                if (!ReferenceEquals(other, winner)) others.Add(other);
            if (file.Blocks.Count == 0 && file.Size >= 0 && file.Status == FileStatus.Active)
            {
                file.Status = FileStatus.Completing;
                StartFinisherLocked(file);
            }
            Pulse();
            return others;
        }

        // ---------- итог соединения ----------

        void OnFetcherEnded(Fetcher f, FetchEnd end, FetchCtx c)
        {
            // First reports the outcome to the transport's path tracking outside _lock. Then,
            // under _lock, it removes the fetcher, records its rate and applies the outcome to the
            // global backoff and to the file. Aborts, path switches and probes it asks for run
            // after the lock is released.
            FileJob file = f.File;
            Block b = f.Block;
            Verdict v = c.V;
            long now = Clock.Ms;
            List<Fetcher> abort = null;

            PathVerdict pv = default(PathVerdict);
            // Path failures are: 407; no headers because of a transport error or a stall; and a
            // proxy error status through the proxy. A stall or slow abort after headers counts as
            // a body failure.
            if (c.Uri != null && c.PathKnown)
            {
                if (end == FetchEnd.ProxyAuth)
                {
                    pv = _http.OnPathFailure(c.Uri, c.Direct, null, true, 0);
                }
                else if (!c.GotHeaders && (end == FetchEnd.Transport
                                          || (end == FetchEnd.Aborted && f.AbortKind == AbortKind.Stall)))
                {
                    pv = _http.OnPathFailure(c.Uri, c.Direct, c.Error ?? new TimeoutException("нет ответа"), false, 0);
                }
                else if (end == FetchEnd.Server && !c.Direct && v != null && HttpTransport.IsProxyErrorStatus(v.Status))
                {
                    pv = _http.OnPathFailure(c.Uri, c.Direct, null, false, v.Status);
                }
                else if (c.GotHeaders && end == FetchEnd.Aborted)
                {
                    if (f.AbortKind == AbortKind.Stall || f.AbortKind == AbortKind.Slow)
                        _http.OnBodyFailure(c.Direct);
                }
            }
            string pathSwitch = pv.SwitchLog;
            long notifySize = -1;

            lock (_lock)
            {
                _active.Remove(f);
                b.Fetchers.Remove(f);
                notifySize = file.Size;

                // Finished requests that received at least 1 MiB over at least 300 ms of body feed
                // the rate history. For example, 4 MiB in 2000 ms is 2 MiB/s.
                if (end == FetchEnd.Done && f.Phase == 1)
                {
                    long winMs = now - f.WinStartMsAtBody;
                    long rec = Interlocked.Read(ref f.Received);
                    if (winMs >= 300 && rec >= 1024 * 1024)
                    {
                        double rate = rec * 1000.0 / winMs;
                        _recentRates.Add(new KeyValuePair<long, double>(now, rate));
                        if (c.PathKnown) _http.OnRequestRate(c.Direct, rate);
                    }
                }

                // Outcomes of a stale fetcher don't touch the file, but server errors, 429 and a
                // full disk still act on the whole download.
                bool forMe = (f.Gen == file.Gen);
                switch (end)
                {
                    case FetchEnd.Aborted:
                        // A stall abort counts as a transport error and a reconnect, and a slow
                        // abort only as a reconnect. Other abort kinds have no effect here.
                        if (forMe && f.AbortKind == AbortKind.Stall)
                        {
                            file.Reconnects++;
                            TransportErrorLocked(file.Rel + ": нет данных — соединение оборвано сторожем", now);
                        }
                        else if (forMe && f.AbortKind == AbortKind.Slow)
                            file.Reconnects++;
                        break;
                    case FetchEnd.Transport:
                    case FetchEnd.Protocol:
                    case FetchEnd.ProxyAuth:
                        if (forMe)
                            TransportErrorLocked(c.Error != null ? HttpTransport.ErrorText(c.Error)
                                                                 : (v?.Message ?? end.ToString()), now);
                        break;
                    case FetchEnd.Server:
                        TransportErrorLocked(v?.Message ?? "ошибка сервера", now);
                        // Retry-After goes to the proxy deadline only when the request went
                        // through the proxy and the status is a proxy error.
                        if (v != null)
                            ServerDelayLocked(now, v.RetryAfter, !IsServerDelay(c.Direct, v.Status));
                        break;
                    case FetchEnd.Throttled:
                        ThrottleLocked(now, v != null ? v.RetryAfter : 0);
                        break;
                    case FetchEnd.DiskFull:
                        SetFatalLocked(DiskFullMessage);
                        break;
                }

                if (forMe && file.Status == FileStatus.Active)
                {
                    switch (end)
                    {
                        case FetchEnd.Done:
                        case FetchEnd.Superseded:
                            // Success ends any HttpError series for the file.
                            file.HttpErrorSinceMs = 0;
                            break;
                        case FetchEnd.RangeIgnored:
                            abort = MakeSequentialLocked(file, true, "сервер (или прокси / антивирус по пути) не понимает Range");
                            break;
                        case FetchEnd.HttpError:
                            // During an HttpError series the block waits 10 s between tries, and
                            // the file fails once the series lasts more than 5 minutes.
                            if (file.HttpErrorSinceMs == 0) file.HttpErrorSinceMs = now;
                            if (now - file.HttpErrorSinceMs > HttpErrorGiveUpMs)
                                abort = FailFileLocked(file, v?.Message ?? "ошибка HTTP");
                            else
                            {
                                b.NotBefore = now + 10000;
                                if (now - file.HttpErrorSinceMs < 1000)  // в лог — только в начале серии
                                    LogWarn(file.Rel + ": " + (v != null ? v.Message : null) + " — повторяем");
                            }
                            break;
                        case FetchEnd.NotFound:
                            abort = SetWaitingLocked(file, WaitReason.NotFound, -1, now);
                            break;
                        case FetchEnd.VersionChanged:
                            abort = VersionChangedLocked(file, v, now);
                            break;
                        case FetchEnd.ManifestMismatch:
                            abort = SetWaitingLocked(file, WaitReason.SizeMismatch, v != null ? v.Total : -1, now);
                            break;
                        case FetchEnd.LocalIo:
                            // Local write errors delay the block by 2, 4, 6 and 8 s; the fifth one
                            // fails the file.
                            file.IoFailures++;
                            LogWarn(file.Rel + ": ошибка записи на диск: " + c.Error?.Message);
                            if (file.IoFailures >= 5)
                                abort = FailFileLocked(file, "ошибка записи на диск: " + c.Error?.Message);
                            else
                                b.NotBefore = now + 2000L * file.IoFailures;
                            break;
                    }
                }
                else if (forMe && file.Status == FileStatus.Completing
                         && (end == FetchEnd.VersionChanged || end == FetchEnd.ManifestMismatch || end == FetchEnd.NotFound))
                {
                    // A file already in the finisher is only logged; the finisher makes its own
                    // checks.
                    Log(file.Rel + ": опоздавшее соединение получило «"
                        + (v?.Message ?? end.ToString()) + "» — файл уже проверяется перед установкой");
                }
            }

            // The path switch and the alternate probe run after the lock is released, and the
            // fetchers collected above are aborted with kind File.
            if (pathSwitch != null) OnPathSwitched(pathSwitch);
            if (pv.ProbeAlternate && c.Uri != null) StartAlternateProbe(c.Uri, notifySize);

            if (abort != null)
                foreach (var o in abort) o.Abort(AbortKind.File);
            // A full disk stops every connection and the run.
            if (end == FetchEnd.DiskFull)
            {
                AbortAll(AbortKind.Stop);
                try { _stop.Cancel(); } catch { }
            }
            Pulse();
        }

        // ---------- прокси/CDN: возврат, переключение, ошибки ----------

        void StartAlternateProbe(Uri u, long size)
        {
            // Runs on the thread pool and is cancelled by a stop, or by RunAsync's _probeCts once
            // the workers finish. In the result, Value is a warning to log and Key, when set, a
            // path switch to apply.
            Task.Run(async () =>
            {
                try
                {
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, _probeCts.Token))
                    {
                        var probe = await _http.ProbeAlternateAsync(u, size, _o.HeaderTimeoutSec, _o.StallTimeoutSec, cts.Token).ConfigureAwait(false);
                        if (probe.Value != null) LogWarn(probe.Value);
                        if (probe.Key != null) OnPathSwitched(probe.Key);
                    }
                }
                catch (Exception ex) { LogWarn("Сеть: проверка другого пути не удалась: " + ex.Message); }
                finally { Pulse(); }
            });
        }

        void OnPathSwitched(string log)
        {
            Log(log);
            // After a path switch, connections still waiting for headers on the other path are
            // aborted as Reroute, while those already receiving a body continue. The backoff is
            // reset, and a switch to direct drops the proxy Retry-After.
            bool direct = _http.IsDirect;
            List<Fetcher> inFlight;
            lock (_lock)
            {
                inFlight = _active.Where(a => !a.Aborted && a.Phase == 0 && a.PathKnown && a.Direct != direct).ToList();
                _backoffStep = 0;
                if (direct) _proxyRetryAfterUntil = 0;
            }
            foreach (var a in inFlight) a.Abort(AbortKind.Reroute);
            WakeAll(Clock.Ms);
        }

        static double Jitter()
        {
            // Returns a factor in [0.75, 1.25). The shared Random is not thread-safe, hence the
            // lock.
            lock (Rng) return 0.75 + 0.5 * Rng.NextDouble();
        }

        long TransportErrorLocked(string msg, long now)
        {
            // Errors within 500 ms of the last step share it, so a burst of parallel failures
            // raises the backoff once. The wait is min(MaxBackoffSec, 2^(step-1)) seconds times
            // jitter, at least 250 ms. For example, step 4 with a 30 s cap waits 6 to 10 s.
            if (_backoffStep == 0 || now - _lastStepMs >= 500) { _backoffStep++; _lastStepMs = now; }
            double expSec = Math.Min(_o.MaxBackoffSec, Math.Pow(2, Math.Min(_backoffStep - 1, 12)));
            long waitMs = (long)(Math.Min(_o.MaxBackoffSec, expSec * Jitter()) * 1000);
            if (waitMs < 250) waitMs = 250;
            // Max keeps a longer deadline that is already set.
            _globalNotBefore = Math.Max(_globalNotBefore, now + waitMs);
            _burstErrors++;
            // A burst logs its first error, then a summary at most once a minute.
            if (_burstErrors == 1)
            {
                _burstStartMs = now; _burstLastLogMs = now;
                LogWarn($"Сеть: {msg} — повторяем (пауза до {_o.MaxBackoffSec} с)");
            }
            else if (now - _burstLastLogMs > 60000)
            {
                _burstLastLogMs = now;
                LogWarn($"Сеть всё ещё с ошибками: {_burstErrors} за {(now - _burstStartMs) / 1000} с, последняя: {msg}");
            }
            return waitMs;
        }

        void ThrottleLocked(long now, int retryAfter)
        {
            // серия параллельных 429 режет счётчик вдвое только один раз
            if (now - _lastThrottleMs > 2000)
            {
                _lastThrottleMs = now;
                int old = _effLimit;
                // For example, 8 becomes 4, and 1 stays 1.
                _effLimit = Math.Max(1, _effLimit / 2);
                if (old != _effLimit)
                    LogWarn($"Сервер просит меньше соединений (429) — {old} → {_effLimit} на минуту"
                            + (retryAfter > 0 ? $", Retry-After {retryAfter} с" : ""));
            }
            // Each 429 pushes the start of recovery to 60 s from now.
            _throttleUntil = now + 60000;
            long w = TransportErrorLocked("HTTP 429", now);
            // Without Retry-After, the backoff wait also becomes a server deadline. That deadline
            // survives a good response or a network wake, which clear only the transport backoff.
            if (retryAfter > 0) ServerDelayLocked(now, retryAfter);
            else _retryAfterUntil = Math.Max(_retryAfterUntil, now + w);
        }

        List<Fetcher> TakeFileFetchersLocked(FileJob file)
        {
            // Collects the file's running fetchers; callers abort them after leaving _lock.
            var list = new List<Fetcher>();
            foreach (var f in _active) if (ReferenceEquals(f.File, file)) list.Add(f);
            return list;
        }

        void DiscardDataLocked(FileJob file)
        {
            // прежних фрагментов по новой версии нет — старый частичный файл не берём
            lock (file.WriteLock) file.Gen++;
            file.Blocks.Clear(); file.Committed.Clear(); file.Pending.Clear();
            file.Probing = false;
            file.RequiresMd5 = false;
            file.BadMd5 = file.BadMd5Expect = null;
            lock (file.StateLock) PartialState.DeleteQuiet(file.StatePath);
        }

        List<Fetcher> VersionChangedLocked(FileJob file, Verdict v, long now)
        {
            // Handles a new server version by dropping everything held. The file then fails after
            // more than MaxVersionChanges, waits when changes repeat or the size disagrees with
            // the list, or otherwise restarts with the new version.
            var inflight = TakeFileFetchersLocked(file);
            string oldVer = file.ETag ?? file.LastModified ?? "?";
            long oldSize = file.Size;
            // The change is logged only if something from the old version was known or held.
            bool had = file.ETag != null || file.LastModified != null || !file.Committed.IsEmpty || !file.Pending.IsEmpty;
            DiscardDataLocked(file);
            file.VersionChanges++;
            if (had)
                Log($"{file.Rel}: файл на сервере изменился (ETag {oldVer} → {v.ETag ?? v.LastModified ?? "?"}, размер {oldSize} → {v.Total}) — скачанное прежней версии отброшено");

            if (file.VersionChanges > MaxVersionChanges)
            {
                inflight.AddRange(FailFileLocked(file, "файл на сервере постоянно меняется"));
                return inflight;
            }
            // две перезаливки подряд — это уже идущая выкладка: ждём, пока файл перестанет меняться
            if (v.Total >= 0 && (file.ManifestSize <= 0 || v.Total == file.ManifestSize))
            {
                // From the second change on, the file waits as Unstable with the seen tag
                // remembered; CheckWaitingAsync resumes it once a check sees that tag again.
                if (file.VersionChanges >= 2)
                {
                    file.LastProbeTag = v.ETag ?? v.LastModified;
                    file.ETag = null; file.LastModified = null; file.Size = -1;
                    inflight.AddRange(SetWaitingLocked(file, WaitReason.Unstable, v.Total, now));
                    return inflight;
                }
                // First change, with a size the list agrees with: the new version is adopted and
                // downloaded from scratch.
                file.ETag = v.ETag; file.LastModified = v.LastModified;
                file.Size = v.Total;
                file.IsLarge = v.Total >= _o.SegmentThreshold;
                ResumeLocked(file, now);
            }
            else
            {
                // The size disagrees with the list, so the version is forgotten and the file waits
                // for the list or the server to change.
                file.ETag = null; file.LastModified = null; file.Size = -1;
                inflight.AddRange(SetWaitingLocked(file, WaitReason.SizeMismatch, v.Total, now));
            }
            return inflight;
        }

        List<Fetcher> SetWaitingLocked(FileJob file, WaitReason reason, long serverTotal, long now)
        {
            // Parks a file. Written bytes of unfinished blocks move to Pending so they are kept,
            // Gen is bumped and the blocks are cleared. The wait start and step are kept while the
            // reason stays the same, so repeated entries do not restart the give-up timer. The
            // first check comes 3 s later.
            var inflight = TakeFileFetchersLocked(file);
            foreach (var b in file.Blocks) if (!b.Done) file.Pending.AddAll(b.Written);
            lock (file.WriteLock) file.Gen++;
            file.Blocks.Clear();
            file.Probing = false;

            if (file.Wait != reason || file.WaitSinceMs == 0) { file.WaitSinceMs = now; file.WaitStep = 0; }
            file.Wait = reason;
            file.Status = FileStatus.Waiting;
            file.NextCheckMs = now + 3000;

            string kept = (!file.Committed.IsEmpty || !file.Pending.IsEmpty) ? ", скачанное сохранено" : "";
            if (reason == WaitReason.NotFound)
                LogWarn(file.Rel + ": на сервере нет файла (404) — перечитываем список файлов" + kept);
            else if (reason == WaitReason.Unstable)
                LogWarn(file.Rel + ": файл на сервере всё ещё меняется (идёт выкладка) — ждём, пока он перестанет меняться");
            else if (reason == WaitReason.Md5Stale)
                LogWarn(file.Rel + ": MD5 скачанного не совпал со списком файлов, а файл на сервере тот же"
                        + " (ETag " + (file.ETag ?? file.LastModified ?? "?") + ")"
                        + " — список API, видимо, отстаёт от раздачи: ждём его обновления (до " + GiveUpText + ")" + kept);
            else
                LogWarn($"{file.Rel}: размер на сервере ({serverTotal}) не совпадает со списком файлов ({file.ManifestSize}) — ждём окончания выкладки{kept}");
            return inflight;
        }

        // ожидание закончилось — файл снова в работе
        void ResumeLocked(FileJob file, long now)
        {
            // Ends a wait. When nothing is held and the stream is not sized Size + 1 for the
            // current Size, the handle is closed so activation reopens the file at the right
            // length.
            file.Wait = WaitReason.None;
            file.WaitSinceMs = 0; file.WaitStep = 0;
            if (file.Handle != null && file.Size >= 0 && file.Committed.IsEmpty && file.Pending.IsEmpty)
            {
                bool sized;
                lock (file.WriteLock)
                    try { sized = file.Stream != null && file.Stream.Length == file.Size + 1; }
                    catch { sized = false; }
                if (!sized) try { CloseHandle(file, false); } catch { }
            }
            // No open handle, so the file goes back to Pending for ActivateFile, starting from
            // scratch when nothing is held.
            if (file.Handle == null)
            {
                file.Status = FileStatus.Pending;
                file.ResetOnActivate = file.Committed.IsEmpty && file.Pending.IsEmpty;
                file.NotBefore = 0;
                return;
            }
            var have = file.Committed.Clone();
            have.AddAll(file.Pending);
            // If everything is already held, the file goes to the finisher; otherwise blocks are
            // rebuilt for the gaps.
            if (file.Size >= 0 && have.Covers(0, file.Size))
            {
                file.Blocks.Clear();
                file.Status = FileStatus.Completing;
                StartFinisherLocked(file);
                return;
            }
            BuildBlocksLocked(file, have);
            file.Probing = (file.ETag == null && file.LastModified == null) || file.Size < 0;
            if (file.Probing && file.Blocks.Count > 0) file.Blocks[0].IsProbe = true;
            file.Status = FileStatus.Active;
            if (file.Persist) file.StateDirty = true;
        }

        List<Fetcher> FailFileLocked(FileJob file, string reason)
        {
            // Marks the file Failed, keeps written bytes in Pending, and commits and closes it in
            // the background so they remain for a later retry. Returns its fetchers for the caller
            // to abort.
            var inflight = TakeFileFetchersLocked(file);
            foreach (var b in file.Blocks) if (!b.Done) file.Pending.AddAll(b.Written);
            file.Blocks.Clear();
            file.Status = FileStatus.Failed;
            file.FailReason = reason;
            bool kept = !file.Committed.IsEmpty || !file.Pending.IsEmpty;
            LogWarn("Не удалось скачать " + file.Rel + ": " + reason + (kept ? " (скачанное сохранено)" : ""));
            RunBackgroundLocked(() => { SafeCommit(file, true); CloseHandle(file, false); });
            return inflight;
        }

        List<Fetcher> RemoveFileLocked(FileJob file)
        {
            // Same steps as FailFileLocked, for a file no longer in the server list.
            var inflight = TakeFileFetchersLocked(file);
            foreach (var b in file.Blocks) if (!b.Done) file.Pending.AddAll(b.Written);
            file.Blocks.Clear();
            file.Status = FileStatus.Removed;
            Log(file.Rel + ": файла больше нет в списке сервера — пропускаем");
            RunBackgroundLocked(() => { SafeCommit(file, true); CloseHandle(file, false); });
            return inflight;
        }

        void SetFatal(string msg, Exception ex)
        {
            // Records the fatal message, aborts all connections and cancels the run; workers exit
            // the next time they look for work.
            lock (_lock) SetFatalLocked(msg);
            if (ex != null) LogWarn("Загрузка остановлена: " + ex.Message);
            AbortAll(AbortKind.Stop);
            try { _stop.Cancel(); } catch { }
            Pulse();
        }

        void SetFatalLocked(string msg)
        {
            // Only the first fatal message is kept and logged.
            if (_fatal == null)
            {
                _fatal = msg;
                LogWarn("Загрузка остановлена: " + msg + " (скачанное сохранено)");
            }
        }

        // ---------- запись на диск (committer) ----------

        void RunBackgroundLocked(Action a)
        {
            // Exceptions are logged, so a failed background action does not fault the task.
            _background.Add(Task.Run(() =>
            {
                try { a(); } catch (Exception ex) { LogWarn("Загрузчик: " + ex.Message); }
            }));
        }

        // false — файл за это время переоткрыли или закрыли
        bool CommitFile(FileJob file, bool includeInFlight, bool forceSave)
        {
            // Moves Pending, plus bytes written in unfinished blocks when includeInFlight is set,
            // into Committed. It snapshots under _lock with Gen, flushes the handle under
            // WriteLock, then records the ranges only if Gen is unchanged, and saves state.
            // Flushing before recording keeps the state file from listing bytes not yet on disk.
            // Returns false if the file was reopened or closed meanwhile.
            RangeSet ranges;
            int gen;
            bool dirty;
            lock (_lock)
            {
                gen = file.Gen;
                ranges = file.Pending.Clone();
                if (includeInFlight)
                    foreach (var b in file.Blocks) if (!b.Done) ranges.AddAll(b.Written);
                dirty = file.StateDirty;
            }
            // Nothing to flush or save.
            if (ranges.IsEmpty && !dirty && !forceSave) return true;

            if (!ranges.IsEmpty)
            {
                lock (file.WriteLock)   // сначала данные на диск, потом состояние
                {
                    if (file.Gen != gen || file.Handle == null) return false;
                    NativeFile.Flush(file.Handle);
                }
            }
            bool save;
            lock (_lock)
            {
                if (file.Gen != gen) return false;
                file.Committed.AddAll(ranges);
                // In-flight ranges are added to Committed while their blocks still hold them. When
                // such a block completes, its range is committed again, which changes nothing.
                file.Pending.RemoveAll(ranges);
                file.LastCommitMs = Clock.Ms;
                // State is saved for persisted files, or when forced and something is committed,
                // but not while the size is unknown.
                save = (file.Persist || (forceSave && !file.Committed.IsEmpty)) && file.Size >= 0;
            }
            if (save) SaveState(file);
            return true;
        }

        void SafeCommit(FileJob file, bool includeInFlight)
        {
            // Disk full becomes the run's fatal error; other failures are only logged.
            try
            {
                CommitFile(file, includeInFlight, true);
            }
            catch (Exception ex)
            {
                if (NativeFile.IsDiskFull(ex))
                {
                    lock (_lock) SetFatalLocked(DiskFullMessage);
                    return;
                }
                LogWarn(file.Rel + ": не удалось сохранить состояние: " + ex.Message);
            }
        }

        void SaveState(FileJob file)
        {
            // Snapshots the state under _lock and clears StateDirty, then writes it under
            // StateLock unless Gen has moved on in between. A failed write marks the state dirty
            // again so the commit loop retries; disk full is rethrown.
            PartialStateData data;
            int gen;
            lock (_lock)
            {
                if (file.Size < 0) return;
                gen = file.Gen;
                data = new PartialStateData
                {
                    Url = file.Url, Size = file.Size, ETag = file.ETag, LastModified = file.LastModified, Md5 = file.Md5,
                    BlockSize = _o.BlockSize, Committed = file.Committed.ToPairs()
                    , RequiresMd5 = file.RequiresMd5 && !file.Committed.IsEmpty
                };
                file.StateDirty = false;
            }
            bool failed = false;
            lock (file.StateLock)
            {
                if (file.Gen != gen) return;   // пока ждали свою очередь, версию перезалили — прежние диапазоны не записываем
                try { PartialState.Save(file.StatePath, data); }
                catch (Exception ex) { failed = true; if (NativeFile.IsDiskFull(ex)) throw; LogWarn(file.Rel + ": состояние не записано: " + ex.Message); }
            }
            if (failed) lock (_lock) file.StateDirty = true;
        }

        void CommitAll(bool includeInFlight)
        {
            List<FileJob> files;
            // Only files with an open handle that are not done.
            lock (_lock)
                files = _files.Where(f => f.Handle != null
                                          && f.Status != FileStatus.Done).ToList();
            foreach (var f in files) SafeCommit(f, includeInFlight);
        }

        void CloseHandle(FileJob file, bool fixLength)
        {
            // The fields are cleared under WriteLock before disposal, so WriteChunk and CommitFile
            // see a null handle afterwards and stop. When asked, the stream is first cut to Size.
            lock (file.WriteLock)
            {
                var stream = file.Stream;
                file.Stream = null; file.Handle = null;
                if (stream == null) return;
                try
                {
                    if (fixLength && file.Size >= 0 && stream.Length != file.Size)
                        stream.SetLength(file.Size);
                }
                finally { stream.Dispose(); }
            }
        }

        void FinalCommitAndClose()
        {
            List<FileJob> files;
            // Final pass: each open file is committed including unfinished blocks, then closed.
            lock (_lock) files = _files.Where(f => f.Handle != null).ToList();
            foreach (var f in files)
            {
                SafeCommit(f, true);
                try { CloseHandle(f, false); } catch { }
            }
        }

        static long InFlightUncommittedLocked(FileJob file)
        {
            // Counts bytes written in unfinished blocks that are not yet in Committed.
            long u = 0;
            foreach (var b in file.Blocks)
                if (!b.Done && !b.Written.IsEmpty)
                {
                    var cl = b.Written.Clone();
                    cl.RemoveAll(file.Committed);
                    u += cl.Total;
                }
            return u;
        }

        async Task CommitLoopAsync()
        {
            // Wakes every 500 ms or on KickCommit, and commits Active or Waiting files that have
            // an open handle and a known size.
            var token = _maintCts.Token;
            while (!token.IsCancellationRequested)
            {
                var kick = Volatile.Read(ref _commitKick).Task;   // захват до ожидания — сигнал не теряется
                await Task.WhenAny(Task.Delay(500, token), kick).ConfigureAwait(false);
                if (token.IsCancellationRequested) break;

                long now = Clock.Ms;
                var jobs = new List<KeyValuePair<FileJob, bool>>();
                lock (_lock)
                    foreach (var f in _files)
                    {
                        if (f.Handle == null || (f.Status != FileStatus.Active
                            && f.Status != FileStatus.Waiting) || f.Size < 0) continue;
                        // fill: at least 1 MiB written in unfinished blocks and 5 s since the last
                        // such commit. It commits those bytes too and forces a state save, so
                        // progress inside long blocks is recorded.
                        bool fill = now - f.LastInFlightCommitMs >= ManifestForceGapMs
                                    && InFlightUncommittedLocked(f) >= 1024 * 1024;
                        // due: Pending data and at least a second since the last commit, 64 MiB
                        // pending on a persisted file, or dirty state on a persisted file after a
                        // second.
                        bool due = (!f.Pending.IsEmpty && (now - f.LastCommitMs >= 1000
                                                           || (f.Persist && f.Pending.Total >= CommitBytes)))
                                   || (f.StateDirty && f.Persist && now - f.LastCommitMs >= 1000);
                        if (fill) f.LastInFlightCommitMs = now;
                        if (fill || due) jobs.Add(new KeyValuePair<FileJob, bool>(f, fill));
                    }
                foreach (var job in jobs)
                    try
                    {
                        CommitFile(job.Key, job.Value, job.Value);
                    }
                    catch (Exception ex)
                    {
                        // Disk full stops the run; other errors leave the file for the next tick.
                        if (NativeFile.IsDiskFull(ex)) SetFatal(DiskFullMessage, ex);
                        else LogWarn(job.Key.Rel + ": не удалось сбросить данные на диск: " + ex.Message);
                    }
            }
        }

        bool StopRequested { get { lock (_lock) return _stopKind != 0; } }
        /// <summary>
        /// Shown in seconds below 2 minutes and in whole minutes above. For example, 90000 ms gives
        /// 90 seconds and 600000 ms gives 10 minutes.
        /// </summary>
        string GiveUpText { get { return _giveUpMs < 120000 ? (_giveUpMs / 1000) + " с" : (_giveUpMs / 60000) + " мин"; } }

        void PruneBackgroundLocked()
        {
            // Completed tasks are dropped only once the list has more than 64 entries.
            if (_background.Count > 64) _background.RemoveAll(t => t.IsCompleted);
        }

        // ---------- установка ----------

        void StartFinisherLocked(FileJob file)
        {
            // Finishing keeps NextPendingLocked from reactivating the file until the finisher's
            // finally block clears it.
            file.Finishing = true;
            PruneBackgroundLocked();
            _background.Add(Task.Run(() => FinishFileAsync(file)));
        }

        async Task FinishFileAsync(FileJob file)
        {
            // Steps: commit, size check, verification (MD5, server version or signed SHA-256), the
            // sentinel's wait, install, hash-cache update and state cleanup. Each locked step
            // returns quietly if the file's Gen or Completing status changed, because another path
            // now owns the file.
            CancellationToken ct = _stop.Token;
            int gen; lock (_lock) gen = file.Gen;
            try
            {
                // A failed commit while the file is unchanged becomes an IOException, which is
                // handled below as a retryable failure.
                if (!CommitFile(file, false, file.Persist || file.IsSentinel))
                {
                    lock (_lock)
                        if (file.Gen != gen || file.Status != FileStatus.Completing) return;
                    throw new IOException("не удалось сохранить скачанное на диск");
                }
                long size; string etag, lmod; long manSize; string md5; bool requiresMd5;
                lock (_lock)
                {
                    if (file.Gen != gen || file.Status != FileStatus.Completing) return;
                    size = file.Size; manSize = file.ManifestSize; md5 = file.Md5;
                    etag = file.ETag; lmod = file.LastModified; requiresMd5 = file.RequiresMd5;
                }

                // The handle is closed before the .partial is read or moved.
                CloseHandle(file, false);
                var fi = new FileInfo(file.Partial);
                // The .partial must hold at least size bytes; normally it has one extra.
                if (!fi.Exists || fi.Length < size)
                    throw new IOException($".partial {(fi.Exists ? fi.Length : -1)} Б вместо {size}");

                // The server size differs from the list, so the file is parked and its state
                // saved, keeping the data across a restart.
                if (manSize > 0 && size != manSize)
                {
                    List<Fetcher> inflight;
                    lock (_lock)
                    {
                        if (file.Gen != gen || file.Status != FileStatus.Completing) return;
                        inflight = SetWaitingLocked(file, WaitReason.SizeMismatch, size, Clock.Ms);
                    }
                    SaveStateQuiet(file);   // скачанное не пропадёт при перезапуске
                    foreach (var o in inflight) o.Abort(AbortKind.File);
                    return;
                }

                // Data salvaged from a .partial without a state file cannot be checked without an
                // MD5, so it is dropped and the file is downloaded again.
                if (requiresMd5 && md5.Length == 0)
                {
                    lock (_lock)
                    {
                        if (file.Gen != gen || file.Status != FileStatus.Completing) return;
                        DiscardDataLocked(file);
                        file.Status = FileStatus.Pending;
                        file.ResetOnActivate = true;
                        file.NotBefore = 0;
                    }
                    LogWarn(file.Rel + ": начало файла взято из .partial прежней версии лаунчера,"
                            + " а MD5 в списке нет — проверить нечем, качаем заново");
                    return;
                }

                string fileMd5 = null;   // MD5 готового файла, если проверялся
                bool hasSignedSha = _signedDelivery && SignedGameManifest.ValidHash(file.Sha256);
                // With neither MD5 nor a signed SHA-256, the server must confirm the same version
                // within _giveUpMs before install; a changed version resets the file and no answer
                // fails it. With a signed SHA-256 and no MD5, neither branch runs and the hash
                // goes to the install.
                if (md5.Length == 0 && !hasSignedSha)
                {
                    // сверить нечем — перед установкой убеждаемся, что версия файла на сервере не изменилась
                    var check = await CheckServerVersionAsync(file, etag, lmod, size, _giveUpMs, "перед установкой", ct).ConfigureAwait(false);
                    if (check.Key != ServerCheck.Same)
                    {
                        List<Fetcher> inflight;
                        lock (_lock)
                        {
                            if (file.Gen != gen || file.Status != FileStatus.Completing) return;
                            inflight = check.Key == ServerCheck.Changed
                                ? VersionChangedLocked(file, new Verdict { Total = check.Value.Total, ETag = check.Value.ETag, LastModified = check.Value.LastModified }, Clock.Ms)
                                : FailFileLocked(file, "сервер " + GiveUpText + " не подтверждает версию файла — не ставим непроверенный файл");
                        }
                        foreach (var o in inflight) o.Abort(AbortKind.File);
                        return;
                    }
                }
                else if (md5.Length > 0)
                {
                    lock (_lock) file.Verifying = true;
                    // Verifying is shown in progress while the hash runs.
                    try { fileMd5 = Md5Of(file.Partial, size, ct); }
                    finally { lock (_lock) file.Verifying = false; }
                    // An empty result means the file could not be read in full.
                    if (string.IsNullOrEmpty(fileMd5))
                        throw new IOException("не удалось прочитать файл для проверки MD5");

                    if (!string.Equals(fileMd5, md5, StringComparison.OrdinalIgnoreCase) && requiresMd5)
                    {
                        // начало взято из .partial прежней версии лаунчера — при несовпадении качаем заново
                        lock (_lock)
                        {
                            if (file.Gen != gen || file.Status != FileStatus.Completing) return;
                            DiscardDataLocked(file);
                            file.Status = FileStatus.Pending;
                            file.ResetOnActivate = true;
                            file.NotBefore = 0;
                        }
                        LogWarn(file.Rel + ": MD5 не совпал — начало файла из прежнего .partial не подошло,"
                                + " качаем заново (старый файл игры не тронут)");
                        return;
                    }

                    // A plain mismatch goes to OnMd5MismatchAsync, which returns true only when a
                    // refreshed list agrees with the file.
                    if (!string.Equals(fileMd5, md5, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!await OnMd5MismatchAsync(file, gen, fileMd5, md5, etag, lmod, size, ct).ConfigureAwait(false))
                            return;
                    }
                }

                // The sentinel waits here until every other file is installed.
                if (file.IsSentinel && !await WaitForOthersAsync(file, gen, ct).ConfigureAwait(false))
                    return;
                ct.ThrowIfCancellationRequested();

                // Last check before the target is touched.
                lock (_lock) { if (file.Gen != gen || file.Status != FileStatus.Completing || _stopKind != 0) return; }
                await InstallAsync(file, size, ct).ConfigureAwait(false);

                // The hash cache records the installed file's MD5 under its path. For signed
                // delivery, when the length matches, it also records the SHA-256 under a "sha256:"
                // key with forward slashes. Errors here do not affect the install.
                if (_hashCache != null)
                {
                    try
                    {
                        var fi2 = new FileInfo(file.Target);
                        if (fi2.Exists)
                        {
                            if (fileMd5 != null) { _hashCache.Put(file.Rel, fi2, fileMd5); _hashDirty = true; }
                            if (_signedDelivery && SignedGameManifest.ValidHash(file.Sha256) && fi2.Length == size)
                            {
                                _hashCache.Put("sha256:" + file.Rel.Replace('\\', '/'), fi2, file.Sha256);
                                _hashDirty = true;
                            }
                        }
                    }
                    catch { }
                }
                // Removes the state file and any leftover temporary copy of it.
                lock (file.StateLock)
                {
                    PartialState.DeleteQuiet(file.StatePath);
                    PartialState.DeleteQuiet(file.Target + ".partial.json.tmp");
                }
                // The duration is at least 1 s, so the rate below never divides by zero.
                long dur; lock (_lock) { file.Status = FileStatus.Done; dur = Math.Max(1, (Clock.Ms - file.StartedMs) / 1000); }
                long net = size - file.BytesAtStart;
                string extra = (file.Reconnects > 0 ? $", переподключений {file.Reconnects}" : "")
                               + (file.Duplicates > 0 ? $", дублей {file.Duplicates}" : "");
                Log($"Скачан {file.Rel} ({Fmt(size)}) за {dur} с"
                    + (net > 0 ? ", " + Fmt(net / dur) + "/с" : "")
                    + (fileMd5 != null ? ", MD5 совпал" : hasSignedSha ? ", SHA-256 совпал" : etag != null ? ", ETag " + etag + " подтверждён сервером после загрузки" : lmod != null ? ", Last-Modified подтверждён" : ", проверен размер")
                    + extra);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested || StopRequested) { }
            catch (Exception ex)
            {
                // Cancellation during a stop ends quietly in the catch above; a full disk is fatal
                // for the run.
                if (NativeFile.IsDiskFull(ex))
                {
                    SetFatal(DiskFullMessage, ex);
                    return;
                }
                // An InvalidDataException means the .partial is corrupt, so it and its state are
                // deleted and the file restarts from nothing. A blocked-install timeout, or a
                // third failure, fails the file; other failures are retried.
                bool corrupt = ex is InvalidDataException;
                bool blocked = ex is InstallBlockedTimeoutException;
                bool retry = false;
                lock (_lock)
                {
                    if (file.Gen == gen && file.Status == FileStatus.Completing && _stopKind == 0)
                    {
                        file.FinishFailures++;
                        if (blocked || file.FinishFailures >= 3)
                            FailFileLocked(file, ex.Message);
                        else retry = true;
                    }
                }
                if (retry || corrupt)
                    try { CloseHandle(file, false); } catch { }
                if (corrupt)
                {
                    lock (file.StateLock)
                    {
                        PartialState.DeleteQuiet(file.Partial);
                        PartialState.DeleteQuiet(file.StatePath);
                    }
                }
                lock (_lock)
                {
                    if (corrupt && file.Gen == gen)
                    {
                        DiscardDataLocked(file);
                        file.ETag = null; file.LastModified = null; file.Size = -1;
                        file.ResetOnActivate = true;
                    }
                    // A retry returns the file to Pending after 2 s if corrupt, otherwise after 5
                    // s.
                    if (retry && (corrupt || file.Gen == gen) && file.Status == FileStatus.Completing && _stopKind == 0)
                    {
                        file.Status = FileStatus.Pending;
                        file.NotBefore = Clock.Ms + (corrupt ? 2000 : 5000);
                    }
                }
                LogWarn(file.Rel + ": не удалось завершить (" + ex.Message + ")" + (corrupt ? " — битый .partial удалён, скачиваем заново" : ""));
            }
            finally
            {
                // Clearing Finishing lets the file be picked again, and the pulse wakes anything
                // waiting on it.
                lock (_lock) { file.Finishing = false; file.Verifying = false; file.InstallBlocked = false; }
                Pulse();
            }
        }

        void SaveStateQuiet(FileJob file)
        {
            // As in SafeCommit, disk full is fatal and other errors are only logged.
            try
            {
                SaveState(file);
            }
            catch (Exception ex)
            {
                if (NativeFile.IsDiskFull(ex))
                {
                    lock (_lock) SetFatalLocked(DiskFullMessage);
                    return;
                }
                LogWarn(file.Rel + ": состояние не записано: " + ex.Message);
            }
        }

        // Спрашивает сервер, та ли у него версия файла, что скачана.
        // Same — версия подтверждена (по ETag, Last-Modified или, если их нет, по размеру);
        // Changed — файл перезалит; NoAnswer — за maxWaitMs сервер не ответил определённо.
        async Task<KeyValuePair<ServerCheck, ProbeResult>> CheckServerVersionAsync(
            FileJob file, string etag, string lmod, long size, long maxWaitMs, string what, CancellationToken ct)
        {
            // Probes the URL until the server answers definitely or maxWaitMs passes. A size
            // different from ours means Changed; otherwise the validator held decides, and with
            // none an equal size means Same. A reply without the held validator is retried. 429
            // responses and 5xx with Retry-After also delay the whole download.
            long t0 = Clock.Ms;
            int step = 0;
            bool logged = false;
            lock (_lock) file.Verifying = true;
            try
            {
            while (true)
            {
                ProbeResult p = await ProbeAsync(file.Url, ct).ConfigureAwait(false);
                long now = Clock.Ms;
                bool answered = p.Error == null && (p.Status == (int)HttpStatusCode.OK
                                                    || p.Status == (int)HttpStatusCode.PartialContent
                                                    || p.Status == (int)HttpStatusCode.RequestedRangeNotSatisfiable);
                if (answered)
                {
                    if (p.Total >= 0 && p.Total != size)
                        return new KeyValuePair<ServerCheck, ProbeResult>(ServerCheck.Changed, p);
                    if (etag != null)
                    {
                        if (p.ETag != null)
                            return new KeyValuePair<ServerCheck, ProbeResult>(
                                string.Equals(p.ETag, etag, StringComparison.Ordinal) ? ServerCheck.Same : ServerCheck.Changed, p);
                    }
                    else if (lmod != null)
                    {
                        if (p.LastModified != null)
                            return new KeyValuePair<ServerCheck, ProbeResult>(
                                string.Equals(p.LastModified, lmod, StringComparison.Ordinal) ? ServerCheck.Same : ServerCheck.Changed, p);
                    }
                    else
                    {
                        if (p.Total == size)
                            return new KeyValuePair<ServerCheck, ProbeResult>(ServerCheck.Same, p);
                    }
                }
                else if (p.Status == 429)
                    lock (_lock) ThrottleLocked(now, p.RetryAfter);
                else if (p.Status >= 500 && p.RetryAfter > 0)
                    lock (_lock) ServerDelayLocked(now, p.RetryAfter, !IsServerDelay(p.Direct, p.Status));

                // Logged once per check.
                if (!logged)
                {
                    logged = true;
                    string why = p.Error != null ? HttpTransport.ErrorText(p.Error)
                                                 : (answered ? $"HTTP {p.Status} без ETag / Last-Modified" : $"HTTP {p.Status}");
                    LogWarn(file.Rel + ": проверка версии на сервере " + what + " — нет ответа (" + why + "); пока сервер не подтвердит — не ставим, повторяем");
                }
                if (now - t0 >= maxWaitMs)
                    return new KeyValuePair<ServerCheck, ProbeResult>(ServerCheck.NoAnswer, p);

                // Backoff of 2^step seconds, with the step capped at 6 and the wait capped by
                // MaxBackoffSec, then jittered. It is at least 500 ms and otherwise no longer than
                // the time left. For example, the third retry waits about 4 s.
                double cap = Math.Max(1, _o.MaxBackoffSec), backoff = 2;
                double wait = Math.Min(cap, Math.Pow(backoff, Math.Min(step++, 6))) * Jitter();
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(500, Math.Min((long)(wait * 1000), maxWaitMs - (now - t0)))), ct).ConfigureAwait(false);
            }
            }
            finally { lock (_lock) file.Verifying = false; }
        }

        // MD5 не совпал: перечитываем список файлов и сверяем версию на сервере
        async Task<bool> OnMd5MismatchAsync(FileJob file, int gen, string md5, string expect,
                                            string etag, string lmod, long size, CancellationToken ct)
        {
            // A forced manifest refresh may show a newer MD5 for the same size; that MD5 is
            // adopted and may match. Otherwise the server is asked, for up to 60 s, whether its
            // version changed. A change resets the file, a mismatch after the one redownload fails
            // it, and otherwise the file waits as Md5Stale. Returns true only when the new list
            // matches.
            LogWarn(file.Rel + ": MD5 " + md5 + " не совпадает с ожидаемым " + expect);

            // список мог обновиться — у нас мог быть старый MD5
            var snap = await RefreshManifestAsync(true).ConfigureAwait(false);
            if (snap != null && snap.Map.TryGetValue(Norm(file.Rel), out var entry) && entry != null
                && entry.Size == size && !string.IsNullOrEmpty(entry.Hash)
                && !string.Equals(entry.Hash, expect, StringComparison.OrdinalIgnoreCase))
            {
                lock (_lock) file.Md5 = entry.Hash.Trim();
                if (string.Equals(md5, entry.Hash.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    Log(file.Rel + ": список файлов обновился — MD5 совпал с новым");
                    return true;
                }
                expect = entry.Hash.Trim();
            }

            var check = await CheckServerVersionAsync(file, etag, lmod, size,
                                                      Math.Min(_giveUpMs, 60000), "после несовпадения MD5", ct).ConfigureAwait(false);
            List<Fetcher> inflight = null;
            bool changed = false;
            lock (_lock)
            {
                if (file.Gen != gen || file.Status != FileStatus.Completing) return false;
                long now = Clock.Ms;
                file.Md5Failures++;
                if (check.Key == ServerCheck.Changed)
                {
                    inflight = VersionChangedLocked(file,
                        new Verdict { Total = check.Value.Total, ETag = check.Value.ETag, LastModified = check.Value.LastModified }, now);
                }
                else if (file.Md5Redownloads >= 1)
                {
                    inflight = FailFileLocked(file, "MD5 не совпадает со списком файлов и после повторной загрузки"
                        + " (сервер отдаёт тот же файл) — возможно, идёт выкладка; скачанное сохранено, «Повторить» проверит снова");
                }
                else
                {
                    file.BadMd5 = md5; file.BadMd5Expect = expect;
                    inflight = SetWaitingLocked(file, WaitReason.Md5Stale, size, now);
                    changed = true;
                }
            }
            // The state is saved so the wait survives a restart.
            if (changed) SaveStateQuiet(file);
            if (inflight != null)
                foreach (var o in inflight) o.Abort(AbortKind.File);
            return false;
        }

        // сентинел ставится последним — после того, как установлены остальные файлы
        async Task<bool> WaitForOthersAsync(FileJob file, int gen, CancellationToken ct)
        {
            // Waits until every other non-sentinel file is Done; if any is Failed or Removed, the
            // sentinel fails instead. It wakes on each pulse or every second, and returns false if
            // the file was reset.
            bool logged = false;
            while (true)
            {
                Task pulse;
                lock (_lock)
                {
                    if (file.Gen != gen || file.Status != FileStatus.Completing) return false;
                    bool pending = false, broken = false;
                    foreach (var o in _files)
                    {
                        if (ReferenceEquals(o, file) || o.IsSentinel) continue;
                        if (o.Status == FileStatus.Failed || o.Status == FileStatus.Removed) { broken = true; break; }
                        if (o.Status != FileStatus.Done) pending = true;
                    }
                    if (broken)
                    {
                        List<Fetcher> inflight = FailFileLocked(file, "не установлен: не все остальные файлы клиента скачаны (поставится при следующей загрузке, скачанное сохранено)");
                        foreach (var o in inflight) o.Abort(AbortKind.File);
                        return false;
                    }
                    if (!pending) return true;
                    pulse = _pulse.Task;
                }
                if (!logged) { logged = true; Log(file.Rel + ": проверен — ставится последним, после остальных файлов"); }
                await Task.WhenAny(pulse, Task.Delay(1000, ct)).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
            }
        }

        static string Md5Of(string path, long length, CancellationToken ct)
        {
            // Hashes only the first length bytes, because the .partial carries an extra byte, and
            // returns lowercase hex. Returns an empty string when the file is shorter or cannot be
            // read; cancellation propagates.
            try
            {
                using (var md = MD5.Create())
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
                {
                    if (fs.Length < length) return "";
                    byte[] buf = new byte[1024 * 1024];
                    long left = length;
                    while (left > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
                        if (n <= 0) return "";
                        md.TransformBlock(buf, 0, n, null, 0);
                        left -= n;
                    }
                    md.TransformFinalBlock(new byte[0], 0, 0);
                    return BitConverter.ToString(md.Hash).Replace("-", "").ToLowerInvariant();
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { return ""; }
        }

        // .partial длиннее файла — обрезаем до размера
        static void TrimPartial(string path, long size)
        {
            // Cuts the .partial to the exact size and flushes it to disk before the move; a
            // shorter file is an error.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 1, FileOptions.None))
            {
                if (fs.Length < size) throw new IOException($".partial короче файла ({fs.Length} < {size})");
                if (fs.Length != size) { fs.SetLength(size); fs.Flush(true); }
            }
        }

        /// <summary>
        /// Shared by Jitter, under its lock.
        /// </summary>
        static readonly Random Rng = new Random();

        async Task InstallAsync(FileJob file, long size, CancellationToken ct)
        {
            // Installs the .partial, retrying while the target is locked by another process.
            // Sharing violations wait and retry; disk full and other errors propagate to
            // FinishFileAsync.
            int attempt = 0;
            long t0 = Clock.Ms;
            bool logged = false, reportedBlocked = false;

            async Task WaitForRetryAsync(Exception ex, int currentAttempt, CancellationToken waitCt)
            {
                // Stops retrying as soon as a stop is requested.
                lock (_lock) { if (_stopKind != 0) throw new OperationCanceledException(_stop.Token); }

                int win32 = NativeFile.Win32Code(ex);
                string attrs = "";
                try { if (File.Exists(file.Target)) attrs = File.GetAttributes(file.Target).ToString(); }
                catch { attrs = "unreadable"; }

                // Gives up 180 s after the first install attempt; FinishFileAsync fails the file
                // at once on this exception.
                if (Clock.Ms - t0 > 180000)
                {
                    lock (_lock) file.InstallBlocked = false;
                    throw new InstallBlockedTimeoutException(
                        $"файл {file.Rel} занят другой программой (Win32={win32}, attrs={attrs}): " + ex.Message, ex);
                }
                // InstallBlocked makes the progress display show the blocked file's name.
                lock (_lock)
                {
                    file.Verifying = false;
                    file.InstallBlocked = true;
                }
                if (!logged)
                {
                    LogWarn(file.Rel + $": файл занят (Win32={win32}, attrs={attrs}, " + ex.Message + ") — ждём и повторяем");
                    logged = true;
                }
                // Reported once, after 30 s of being blocked.
                if (!reportedBlocked && Clock.Ms - t0 >= 30000)
                {
                    reportedBlocked = true;
                    ErrorReporter.Report("download_blocked",
                        "Файл занят более 30 с: " + file.Rel + " (" + ex.Message + ")", null,
                        win32 > 0 ? (int?)win32 : (int?)null, file.Rel, attrs);
                }
                // Waits 1, 2, 4 and 8 s, then 15 s for the fifth and later attempts.
                await Task.Delay(Math.Min(15000, 1000 * (1 << Math.Min(Math.Max(0, currentAttempt - 1), 4))),
                                 waitCt).ConfigureAwait(false);
            }

            while (true)
            {
                lock (_lock) { if (_stopKind != 0) throw new OperationCanceledException(_stop.Token); }
                try
                {
                    // Signed delivery installs through GameIntegrity, which is given the SHA-256
                    // and calls back on rename retries. attempt follows the larger of the local
                    // count and its retry number.
                    if (_signedDelivery)
                    {
                        lock (_lock) file.Verifying = true;
                        try
                        {
                            await GameIntegrity.InstallPartialAsync(_gameDir, file.Partial, file.Target,
                                size, file.Sha256, () => { lock (_lock) file.Verifying = false; },
                                (ex, renameAttempt, waitCt) =>
                                {
                                    attempt = Math.Max(attempt + 1, renameAttempt);
                                    return WaitForRetryAsync(ex, attempt, waitCt);
                                }, ct).ConfigureAwait(false);
                        }
                        finally { lock (_lock) file.Verifying = false; }
                        lock (_lock) file.InstallBlocked = false;
                        break;
                    }
                    // Otherwise the extra byte is trimmed, read-only is cleared on the target, and
                    // the .partial is moved over it.
                    TrimPartial(file.Partial, size);
                    if (File.Exists(file.Target))
                    {
                        // снять «только для чтения» — иначе замена падает с UnauthorizedAccessException
                        var atr = File.GetAttributes(file.Target);
                        if ((atr & FileAttributes.ReadOnly) != 0)
                            File.SetAttributes(file.Target, atr & ~FileAttributes.ReadOnly);
                    }
                    NativeFile.MoveReplace(file.Partial, file.Target);
                    lock (_lock) file.InstallBlocked = false;
                    break;
                }
                catch (Exception ex) when (NativeFile.IsSharingViolation(ex) && !NativeFile.IsDiskFull(ex)
                                           && !(ex is InstallBlockedTimeoutException))
                {
                    // The filter lets disk full and the blocked timeout propagate.
                    await WaitForRetryAsync(ex, ++attempt, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Unifies separators for map lookups.
        /// </summary>
        static string Norm(string p) { return (p ?? "").Replace('\\', '/'); }

        static void ObserveQuietly(Task t)
        {
            // Observes the exception of an abandoned task so it is not reported as unobserved.
            t.ContinueWith(x => { var _ = x.Exception; },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        // ---------- список файлов в середине загрузки ----------

        Task<ManifestSnap> RefreshManifestAsync(bool force)
        {
            // Coalesces manifest fetches: a fetch started less than 30 s ago is shared. Within the
            // minimum gap (5 s forced, 30 s otherwise), the last snapshot is returned only if it
            // came from the latest fetch, else null. A normal refresh also waits out the failure
            // backoff.
            lock (_lock)
            {
                long now = Clock.Ms;
                // запрос уже выполняется: параллельная проверка его ждёт, а не стартует свой
                if (_manifestTask != null && !_manifestTask.IsCompleted && now - _manifestTaskStartMs < 30000)
                    return _manifestTask;
                long minGap = force ? ManifestForceGapMs : ManifestMinGapMs;
                if (now - _lastManifestStartMs < minGap)
                    return Task.FromResult(_lastSnap != null && _lastSnap.Ms >= _lastManifestStartMs ? _lastSnap : null);
                if (!force && now < _manifestRetryMs)
                    return Task.FromResult<ManifestSnap>(null);
                _lastManifestStartMs = now;
                _manifestTaskStartMs = now;
                _manifestTask = Task.Run(FetchManifestSnapAsync);
                return _manifestTask;
            }
        }

        async Task<ManifestSnap> FetchManifestSnapAsync()
        {
            // Fetches the manifest with a 20 s limit, rejects empty, suspicious or shrunk lists,
            // builds a path map and applies it to the active files.
            try
            {
                var task = _fetchManifest(_stop.Token);
                if (await Task.WhenAny(task, Task.Delay(ManifestTimeoutMs, _stop.Token)).ConfigureAwait(false) != task)
                {
                    ObserveQuietly(task);
                    if (!_stop.IsCancellationRequested)
                        LogWarn("Список файлов: нет ответа за " + (ManifestTimeoutMs / 1000) + " с — повторим позже");
                    ManifestFailed();
                    return null;
                }
                var resp = await task.ConfigureAwait(false);
                if (resp?.Files == null || resp.Files.Count == 0) { ManifestFailed(); return null; }

                // подозрительный или сильно урезанный список во время загрузки не используем:
                // иначе одно кривое чтение списка признало бы игровые файлы удалёнными
                string why = _baselineHealthy ? DownloadService.SuspiciousManifestReason(resp) : null;
                // For example, a baseline of 200 entries rejects lists under 180; baselines under
                // 20 skip this check.
                if (why == null && _baselineCount >= 20 && resp.Files.Count < _baselineCount * 9 / 10)
                    why = "в списке " + resp.Files.Count + " записей, а в начале загрузки было " + _baselineCount;
                if (why != null)
                {
                    bool first;
                    // Logged only when the reason differs from the last one logged.
                    lock (_lock) { first = _manifestRejectLogged != why; _manifestRejectLogged = why; }
                    if (first) LogWarn("Список файлов во время загрузки выглядит неполным или неверным — не используем: " + why);
                    ManifestFailed();
                    return null;
                }

                // Keyed by normalized path, case-insensitively; a later duplicate entry overwrites
                // an earlier one.
                var map = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in resp.Files)
                    if (e != null && !string.IsNullOrEmpty(e.Path)) map[Norm(e.Path)] = e;

                ManifestSnap snap;
                lock (_lock)
                {
                    snap = new ManifestSnap { Map = map, Ms = Clock.Ms, Seq = ++_manifestSeq };
                    _lastSnap = snap; _manifestFails = 0; _manifestRetryMs = 0;
                }
                ApplyManifest(snap);
                return snap;
            }
            catch { ManifestFailed(); return null; }
        }

        void ManifestFailed()
        {
            lock (_lock)
            {
                _manifestFails++;
                // Retries after 30 s, then 60 s, then 120 s for the third and later consecutive
                // failures.
                _manifestRetryMs = Clock.Ms + Math.Min(120000, 30000L << Math.Min(_manifestFails - 1, 2));
            }
        }

        void ApplyManifest(ManifestSnap snap)
        {
            // Updates files that are not done, failed, removed or waiting. A changed size brings
            // the new MD5 and SHA-256, and an Active file whose known server size differs then
            // waits. Otherwise the hashes are refreshed, except for a file in the finisher.
            List<Fetcher> abort = null;
            long now = Clock.Ms;
            lock (_lock)
            {
                foreach (var f in _files)
                {
                    if (f.Status == FileStatus.Done || f.Status == FileStatus.Failed || f.Status == FileStatus.Removed
                        || f.Status == FileStatus.Waiting) continue; // ждущие обновляются в CheckWaitingAsync
                    if (!snap.Map.TryGetValue(Norm(f.Rel), out var entry) || entry == null) continue;
                    string hash = (entry.Hash ?? "").Trim();
                    string sha = (entry.SignedSha256 ?? "").Trim();
                    if (entry.Size > 0 && entry.Size != f.ManifestSize)
                    {
                        // размер в списке изменился — вместе с ним берём новые MD5 и SHA-256
                        f.ManifestSize = entry.Size;
                        f.Md5 = hash;
                        if (sha.Length > 0) f.Sha256 = sha;
                        if (f.Status == FileStatus.Active && f.Size >= 0 && f.Size != entry.Size)
                            (abort ?? (abort = new List<Fetcher>())).AddRange(SetWaitingLocked(f, WaitReason.SizeMismatch, f.Size, now));
                    }
                    else if (f.Status != FileStatus.Completing)
                    {
                        if (!string.Equals(hash, f.Md5, StringComparison.OrdinalIgnoreCase)) f.Md5 = hash;
                        if (sha.Length > 0 && !string.Equals(sha, f.Sha256, StringComparison.OrdinalIgnoreCase)) f.Sha256 = sha;
                    }
                }
            }
            if (abort != null) foreach (var o in abort) o.Abort(AbortKind.File);
        }

        static bool IsServerDelay(bool direct, int status)
        {
            // True unless a proxy request got a proxy error status; false sends Retry-After to the
            // proxy deadline.
            return direct || !HttpTransport.IsProxyErrorStatus(status);
        }

        internal static string EscapeRelPath(string rel)
        {
            // Escapes each path segment separately so slashes stay separators. For example,
            // "data/my file#1.pak" becomes "data/my%20file%231.pak".
            string[] parts = (rel ?? "").Replace('\\', '/').Split('/');
            for (int i = 0; i < parts.Length; i++)
                parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }

        // мелкие запросы — только ожидание нового списка и проверка версии при стоящем файле
        readonly SemaphoreSlim _probeGate = new SemaphoreSlim(MaxProbes, MaxProbes);

        /// <summary>
        /// Starts far in the past so the first refresh is not held back by the minimum gap.
        /// </summary>
        long _lastManifestStartMs = -1000000;

        async Task<ProbeResult> ProbeAsync(string url, CancellationToken ct)
        {
            // At most MaxProbes probes pass the gate. Each then waits for a connection slot like a
            // fetcher, and is counted in _probesWaiting meanwhile so workers leave room. It sends
            // a one-byte Range request and returns the status, validators, Retry-After and total
            // size.
            await _probeGate.WaitAsync(ct).ConfigureAwait(false);
            bool inFlight = false, waiting = false;
            try
            {
                // проверка занимает место соединения загрузки
                while (true)
                {
                    Task pulse;
                    long wait;
                    lock (_lock)
                    {
                        long now = Clock.Ms;
                        if (_stopKind != 0) throw new OperationCanceledException(ct);
                        long nb = NotBeforeLocked();
                        if (!_paused && now >= nb && _active.Count + _probesInFlight < Math.Max(1, _effLimit))
                        {
                            if (waiting) { _probesWaiting--; waiting = false; }
                            _probesInFlight++;
                            inFlight = true;
                            break;
                        }
                        if (!waiting) { _probesWaiting++; waiting = true; }
                        wait = _paused ? 500 : Math.Max(20, Math.Min(500, nb - now));
                        pulse = _pulse.Task;
                    }
                    await Task.WhenAny(pulse, Task.Delay((int)wait, ct)).ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                }

                var v = new ProbeResult();
                HttpResponseMessage resp = null;
                try
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, url);
                    // Range 0-0 asks for one byte. The total comes from Content-Range for 206 or
                    // 416, and from Content-Length for 200.
                    req.Headers.Range = new RangeHeaderValue(0, 0);
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        cts.CancelAfter(TimeSpan.FromSeconds(_o.HeaderTimeoutSec));
                        resp = await _http.SendFileAsync(_http.GetClient(out v.Direct), req, cts.Token).ConfigureAwait(false);
                    }
                    v.Status = (int)resp.StatusCode;
                    v.ETag = HttpTransport.ETagOf(resp);
                    v.LastModified = HttpTransport.LastModifiedOf(resp);
                    v.RetryAfter = HttpTransport.RetryAfterSeconds(resp);
                    if (v.Status == 206 || v.Status == 416)
                    {
                        var cr = resp.Content.Headers.ContentRange;
                        if (cr != null && cr.HasLength && cr.Length.HasValue) v.Total = cr.Length.Value;
                    }
                    else if (v.Status == 200)
                        v.Total = resp.Content.Headers.ContentLength ?? -1;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { v.Error = ex; }
                finally { try { resp?.Dispose(); } catch { } }
                // Errors other than the caller's cancellation are returned in Error rather than
                // thrown.
                return v;
            }
            finally
            {
                // The counters and the gate are released whatever happened, and the pulse lets
                // waiting workers use the freed slot.
                lock (_lock)
                {
                    if (waiting) _probesWaiting--;
                    if (inFlight) _probesInFlight--;
                }
                _probeGate.Release();
                Pulse();
            }
        }

        // ---------- ожидание файлов, которых сервер не отдаёт ----------

        readonly CancellationTokenSource _probeCts = new CancellationTokenSource();
        /// <summary>
        /// Wait checks running now; ProcessWaiting keeps this at two at most.
        /// </summary>
        int _waitChecksRunning;
        /// <summary>
        /// Seconds between checks of a waiting file, indexed by WaitStep; the last value repeats.
        /// </summary>
        static readonly int[] WaitSteps = { 5, 10, 20, 40, 60, 120 };

        void ProcessWaiting(long now)
        {
            List<FileJob> due;
            lock (_lock)
            {
                // Nothing is checked while paused or stopping.
                if (_paused || _stopKind != 0) return;
                int cap = 2 - _waitChecksRunning;   // не больше двух проверок сразу
                if (cap <= 0) return;
                // Due files, earliest first, up to the number of free check slots.
                due = _files.Where(f => f.Status == FileStatus.Waiting && !f.ProbeRunning && now >= f.NextCheckMs)
                            .OrderBy(f => f.NextCheckMs).Take(cap).ToList();
                foreach (var f in due)
                {
                    f.ProbeRunning = true; _waitChecksRunning++;
                    // For example, WaitStep 3 schedules the next check about 40 s (±25%) later;
                    // from step 5 on it is about 120 s.
                    int idx = Math.Min(f.WaitStep++, WaitSteps.Length - 1);
                    f.NextCheckMs = now + (long)(WaitSteps[idx] * 1000 * Jitter());
                    // следующая проверка — не позже срока, когда пора сдаваться
                    long deadline = f.WaitSinceMs + (f.Wait == WaitReason.NotFound ? _o.NotFoundGiveUpSec * 1000L : _giveUpMs) + 250;
                    if (now < deadline && f.NextCheckMs > deadline) f.NextCheckMs = deadline;
                }
            }
            foreach (var file in due)
            {
                // Each check runs in the background and is tracked so RunAsync waits for it.
                var task = Task.Run(() => CheckWaitingAsync(file));
                lock (_lock) { PruneBackgroundLocked(); _background.Add(task); }
            }
        }

        async Task CheckWaitingAsync(FileJob file)
        {
            // Refreshes the list (not forced) and probes the server, then decides under _lock. A
            // file missing from two snapshots 30 s apart is removed, a long 404 fails the file,
            // agreement between server and list resumes it, and a wait past _giveUpMs fails it.
            try
            {
                var snap = await RefreshManifestAsync(false).ConfigureAwait(false); // список даст и актуальный размер
                ProbeResult p;
                try { p = await ProbeAsync(file.Url, _stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                List<Fetcher> abort = null;
                long now = Clock.Ms;
                lock (_lock)
                {
                    // Another path may have changed the file during the awaits.
                    if (file.Status != FileStatus.Waiting || _stopKind != 0) return;
                    FileEntry entry = null;
                    // Missing from a fresh snapshot, the file is marked first. It is removed only
                    // when a newer snapshot, at least RemoveConfirmMs after the first miss, still
                    // lacks it. A null snapshot gives no information.
                    if (snap != null && (!snap.Map.TryGetValue(Norm(file.Rel), out entry) || entry == null))
                    {
                        if (file.MissingSinceMs == 0)
                        {
                            file.MissingSinceMs = Math.Max(1, snap.Ms); file.MissingSeq = snap.Seq;
                            LogWarn($"{file.Rel}: файла нет в свежем списке сервера — перепроверим список через {RemoveConfirmMs / 1000} с");
                        }
                        else if (snap.Seq > file.MissingSeq && snap.Ms - file.MissingSinceMs >= RemoveConfirmMs)
                            abort = RemoveFileLocked(file);
                    }
                    else
                    {
                        // The list's size and hashes replace the file's, and the file is no longer
                        // counted as missing.
                        if (entry != null)
                        {
                            file.MissingSinceMs = 0;
                            string sha = (entry.SignedSha256 ?? "").Trim();
                            if (entry.Size > 0) file.ManifestSize = entry.Size;
                            file.Md5 = (entry.Hash ?? "").Trim();
                            if (sha.Length > 0) file.Sha256 = sha;
                        }
                        // A 429 throttles. Transport errors, no status and 5xx apply a Retry-After
                        // if one came, and the file keeps waiting.
                        if (p.Status == 429) ThrottleLocked(now, p.RetryAfter);
                        else if (p.Error != null || p.Status <= 0 || p.Status >= 500)
                            ServerDelayLocked(now, p.RetryAfter, !IsServerDelay(p.Direct, p.Status));
                        else if (p.Status == 404 || p.Status == 410)
                        {
                            // The first 404 switches the wait to NotFound and restarts its timer;
                            // the file fails once 404s have lasted NotFoundGiveUpSec.
                            if (file.Wait != WaitReason.NotFound) { file.Wait = WaitReason.NotFound; file.WaitSinceMs = now; file.WaitStep = 0; }
                            else if (now - file.WaitSinceMs >= _o.NotFoundGiveUpSec * 1000L)
                                abort = FailFileLocked(file, $"файла нет на сервере (404) дольше {_o.NotFoundGiveUpSec} с, хотя он есть в списке файлов");
                        }
                        else if ((p.Status == 200 || p.Status == 206 || p.Status == 416) && p.Total >= 0)
                        {
                            bool hadVersion = file.ETag != null || file.LastModified != null;
                            // Decides only when the server sent the kind of validator held, or
                            // when none was held.
                            if (!hadVersion || (file.ETag != null ? p.ETag != null : p.LastModified != null))
                            {
                                bool same = hadVersion && file.Size == p.Total && (file.ETag != null
                                    ? string.Equals(p.ETag, file.ETag, StringComparison.Ordinal)
                                    : string.Equals(p.LastModified, file.LastModified, StringComparison.Ordinal));
                                string pver = p.ETag ?? p.LastModified ?? "";
                                // For Md5Stale: a different server version discards the data, then
                                // resumes or waits on size. A list that now gives the mismatched
                                // MD5 resumes the file so the finisher checks again. After
                                // _giveUpMs, the file is downloaded once more from scratch.
                                if (file.Wait == WaitReason.Md5Stale)
                                {
                                    if (!same)
                                    {
                                        Log(file.Rel + ": на сервере уже другая версия (ETag "
                                            + (file.ETag ?? file.LastModified ?? "?") + " → " + (pver.Length > 0 ? pver : "?") + ") — скачанное прежней отброшено");
                                        DiscardDataLocked(file);
                                        if (file.ManifestSize <= 0 || p.Total == file.ManifestSize)
                                        {
                                            file.ETag = p.ETag; file.LastModified = p.LastModified;
                                            file.Size = p.Total; file.IsLarge = p.Total >= _o.SegmentThreshold;
                                            ResumeLocked(file, now);
                                        }
                                        else { file.ETag = null; file.LastModified = null; file.Size = -1;
                                               file.Wait = WaitReason.SizeMismatch; file.WaitSinceMs = now; file.WaitStep = 0; }
                                    }
                                    else if (file.BadMd5 != null && string.Equals(file.Md5, file.BadMd5, StringComparison.OrdinalIgnoreCase))
                                    {
                                        Log(file.Rel + ": список файлов обновился — MD5 совпадает со скачанным, проверяем и ставим");
                                        file.BadMd5 = file.BadMd5Expect = null;
                                        ResumeLocked(file, now);
                                    }
                                    else if (now - file.WaitSinceMs >= _giveUpMs && file.Md5Redownloads == 0)
                                    {
                                        file.Md5Redownloads++;
                                        LogWarn(file.Rel + ": за " + GiveUpText
                                                + " список файлов не сошёлся со скачанным — перекачиваем один раз (старый файл не тронут)");
                                        DiscardDataLocked(file);
                                        file.ETag = null; file.LastModified = null; file.Size = -1;
                                        file.Wait = WaitReason.None; file.WaitSinceMs = 0;
                                        file.Status = FileStatus.Pending; file.ResetOnActivate = true; file.NotBefore = 0;
                                    }
                                }
                                else if (file.ManifestSize <= 0 || p.Total == file.ManifestSize)
                                {
                                    // файл менялся: продолжаем, только когда две проверки подряд видят одну и ту же версию
                                    if ((file.Wait == WaitReason.Unstable || file.VersionChanges >= 2)
                                        && pver.Length > 0 && !string.Equals(pver, file.LastProbeTag, StringComparison.Ordinal))
                                    {
                                        // After instability, a new tag is only remembered; the
                                        // file resumes when a later check sees the same tag.
                                        file.LastProbeTag = pver;
                                    }
                                    else
                                    {
                                        // A different version held before is dropped. The server's
                                        // version and size are then adopted and the file resumes.
                                        if (hadVersion && !same)
                                        {
                                            Log(file.Rel + ": на сервере другая версия файла (ETag "
                                                + (file.ETag ?? file.LastModified ?? "?") + " → " + (pver.Length > 0 ? pver : "?") + ") — скачанное прежней отброшено");
                                            DiscardDataLocked(file);
                                        }
                                        file.ETag = p.ETag; file.LastModified = p.LastModified;
                                        file.Size = p.Total; file.IsLarge = p.Total >= _o.SegmentThreshold;
                                        Log(file.Rel + ": сервер и список файлов совпадают (" + Fmt(p.Total) + ") — продолжаем"
                                            + (same && !file.Committed.IsEmpty ? ", уже есть " + Fmt(file.Committed.Total) : ""));
                                        ResumeLocked(file, now);
                                    }
                                }
                                else { if (file.Wait == WaitReason.NotFound) { file.Wait = WaitReason.SizeMismatch; file.WaitSinceMs = now; file.WaitStep = 0; } }
                            }
                        }

                        // ждём слишком долго — сдаёмся, скачанное сохраняется
                        if (file.Status == FileStatus.Waiting && file.Wait != WaitReason.NotFound
                            && now - file.WaitSinceMs > _giveUpMs)
                        {
                            // Waits other than NotFound fail after _giveUpMs, with a message
                            // naming the wait reason.
                            string why = file.Wait == WaitReason.Md5Stale
                                ? "MD5 скачанного не сходится со списком файлов"
                                : file.Wait == WaitReason.Unstable
                                    ? "файл на сервере всё время меняется"
                                    : "размер на сервере не совпадает со списком файлов (" + file.ManifestSize + ")";
                            abort = FailFileLocked(file, why + " дольше " + GiveUpText + " (идёт выкладка?) — скачанное сохранено");
                        }
                    }
                }
                // Fetchers returned by the decisions above are aborted outside the lock.
                if (abort != null) foreach (var o in abort) o.Abort(AbortKind.File);
            }
            catch (Exception ex) { LogWarn(file.Rel + ": проверка сервера не удалась: " + ex.Message); }
            finally
            {
                // Frees the check slot and the flag, even on failure.
                lock (_lock) { file.ProbeRunning = false; _waitChecksRunning--; }
                Pulse();
            }
        }

        long _lastProgressMs;

        // ---------- сервис ----------

        async Task MaintenanceLoopAsync()
        {
            // Every 250 ms runs the watchdog, throttle recovery and wait checks, reports progress
            // every 300 ms, and saves the hash cache at most every 20 s. Each step has its own
            // try, so one failing step does not stop the rest.
            var token = _maintCts.Token;
            while (!token.IsCancellationRequested)
            {
                try { await Task.Delay(250, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                long now = Clock.Ms;
                try { Watchdog(now); } catch (Exception ex) { LogWarn("Сторож: " + ex.Message); }
                try { ThrottleTick(now); } catch { }
                try { ProcessWaiting(now); } catch (Exception ex) { LogWarn("Ожидание сервера: " + ex.Message); }
                try { if (now - _lastProgressMs >= 300) { _lastProgressMs = now; RaiseProgress(now); } } catch { }
                try
                {
                    if (_hashDirty && now - _hashSaveMs > 20000) { _hashSaveMs = now; _hashDirty = false; _hashCache?.Save(); }
                }
                catch { }
                DrainLogs();
            }
            DrainLogs();
        }

        void ThrottleTick(long now)
        {
            // Once _throttleUntil has passed, gives back one connection and waits 10 s before the
            // next. For example, after a halving from 8 to 4 the limit is back to 8 about 90 s
            // later.
            bool notify = false;
            lock (_lock)
            {
                if (_effLimit < _o.MaxConnections && now >= _throttleUntil)
                {
                    _effLimit++;
                    _throttleUntil = now + 10000;  // вернуть ещё одно соединение — не раньше чем через 10 с
                    notify = true;
                    if (_effLimit == _o.MaxConnections) Log($"Соединений снова {_effLimit}");
                }
            }
            if (notify) Pulse();
        }

        void Watchdog(long now)
        {
            // Aborts connections with no headers within HeaderTimeoutSec + 5 s or no bytes within
            // the stall limit. It also updates per-fetcher rates each second, runs the slow check,
            // and feeds path statistics to the transport, which may ask for an alternate-path
            // probe.
            List<KeyValuePair<Fetcher, AbortKind>> kill = null;
            int proxyLoaders = -1, directLoaders = 0;
            bool paused = false;
            long sizeForAlt = -1;
            string urlForAlt = null;

            lock (_lock)
            {
                long stallMs = _o.StallTimeoutSec * 1000L;
                // Within 30 s of a network event the stall limit drops to 5 s, so connections
                // broken by the change are replaced quickly.
                if (now - _lastNetEventMs < 30000) stallMs = Math.Min(stallMs, ManifestForceGapMs);
                long connectMs = (_o.HeaderTimeoutSec + 5) * 1000L;
                bool emaTick = now - _lastEmaMs >= 1000;
                double span = Math.Max(0.2, (now - _lastEmaMs) / 1000.0);
                if (emaTick) _lastEmaMs = now;

                foreach (var f in _active)
                {
                    if (f.Aborted) continue;
                    if (f.Phase == 0)
                    {
                        if (now - f.StartMs > connectMs)
                            (kill ?? (kill = new List<KeyValuePair<Fetcher, AbortKind>>())).Add(new KeyValuePair<Fetcher,AbortKind>(f, AbortKind.Stall));
                        continue;
                    }
                    if (now - f.LastByteMs > stallMs)
                        (kill ?? (kill = new List<KeyValuePair<Fetcher, AbortKind>>())).Add(new KeyValuePair<Fetcher,AbortKind>(f, AbortKind.Stall));
                    else if (emaTick)
                    {
                        long rec = Interlocked.Read(ref f.Received);
                        double inst = (rec - f.EmaMark) / span;
                        // EMA with a weight of 0.4 on the newest second. For example, 1000 B/s
                        // before and 2000 B/s now give 1400 B/s.
                        f.Ema = f.EmaInit ? f.Ema * 0.6 + inst * 0.4 : inst;
                        f.EmaInit = true;
                        f.EmaMark = rec;
                        f.Samples.Add(new long[] { now, rec });
                        // At least two samples are kept, and the oldest is dropped while the next
                        // one is already a full window old, so Samples[0] sits about one window
                        // back.
                        long win = _o.SlowCheckSec * 1000L;
                        while (f.Samples.Count > 2 && now - f.Samples[1][0] >= win) f.Samples.RemoveAt(0);
                    }
                }

                if (emaTick && _o.SlowRatio > 0) SlowCheckLocked(now, ref kill);

                if (emaTick)
                {
                    proxyLoaders = 0;
                    // Counts receiving connections per path for the transport's tick.
                    foreach (var f in _active) if (!f.Aborted && f.Phase == 1 && f.PathKnown) { if (f.Direct) directLoaders++; else proxyLoaders++; }
                    paused = _paused;
                    // The largest active or pending file of known size is the target of an
                    // alternate-path probe.
                    foreach (var f in _files)
                        if ((f.Status == FileStatus.Active || f.Status == FileStatus.Pending) && f.Size > sizeForAlt)
                        { sizeForAlt = f.Size; urlForAlt = f.Url; }
                }
            }

            // The aborts and the transport tick run after the lock is released.
            if (kill != null) foreach (var kv in kill) kv.Key.Abort(kv.Value);
            if (proxyLoaders >= 0
                && _http.Tick(now, proxyLoaders, directLoaders, paused, _baseUri).ProbeAlternate)
            {
                Uri probeUri;
                try { probeUri = new Uri(urlForAlt ?? _baseUrl + "/"); } catch { probeUri = _baseUri; }
                StartAlternateProbe(probeUri, sizeForAlt);
            }
        }

        void SlowCheckLocked(long now, ref List<KeyValuePair<Fetcher, AbortKind>> kill)
        {
            // Aborts as Slow a connection whose rate over the check window is below SlowRatio
            // times the median of the other connections' rates and recent finished requests. For
            // example, ratio 0.3 and a median of 2 MiB/s recycle anything under 0.6 MiB/s.
            long win = _o.SlowCheckSec * 1000L;
            _recentRates.RemoveAll(k => now - k.Key > win);

            var rates = new List<KeyValuePair<Fetcher, double>>();
            foreach (var f in _active)
            {
                if (f.Aborted || f.Phase != 1 || f.Samples.Count == 0) continue;
                var s = f.Samples[0];
                long dt = now - s[0];
                if (dt < 1000) continue;
                long rec = Interlocked.Read(ref f.Received);
                rates.Add(new KeyValuePair<Fetcher, double>(f, (rec - s[1]) * 1000.0 / dt));
            }
            if (rates.Count == 0) return;

            var allRates = new List<double>(rates.Count + _recentRates.Count);
            foreach (var kv in rates)
            {
                var f = kv.Key;
                // Only connections that have received for a full window, have a full window of
                // samples, are not on a Range-broken file and have more than 1 MiB left are
                // candidates.
                if (now - f.WinStartMsAtBody < win || now - f.Samples[0][0] < win - 500) continue;
                if (f.File.RangeBroken) continue;
                if (f.End - Math.Max(f.WrittenPos, f.From) <= 1024 * 1024) continue;

                allRates.Clear();
                foreach (var o in rates) if (!ReferenceEquals(o.Key, f)) allRates.Add(o.Value);
                foreach (var k in _recentRates) allRates.Add(k.Value);
                // The median needs at least two other rates.
                if (allRates.Count < 2) continue;     // медиана по одному — не мера медленности
                allRates.Sort();
                int c = allRates.Count;
                double median = (c % 2 == 1) ? allRates[c / 2] : (allRates[c / 2 - 1] + allRates[c / 2]) / 2;
                if (median <= 0 || kv.Value >= _o.SlowRatio * median) continue;

                (kill ?? (kill = new List<KeyValuePair<Fetcher, AbortKind>>())).Add(new KeyValuePair<Fetcher, AbortKind>(f, AbortKind.Slow));
                _slowRecycles++;
                // Logged at most once a minute.
                if (now - _slowLogMs >= 60000)
                {
                    _slowLogMs = now;
                    Log($"{f.File.Rel}: медленное соединение ({Fmt((long)kv.Value)}/с при медиане {Fmt((long)median)}/с за {_o.SlowCheckSec} с) — переподключаем"
                        + (_slowRecycles > 1 ? $" (всего переподключений медленных: {_slowRecycles})" : ""));
                }
            }
        }

        void RaiseProgress(long now)
        {
            // Builds and reports progress; nothing is reported while paused.
            if (_paused) return;

            long total = 0, done = 0;
            int nFiles = 0, nDone = 0, nActive, nReceiving;
            string cur = "", installing = "";
            bool verifying = false, waiting = false, allWaiting = true;
            bool baseHold;
            lock (_lock)
            {
                foreach (var f in _files)
                {
                    if (f.Status == FileStatus.Removed) continue;   // с сервера убрали — исчез и размер
                    if (f.InstallBlocked && f.Status == FileStatus.Completing && installing.Length == 0)
                        installing = f.Rel;
                    nFiles++;
                    // Uses the known server size, else the list size, else 0.
                    long sz = f.Size >= 0 ? f.Size : Math.Max(0, f.ManifestSize);
                    total += sz;
                    if (f.Status == FileStatus.Done) { done += sz; nDone++; continue; }
                    // Files not yet active count the bytes their state file records.
                    if (f.Status == FileStatus.Pending || f.Status == FileStatus.Activating)
                    { done += Math.Min(sz, f.PreCommitted); allWaiting = false; continue; }
                    if (f.Status == FileStatus.Failed) { done += Math.Min(sz, f.Committed.Total); continue; }

                    // Other files count the union of committed, pending and written ranges, capped
                    // at the file size.
                    var have = f.Committed.Clone();
                    have.AddAll(f.Pending);
                    foreach (var b in f.Blocks) have.AddAll(b.Written);
                    done += Math.Min(sz, have.Total);
                    if (f.Verifying) verifying = true;
                    if (f.Status == FileStatus.Waiting) waiting = true;
                    else allWaiting = false;
                    if (cur.Length == 0 && (f.Status == FileStatus.Active || f.Status == FileStatus.Completing)) cur = f.Rel;
                }
                nActive = _active.Count;
                nReceiving = _active.Count(a => a.Phase == 1);
                // baseHold means a backoff or Retry-After window is in force.
                baseHold = now < NotBeforeLocked();
            }

            long recv = _net.Value;
            if (Interlocked.Exchange(ref _resumeMark, 0) != 0)
            {
                _speedSamples.Clear();
                _lastNetValue = recv;
                _lastBytesMs = now;
            }
            if (recv != _lastNetValue) { _lastNetValue = recv; _lastBytesMs = now; }
            _speedSamples.Enqueue(new KeyValuePair<long, long>(now, recv));
            while (_speedSamples.Count > 2 && now - _speedSamples.Peek().Key > 3000) _speedSamples.Dequeue();
            var old = _speedSamples.Peek();
            // Speed over about the last 3 s, and 0 until the window spans 250 ms.
            double speed = now - old.Key >= 250 ? (recv - old.Value) * 1000.0 / (now - old.Key) : 0;

            // Capped at 99 and never below the last reported value.
            int percent = total > 0 ? (int)(done * 100 / total) : 0;
            if (percent > 99) percent = 99;
            if (percent < 0) percent = 0;
            if (percent < _maxPercent) percent = _maxPercent;  // процент не уменьшается
            _maxPercent = percent;
            string speedText;
            string etaText = "";
            string sizeText = $"{Fmt(done)} / {Fmt(total)}  ({Loc.T("файлов:")} {nDone}/{nFiles})";
            long stalled = (now - _lastBytesMs) / 1000;

            // файл занят другой программой — показываем его имя
            if (installing.Length > 0)
            {
                string nm = Path.GetFileName(installing.Replace('/', '\\'));
                if (string.IsNullOrEmpty(nm)) nm = installing;
                sizeText = Loc.F("Файл {0} занят (игра, антивирус или другая программа) — ждём освобождения", nm);
                cur = installing;
            }

            // Status text priority: blocked install, verification, all files waiting, no data for
            // 5 s while receiving, connecting, reconnecting; otherwise speed and ETA.
            if (installing.Length > 0 && nReceiving == 0) speedText = Loc.T("файл занят — ждём...");
            else if (verifying && nReceiving == 0) speedText = Loc.T("проверка файлов...");
            else if (waiting && allWaiting) speedText = Loc.T("ждём сервер...");
            else if (stalled >= 5 && nReceiving > 0) speedText = Loc.F("нет данных {0} с", stalled);
            else if (stalled >= 5 && (nActive > 0 || baseHold)) speedText = Loc.F("подключение... {0} с", stalled);
            else if (nActive == 0 && baseHold) speedText = Loc.T("переподключение...");
            else
            {
                if (speed >= 1024 * 1024) speedText = string.Format("{0:F2} {1}", speed / (1024 * 1024), Loc.T("МБ/с"));
                else speedText = string.Format("{0:F2} {1}", speed / 1024, Loc.T("КБ/с"));
                etaText = DownloadService.FormatEta(total - done, speed);
            }

            _progress(new DownloadProgressEventArgs
            {
                Percent = percent, Status = _label, SpeedText = speedText,
                SizeText = sizeText, EtaText = etaText, CurrentFile = cur,
                BytesDone = done, BytesTotal = total,
            });
        }

        // ---------- вспомогательные типы ----------

        sealed class Work
        {
            /// <summary>
            /// Both fields are null; WorkerLoopAsync compares it by reference.
            /// </summary>
            public static readonly Work Exit = new Work();
            public FileJob Activate;
            public Fetcher Fetch;
        }

        sealed class Verdict
        {
            public int Status;
            public string ETag;
            public string LastModified;
            public int RetryAfter;
            public long SkipBytes;
            public bool EmptyFile;
            /// <summary>
            /// Defaults to a Protocol outcome, with unknown total and body end. With sets the
            /// outcome and message and returns the same instance.
            /// </summary>
            public FetchEnd End = FetchEnd.Protocol;
            public long Total = -1;
            public string Message = "";
            public long BodyEnd = -1;

            public Verdict With(FetchEnd e, string m)
            {
                End = e;
                Message = m;
                return this;
            }
        }

        /// <summary>
        /// Per-request state shared by FetchCoreAsync, RunFetcherAsync and OnFetcherEnded.
        /// </summary>
        sealed class FetchCtx
        {
            public Verdict V;
            public Exception Error;
            public bool Validated;
            public bool GotHeaders;
            public long Pos;
            public int Filled;
            public HttpResponseMessage Resp;
            public Uri Uri;
            public bool Direct;
            public bool PathKnown;
        }

        /// <summary>
        /// Seq grows with each accepted snapshot; CheckWaitingAsync needs a higher Seq to confirm a
        /// removal.
        /// </summary>
        sealed class ManifestSnap
        {
            public Dictionary<string, FileEntry> Map;
            public long Ms;
            public int Seq;
        }

        /// <summary>
        /// Total -1 means the response gave no size.
        /// </summary>
        sealed class ProbeResult
        {
            public int Status;
            public string ETag;
            public string LastModified;
            public int RetryAfter;
            public Exception Error;
            public bool Direct;
            public long Total = -1;
        }

        enum ServerCheck
        {
            Same = 0,
            Changed = 1,
            NoAnswer = 2,
        }
    }
}
