/*
 * Downloads and checks the game client for the active profile and keeps the game folder in line
 * with the server's file list. Each public download call claims the instance with TryBegin, runs
 * RunJobAsync on the thread pool, then calls EndJob and reports either through RaiseFinal events
 * or through a FilesDownloadResult. RunJobAsync holds a process-wide one-slot gate while it gets a
 * manifest, works out which files are missing or differ, writes a resume marker and hands a list
 * of file specs to DownloadEngine. Pause, Cancel and StopForExitAsync reach the running engine and
 * job token through fields guarded by _sync; _stopRequested tells a user cancel from a launcher
 * exit. The static helpers compare the folder with the manifest to find stale files, leftover
 * .partial files, extra files to delete or move, and how much disk space a job needs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using PrineTo.Core;
using PrineTo.Models;
using PrineTo.Services.Download;

namespace PrineTo.Services
{
    /// <summary>
    /// Instance fields describe one job at a time, while the engine gate and Options are static and
    /// shared by every instance, so at most one engine runs at once across all instances.
    /// </summary>
    public class DownloadService : IDisposable
    {
        /// <summary>
        /// Download tuning shared by all instances; RunJobAsync reads it once per job, so a change
        /// made during a job applies from the next job on.
        /// </summary>
        private static DownloadOptions _options = new DownloadOptions();
        public static DownloadOptions Options
        {
            get { return _options; }
            // A null assignment is ignored, so Options never returns null.
            set { if (value != null) _options = value; }
        }

        /// <summary>
        /// One-slot semaphore that RunJobAsync takes before any manifest or engine work and
        /// releases in its finally; a second job from any instance waits there until the first ends
        /// or its own token is cancelled.
        /// </summary>
        private static readonly SemaphoreSlim EngineGate = new SemaphoreSlim(1, 1);

        private readonly ValorApiService _apiService;
        /// <summary>
        /// Passed to every engine and never reset, so NetworkBytesReceived accumulates over all
        /// jobs of this instance.
        /// </summary>
        private readonly ByteCounter _net = new ByteCounter();
        /// <summary>
        /// Guards _engine, _jobCts, _runTask, _stopRequested, _disposed and the flag changes, so UI
        /// calls and the job thread see one consistent job.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Volatile because RaiseProgress runs on engine threads and reads the pause and
        /// suppression flags without taking the lock.
        /// </summary>
        private volatile bool _isPaused, _isDownloading, _suppressEvents;
        /// <summary>
        /// 0 while running normally, 1 after a user cancel or a failed access check, 2 after
        /// launcher exit; Cancel and the monitor only raise it from 0, so a recorded exit is never
        /// turned back into a plain cancel.
        /// </summary>
        private int _stopRequested;

        private DownloadEngine _engine;
        private CancellationTokenSource _jobCts;
        private Task _runTask;
        private bool _disposed;

        /// <summary>
        /// Last done and total seen in a progress event that carried a non-zero total; TryBegin
        /// zeroes them and the properties read them atomically.
        /// </summary>
        private long _jobBytesDone, _jobBytesTotal;

        public bool IsDownloading { get { return _isDownloading; } }
        public bool IsPaused { get { return _isPaused; } }

        /// <summary>
        /// Interlocked.Read keeps the 64-bit value whole when read from another thread.
        /// </summary>
        public long JobBytesDone { get { return Interlocked.Read(ref _jobBytesDone); } }
        public long JobBytesTotal { get { return Interlocked.Read(ref _jobBytesTotal); } }

        /// <summary>
        /// Filled by RaiseFinal after full and update jobs; DownloadFilesAsync never sets it, and
        /// it is not set while events are suppressed.
        /// </summary>
        public DownloadJobSummary LastSummary { get; private set; }

        public long NetworkBytesReceived
        {
            get { return _net.Value; }
        }

        /// <summary>
        /// True while any instance holds the engine gate.
        /// </summary>
        public static bool IsEngineBusy
        {
            get { return EngineGate.CurrentCount == 0; }
        }

        /// <summary>
        /// When set, replaces the API service as the manifest source for initial fetches, retries
        /// and the engine's own refreshes.
        /// </summary>
        public Func<CancellationToken, Task<FileManifestResponse>> ManifestProvider { get; set; }
        public event EventHandler<DownloadProgressEventArgs> ProgressChanged;
        public event EventHandler<string> DownloadCompleted;
        public event EventHandler<string> DownloadError;

        static DownloadService()
        {
            // Runs once per process, before the first instance is created or any static member is
            // used.
            EnsureNetworkDefaults();
        }

        /// <summary>
        /// Turns on TCP keep-alive (15 s idle, 5 s probe interval) and raises the default per-host
        /// connection limit to at least 32; each setting is tried on its own and a failure is
        /// ignored so one rejected setting does not block the other.
        /// </summary>
        public static void EnsureNetworkDefaults()
        {
            try { System.Net.ServicePointManager.SetTcpKeepAlive(true, 15000, 5000); } catch { }
            try
            {
                if (System.Net.ServicePointManager.DefaultConnectionLimit < 32)
                    System.Net.ServicePointManager.DefaultConnectionLimit = 32;
            }
            catch { }
        }

        public DownloadService(ValorApiService apiService)
        {
            _apiService = apiService;
            // The logger is set up in the data directory before any job can write to it.
            FileLogger.EnsureInitialized(AppPaths.DataDirectory);
        }

        /// <summary>
        /// Gets targetPath relative to basePath through Uri.MakeRelativeUri; a trailing separator
        /// is added to the base so its last segment counts as a folder. Example: base C:\Game and
        /// target C:\Game\Data\a.mpq give Data\a.mpq. An empty base, differing schemes or any
        /// exception return the target unchanged.
        /// </summary>
        private static string GetRelativePathPolyfill(string basePath, string targetPath)
        {
            if (string.IsNullOrEmpty(basePath)) return targetPath;
            try
            {
                string b = Path.GetFullPath(basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar);
                string t = Path.GetFullPath(targetPath);
                Uri baseUri = new Uri(b), targetUri = new Uri(t);
                if (baseUri.Scheme != targetUri.Scheme) return targetPath;
                // MakeRelativeUri escapes characters such as spaces, so the result is unescaped
                // before slashes are turned back into the platform separator.
                string rel = Uri.UnescapeDataString(baseUri.MakeRelativeUri(targetUri).ToString());
                return rel.Replace('/', Path.DirectorySeparatorChar);
            }
            catch { return targetPath; }
        }

        /// <summary>
        /// Toggles the pause state rather than setting it; the new value is taken under the lock
        /// and applied to the engine outside it. With no engine yet, RunJobAsync applies the stored
        /// flag when it creates one, so a pause pressed during manifest fetch or hashing still
        /// takes effect.
        /// </summary>
        public void Pause()
        {
            DownloadEngine engine;
            bool paused;
            lock (_sync)
            {
                _isPaused = !_isPaused;
                paused = _isPaused;
                engine = _engine;
            }
            if (engine != null) engine.SetPaused(paused);
            FileLogger.Info(paused ? "Загрузка приостановлена" : "Загрузка возобновлена");
        }

        /// <summary>
        /// Requests a user cancel: records stop code 1 unless a stop is already recorded, stops the
        /// engine with code 1 and cancels the job token. With no job running it only logs.
        /// </summary>
        public void Cancel()
        {
            DownloadEngine engine;
            CancellationTokenSource cts;
            lock (_sync)
            {
                if (!_isDownloading) { FileLogger.Info("Загрузка отменена"); return; }
                if (_stopRequested == 0) _stopRequested = 1;
                engine = _engine;
                cts = _jobCts;
            }
            FileLogger.Info("Загрузка отменена — скачанное сохраняется");
            if (engine != null) engine.Stop(1);
            // The token is cancelled on a pool thread, so callbacks registered on it run away from
            // the caller's thread; a failure during cancel is swallowed.
            if (cts != null) Task.Run(delegate { try { cts.Cancel(); } catch { } });
        }

        /// <summary>
        /// Exit path: suppresses every later event, records stop code 2 so the job ends as Stopped
        /// and keeps its resume marker, then waits at most timeoutMs for the job task and returns
        /// even if it is still running.
        /// </summary>
        public async Task StopForExitAsync(int timeoutMs = 2500)
        {
            DownloadEngine engine;
            CancellationTokenSource cts;
            Task run;
            lock (_sync)
            {
                if (!_isDownloading) return;
                _suppressEvents = true;
                _stopRequested = 2;
                engine = _engine;
                cts = _jobCts;
                run = _runTask;
            }
            FileLogger.Info("Выход из лаунчера во время загрузки — сохраняем скачанное");
            if (engine != null) engine.Stop(2);
            try { if (cts != null) cts.Cancel(); } catch { }
            if (run != null)
                await Task.WhenAny(run, Task.Delay(timeoutMs)).ConfigureAwait(false);
        }

        /// <summary>
        /// Claims the instance for a new job, failing when a job is running or the instance is
        /// disposed. On success it clears pause, suppression, stop code and byte totals and
        /// replaces the job token source; every true result must be followed by EndJob.
        /// </summary>
        private bool TryBegin()
        {
            lock (_sync)
            {
                if (_isDownloading || _disposed) return false;
                _isDownloading = true;
                _isPaused = false;
                _suppressEvents = false;
                _stopRequested = 0;
                Interlocked.Exchange(ref _jobBytesDone, 0);
                Interlocked.Exchange(ref _jobBytesTotal, 0);
                // The previous job's source lives until here, the next job start, and is disposed
                // only then.
                if (_jobCts != null) _jobCts.Dispose();
                _jobCts = new CancellationTokenSource();
                return true;
            }
        }

        /// <summary>
        /// Clears the busy flag, pause, engine and run task; _jobCts is left in place and is
        /// disposed by the next TryBegin.
        /// </summary>
        private void EndJob()
        {
            lock (_sync)
            {
                _isDownloading = false;
                _isPaused = false;
                _engine = null;
                _runTask = null;
            }
        }

        /// <summary>
        /// Full download: every manifest file whose local copy is missing or differs. Returns
        /// silently when a job is already running. Exceptions escaping the job task become an Error
        /// result, so EndJob and a final event always follow a started job.
        /// </summary>
        public async Task DownloadFullClientAsync(string filesBaseUrl, string gameDirectory)
        {
            if (!TryBegin()) return;
            // Count 0 leaves the size text blank, since the number of files is not known before
            // the local check.
            RaiseInitial("СКАЧИВАНИЕ", 0, "");

            Task<EngineResult> run = Task.Run(delegate
            {
                return RunJobAsync(JobKind.Full, filesBaseUrl, gameDirectory, null, null, "СКАЧИВАНИЕ");
            });
            // Stored so StopForExitAsync can wait for this task.
            lock (_sync) _runTask = run;

            EngineResult r;
            try { r = await run; } catch (Exception ex) { r = new EngineResult { Outcome = EngineOutcome.Error, Error = ex.Message }; }

            EndJob();
            RaiseFinal(r, "Загрузка завершена!", "Загрузка отменена");
        }

        /// <summary>
        /// Downloads the given relative paths. A null or empty list ends the job at once with a
        /// completion event and no progress. A supplied manifest with files is used as is instead
        /// of being fetched again.
        /// </summary>
        public async Task DownloadUpdatesAsync(string filesBaseUrl, string gameDirectory, List<string> filesToDownload, FileManifestResponse manifest = null)
        {
            if (!TryBegin()) return;
            if (filesToDownload == null || filesToDownload.Count == 0)
            {
                EndJob();
                if (!_suppressEvents) DownloadCompleted?.Invoke(this, "Все файлы актуальны!");
                return;
            }

            RaiseInitial("ОБНОВЛЕНИЕ", filesToDownload.Count, filesToDownload[0]);

            // The copy keeps later changes to the caller's list away from the job.
            List<string> files = new List<string>(filesToDownload);
            Task<EngineResult> run = Task.Run(delegate
            {
                return RunJobAsync(JobKind.Update, filesBaseUrl, gameDirectory, files, manifest, "ОБНОВЛЕНИЕ");
            });
            lock (_sync) _runTask = run;

            EngineResult r;
            try { r = await run; } catch (Exception ex) { r = new EngineResult { Outcome = EngineOutcome.Error, Error = ex.Message }; }

            EndJob();
            RaiseFinal(r, "Обновление завершено!", "Обновление отменено");
        }

        /// <summary>
        /// Same job flow as the update call, but the outcome comes back as a FilesDownloadResult
        /// and no final event or LastSummary is produced. Busy means another job on this instance
        /// is running; a null or empty list returns an empty result without progress events.
        /// </summary>
        public async Task<FilesDownloadResult> DownloadFilesAsync(string filesBaseUrl, string gameDirectory, List<string> files, FileManifestResponse manifest, string label)
        {
            if (!TryBegin()) return new FilesDownloadResult { Busy = true };

            List<string> list = new List<string>(files ?? new List<string>());
            // Logs every requested name in one line.
            FileLogger.Info("Докачка (" + label + "): " + list.Count + " файлов: " + string.Join(", ", list.ToArray()));
            if (list.Count == 0)
            {
                EndJob();
                return new FilesDownloadResult();
            }
            RaiseInitial(label, list.Count, list[0]);

            Task<EngineResult> run = Task.Run(delegate
            {
                return RunJobAsync(JobKind.Files, filesBaseUrl, gameDirectory, list, manifest, label);
            });
            lock (_sync) _runTask = run;

            EngineResult r;
            try { r = await run; } catch (Exception ex) { r = new EngineResult { Outcome = EngineOutcome.Error, Error = ex.Message }; }

            EndJob();

            if (r.Outcome == EngineOutcome.Cancelled || r.Outcome == EngineOutcome.Stopped)
            {
                // The engine's Stopped outcome or a recorded stop code 2 both mark the job as
                // stopped by launcher exit; any other cancel leaves Stopped false.
                bool byExit = r.Outcome == EngineOutcome.Stopped || Volatile.Read(ref _stopRequested) == 2;
                FileLogger.Info("Докачка (" + label + ") " + (byExit ? "остановлена выходом из лаунчера" : "отменена"));
                return new FilesDownloadResult { Cancelled = true, Stopped = byExit };
            }
            if (r.Outcome == EngineOutcome.Error)
            {
                FileLogger.Error("Ошибка докачки (" + label + "): " + r.Error);
                return new FilesDownloadResult { Error = r.Error };
            }
            if (r.Failed.Count > 0)
                FileLogger.Warn("Докачка (" + label + "): не скачано " + r.Failed.Count + ": " + string.Join(", ", r.Failed.ToArray()));
            // The failed list is copied, so the caller gets its own list.
            return new FilesDownloadResult { Failed = new List<string>(r.Failed) };
        }

        /// <summary>
        /// Fetches the manifest once, without retries, and lists files that need download; a null
        /// manifest gives an empty list.
        /// </summary>
        public async Task<List<string>> GetUpdatedFilesAsync(string gameDirectory, Action<int, int, string> onProgress = null, CancellationToken ct = default)
        {
            FileManifestResponse manifest = await ManifestFetcher()(ct).ConfigureAwait(false);
            return GetUpdatedFilesFromManifest(manifest, gameDirectory, onProgress, ct);
        }

        /// <summary>
        /// First progress event of a job: 0 percent, a connecting speed text, and a size text with
        /// the file count only when count is above 0.
        /// </summary>
        private void RaiseInitial(string label, int count, string first)
        {
            RaiseProgress(new DownloadProgressEventArgs
            {
                Percent = 0,
                Status = label,
                SizeText = count > 0 ? "0 " + Loc.T("Б") + "  (" + Loc.T("файлов:") + " " + count + ")" : "",
                SpeedText = Loc.T("подключение…"),
                CurrentFile = first ?? ""
            });
        }

        /// <summary>
        /// Byte totals are recorded from any event that carries a total, even while paused or
        /// suppressed, so JobBytesDone stays current; only delivery of the event is skipped in
        /// those states. A handler exception is swallowed and does not reach the engine callback
        /// that raised it.
        /// </summary>
        private void RaiseProgress(DownloadProgressEventArgs e)
        {
            if (e.BytesTotal > 0)
            {
                Interlocked.Exchange(ref _jobBytesDone, e.BytesDone);
                Interlocked.Exchange(ref _jobBytesTotal, e.BytesTotal);
            }
            if (_suppressEvents || _isPaused) return;
            try { if (ProgressChanged != null) ProgressChanged(this, e); } catch (Exception) { }
        }

        /// <summary>
        /// Builds LastSummary and raises exactly one of DownloadCompleted or DownloadError.
        /// Cancelled and Stopped both count as cancelled and both raise DownloadCompleted with the
        /// cancel text; a completion with failed files still raises DownloadCompleted, with a
        /// message naming them. Nothing is raised while events are suppressed.
        /// </summary>
        private void RaiseFinal(EngineResult r, string okMessage, string cancelMessage)
        {
            if (_suppressEvents) return;
            LastSummary = new DownloadJobSummary
            {
                Cancelled = r.Outcome == EngineOutcome.Cancelled || r.Outcome == EngineOutcome.Stopped,
                Error = r.Outcome == EngineOutcome.Error ? r.Error : "",
                Failed = new List<string>(r.Failed),
                Reasons = new Dictionary<string, string>(r.FailReasons, StringComparer.OrdinalIgnoreCase),
                Installed = r.Installed,
                BytesDone = JobBytesDone,
                BytesTotal = JobBytesTotal
            };
            switch (r.Outcome)
            {
                case EngineOutcome.Completed:
                    if (DownloadCompleted != null) DownloadCompleted(this, BuildCompletionMessage(okMessage, r.Failed));
                    break;
                case EngineOutcome.Cancelled:
                case EngineOutcome.Stopped:
                    FileLogger.Info(cancelMessage);
                    if (DownloadCompleted != null) DownloadCompleted(this, cancelMessage);
                    break;
                default:
                    FileLogger.Error("Ошибка загрузки: " + r.Error);
                    // An empty error text is replaced with a generic message.
                    if (DownloadError != null) DownloadError(this, string.IsNullOrEmpty(r.Error) ? "Ошибка загрузки" : r.Error);
                    break;
            }
        }

        /// <summary>
        /// The returned delegate reads ManifestProvider when it is called, so a provider set after
        /// the job starts is still used; without one it asks the API service and turns any status
        /// other than Ok into null.
        /// </summary>
        private Func<CancellationToken, Task<FileManifestResponse>> ManifestFetcher()
        {
            return async delegate (CancellationToken ct)
            {
                Func<CancellationToken, Task<FileManifestResponse>> custom = ManifestProvider;
                if (custom != null)
                    return await custom(ct).ConfigureAwait(false);

                ManifestFetchResult r = await _apiService.GetFileManifestWithStatusAsync(ct).ConfigureAwait(false);
                return r.Status == ManifestFetchStatus.Ok ? r.Manifest : null;
            };
        }

        /// <summary>
        /// Tries to get a non-empty manifest up to seven times: the first attempt plus one after
        /// each wait of 2, 4, 8, 15, 30 and 30 seconds. Each attempt is capped at 30 seconds, and a
        /// timeout, exception, null or empty list counts as a failure. Returns null after the
        /// seventh failure; cancellation of ct is rethrown.
        /// </summary>
        private async Task<FileManifestResponse> FetchManifestWithRetryAsync(string label, CancellationToken ct)
        {
            Func<CancellationToken, Task<FileManifestResponse>> fetch = ManifestFetcher();
            int[] delays = { 2, 4, 8, 15, 30, 30 };
            for (int attempt = 0; ; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                FileManifestResponse m = null;
                try
                {
                    Task<FileManifestResponse> fetchTask = fetch(ct);
                    // On timeout the fetch is not cancelled; it is abandoned and may still finish
                    // in the background.
                    Task winner = await Task.WhenAny(fetchTask, Task.Delay(30000, ct)).ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    if (ReferenceEquals(winner, fetchTask))
                    {
                        m = await fetchTask.ConfigureAwait(false);
                    }
                    else
                    {
                        // Reading Exception of a faulted abandoned fetch marks the failure as
                        // observed, so it is not raised as an unobserved task exception.
                        fetchTask.ContinueWith(t => { var _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                        FileLogger.Warn("Список файлов: нет ответа за 30 с");
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    FileLogger.Warn("Список файлов: " + ex.Message);
                }

                if (m != null && m.Files != null && m.Files.Count > 0) return m;
                // Attempts are numbered from 0, so attempt 6 is the seventh and last.
                if (attempt >= delays.Length) return null;

                FileLogger.Warn("Список файлов не получен — повтор через " + delays[attempt] + " с");
                // While waiting the UI shows 0 percent and a reconnecting status.
                RaiseProgress(new DownloadProgressEventArgs
                {
                    Percent = 0,
                    Status = label,
                    SpeedText = Loc.T("переподключение…"),
                    SizeText = ""
                });
                await Task.Delay(delays[attempt] * 1000, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Asks ArenaAuthorization whether the job may go on, within 5 seconds and ct. No delegate,
        /// a timeout, cancellation, an exception or a false answer all count as denied.
        /// </summary>
        private async Task<bool> ArenaAllowedAsync(CancellationToken ct)
        {
            Func<CancellationToken, Task<bool>> authorization = ArenaAuthorization;
            if (authorization == null) return false;
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                deadline.CancelAfter(TimeSpan.FromSeconds(5));
                try { return await authorization(deadline.Token).ConfigureAwait(false); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Checked at job start and by MonitorArenaAsync for the profile with id "arena".
        /// </summary>
        public Func<CancellationToken, Task<bool>> ArenaAuthorization { get; set; }
        /// <summary>
        /// Lets MonitorArenaAsync tell a transient denial from a real one after a false answer.
        /// </summary>
        internal Func<bool> ArenaCheckWasTransient { get; set; }

        /// <summary>
        /// Passed unchanged to the engine.
        /// </summary>
        internal Func<Uri, CancellationToken, Task<Uri>> ArenaRequestAuthorization { get; set; }

        /// <summary>
        /// Rechecks access every 5 seconds while the job runs. A denial reported as transient is
        /// tolerated twice in a row; the third in a row, or any denial not reported as transient,
        /// stops the engine with code 1 and cancels the owner source. An allowed check resets the
        /// count. Returns quietly when stop is cancelled.
        /// </summary>
        private async Task MonitorArenaAsync(CancellationTokenSource owner, CancellationToken stop)
        {
            int transientFailures = 0;
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    await Task.Delay(5000, stop).ConfigureAwait(false);
                    bool allowed = await ArenaAllowedAsync(stop).ConfigureAwait(false);
                    if (allowed)
                    {
                        transientFailures = 0;
                        continue;
                    }

                    if (ArenaCheckWasTransient != null && ArenaCheckWasTransient()
                        && ++transientFailures < 3)
                    {
                        FileLogger.Warn("Arena Copium: временный сбой проверки допуска (" + transientFailures + "/3), продолжаем загрузку");
                        continue;
                    }

                    DownloadEngine engine;
                    lock (_sync)
                    {
                        // A different current source means this monitor's job is over, so the
                        // monitor leaves without touching the new job.
                        if (!ReferenceEquals(_jobCts, owner)) return;
                        if (_stopRequested == 0) _stopRequested = 1;
                        engine = _engine;
                    }
                    if (engine != null) engine.Stop(1);
                    // The source may already be disposed by a later TryBegin.
                    try { owner.Cancel(); }
                    catch (ObjectDisposedException) { }
                    return;
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Core of every job, run on a pool thread. In order it takes the engine gate, checks
        /// access and starts the monitor for the arena profile, obtains a manifest, hash-checks
        /// local files for a full job, builds one spec per file, removes orphan partials when the
        /// manifest passes the sanity checks, writes the resume marker, runs the engine and updates
        /// the marker by outcome. Cancellation of the job token ends as Stopped with stop code 2
        /// and Cancelled otherwise; other exceptions become an Error result instead of escaping.
        /// </summary>
        private async Task<EngineResult> RunJobAsync(JobKind kind, string filesBaseUrl, string gameDir, List<string> files, FileManifestResponse manifest, string label)
        {
            CancellationTokenSource owner;
            CancellationToken ct;
            lock (_sync)
            {
                owner = _jobCts;
                // owner is null only when TryBegin was not called; then the job has no cancel
                // token and an arena job throws.
                ct = owner != null ? owner.Token : CancellationToken.None;
            }
            // linked stops the monitor from the finally; it derives from the job token, so
            // cancelling it does not cancel the job.
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                Task arenaMonitor = null;
                // Read once at the start; marker and access decisions below use this value.
                string profileId = GameClient.Profile.Id;
                bool ownsEngine = false;
                try
                {
                    // If the wait is cancelled, ownsEngine stays false and the finally releases
                    // nothing.
                    await EngineGate.WaitAsync(ct).ConfigureAwait(false);
                    ownsEngine = true;
                    if (profileId == "arena")
                    {
                        if (!await ArenaAllowedAsync(ct).ConfigureAwait(false))
                            return new EngineResult { Outcome = EngineOutcome.Error, Error = "Arena Copium: доступ только для одобренных тестеров." };
                        // The monitor needs the owner source so it can cancel the job.
                        if (owner == null) throw new InvalidOperationException("Missing download ownership");
                        arenaMonitor = MonitorArenaAsync(owner, linked.Token);
                    }

                    // используем манифест, переданный сверху, если он уже есть (Update, Files)
                    if (kind == JobKind.Full || manifest == null || manifest.Files == null || manifest.Files.Count == 0)
                        manifest = await FetchManifestWithRetryAsync(label, ct).ConfigureAwait(false);
                    // Checked again because the fetch can return a result just as the job is
                    // cancelled.
                    ct.ThrowIfCancellationRequested();

                    // A full job with no manifest, or any job whose supplied and fetched manifests
                    // both lack files, ends here as an error.
                    if (manifest == null || manifest.Files == null || manifest.Files.Count == 0)
                        return new EngineResult { Outcome = EngineOutcome.Error, Error = "Не удалось получить список файлов с сервера. Проверьте интернет и нажмите «Повторить»." };

                    // For signed catalogs the download base comes from the manifest and replaces
                    // the caller's URL; a catalog without one throws and ends as an error through
                    // the general handler.
                    if (GameClient.Profile.ManifestKind == ManifestKind.SignedCatalog)
                        filesBaseUrl = manifest.InstallBaseUrl ?? throw new InvalidDataException("Нет адреса подписанного выпуска.");
                    // One hash cache serves the local check and the engine; for a full job it is
                    // saved in the finally even when the check is cancelled.
                    HashCache cache = new HashCache(AppPaths.DataDirectory, gameDir, false);
                    List<string> allFiles;
                    if (kind == JobKind.Full)
                    {
                        // сразу показываем прогресс, чтобы полоса не висела в 0% пока хешируем
                        int lastPct = -1;
                        // Separate variable captured by the check delegate.
                        FileManifestResponse checkManifest = manifest;
                        allFiles = await Task.Run(delegate
                        {
                            try
                            {
                                return GetUpdatedFilesFromManifest(checkManifest, gameDir,
                                    delegate (int done, int total, string file)
                                    {
                                        // Progress fires only when the whole percentage changes,
                                        // so at most 101 events however many files are hashed; the
                                        // long cast keeps done*100 from overflowing int. Percent
                                        // stays 0 because nothing has been downloaded yet.
                                        int pct = total > 0 ? (int)((long)done * 100 / total) : 0;
                                        if (pct == lastPct) return;
                                        lastPct = pct;
                                        RaiseProgress(new DownloadProgressEventArgs
                                        {
                                            Percent = 0,
                                            Status = label,
                                            SizeText = Loc.F("Проверяем уже скачанные файлы: {0} из {1}", done, total),
                                            SpeedText = "…",
                                            CurrentFile = file
                                        });
                                    }, ct, cache);
                            }
                            finally { cache.Save(); }
                        }, ct).ConfigureAwait(false);
                        // Sums sizes of manifest files left out of the download list, that is
                        // bytes already present, for the log. Example: ten 100 MB files with three
                        // needed give 700 MB already downloaded.
                        long bytesTotal = 0;
                        HashSet<string> skip = new HashSet<string>(allFiles, StringComparer.OrdinalIgnoreCase);
                        foreach (FileEntry e in manifest.Files)
                            if (e != null && !skip.Contains(e.Path)) bytesTotal += Math.Max(0L, e.Size);
                        FileLogger.Info("Полная загрузка: нужно " + allFiles.Count + " из " + manifest.Files.Count + " файлов"
                            + (bytesTotal > 0 ? ", уже скачано " + FormatBytes(bytesTotal) : ""));
                    }
                    else
                    {
                        allFiles = files ?? new List<string>();
                    }
                    // Nothing to fetch is a completed job with no engine run and the marker left
                    // unchanged.
                    if (allFiles.Count == 0)
                        return new EngineResult { Outcome = EngineOutcome.Completed };

                    // Keys use forward slashes and ignore case, so list entries written with
                    // either separator match; a later entry with the same path replaces an earlier
                    // one.
                    Dictionary<string, FileEntry> byPath = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
                    foreach (FileEntry e in manifest.Files)
                        if (e != null && !string.IsNullOrEmpty(e.Path)) byPath[e.Path.Replace('\\', '/')] = e;

                    List<JobFileSpec> specs = new List<JobFileSpec>();
                    long bytes = 0;
                    // A path missing from the manifest still gets a spec with size 0 and no hashes
                    // unless the signed rule below rejects it; empty paths are dropped.
                    foreach (string rel in allFiles)
                    {
                        if (string.IsNullOrEmpty(rel)) continue;
                        JobFileSpec s = new JobFileSpec { Rel = rel };
                        FileEntry fe;
                        if (byPath.TryGetValue(rel.Replace('\\', '/'), out fe))
                        {
                            // The manifest's spelling of the path replaces the caller's.
                            s.Rel = fe.Path;
                            s.Size = fe.Size;
                            s.Md5 = fe.Hash ?? "";
                            s.Sha256 = fe.SignedSha256;
                            bytes += Math.Max(0L, fe.Size);
                        }
                        // For the arena profile or any manifest with an install base URL, every
                        // file needs a SHA-256 that passes ValidHash; one unconfirmed file aborts
                        // the whole job before any download starts.
                        if ((profileId == "arena" || manifest.InstallBaseUrl != null) && !SignedGameManifest.ValidHash(s.Sha256))
                            throw new InvalidDataException("Выпуск не подтверждает файл " + rel);
                        specs.Add(s);
                    }
                    if (kind != JobKind.Full)
                        FileLogger.Info((kind == JobKind.Update ? "Обновление" : "Докачка (" + label + ")")
                            + ": " + specs.Count + " файлов, " + FormatBytes(bytes));

                    // Orphan cleanup decides what to delete by what the manifest lists, so it runs
                    // only when the manifest passes SuspiciousManifestReason; a cleanup failure is
                    // only logged.
                    string suspicious = SuspiciousManifestReason(manifest);
                    if (suspicious == null)
                    {
                        try { CleanupOrphanPartials(manifest, gameDir); }
                        catch (Exception ex) { FileLogger.Warn("Очистка .partial: " + ex.Message); }
                    }

                    // маркер не дает потеряться, если лаунчер убили во время загрузки
                    string markerProfile = profileId;
                    // Written before the engine starts and kept on stop or error, so
                    // HasInterruptedJob and HasResumableJob can still find the job after the
                    // launcher ends.
                    JobMarker.Write(markerProfile, new JobMarkerData
                    {
                        Kind = kind == JobKind.Full ? "full" : (kind == JobKind.Update ? "update" : "files"),
                        Label = label,
                        GameDir = gameDir,
                        RemotePath = filesBaseUrl,
                        Files = new List<string>(allFiles),
                        StartedUtc = DateTime.UtcNow.ToString("o"),
                        LauncherVersion = ConfigService.LAUNCHER_VERSION
                    });

                    // Options are read once here; the engine gets this value for the whole job.
                    DownloadOptions opts = Options.Sanitized();
                    FileLogger.Info("Загрузчик: соединений " + opts.MaxConnections
                        + ", файлов одновременно " + opts.MaxParallelFiles
                        + ", блок " + FormatBytes(opts.BlockSize)
                        + ", прокси " + (opts.UseProxy ? "системный" : "нет"));
                    // The engine starts with the current pause flag and shares the cache, byte
                    // counter and manifest fetcher used above.
                    DownloadEngine engine = new DownloadEngine(opts, filesBaseUrl, gameDir, label, specs,
                        ManifestFetcher(), delegate (DownloadProgressEventArgs pe) { RaiseProgress(pe); },
                        _net, cache, _isPaused, manifest, ArenaRequestAuthorization);
                    // Publishing the engine and applying any stop or pause recorded meanwhile
                    // happen under one lock, so a Cancel or Pause that came during fetch or
                    // hashing reaches the engine.
                    lock (_sync)
                    {
                        _engine = engine;
                        if (_stopRequested != 0) engine.Stop(_stopRequested);
                        else if (_isPaused) engine.SetPaused(true);
                    }
                    EngineResult result = await engine.RunAsync().ConfigureAwait(false);
                    // Cleared so later Pause and Cancel calls no longer reach the finished engine.
                    lock (_sync) _engine = null;

                    // Files that left the server list mid-download are added to Failed with a
                    // reason, so they count as failures and keep the marker.
                    if (result.Removed.Count > 0)
                    {
                        FileLogger.Warn("Загрузка: файлы пропали из списка сервера во время загрузки и не скачаны: " + string.Join(", ", result.Removed.ToArray()));
                        foreach (string rel in result.Removed)
                        {
                            if (!result.Failed.Contains(rel)) result.Failed.Add(rel);
                            if (!result.FailReasons.ContainsKey(rel)) result.FailReasons[rel] = "файл убрали из списка сервера во время загрузки";
                        }
                    }

                    // The disk-space error is matched on its whole text; when the estimate
                    // succeeds the text is replaced with one naming the drive, the bytes still
                    // needed on disk and the free space, and any other wording keeps the generic
                    // error.
                    if (result.Outcome == EngineOutcome.Error && result.Error == "Недостаточно места на диске. Освободите место и нажмите «Повторить» — скачанное сохранится.")
                    {
                        try
                        {
                            List<KeyValuePair<string, long>> pairs = new List<KeyValuePair<string, long>>();
                            foreach (JobFileSpec q in specs) pairs.Add(new KeyValuePair<string, long>(q.Rel, q.Size));
                            InstallEstimate e = EstimateFiles(gameDir, pairs);
                            // FreeBytes of -1 means unknown, so the detailed text is used only
                            // when free space is known and some bytes are still needed.
                            if (e.FreeBytes >= 0 && e.DiskNeedBytes > 0)
                            {
                                result.Error = Loc.F("Недостаточно места на диске {0} — нужно ещё {1}, свободно {2}. Освободите место и нажмите «Повторить» — скачанное сохранится.", e.Drive, FormatSize(e.DiskWantBytes), FormatSize(e.FreeBytes));
                            }
                            FileLogger.Warn("Нет места: диск " + e.Drive + ", нужно ещё " + FormatBytes(e.DiskWantBytes) + ", свободно " + FormatBytes(e.FreeBytes));
                        }
                        catch (Exception ex) { FileLogger.Warn("Расчёт места: " + ex.Message); }
                    }

                    // The marker is deleted only on a completion with no failures and flagged as
                    // user-cancelled on a Cancelled outcome; Stopped, errors and completions with
                    // failures leave it unchanged for a later resume.
                    if (result.Outcome == EngineOutcome.Completed && result.Failed.Count == 0)
                    {
                        JobMarker.Delete(markerProfile);
                    }
                    else if (result.Outcome == EngineOutcome.Cancelled)
                    {
                        JobMarker.MarkUserCancelled(markerProfile, gameDir);
                    }
                    // Stopped (выход из лаунчера) и ошибка сети: маркер остается для предложения докачать

                    FileLogger.Info("Загрузка: итог " + result.Outcome + ", установлено " + result.Installed
                        + (result.Failed.Count > 0 ? ", не скачано " + result.Failed.Count : "")
                        + (result.Error.Length > 0 ? ", " + result.Error : "")
                        + ", получено из сети " + FormatBytes(_net.Value));
                    // Error is read with .Length above, so EngineResult.Error must not be null
                    // here.
                    return result;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // выход из лаунчера - это не «отмена» пользователя: маркер остается для предложения докачать
                    bool byClosing = _stopRequested == 2;
                    if (!byClosing) { try { JobMarker.MarkUserCancelled(profileId, gameDir); } catch { } }
                    // Stop code 2 maps to Stopped and leaves the marker alone; any other code
                    // flags it as user-cancelled, and a failure to update it is ignored.
                    return new EngineResult { Outcome = byClosing ? EngineOutcome.Stopped : EngineOutcome.Cancelled };
                }
                catch (Exception ex)
                {
                    FileLogger.Error("Ошибка загрузки", ex);
                    return new EngineResult { Outcome = EngineOutcome.Error, Error = ex.Message };
                }
                finally
                {
                    // Cancels only the monitor's token and awaits the monitor, so it cannot act
                    // after this method returns, then frees the gate slot if it was taken.
                    linked.Cancel();
                    if (arenaMonitor != null) await arenaMonitor.ConfigureAwait(false);
                    if (ownsEngine) EngineGate.Release();
                }
            }
        }

        private enum JobKind { Full, Update, Files }

        /// <summary>
        /// Lists manifest paths whose local file is missing or differs, in manifest order. Each
        /// entry gets one check: signed SHA-256 for signed catalogs and some arena files, size only
        /// for install-only files, or size plus MD5 otherwise. Entries rejected by
        /// IsSafeRelativePath are skipped and null entries ignored; an unconfirmed entry in a
        /// signed or arena manifest throws. onProgress fires only before an MD5 hash, while onBytes
        /// reports a running byte position across the whole manifest.
        /// </summary>
        public static List<string> GetUpdatedFilesFromManifest(FileManifestResponse manifest, string gameDirectory, Action<int, int, string> onProgress = null, CancellationToken ct = default, HashCache cache = null, bool force = false, Action<long, long, string> onBytes = null)
        {
            List<string> result = new List<string>();
            if (manifest == null || manifest.Files == null || manifest.Files.Count == 0) return result;
            int total = manifest.Files.Count;
            int index = 0;
            bool strict = GameClient.Profile.StrictIntegrity;
            long bytesTotal = 0;
            // Sum of all non-null sizes, negatives treated as zero, used as the denominator for
            // onBytes.
            foreach (FileEntry fe in manifest.Files) if (fe != null) bytesTotal += Math.Max(0L, fe.Size);
            long bytesBefore = 0;
            bool signedCatalog = manifest.InstallBaseUrl != null;
            bool arena = GameClient.Profile.Id == "arena";
            foreach (FileEntry entry in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                index++;
                // The running position advances even for null or skipped entries, so each start
                // offset matches the entry's place in the list. Example: sizes 100, 30 for a
                // rejected path, then 50 give starts 0, 100 and 130.
                long thisBytes = Math.Max(0L, entry != null ? entry.Size : 0L);
                long entryStart = bytesBefore;
                bytesBefore += thisBytes;
                if (entry == null) continue;

                if (!GameClient.IsSafeRelativePath(entry.Path))
                {
                    // битый путь не должен ни скачиваться, ни влиять на список лишних файлов
                    FileLogger.Warn("Недопустимый путь в списке — пропущен: " + entry.Path);
                    continue;
                }

                string localPath = Path.Combine(gameDirectory, entry.Path);
                if (onBytes != null) onBytes(entryStart, bytesTotal, entry.Path);
                if ((signedCatalog || arena)
                    && !SignedGameManifest.ValidHash(entry.SignedSha256))
                    throw new InvalidDataException("Файл отсутствует в подтверждённом списке: " + entry.Path);

                // Strict profiles MD5-check .exe and .dll files even when they are install-only.
                bool verifyMd5 = strict && IsExecutablePath(entry.Path);
                // Every entry of a signed catalog takes the SHA-256 path; for the arena profile
                // only forced checks, entries without an MD5 and critical paths do.
                if (signedCatalog || (arena && (force || string.IsNullOrEmpty(entry.Hash)
                        || GameIntegrity.IsCritical(entry.Path))))
                {
                    ct.ThrowIfCancellationRequested();
                    // A file reached through a reparse point counts as missing, so it is
                    // downloaded again rather than accepted.
                    if (!File.Exists(localPath) || GameClient.IsBehindReparsePoint(
                            gameDirectory, localPath))
                        result.Add(entry.Path);
                    else {
                        FileInfo fi = new FileInfo(localPath);
                        if (fi.Length != entry.Size) result.Add(entry.Path);
                        else {
                            // Forced checks and critical files always hash the disk file; the
                            // "sha256:" prefix keeps SHA-256 cache entries apart from MD5 entries
                            // stored under the bare path.
                            bool persistCache = !force && !GameIntegrity.IsCritical(entry.Path);
                            string cacheRel = "sha256:" + entry.Path.Replace('\\', '/');
                            string localSha256 = persistCache ? cache?.Get(cacheRel, fi) : null;
                            if (localSha256 == null) {
                                localSha256 = ComputeFileHash(localPath, SHA256.Create, ct, read => onBytes?.Invoke(entryStart + read, bytesTotal, entry.Path));
                                if (persistCache) cache?.Put(cacheRel, fi, localSha256);
                            }
                            // Compared ordinally and case-sensitively against the lowercase hex
                            // from ComputeFileHash.
                            if (localSha256 != entry.SignedSha256) result.Add(entry.Path);
                        }
                    }
                    continue;
                }

                bool installOnly = entry.InstallOnly;
                // An executable under strict checking drops the install-only shortcut and goes
                // through the size and MD5 path below.
                if (installOnly && verifyMd5 && IsExecutablePath(entry.Path)) installOnly = false;

                // Install-only files: on non-strict profiles presence alone is enough; strict ones
                // also check size, and MD5 only when forced. Leftover partials next to an accepted
                // file are tidied.
                if (installOnly)
                {
                    if (!File.Exists(localPath)) { result.Add(entry.Path); continue; }
                    if (!strict) { DropUselessPartial(localPath, entry, false); continue; }
                    // the size catches a half-written file; the md5 is compared only on a forced check
                    FileInfo ifi = new FileInfo(localPath);
                    // A manifest size of 0 skips the size comparison.
                    if (entry.Size > 0 && ifi.Length != entry.Size)
                    {
                        FileLogger.Info("Размер не совпадает (файл «только установить»): " + entry.Path
                            + " (" + ifi.Length + " вместо " + entry.Size + ")");
                        result.Add(entry.Path);
                    }
                    else if (force && !string.IsNullOrEmpty(entry.Hash))
                    {
                        if (onProgress != null) onProgress(index, total, entry.Path);
                        string iLocalMd5 = ComputeMD5(localPath, ct, read => onBytes?.Invoke(entryStart + read, bytesTotal, entry.Path));
                        // Only non-empty hashes are cached, so an unreadable file is hashed again
                        // next time.
                        if (!string.IsNullOrEmpty(iLocalMd5)) cache?.Put(entry.Path, ifi, iLocalMd5);
                        if (!string.Equals(iLocalMd5, entry.Hash, StringComparison.OrdinalIgnoreCase))
                        {
                            FileLogger.Info("MD5 mismatch (файл «только установить»): " + entry.Path
                                + " (size=" + ifi.Length + ")");
                            result.Add(entry.Path);
                        }
                        else DropUselessPartial(localPath, entry, true);
                    }
                    else DropUselessPartial(localPath, entry, false);
                    continue;
                }

                // Regular files: a missing file or a size mismatch is listed at once without
                // hashing; a manifest size of 0 skips the size check.
                if (!File.Exists(localPath))
                {
                    result.Add(entry.Path);
                    continue;
                }
                FileInfo fi2 = new FileInfo(localPath);
                if (entry.Size > 0 && fi2.Length != entry.Size)
                {
                    result.Add(entry.Path);
                    continue;
                }
                // With no MD5 in the manifest, a file of the right size is accepted.
                if (string.IsNullOrEmpty(entry.Hash))
                {
                    DropUselessPartial(localPath, entry, false);
                    continue;
                }

                if (onProgress != null)
                    onProgress(index, total, entry.Path);
                // A cached MD5 for this file's current info is used; otherwise the file is hashed
                // and the result stored.
                string localMd5 = (cache == null ? null : cache.Get(entry.Path, fi2));
                if (localMd5 == null)
                {
                    localMd5 = ComputeMD5(localPath, ct, read => onBytes?.Invoke(entryStart + read, bytesTotal, entry.Path));
                    if (!string.IsNullOrEmpty(localMd5)) cache?.Put(entry.Path, fi2, localMd5);
                }
                // Case-insensitive, so an uppercase manifest hash matches the lowercase computed
                // one.
                if (!string.Equals(localMd5, entry.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    FileLogger.Info("MD5 mismatch: " + entry.Path + " (size=" + fi2.Length + ")");
                    result.Add(entry.Path);
                }
                else
                    DropUselessPartial(localPath, entry, true);
            }
            // snap the shared progress to the true total once checking is done
            onBytes?.Invoke(bytesTotal, bytesTotal, "");
            return result;
        }

        /// <summary>
        /// Only the extension decides, after trimming and lowering: "Game.EXE " counts as
        /// executable.
        /// </summary>
        public static bool IsExecutablePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = Path.GetExtension(path.Trim()).ToLowerInvariant();
            return ext == ".exe" || ext == ".dll";
        }

        /// <summary>
        /// On strict profiles, lists manifest paths with neither an MD5 nor a signed SHA-256
        /// passing ValidHash, i.e. files whose content cannot be checked. Other profiles or a null
        /// list give an empty list.
        /// </summary>
        public static List<string> UnverifiedEntries(FileManifestResponse manifest)
        {
            List<string> unverified = new List<string>();
            if (manifest?.Files == null || !GameClient.Profile.StrictIntegrity) return unverified;
            foreach (FileEntry e in manifest.Files)
                if (e != null && !string.IsNullOrEmpty(e.Path) && string.IsNullOrEmpty(e.Hash)
                    && !SignedGameManifest.ValidHash(e.SignedSha256)) unverified.Add(e.Path);
            return unverified;
        }

        /// <summary>
        /// Removes leftover resume files beside a file already accepted as current. Data in
        /// .partial goes only when it is not a reparse point and MD5 was just verified, a
        /// recognised state file exists, or its length is exactly size + 1. State and temp files go
        /// only when recognised as this program's own and the data is gone or removed now; anything
        /// else stays, and errors are logged.
        /// </summary>
        private static void DropUselessPartial(string localPath, FileEntry entry, bool md5Verified)
        {
            try
            {
                string p = localPath + ".partial";
                string pj = localPath + ".partial.json";
                string tmp = localPath + ".partial.json.tmp";
                bool hasP = File.Exists(p), hasPj = File.Exists(pj), hasTmp = File.Exists(tmp);
                if (!hasP && !hasPj && !hasTmp) return;
                bool stateIsOurs = hasPj && !GameClient.IsReparsePoint(pj) && PartialState.IsOurStateFile(pj);
                bool tmpIsOurs = hasTmp && !GameClient.IsReparsePoint(tmp)
                    && (stateIsOurs || PartialState.IsOurStateFile(tmp));
                long partialLen = hasP ? new FileInfo(p).Length : -1;
                // Example: for a 1,000-byte entry a 1,001-byte .partial counts as done.
                bool partialIsDone = hasP && entry.Size > 0 && partialLen == entry.Size + 1;
                bool dataIsDone = hasP && !GameClient.IsReparsePoint(p)
                                  && (md5Verified || stateIsOurs || partialIsDone);
                // Nothing recognisable to remove, so foreign files are left alone.
                if (!dataIsDone && !stateIsOurs && !tmpIsOurs) return;
                if (dataIsDone) ForceDeleteFile(p);
                if (stateIsOurs && (dataIsDone || !File.Exists(p))) ForceDeleteFile(pj);
                if (tmpIsOurs && (dataIsDone || !File.Exists(p))) ForceDeleteFile(tmp);
                if (dataIsDone)
                    FileLogger.Info(entry.Path + ": файл уже на месте и совпадает со списком — удалён ненужный .partial ("
                        + FormatBytes(Math.Max(0L, partialLen)) + ")");
            }
            catch (Exception ex) { FileLogger.Warn(entry.Path + ": не удалось удалить ненужный .partial: " + ex.Message); }
        }

        /// <summary>
        /// Returns the base text when nothing failed; otherwise logs every failed path and returns
        /// a short summary.
        /// </summary>
        private static string BuildCompletionMessage(string baseMessage, List<string> failed)
        {
            if (failed == null || failed.Count == 0) return baseMessage;
            FileLogger.Warn("Не удалось скачать " + failed.Count + " " + Loc.Plural(failed.Count, "файл", "файла", "файлов") + ": " + string.Join(", ", failed.ToArray()));
            // Example: five failures give "5 файлов" followed by three names and "и ещё 2".
            return Loc.F("Завершено с ошибками: не скачано {0}: {1}", FilesCountText(failed.Count), ShortFileList(failed));
        }

        /// <summary>
        /// Number plus the Russian noun form chosen by Loc.Plural.
        /// </summary>
        public static string FilesCountText(int n)
        {
            return n + " " + Loc.Plural(n, "файл", "файла", "файлов");
        }

        /// <summary>
        /// Shows the file names, without folders, of the first three paths and a count of the rest;
        /// null or empty gives "".
        /// </summary>
        public static string ShortFileList(List<string> files)
        {
            if (files == null || files.Count == 0) return "";
            List<string> names = new List<string>();
            for (int i = 0; i < files.Count && i < 3; i++)
                names.Add(Path.GetFileName(files[i].Replace('/', Path.DirectorySeparatorChar)));
            string shown = string.Join(", ", names.ToArray());
            if (files.Count > 3) shown += " " + Loc.F("и ещё {0}", files.Count - 3);
            return shown;
        }

        /// <summary>
        /// Lowercase hex MD5, or "" when the file cannot be read.
        /// </summary>
        public static string ComputeMD5(string filePath, CancellationToken ct = default, Action<long> onRead = null)
        {
            return ComputeFileHash(filePath, MD5.Create, ct, onRead);
        }

        /// <summary>
        /// Streams the file in 1 MiB blocks, checks ct between blocks and calls onRead after each
        /// further 32 MiB. Example: a 100 MiB file reports at 32, 64 and 96 MiB but not at its end.
        /// Cancellation is rethrown; any other error gives "".
        /// </summary>
        private static string ComputeFileHash(string filePath, Func<HashAlgorithm> createHash, CancellationToken ct, Action<long> onRead)
        {
            try
            {
                using (HashAlgorithm hash = createHash())
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
                {
                    byte[] buffer = new byte[1048576];
                    int bytesRead;
                    long done = 0, lastReported = 0;
                    while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        hash.TransformBlock(buffer, 0, bytesRead, null, 0);
                        done += bytesRead;
                        if (onRead != null && done - lastReported >= 32L * 1024 * 1024)
                        {
                            lastReported = done;
                            onRead(done);
                        }
                    }
                    hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                    return BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { return ""; }
        }

        /// <summary>
        /// Clears the read-only attribute first, because File.Delete refuses read-only files; a
        /// missing file is a no-op.
        /// </summary>
        private static void ForceDeleteFile(string path)
        {
            if (!File.Exists(path)) return;
            FileAttributes attrs = File.GetAttributes(path);
            if ((attrs & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
            File.Delete(path);
        }

        /// <summary>
        /// Empty when nothing is left or speed is under 1 KiB/s. Under a minute shows whole seconds
        /// (at least 1), under an hour rounds minutes up, otherwise hours plus rounded-up minutes
        /// with 60 carried into the hour. Example: 7,170 s gives 1 h and ceil(59.5)=60 min, shown
        /// as 2 h.
        /// </summary>
        public static string FormatEta(long bytesLeft, double bytesPerSec)
        {
            if (bytesLeft <= 0 || bytesPerSec < 1024) return "";
            double etaSec = bytesLeft / bytesPerSec;
            string sec = Loc.T("с"), min = Loc.T("мин"), hr = Loc.T("ч");
            if (etaSec < 60) return "≈ " + Math.Max(1, (int)etaSec) + " " + sec;
            if (etaSec < 3600) return "≈ " + (int)Math.Ceiling(etaSec / 60) + " " + min;
            int h = (int)(etaSec / 3600);
            int m = (int)Math.Ceiling((etaSec - h * 3600) / 60);
            if (m == 60) { h++; m = 0; }
            return m > 0 ? ("≈ " + h + " " + hr + " " + m + " " + min) : ("≈ " + h + " " + hr);
        }

        /// <summary>
        /// Binary units with a fixed number of decimals per unit in the current culture: 1,536
        /// bytes give "2 КБ", 5,242,880 bytes give 5.0 МБ with that culture's decimal separator.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes >= 1024L*1024*1024) return (bytes / 1024.0 / 1024 / 1024).ToString("F2") + " " + Loc.T("ГБ");
            if (bytes >= 1048576L) return (bytes / 1048576.0).ToString("F1") + " " + Loc.T("МБ");
            if (bytes >= 1024L) return (bytes / 1024.0).ToString("F0") + " " + Loc.T("КБ");
            return bytes + " " + Loc.T("Б");
        }

        /// <summary>
        /// Like FormatBytes but drops a trailing zero decimal and shows decimals only below 100;
        /// English mode uses invariant culture, otherwise Russian. Example: 1,572,864 bytes give
        /// "1.5 МБ" or "1,5 МБ", 150 MiB gives "150 МБ". Negative input shows as 0.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes < 0) bytes = 0;
            CultureInfo ci = Loc.En ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo("ru-RU");
            double v; string unit;
            if (bytes >= 1024L * 1024 * 1024) { v = bytes / 1024.0 / 1024 / 1024; unit = "ГБ"; }
            else if (bytes >= 1048576L) { v = bytes / 1048576.0; unit = "МБ"; }
            else if (bytes >= 1024L) { v = bytes / 1024.0; unit = "КБ"; }
            else return bytes.ToString(ci) + " " + Loc.T("Б");
            return (v < 100 ? v.ToString("0.#", ci) : v.ToString("0", ci)) + " " + Loc.T(unit);
        }

        /// <summary>
        /// One unit, chosen from total, serves both numbers: 512 MiB of 2 GiB gives "0.5 из 2" with
        /// the GB unit. A total of 0 or less falls back to FormatSize(done).
        /// </summary>
        public static string FormatSizeOf(long done, long total)
        {
            if (total <= 0) return FormatSize(done);
            if (done < 0) done = 0;
            CultureInfo ci = Loc.En ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo("ru-RU");
            Func<double, string> Num = delegate (double v) { return v < 100 ? v.ToString("0.#", ci) : v.ToString("0", ci); };
            double div; string unit;
            if (total >= 1024L * 1024 * 1024) { div = 1024.0 * 1024 * 1024; unit = "ГБ"; }
            else if (total >= 1048576L) { div = 1048576.0; unit = "МБ"; }
            else if (total >= 1024L) { div = 1024.0; unit = "КБ"; }
            else { div = 1.0; unit = "Б"; }
            return Loc.F("{0} из {1}", Num(done / div), Num(total / div)) + " " + Loc.T(unit);
        }

        /// <summary>
        /// Root of the full path without its trailing separator, e.g. "C:" for C:\Games\X; "" on
        /// any error.
        /// </summary>
        public static string DriveLabel(string path)
        {
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(path ?? ""));
                return (root ?? "").TrimEnd('\\', '/');
            }
            catch { return ""; }
        }

        // свободное место на диске папки; -1 когда узнать не получилось (сетевой путь, ошибка)
        public static long FreeSpace(string path)
        {
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(path ?? ""));
                // UNC roots and paths without a root give -1 before DriveInfo is asked.
                if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\", StringComparison.Ordinal)) return -1;
                DriveInfo di = new DriveInfo(root);
                return di.IsReady ? di.AvailableFreeSpace : -1;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Estimate for the whole manifest, leaving out null entries and paths rejected by
        /// IsSafeRelativePath.
        /// </summary>
        public static InstallEstimate EstimateInstall(FileManifestResponse manifest, string gameDirectory)
        {
            List<KeyValuePair<string, long>> pairs = new List<KeyValuePair<string, long>>();
            if (manifest != null && manifest.Files != null)
                foreach (FileEntry e in manifest.Files)
                    if (e != null && GameClient.IsSafeRelativePath(e.Path)) pairs.Add(new KeyValuePair<string, long>(e.Path, e.Size));
            return EstimateFiles(gameDirectory, pairs);
        }

        /// <summary>
        /// TotalBytes counts every entry; a file already present at the exact size adds nothing
        /// more. NeedBytes subtracts bytes marked committed in a matching state file, since the
        /// resume skips them; DiskNeedBytes subtracts bytes already held by the .partial, since
        /// that space is taken. Example: a 100 MB file with a 60 MB .partial and 40 MB committed
        /// adds 60 MB to NeedBytes and 40 MB to DiskNeedBytes.
        /// </summary>
        public static InstallEstimate EstimateFiles(string gameDirectory, IEnumerable<KeyValuePair<string, long>> files)
        {
            InstallEstimate e = new InstallEstimate { Drive = DriveLabel(gameDirectory), FreeBytes = FreeSpace(gameDirectory) };
            foreach (KeyValuePair<string, long> f in files)
            {
                long size = Math.Max(0L, f.Value);
                e.TotalBytes += size;
                // Zero-size entries and rejected paths add only to TotalBytes.
                if (size == 0 || !GameClient.IsSafeRelativePath(f.Key)) continue;

                string local;
                try { local = Path.Combine(gameDirectory, f.Key.Replace('/', '\\')); }
                catch { continue; }

                long skipped = 0;           // bytes already committed, which the resume skips
                long stagedLen = 0;         // bytes already in the staging file
                try
                {
                    // файл уже на месте и нужного размера - качать его не придется, в остаток он не входит
                    FileInfo cur = new FileInfo(local);
                    if (cur.Exists && cur.Length == size) continue;

                    FileInfo stage = new FileInfo(local + ".partial");
                    if (stage.Exists)
                    {
                        stagedLen = Math.Min(stage.Length, size);
                        PartialStateData st = PartialState.Load(local + ".partial.json");
                        // Committed intervals count only when the state's size matches; each is a
                        // start and end pair, and the sum is capped at the file size. An exception
                        // keeps whatever was gathered so far and still counts the entry.
                        if (st != null && st.Size == size) foreach (long[] iv in st.Committed) skipped += (iv[1] - iv[0]);
                        skipped = Math.Min(skipped, size);
                    }
                }
                catch { }
                e.NeedBytes += size - skipped;
                e.DiskNeedBytes += size - stagedLen;
            }
            return e;
        }

        /// <summary>
        /// Strips the game folder prefix, ignoring case, when the file lies inside it; otherwise
        /// falls back to the Uri-based relative path.
        /// </summary>
        private static string RelativeToGame(string gameDirectory, string file)
        {
            try
            {
                string b = Path.GetFullPath(gameDirectory).TrimEnd('\\', '/') + "\\";
                string f = Path.GetFullPath(file);
                if (f.StartsWith(b, StringComparison.OrdinalIgnoreCase)) return f.Substring(b.Length);
            }
            catch { }
            return GetRelativePathPolyfill(gameDirectory, file);
        }

        /// <summary>
        /// True when the profile's marker names this folder, whether or not the user cancelled that
        /// job.
        /// </summary>
        public static bool HasInterruptedJob(string gameDirectory)
        {
            if (string.IsNullOrEmpty(gameDirectory)) return false;
            JobMarkerData m = JobMarker.Read(GameClient.Profile.Id);
            return m != null && !string.IsNullOrEmpty(m.GameDir) && JobMarker.SameDir(m.GameDir, gameDirectory);
        }

        /// <summary>
        /// Like HasInterruptedJob, but markers flagged as user-cancelled do not count.
        /// </summary>
        public static bool HasResumableJob(string gameDirectory)
        {
            if (string.IsNullOrEmpty(gameDirectory)) return false;
            JobMarkerData m = JobMarker.Read(GameClient.Profile.Id);
            return m != null && !m.UserCancelled && !string.IsNullOrEmpty(m.GameDir)
                   && JobMarker.SameDir(m.GameDir, gameDirectory);
        }

        public static void ClearInterruptedJob()
        {
            JobMarker.Delete(GameClient.Profile.Id);
        }

        /// <summary>
        /// Deletes leftover .partial, .partial.json and .partial.json.tmp files in folders the
        /// manifest uses and in all of Data, returning how many went. Files are grouped by target
        /// into a bitmask: 1 data, 2 state, 4 temp. Data goes only for targets the manifest no
        /// longer lists and only when a recognised state file vouches for it or, in patch mode, its
        /// folder and extension match manifest files. Reparse points and paths outside the game
        /// folder are skipped.
        /// </summary>
        public static int CleanupOrphanPartials(FileManifestResponse manifest, string gameDirectory)
        {
            if (manifest == null || manifest.Files == null || manifest.Files.Count == 0 || string.IsNullOrEmpty(gameDirectory) || !Directory.Exists(gameDirectory))
                return 0;

            // Patch mode lets partials without a state file be treated as this program's own.
            bool patchMode = GameClient.Profile.Cleanup == CleanupMode.Valor;
            HashSet<string> tracked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> manifestDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string gameRoot = Path.GetFullPath(gameDirectory).TrimEnd('\\', '/');
            roots.Add(gameRoot);
            foreach (FileEntry entry in manifest.Files)
            {
                if (entry == null || string.IsNullOrEmpty(entry.Path) || !GameClient.IsSafeRelativePath(entry.Path))
                    continue;
                string rel = entry.Path.Replace('/', '\\');
                tracked.Add(rel);
                try
                {
                    string ext = Path.GetExtension(rel);
                    if (ext.Length > 1) extensions.Add(ext);
                    string dir = Path.GetDirectoryName(Path.Combine(gameRoot, rel));
                    if (!string.IsNullOrEmpty(dir))
                    {
                        string fullDir = Path.GetFullPath(dir).TrimEnd('\\');
                        roots.Add(fullDir);
                        if (!string.Equals(fullDir, gameRoot, StringComparison.OrdinalIgnoreCase)) manifestDirs.Add(fullDir);
                    }
                }
                catch { }
            }
            string dataDir = Path.Combine(gameRoot, "Data");
            // The Data tree is walked to a limited depth without following reparse points.
            if (Directory.Exists(dataDir) && !GameClient.IsReparsePoint(dataDir)) CollectDirs(dataDir, roots, 0);

            int removed = 0;
            // Temp state files of wanted targets older than one day count as stale.
            DateTime staleJsonTmp = DateTime.UtcNow.AddDays(-1);
            foreach (string dir in roots)
            {
                // Testing a child "x" checks that the folder itself lies inside the game folder.
                if (!Directory.Exists(dir) || !GameClient.IsInsideDirectory(gameRoot, Path.Combine(dir, "x"))) continue;
                bool root = string.Equals(dir, gameRoot, StringComparison.OrdinalIgnoreCase);
                if (!root && GameClient.IsBehindReparsePoint(gameRoot, dir)) continue;
                string[] partials;
                try { partials = Directory.GetFiles(dir, "*.partial*"); } catch { continue; }
                Dictionary<string, int> families = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (string file in partials)
                {
                    string name = Path.GetFileName(file);
                    int kind; string suffix;
                    if (name.EndsWith(".partial.json.tmp", StringComparison.OrdinalIgnoreCase))
                    { kind = 4; suffix = ".partial.json.tmp"; }
                    else if (name.EndsWith(".partial.json", StringComparison.OrdinalIgnoreCase))
                    { kind = 2; suffix = ".partial.json"; }
                    else if (name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
                    { kind = 1; suffix = ".partial"; }
                    else continue;
                    if (!GameClient.IsInsideDirectory(gameRoot, file) || GameClient.IsReparsePoint(file)) continue;
                    string target = file.Substring(0, file.Length - suffix.Length);
                    // Example: a.mpq.partial and a.mpq.partial.json give target a.mpq the mask 3.
                    int old; families.TryGetValue(target, out old); families[target] = old | kind;
                }
                foreach (KeyValuePair<string, int> item in families)
                {
                    string target = item.Key, p = target + ".partial", json = target + ".partial.json", tmp = target + ".partial.json.tmp";
                    try
                    {
                        bool hasP = (item.Value & 1) != 0, hasJson = (item.Value & 2) != 0, hasTmp = (item.Value & 4) != 0;
                        bool trustedJson = hasJson && PartialState.IsOurStateFile(json);
                        bool trustedTmp = hasTmp && (trustedJson || PartialState.IsOurStateFile(tmp));
                        // A patch-mode partial in a manifest subfolder, with an extension the
                        // manifest uses, is handled as this program's even with no state file.
                        bool staleRoot = patchMode && !root && manifestDirs.Contains(dir) && extensions.Contains(Path.GetExtension(target));
                        bool targetStillWanted = tracked.Contains(RelativeToGame(gameRoot, target));
                        List<string> delete = new List<string>();
                        // A partial whose target is still listed is kept with its state so the
                        // download can resume; with no data, recognised state and temp files are
                        // removed whatever the target.
                        if (hasP)
                        {
                            if ((trustedJson || staleRoot) && !targetStillWanted) { delete.Add(p); if (trustedJson) delete.Add(json); if (trustedTmp) delete.Add(tmp); }
                        }
                        else
                        {
                            if (trustedJson) delete.Add(json);
                            if (trustedTmp) delete.Add(tmp);
                        }
                        // A recognised temp file next to a still-listed target is removed once it
                        // is more than a day old.
                        if (trustedTmp && !delete.Contains(tmp))
                        {
                            if (!targetStillWanted || File.GetLastWriteTimeUtc(tmp) < staleJsonTmp) delete.Add(tmp);
                        }
                        foreach (string deletePath in delete)
                        {
                            // A file already gone is skipped without counting, and a failure on
                            // one file does not stop the others.
                            try { if (!File.Exists(deletePath)) continue; ForceDeleteFile(deletePath); removed++; FileLogger.Info("Удалён осиротевший файл загрузки: " + RelativeToGame(gameRoot, deletePath)); }
                            catch (Exception e) { FileLogger.Warn("Не удалось удалить " + deletePath + ": " + e.Message); }
                        }
                    }
                    catch (Exception ex) { FileLogger.Warn("Очистка .partial (" + target + "): " + ex.Message); }
                }
            }

            return removed;
        }

        /// <summary>
        /// Adds dir and its subfolders down to 16 levels below the start, not entering reparse
        /// points; an unreadable folder ends the descent there.
        /// </summary>
        private static void CollectDirs(string dir, HashSet<string> dirs, int depth)
        {
            if (depth > 16) return;
            dirs.Add(Path.GetFullPath(dir).TrimEnd('\\'));
            string[] children;
            try { children = Directory.GetDirectories(dir); } catch { return; }
            foreach (string sub in children)
            {
                if (GameClient.IsReparsePoint(sub)) continue;
                CollectDirs(sub, dirs, depth + 1);
            }
        }

        public static List<string> GetExtraFiles(FileManifestResponse manifest, string gameDirectory)
        {
            // Uses the active profile.
            return GetExtraFiles(manifest, gameDirectory, GameClient.Profile);
        }

        /// <summary>
        /// Finds files the manifest does not list that cleanup may remove: anything under Data
        /// except shell junk and service files, top-level files that are cleanup-tracked or .mpq or
        /// .wtf, and cleanup-tracked files at the top of folders holding tracked manifest files
        /// (all top files for Gxar folders). Protected paths, listed paths and reparse points are
        /// left out; a missing folder or an empty manifest gives nothing.
        /// </summary>
        public static List<string> GetExtraFiles(FileManifestResponse manifest, string gameDirectory, ProjectProfile profile)
        {
            List<string> extras = new List<string>();
            if (string.IsNullOrWhiteSpace(gameDirectory) || !Directory.Exists(gameDirectory)) return extras;
            ProjectProfile p = profile ?? GameClient.Profile;

            HashSet<string> allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> managedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (manifest != null && manifest.Files != null)
            {
                foreach (FileEntry entry in manifest.Files)
                {
                    if (string.IsNullOrEmpty(entry?.Path)) continue;
                    string rel = entry.Path.Replace('/', Path.DirectorySeparatorChar);
                    allowed.Add(rel);
                    if (GameIntegrity.IsCleanupTracked(rel))
                    {
                        string dir = Path.GetDirectoryName(rel);
                        if (!string.IsNullOrEmpty(dir))
                        {
                            // Only the first segment decides: user-preserved top folders and Data,
                            // scanned separately, are not added.
                            string first = dir.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)[0];
                            if (!GameClient.IsUserPreservedTopFolder(first) &&
                                !first.Equals("Data", StringComparison.OrdinalIgnoreCase))
                                managedDirs.Add(dir);
                        }
                    }
                }
            }
            // With nothing listed every file would look extra, so nothing is reported.
            if (allowed.Count == 0) return extras;

            // Stops a file from being reported twice when the scans overlap.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string dataDir = Path.Combine(gameDirectory, "Data");
            if (Directory.Exists(dataDir))
            {
                if (GameClient.IsReparsePoint(dataDir))
                    FileLogger.Info("Data — ссылка (junction) на другую папку: файлы в ней на «лишние» не проверяем");
                else
                    ScanExtraDir(dataDir, gameDirectory, allowed, extras, seen, p);
            }
            foreach (string topFile in Directory.EnumerateFiles(gameDirectory, "*.*", SearchOption.TopDirectoryOnly))
            {
                if (PartialState.IsServiceFileName(Path.GetFileName(topFile))) continue;
                string rel = RelativeToGame(gameDirectory, topFile);
                string topExt = Path.GetExtension(topFile).ToLowerInvariant();
                bool mine = GameIntegrity.IsCleanupTracked(topFile) || topExt == ".mpq" || topExt == ".wtf";
                if (mine && !GameClient.IsProtectedPath(rel, p, gameDirectory) && !allowed.Contains(rel))
                {
                    if (GameClient.IsReparsePoint(topFile))
                        FileLogger.Info("Файл-ссылка не считаем лишним: " + rel);
                    else if (seen.Add(rel)) extras.Add(rel);
                }
            }

            foreach (string cleanupDir in managedDirs)
            {
                string dir = Path.Combine(gameDirectory, cleanupDir);
                if (!Directory.Exists(dir)) continue;
                if (GameClient.IsBehindReparsePoint(gameDirectory, dir))
                { FileLogger.Info(cleanupDir + " — ссылка (junction): не чистим"); continue; }
                IEnumerable<string> dirFiles;
                try { dirFiles = Directory.EnumerateFiles(dir, "*.*", SearchOption.TopDirectoryOnly); }
                catch { continue; }
                // Under Gxar every top-level file is checked, not only cleanup-tracked ones.
                bool allTopFiles = cleanupDir.Equals("Gxar", StringComparison.OrdinalIgnoreCase) ||
                    cleanupDir.StartsWith("Gxar\\", StringComparison.OrdinalIgnoreCase);
                foreach (string file in dirFiles)
                {
                    if (PartialState.IsServiceFileName(Path.GetFileName(file))) continue;
                    if (!allTopFiles && !GameIntegrity.IsCleanupTracked(file)) continue;
                    string rel = RelativeToGame(gameDirectory, file);
                    if (GameClient.IsProtectedPath(rel, p, gameDirectory) || allowed.Contains(rel)) continue;
                    if (GameClient.IsReparsePoint(file))
                        FileLogger.Info("Файл-ссылка не считаем лишним: " + rel);
                    else if (seen.Add(rel)) extras.Add(rel);
                }
            }

            return extras;
        }

        /// <summary>
        /// Recursive scan of a Data folder: every file neither listed nor protected is extra; an
        /// unreadable folder is logged and skipped, and reparse-point folders are not entered.
        /// </summary>
        private static void ScanExtraDir(string dir, string gameDirectory, HashSet<string> allowed, List<string> extras, HashSet<string> seen, ProjectProfile profile)
        {
            List<string> files;
            try { files = new List<string>(Directory.EnumerateFiles(dir)); }
            catch (Exception ex)
            {
                FileLogger.Warn("Не удалось прочитать папку " + dir + ": " + ex.Message);
                return;
            }
            foreach (string file in files)
            {
                string rel = RelativeToGame(gameDirectory, file);
                string name = Path.GetFileName(file).ToLowerInvariant();
                // The name is lowercased first, so these literal comparisons ignore case.
                if (name == "thumbs.db" || name == "desktop.ini" || name == ".ds_store" || PartialState.IsServiceFileName(name)) continue;
                if (GameClient.IsProtectedPath(rel, profile, gameDirectory) || allowed.Contains(rel)) continue;
                if (GameClient.IsReparsePoint(file))
                    FileLogger.Info("Файл-ссылка не считаем лишним: " + rel);
                else if (seen.Add(rel)) extras.Add(rel);
            }

            List<string> subdirs;
            try { subdirs = new List<string>(Directory.EnumerateDirectories(dir)); }
            catch (Exception ex)
            {
                FileLogger.Warn("Не удалось прочитать папку " + dir + ": " + ex.Message);
                return;
            }
            foreach (string sub in subdirs)
            {
                if (GameClient.IsReparsePoint(sub))
                    FileLogger.Info("Папка-ссылка (junction) не обходится: " + RelativeToGame(gameDirectory, sub));
                else
                    ScanExtraDir(sub, gameDirectory, allowed, extras, seen, profile);
            }
        }

        /// <summary>
        /// Returns the profile's folder name trimmed, or a fixed default when it is empty, contains
        /// invalid file name characters or is only dots.
        /// </summary>
        public static string RemovedFolderNameOf(ProjectProfile profile)
        {
            string n = (profile != null ? profile.RemovedFolderName : null) ?? "";
            n = n.Trim();
            if (n.Length == 0 || n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || n.Trim('.').Length == 0)
                n = "_Terra_removed";
            return n;
        }

        public static int CleanupExtraFiles(List<string> extraFiles, string gameDirectory)
        {
            // Deletes instead of moving, using the active profile.
            return DeleteExtraFiles(extraFiles, gameDirectory, GameClient.Profile);
        }

        /// <summary>
        /// Moves extra files into removedFolder inside the game folder, keeping their relative
        /// layout, and returns the count. Protected, service, outside and reparse paths are
        /// skipped, as are non patch-*.mpq files in patch-only mode; a failure on one file is
        /// logged and the rest go on.
        /// </summary>
        public static int MoveExtraFiles(List<string> extraFiles, string gameDirectory, string removedFolder)
        {
            int moved = 0;
            if (extraFiles == null || extraFiles.Count == 0 || string.IsNullOrEmpty(gameDirectory)) return 0;
            string gameRoot, removedRoot;
            try
            {
                gameRoot = Path.GetFullPath(gameDirectory).TrimEnd('\\', '/');
                removedRoot = Path.Combine(gameRoot, removedFolder);
            }
            catch (Exception ex)
            {
                FileLogger.Warn("Перенос лишних файлов: " + ex.Message);
                return 0;
            }
            // папка для перенесённых файлов сама является ссылкой (junction) на другую папку
            if (Directory.Exists(removedRoot) && GameClient.IsReparsePoint(removedRoot))
            {
                FileLogger.Warn(removedFolder + " — ссылка (junction) на другую папку: лишние файлы не переносим");
                return 0;
            }
            // One stamp for the whole batch, so files moved together share it.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);

            foreach (string rel0 in extraFiles)
            {
                string rel = (rel0 ?? "").Replace('/', '\\');
                try
                {
                    if (GameClient.IsProtectedPath(rel)) { FileLogger.Info("Защищённый файл не трогаем: " + rel); continue; }
                    if (PartialState.IsServiceFileName(Path.GetFileName(rel))) continue;
                    if (GameClient.Profile.Cleanup == CleanupMode.CleanDirsPatchOnly && !IsPatchMpqName(Path.GetFileName(rel)))
                    {
                        FileLogger.Warn("Не patch-*.mpq — не трогаем: " + rel);
                        continue;
                    }
                    string src = Path.Combine(gameRoot, rel);
                    if (!GameClient.IsSafeRelativePath(rel) || !GameClient.IsInsideDirectory(gameRoot, src))
                    {
                        FileLogger.Warn("Путь вне папки игры — не трогаем: " + rel);
                        continue;
                    }
                    // Files already inside the removed folder are not moved again.
                    if (GameClient.IsInsideDirectory(removedRoot, src)) continue;
                    if (GameClient.IsBehindReparsePoint(gameRoot, src))
                    {
                        FileLogger.Warn("Файл за ссылкой (junction/symlink) — не трогаем: " + rel);
                        continue;
                    }
                    if (!File.Exists(src)) continue;

                    string dstPath = Path.Combine(removedRoot, rel);
                    if (!GameClient.IsInsideDirectory(removedRoot, dstPath))
                    {
                        FileLogger.Warn("Путь вне папки " + removedFolder + " — не трогаем: " + rel);
                        continue;
                    }
                    string dstDir = Path.GetDirectoryName(dstPath);
                    Directory.CreateDirectory(dstDir);
                    // папка назначения за ссылкой: File.Move ушёл бы по ссылке в чужую папку
                    if (GameClient.IsBehindReparsePoint(gameRoot, dstDir))
                    {
                        FileLogger.Warn(removedFolder + ": папка за ссылкой — не переносим " + rel);
                        continue;
                    }
                    // A clash adds the stamp, then -2, -3 and so on while suffixes stay below
                    // 1000. Example: a.mpq becomes a.<stamp>.mpq, then a.<stamp>-2.mpq.
                    if (File.Exists(dstPath) || Directory.Exists(dstPath))
                    {
                        string n = Path.GetFileNameWithoutExtension(dstPath);
                        string ext = Path.GetExtension(dstPath);
                        string alt = Path.Combine(dstDir, n + "." + stamp + ext);
                        for (int suffix = 2; (File.Exists(alt) || Directory.Exists(alt)) && suffix < 1000; suffix++)
                            alt = Path.Combine(dstDir, string.Format("{0}.{1}-{2}{3}", n, stamp, suffix, ext));
                        dstPath = alt;
                    }

                    File.Move(src, dstPath);
                    moved++;
                    FileLogger.Info("Лишний файл перенесён: " + rel + " → " + RelativeToGame(gameRoot, dstPath));
                }
                catch (Exception ex)
                {
                    FileLogger.Warn("Не удалось перенести " + rel + ": " + ex.Message);
                }
            }

            return moved;
        }

        /// <summary>
        /// Prefix and suffix ignore case, so "Patch-X.MPQ" matches.
        /// </summary>
        public static bool IsPatchMpqName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name.StartsWith("patch-", StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".mpq", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Top-level folders that clean-dir entries may never name.
        /// </summary>
        private static readonly string[] NeverCleanTop = {
            "WTF", "Cache", "Interface", "Screenshots", "Errors", "Logs" };

        /// <summary>
        /// Accepts a relative path passing IsSafeRelativePath whose segments are not blank or "."
        /// and whose first segment is not in NeverCleanTop.
        /// </summary>
        public static bool IsCleanDirAllowed(string cleanDir)
        {
            if (string.IsNullOrWhiteSpace(cleanDir) || !GameClient.IsSafeRelativePath(cleanDir)) return false;
            string[] parts = cleanDir.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return false;
            foreach (string p in parts) if (p == "." || p.Trim().Length == 0) return false;
            foreach (string deny in NeverCleanTop)
                if (string.Equals(parts[0], deny, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// For each allowed clean folder in the manifest, lists top-level patch-*.mpq files the
        /// manifest does not include. Repeated, missing, root, outside and reparse folders are
        /// skipped; protected and reparse files are left out.
        /// </summary>
        public static List<string> GetCleanDirPatchExtras(FileManifestResponse manifest, string gameDirectory)
        {
            List<string> extras = new List<string>();
            if (manifest == null || manifest.Files == null || manifest.CleanDirs == null
                || manifest.CleanDirs.Count == 0) return extras;
            if (string.IsNullOrEmpty(gameDirectory) || !Directory.Exists(gameDirectory)) return extras;

            HashSet<string> allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FileEntry e in manifest.Files)
            {
                if (string.IsNullOrEmpty(e?.Path)) continue;
                allowed.Add(e.Path.Replace('/', '\\'));
            }

            string gameRoot = Path.GetFullPath(gameDirectory).TrimEnd('\\', '/');
            HashSet<string> seenDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string cleanDir in manifest.CleanDirs)
            {
                if (!IsCleanDirAllowed(cleanDir)) { FileLogger.Warn("clean=" + cleanDir + ": эту папку не чистим (недопустимый путь или служебная папка клиента)"); continue; }
                string dirFull;
                try { dirFull = Path.GetFullPath(Path.Combine(gameRoot, cleanDir.Replace('/', '\\'))).TrimEnd('\\'); }
                catch { continue; }

                if (!seenDirs.Add(dirFull)) continue;
                if (!Directory.Exists(dirFull)) continue;
                if (string.Equals(dirFull, gameRoot, StringComparison.OrdinalIgnoreCase)) continue;
                if (!GameClient.IsInsideDirectory(gameRoot, Path.Combine(dirFull, "x"))) continue;
                if (GameClient.IsBehindReparsePoint(gameRoot, dirFull))
                { FileLogger.Info("clean=" + cleanDir + ": папка — ссылка (junction) или за ссылкой, не чистим"); continue; }

                string[] files;
                try { files = Directory.GetFiles(dirFull, "*", SearchOption.TopDirectoryOnly); }
                catch (Exception ex) { FileLogger.Warn("Не удалось прочитать папку " + dirFull + ": " + ex.Message); continue; }

                foreach (string fileFull in files)
                {
                    string name = Path.GetFileName(fileFull);
                    if (!IsPatchMpqName(name)) continue;
                    string rel = RelativeToGame(gameRoot, fileFull);
                    if (allowed.Contains(rel)) continue;
                    if (GameClient.IsProtectedPath(rel)) continue;
                    if (GameClient.IsReparsePoint(fileFull))
                    { FileLogger.Info("Файл-ссылка не считаем лишним: " + rel); continue; }
                    extras.Add(rel);
                }
            }
            return extras;
        }

        public static string SuspiciousManifestReason(FileManifestResponse manifest)
        {
            // Checks against the active profile.
            return SuspiciousManifestReason(manifest, GameClient.Profile);
        }

        /// <summary>
        /// Returns null when the manifest looks complete, otherwise the first failing reason in
        /// this order: no list, empty list, rejected paths, a null entry or path failing
        /// IsSafeRelativePath, a file count not equal to entries plus rejected paths, no client
        /// executable, no Data files.
        /// </summary>
        public static string SuspiciousManifestReason(FileManifestResponse manifest, ProjectProfile profile)
        {
            string exe = (profile ?? GameClient.Profile).Exe64;
            if (manifest == null || manifest.Files == null)
                return "список файлов не получен";
            if (manifest.Files.Count == 0)
                return "список файлов пуст";
            if (manifest.RejectedPathCount > 0)
                return "в списке недопустимых путей: " + manifest.RejectedPathCount;
            bool hasExe = false;
            int dataFiles = 0;
            foreach (FileEntry entry in manifest.Files)
            {
                if (entry == null || !GameClient.IsSafeRelativePath(entry.Path))
                    return "в списке есть недопустимый путь: " + (entry == null ? "(null)" : entry.Path);
                string rel = entry.Path.Replace('\\', '/');
                if (string.Equals(rel, exe, StringComparison.OrdinalIgnoreCase))
                    hasExe = true;
                if (rel.StartsWith("Data/", StringComparison.OrdinalIgnoreCase))
                    dataFiles++;
            }
            // Skipped when FileCount is 0 or less.
            if (manifest.FileCount > 0 && manifest.FileCount != manifest.Files.Count + manifest.RejectedPathCount)
                return "file_count=" + manifest.FileCount + ", а записей в списке " + manifest.Files.Count;
            if (!hasExe)
                return "в списке нет " + exe;
            if (dataFiles == 0)
                return "в списке нет файлов Data";
            return null;
        }

        // Если лишних файлов намного больше, чем "Data/" в списке - скорее всего список с сервера неполный или
        // вообще не тот (например, пришла заглушка ошибки), а не «игрок действительно что-то наворотил».
        public static int ExtraFilesLimit(FileManifestResponse manifest)
        {
            int data = 0;
            if (manifest != null && manifest.Files != null)
                foreach (FileEntry x in manifest.Files)
                    if (x != null && x.Path != null && x.Path.Replace('\\', '/').StartsWith("Data/", StringComparison.OrdinalIgnoreCase)) data++;
            // Example: 90 Data entries give a limit of 150, 400 give 400.
            return Math.Max(150, data);
        }

        /// <summary>
        /// Deletes two fixed quarantine folder names with all their contents when they are real
        /// folders inside the game folder; roots rejected by IsUnsafeCleanupRoot are refused.
        /// Returns how many were deleted.
        /// </summary>
        public static int CleanupLegacyRemovedFolders(string gameDirectory)
        {
            if (string.IsNullOrWhiteSpace(gameDirectory) || !Directory.Exists(gameDirectory) || GameClient.IsUnsafeCleanupRoot(gameDirectory))
                return 0;
            int removed = 0;
            string root;
            try { root = Path.GetFullPath(gameDirectory).TrimEnd('\\', '/'); }
            catch { return 0; }
            foreach (string name in new[] { "_ArenaCopium_removed", "_Terra_removed" })
            {
                try
                {
                    string path = Path.Combine(root, name);
                    if (!Directory.Exists(path)) continue;
                    if (!GameClient.IsInsideDirectory(root, path) || GameClient.IsReparsePoint(path))
                    {
                        FileLogger.Warn("Старая папка " + name + " — ссылка или вне папки игры, не удаляем");
                        continue;
                    }
                    Directory.Delete(path, true);
                    removed++;
                    FileLogger.Info("Удалена старая папка карантина: " + name);
                }
                catch (Exception ex) { FileLogger.Warn("Не удалось удалить старую папку " + name + ": " + ex.Message); }
            }
            return removed;
        }

        /// <summary>
        /// Depth-first, so subfolders are emptied before their parent is tested; only empty folders
        /// are removed, currentDir itself stays, and reparse points are not entered.
        /// </summary>
        private static void PruneEmptySubdirectories(string baseDirectory, string currentDir)
        {
            try
            {
                if (!Directory.Exists(currentDir) || GameClient.IsReparsePoint(currentDir)) return;
                foreach (string sub in Directory.GetDirectories(currentDir))
                {
                    if (GameClient.IsReparsePoint(sub)) continue;
                    PruneEmptySubdirectories(baseDirectory, sub);
                    try
                    {
                        if (!Directory.EnumerateFileSystemEntries(sub).Any())
                            Directory.Delete(sub, false);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Refuses unsafe roots, then deletes each listed path that passes the protection, service
        /// name, path, containment and reparse checks, then prunes empty folders under Data.
        /// Returns the count deleted; one failure is logged and the rest continue.
        /// </summary>
        public static int DeleteExtraFiles(List<string> extraFiles, string gameDirectory, ProjectProfile profile = null)
        {
            int deleted = 0;
            if (extraFiles == null || extraFiles.Count == 0 || string.IsNullOrWhiteSpace(gameDirectory)) return 0;
            if (GameClient.IsUnsafeCleanupRoot(gameDirectory))
            {
                FileLogger.Warn("Удаление лишних файлов заблокировано: небезопасная корневая папка " + gameDirectory);
                return 0;
            }
            ProjectProfile p = profile ?? GameClient.Profile;
            string gameRoot;
            try { gameRoot = Path.GetFullPath(gameDirectory).TrimEnd('\\', '/'); }
            catch (Exception ex)
            {
                FileLogger.Warn("Удаление лишних файлов: " + ex.Message);
                return 0;
            }

            foreach (string rel0 in extraFiles)
            {
                string rel = (rel0 ?? "").Replace('/', Path.DirectorySeparatorChar);
                try
                {
                    if (GameClient.IsProtectedPath(rel, p, gameRoot))
                    { FileLogger.Info("Защищённый путь не трогаем: " + rel); continue; }
                    if (PartialState.IsServiceFileName(Path.GetFileName(rel))) continue;
                    string full = Path.Combine(gameRoot, rel);
                    if (!GameClient.IsSafeRelativePath(rel) || !GameClient.IsInsideDirectory(gameRoot, full))
                    {
                        FileLogger.Warn("Путь вне папки игры — не трогаем: " + rel);
                        continue;
                    }
                    if (GameClient.IsBehindReparsePoint(gameRoot, full))
                    {
                        FileLogger.Warn("Файл за ссылкой (junction/symlink) — не трогаем: " + rel);
                        continue;
                    }
                    if (!File.Exists(full)) continue;
                    ForceDeleteFile(full);
                    deleted++;
                    FileLogger.Info("Удалён лишний файл: " + rel);
                }
                catch (Exception ex)
                {
                    FileLogger.Warn("Не удалось удалить лишний файл " + rel + ": " + ex.Message);
                }
            }

            string dataDir = Path.Combine(gameRoot, "Data");
            if (Directory.Exists(dataDir) && !GameClient.IsReparsePoint(dataDir))
                PruneEmptySubdirectories(gameRoot, dataDir);

            return deleted;
        }

        public static ExtraCleanupResult CleanupExtraFilesSafe(FileManifestResponse manifest, string gameDirectory)
        {
            return CleanupExtraFilesSafe(manifest, gameDirectory, GameClient.Profile);
        }

        /// <summary>
        /// Stops on a suspicious manifest or an unsafe folder, then clears orphan partials and old
        /// quarantine folders, finds extras and deletes them only when their number does not exceed
        /// ExtraFilesLimit. Example: 200 extras with 120 Data entries exceed the limit of 150, so
        /// nothing is deleted.
        /// </summary>
        public static ExtraCleanupResult CleanupExtraFilesSafe(FileManifestResponse manifest, string gameDirectory, ProjectProfile profile)
        {
            ExtraCleanupResult result = new ExtraCleanupResult();
            ProjectProfile p = profile ?? GameClient.Profile;

            string bad = SuspiciousManifestReason(manifest, p);
            if (bad != null)
            {
                result.Skip = ExtraSkip.SuspiciousList;
                result.Reason = bad;
                FileLogger.Warn("Удаление лишних файлов пропущено: список файлов с сервера выглядит неполным или неверным — " + bad);
                return result;
            }
            if (GameClient.IsUnsafeCleanupRoot(gameDirectory))
            {
                result.Skip = ExtraSkip.UnsafeFolder;
                result.Reason = "выбрана системная или корневая папка";
                FileLogger.Warn("Удаление лишних файлов пропущено: небезопасная папка " + gameDirectory);
                return result;
            }

            try { CleanupOrphanPartials(manifest, gameDirectory); }
            catch (Exception ex) { FileLogger.Warn("Очистка .partial: " + ex.Message); }

            result.RemovedLegacyDirs = CleanupLegacyRemovedFolders(gameDirectory);
            List<string> extras = GetExtraFiles(manifest, gameDirectory, p);
            result.Found = extras.Count;
            result.Limit = ExtraFilesLimit(manifest);
            if (extras.Count == 0) return result;
            if (extras.Count > result.Limit)
            {
                result.Skip = ExtraSkip.TooMany;
                result.Reason = "лишних файлов " + extras.Count + " при допустимых " + result.Limit;
                // The log names at most 20 files.
                List<string> sample = extras.GetRange(0, Math.Min(20, extras.Count));
                FileLogger.Warn("Лишних файлов " + extras.Count + " > допустимых " + result.Limit
                    + " — ничего не удалено (чужие файлы в папке или ошибка списка на сервере). "
                    + "Первые " + sample.Count + ": " + string.Join(", ", sample.ToArray())
                    + (extras.Count > sample.Count ? " … и ещё " + (extras.Count - sample.Count) : ""));
                return result;
            }

            FileLogger.Info("Найдено " + extras.Count + " лишних файлов — удаляем"
                + " (Interface, WTF, Screenshots сохраняются)");
            foreach (string extra in extras)
                FileLogger.Info("  Лишний: " + extra);
            result.Deleted = DeleteExtraFiles(extras, gameDirectory, p);
            if (result.Deleted > 0) FileLogger.Info("Удалено лишних файлов: " + result.Deleted);

            return result;
        }

        /// <summary>
        /// Launch-time variant with the same guards but only cleanup-tracked extras, no partial or
        /// quarantine cleanup and no logging of its own.
        /// </summary>
        public static ExtraCleanupResult CleanupCriticalExtrasForLaunch(FileManifestResponse manifest, string gameDirectory, ProjectProfile profile)
        {
            ExtraCleanupResult result = new ExtraCleanupResult();
            ProjectProfile p = profile ?? GameClient.Profile;
            string bad = SuspiciousManifestReason(manifest, p);
            if (bad != null) { result.Skip = ExtraSkip.SuspiciousList; result.Reason = bad; return result; }
            if (GameClient.IsUnsafeCleanupRoot(gameDirectory)) { result.Skip = ExtraSkip.UnsafeFolder; result.Reason = "небезопасная папка"; return result; }
            List<string> extras = GetExtraFiles(manifest, gameDirectory, p)
                .Where(rel => GameIntegrity.IsCleanupTracked(rel)).ToList();
            result.Found = extras.Count;
            result.Limit = ExtraFilesLimit(manifest);
            if (extras.Count == 0) return result;
            if (extras.Count > result.Limit)
            {
                result.Skip = ExtraSkip.TooMany;
                result.Reason = "лишних критичных файлов " + extras.Count + " при допустимых " + result.Limit;
                return result;
            }
            result.Deleted = DeleteExtraFiles(extras, gameDirectory, p);
            return result;
        }

        /// <summary>
        /// Marks the instance disposed under the lock so TryBegin refuses new jobs, then runs the
        /// exit stop and waits at most 3 seconds; StopForExitAsync itself waits up to 2.5 seconds
        /// for the job.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
            }
            try { StopForExitAsync(2500).Wait(3000); }
            catch { }
        }
    }
}
