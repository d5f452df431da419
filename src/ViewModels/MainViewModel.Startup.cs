/*
 * Startup and lifetime part of the main view model: it holds the bindable screen state, builds the
 * commands, and hooks download-service events and language changes in the constructor.
 * InitializeAsync then loads settings, applies the language, starts geo detection and account
 * restore in the background, and opens either the last project or the home screen. The 64-bit game
 * client is tracked across launches: CheckPrevious64Launch judges the previous run,
 * AttachRunning64 adopts a client that is already running, and Watch64 waits for exit on a
 * background thread before handing the result to On64Exited on the UI dispatcher. Many texts are
 * stored as an untranslated source string plus its Loc.T translation so that RefreshLanguage can
 * re-translate everything when Loc.Changed fires.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using PrineTo.Core;
using PrineTo.Models;
using PrineTo.Services;

#nullable disable

namespace PrineTo.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Created with an initial and maximum count of one, so it admits a single holder at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _accountGate = new SemaphoreSlim(1, 1);
        private string _avatarVersion = "";

        private LauncherSettings _settings = new LauncherSettings();
        private ProjectSettings _proj = new ProjectSettings();
        // Все игры — показываются на главном экране из реестра; запоминается только последняя выбранная
        public ObservableCollection<ProjectProfile> Projects { get; } =
            new ObservableCollection<ProjectProfile>(ProjectRegistry.All);
        private List<string> _pendingUpdates = new List<string>();
        private readonly CancellationTokenSource _lifetimeCts = new CancellationTokenSource();
        private int _restartDur = 5;
        private readonly HashSet<string> _notified = new HashSet<string>();
        private string _gameDirectory = "";
        private string _progressPercent = "0%";
        /// <summary>
        /// Each pair keeps the source string next to its translation; RefreshLanguage reassigns the
        /// source value through the property so the shown text is translated again into the new
        /// language.
        /// </summary>
        private string _statusRaw = "ЗАГРУЗКА", _statusText = Loc.T("ЗАГРУЗКА");
        private string _messageRaw = "", _messageText = "";
        private string _loadingRaw = "Подключение к серверу…", _loadingStatusText = Loc.T("Подключение к серверу…");
        private string _speedText = "";
        private string _etaText = "";
        private Visibility _speedVisibility = Visibility.Collapsed;
        private Visibility _playButtonVisibility = Visibility.Collapsed;
        private Visibility _downloadControlsVisibility = Visibility.Collapsed;
        private Visibility _updateButtonVisibility = Visibility.Collapsed;
        private string _updateButtonRaw = "ОБНОВИТЬ", _updateButtonText = Loc.T("ОБНОВИТЬ");
        private Visibility _skipCheckVisibility = Visibility.Collapsed;
        private string _currentFileName = "";
        private string _gamePathRaw = "", _gamePathDisplay = "";
        private string _notificationText = "";
        private Visibility _notificationVisibility = Visibility.Collapsed;
        private string _onlineBig = "…", _onlineWord = Loc.T("игроков");
        private string _onlineAlliance = "—", _onlineHorde = "—", _onlineBots = "";
        /// <summary>
        /// Both sides start at one star, so the alliance and horde columns split the width equally
        /// until other values are assigned.
        /// </summary>
        private GridLength _allianceStar = new GridLength(1, GridUnitType.Star);
        private GridLength _hordeStar = new GridLength(1, GridUnitType.Star);
        private string _realmRaw = "Проверяем реалм…", _realmStatus = Loc.T("Проверяем реалм…");
        private bool _realmOnline = true;
        private string _pingText = "";
        private Brush _pingBrush = Frozen(150, 140, 128);
        private string _bossName = Loc.T("Мировой босс"), _bossStatus = Loc.T("узнаём, где он…");
        private string _bonusTitle = Loc.T("Бонус дня"), _bonusDay = "", _bonusDesc = "";
        private string _restartText = "";
        private string _firstKillTitle = "", _firstKillSub = "";
        private Visibility _firstKillVisibility = Visibility.Collapsed;
        public ObservableCollection<NewsItem> NewsItems { get; } = new ObservableCollection<NewsItem>();
        public ObservableCollection<UpcomingItem> Upcoming { get; } = new ObservableCollection<UpcomingItem>();
        private string _localNoticeRaw = "";
        private string _localNoticeText = "";
        /// <summary>
        /// The setter keeps the untranslated value in _localNoticeRaw and publishes only its
        /// translation, which lets HideFlowNotice and RefreshLanguage work with the source text.
        /// </summary>
        public string LocalNoticeText { get => _localNoticeText; set { _localNoticeRaw = value; SetProperty(ref _localNoticeText, Loc.T(value)); } }
        private Visibility _localNoticeVisibility = Visibility.Collapsed;
        /// <summary>
        /// ServerNoticeVisibility is notified together with this property, so its bindings re-read
        /// it whenever the local notice is shown or hidden.
        /// </summary>
        public Visibility LocalNoticeVisibility { get => _localNoticeVisibility; set { if (SetProperty(ref _localNoticeVisibility, value)) OnPropertyChanged(nameof(ServerNoticeVisibility)); } }
        private void ShowLocalNotice(string ru) { LocalNoticeText = ru; LocalNoticeVisibility = Visibility.Visible; }

        private void ShowLocalNoticeText(string text)
        {
            ShowLocalNotice(text);
        }
        /// <summary>
        /// Text of the notice last shown through ShowFlowNotice; empty when no flow notice is
        /// active.
        /// </summary>
        private string _flowNotice = "";
        private void ShowFlowNotice(string text) { _flowNotice = text; ShowLocalNoticeText(text); }
        private void HideFlowNotice()
        {
            // The notice is hidden only if the flow text is still the one on screen. Example:
            // ShowFlowNotice("A"), then ShowLocalNotice("B"); HideFlowNotice leaves "B" visible.
            // The comparison uses the source text, so it still matches after a language change.
            if (_flowNotice.Length > 0 && _localNoticeRaw == _flowNotice) HideLocalNotice();
            _flowNotice = "";
        }
        private void HideLocalNotice() { LocalNoticeVisibility = Visibility.Collapsed; LocalNoticeText = ""; }

        /// <summary>
        /// Number of active Watch64 watchers per project id, compared case-insensitively; it is
        /// locked because Watching64Add can also run on a watcher thread.
        /// </summary>
        private readonly Dictionary<string, int> _watching64 = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private int Watching64(string projectId)
        {
            lock (_watching64)
                return _watching64.TryGetValue(projectId, out var count) ? count : 0;
        }

        /// <summary>
        /// Applies a change to a project's watcher count, never letting it go below zero.
        /// </summary>
        private void Watching64Add(string projectId, int delta)
        {
            lock (_watching64)
            {
                _watching64.TryGetValue(projectId, out var current);
                // A count that reaches zero removes the key, so only positive counts are stored.
                // Example: 1 with delta -1 gives 0 and the key is removed; a missing key with
                // delta -1 gives Max(0, -1) = 0, which changes nothing.
                var next = Math.Max(0, current + delta);
                if (next == 0)
                {
                    _watching64.Remove(projectId);
                    return;
                }
                _watching64[projectId] = next;
            }
        }
        private readonly ProjectCheckCache _projectCheckCache = new ProjectCheckCache();
        private readonly Dictionary<string, DateTime> _lastCatalogProbeUtc =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _notifiedCatalogSha =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _unverifiedShown =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object _launchStateLock = new object();
        private readonly HashSet<string> _launchingProjects =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public AsyncRelayCommand RepairCommand { get; }
        public RelayCommand SettingsCommand { get; }
        public AsyncRelayCommand PlayCommand { get; }
        public RelayCommand PauseCommand { get; }
        public RelayCommand CancelCommand { get; }
        public AsyncRelayCommand RefreshCommand { get; }
        public AsyncRelayCommand UpdateCommand { get; }
        public RelayCommand OpenUrlCommand { get; }
        public RelayCommand DismissNotificationCommand { get; }
        public RelayCommand DismissLocalNoticeCommand { get; }
        public RelayCommand SkipCheckCommand { get; }

        private string _maintenanceText = "", _serverStatusText = "", _serverStatusLevel = "";
        private string _projectNoticeText = "", _projectNoticeLevel = "";

        private string _upcomingSig = "";

        /// <summary>
        /// LoadingVisibility is derived from _isLoading, so its change is raised whenever IsLoading
        /// actually changes.
        /// </summary>
        public bool IsLoading { get => _isLoading; private set { if (SetProperty(ref _isLoading, value)) OnPropertyChanged(nameof(LoadingVisibility)); } }
        public Visibility LoadingVisibility => _isLoading ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// In design preview, file logging is switched off and the config service gets false as its
        /// second argument; services are created before the commands and event handlers that use
        /// them.
        /// </summary>
        public MainViewModel()
        {
            _preview = DesignPreview;
            if (_preview)
                FileLogger.Disabled = true;
            _apiService = new ValorApiService();
            _downloadService = new DownloadService(_apiService);
            _configService = new ConfigService(AppDomain.CurrentDomain.BaseDirectory, !_preview);
            // Play is enabled only when arena actions are allowed, PlayEnabled is set, no download
            // is running and a project is selected.
            PlayCommand = new AsyncRelayCommand(OnPlayAsync,
                () => ArenaActionsAllowed && PlayEnabled && !_downloadService.IsDownloading && _selectedProject != null);
            PauseCommand = new RelayCommand(OnPause, null);
            CancelCommand = new RelayCommand(_ => OnCancelDownload(), null);
            RefreshCommand = new AsyncRelayCommand(OnRefreshAsync, null);
            UpdateCommand = new AsyncRelayCommand(() => OnUpdateAsync(false, false), () => ArenaActionsAllowed);
            // Repair runs the file check with true as the first argument and is disabled while
            // Busy or with no project selected.
            RepairCommand = new AsyncRelayCommand(() => CheckFilesAndDecideAsync(true, false),
                () => !Busy && _selectedProject != null);
            SettingsCommand = new RelayCommand(_ => SettingsRequested?.Invoke(), null);
            InitializeAccounts();
            OpenUrlCommand = new RelayCommand(p => OpenUrl(p as string), null);
            DismissNotificationCommand = new RelayCommand(_ => NotificationVisibility = Visibility.Collapsed, null);
            DismissLocalNoticeCommand = new RelayCommand(_ => HideLocalNotice(), null);
            SkipCheckCommand = new RelayCommand(_ => OnSkipCheck(), null);
            // ResolveProject returns null for "home", for an unknown id and for any other
            // parameter type, and null is also the target GoHomeCommand passes; the task returned
            // by SwitchProjectAsync is not awaited.
            SelectProjectCommand = new RelayCommand(p => { SwitchProjectAsync(ResolveProject(p)); }, null);
            GoHomeCommand = new RelayCommand(_ => { SwitchProjectAsync(null); }, null);
            BrowseFolderCommand = new RelayCommand(_ => OnBrowseFolder(), _ => _selectedProject != null);
            OpenFolderCommand = new RelayCommand(_ => OpenGameFolder(),
                _ => _selectedProject != null && !string.IsNullOrEmpty(_gameDirectory));
            // Download progress, completion and errors reach this view model only through these
            // three handlers.
            _downloadService.ProgressChanged += OnDownloadProgress;
            _downloadService.DownloadCompleted += OnDownloadCompleted;
            _downloadService.DownloadError += OnDownloadError;
            // Any language change re-translates stored texts and reloads site data through
            // RefreshLanguage.
            Loc.Changed += RefreshLanguage;
        }

        /// <summary>
        /// Stores the classic arena theme and sound choice and writes the settings at once.
        /// </summary>
        internal void SetArenaClassicAppearance(string theme, bool sound)
        {
            _settings.ArenaClassicTheme = theme;
            _settings.ArenaClassicSound = sound;
            SaveSettings();
        }

        /// <summary>
        /// Final step before Play is shown: writes the server address into the client, and if that
        /// fails it turns the screen into a "check" state at 100% and returns false instead of
        /// raising the client-changed notification.
        /// </summary>
        private bool OnPlayReady()
        {
            if (!WriteRealmlistBeforeLaunch(null, null))
            {
                PlayEnabled = false;
                PlayButtonVisibility = Visibility.Collapsed;
                UpdateButtonText = "ПРОВЕРИТЬ";
                UpdateButtonVisibility = Visibility.Visible;
                UpdateUI(100, "АДРЕС СЕРВЕРА НЕ ЗАПИСАН", "Проверьте доступ к папке клиента и повторите проверку.");
                return false;
            }
            RaiseClientChanged();
            return true;
        }

        /// <summary>
        /// Returns true only when the previous 64-bit launch is judged a crash. No project, preview
        /// mode, no recorded launch time, or an active watcher for this project all end the check
        /// early with false.
        /// </summary>
        private bool CheckPrevious64Launch(bool atStartup)
        {
            var prof = _selectedProject;
            if (prof == null || _preview) return false;
            if (string.IsNullOrWhiteSpace(_proj.Last64LaunchUtc)) return false;
            if (Watching64(prof.Id) > 0) return false;

            bool running = false;
            // A failing IsClientRunning call is swallowed and treated as "not running".
            if (!string.IsNullOrEmpty(_gameDirectory))
            {
                try { running = GameClient.IsClientRunning(_gameDirectory); }
                catch { }
            }
            // A client still running from the game folder is not judged; at startup a watcher is
            // attached to it, and false is returned in both cases.
            if (running)
            {
                if (atStartup) AttachRunning64();
                return false;
            }

            // Captured before CheckPrevious runs, so the log line uses the launch time as it was
            // before that call.
            var previousLaunch = _proj.Last64Launch;
            var outcome = Crash64.CheckPrevious(_proj, _gameDirectory, false, out List<string> files, 3, 200, prof.Crash64Marker);
            // Settings are saved before the HasValue test, so the project settings passed to
            // CheckPrevious are persisted even when no outcome is returned.
            SaveSettings();
            if (!outcome.HasValue) return false;

            Log64Outcome(prof, _proj, outcome.Value, null, files, previousLaunch,
                atStartup ? "при старте лаунчера" : "перед «Играть»");
            if (outcome == Exit64.Crash)
            {
                var crashText = ErrorReporter.ReadGameCrashFiles(files, ErrorReporter.MaxCrashChars);
                // The report names the first crash file found, or the client executable when none
                // was found.
                var crashFile = files.Count > 0 ? Path.GetFileName(files[0]) : prof.Exe64;
                ErrorReporter.Report("game_crash",
                    string.Format("{0} вылетел в прошлом запуске (вылетов подряд: {1})", prof.Exe64, _proj.Crash64Streak),
                    prof.Id, null, crashFile, null, crashText, null);
            }
            // The crash notice is shown only at startup; before Play, the caller receives true and
            // decides what to do.
            if (outcome == Exit64.Crash && atStartup)
                Notify64Crash(prof);
            return outcome == Exit64.Crash;
        }

        /// <summary>
        /// Adopts a client already running from the game folder: the first process found is
        /// watched, and every other returned Process object is disposed.
        /// </summary>
        private void AttachRunning64()
        {
            var processes = GameClient.GetRunningClientProcesses(_gameDirectory);
            if (processes.Count == 0) return;
            for (int i = 1; i < processes.Count; i++)
            {
                try { processes[i].Dispose(); }
                catch { }
            }
            var process = processes[0];
            // Reading Handle opens a handle to the process now, so that its exit code can be read
            // after it ends; if this fails, the watcher can still finish with no exit code.
            try { _ = process.Handle; }
            catch { }
            FileLogger.Info(GameClient.Exe64 + " уже запущен из папки игры — лаунчер следит за ним");
            // With no recorded launch time, the current time is used as the launch time for the
            // crash-file search.
            Watch64(process, _proj.Last64Launch ?? DateTime.UtcNow);
        }

        /// <summary>
        /// Waits for the client process on a background thread. The project, its settings, the
        /// folder and the crash marker are captured first, so a project switch during play does not
        /// change what is recorded. The watcher count goes up here and down on every path after the
        /// wait ends.
        /// </summary>
        private void Watch64(Process p, DateTime launchUtc)
        {
            var prof = _selectedProject;
            if (prof == null)
            {
                try { p.Dispose(); }
                catch { }
                return;
            }
            var ps = _proj;
            var gameDir = _gameDirectory;
            var marker = prof.Crash64Marker;
            Watching64Add(prof.Id, 1);
            new Thread(() =>
            {
                int? code = null;
                bool waited = false;
                var files = new List<string>();
                try
                {
                    // If waiting throws, waited stays false and the exit is neither classified nor
                    // recorded.
                    p.WaitForExit();
                    waited = true;
                }
                catch { }
                if (waited)
                {
                    try { code = p.ExitCode; }
                    catch { }
                    try
                    {
                        // Waits half a second after exit before scanning the game folder for crash
                        // files written since launchUtc.
                        Thread.Sleep(500);
                        files = Crash64.FindValor64Crashes(gameDir, launchUtc, 3, 200, marker);
                    }
                    catch { }
                }
                try { p.Dispose(); }
                catch { }

                var dispatcher = Application.Current?.Dispatcher;
                // With no application dispatcher left, only the watcher count is released, on this
                // thread, and nothing is recorded.
                if (dispatcher == null)
                {
                    Watching64Add(prof.Id, -1);
                    return;
                }
                dispatcher.BeginInvoke(new Action(() =>
                {
                    Watching64Add(prof.Id, -1);
                    if (!waited) return;
                    // A crash classification can come from the exit code or from any crash file
                    // found; notify is true, so the user is told about a crash.
                    On64Exited(prof, ps, Crash64.Classify(code, files.Count > 0), code, files, launchUtc, true);
                }));
            })
            { IsBackground = true, Name = "Client64Watch" }.Start();
        }

        /// <summary>
        /// Records a finished run in the settings captured when the run started, saves them, logs
        /// it and reports a crash. Afterwards it may run a catalog check that was deferred while
        /// the game was open.
        /// </summary>
        private void On64Exited(ProjectProfile prof, ProjectSettings ps, Exit64 outcome, int? code, List<string> files, DateTime launchUtc, bool notify)
        {
            Crash64.Account(ps, outcome, launchUtc);
            SaveSettings();
            Log64Outcome(prof, ps, outcome, code, files, launchUtc, "лаунчер следил за процессом");
            if (outcome == Exit64.Crash)
            {
                var crashText = ErrorReporter.ReadGameCrashFiles(files, ErrorReporter.MaxCrashChars);
                var codeText = code.HasValue ? Crash64.ExitCodeText(code.Value) : "unknown";
                var crashFile = files.Count > 0 ? Path.GetFileName(files[0]) : prof.Exe64;
                ErrorReporter.Report("game_crash",
                    string.Format("{0} вылетел (код {1}, вылетов подряд: {2})", prof.Exe64, codeText, ps.Crash64Streak),
                    prof.Id, code, crashFile, null, crashText, null);
            }
            if (outcome == Exit64.Crash && notify)
                Notify64Crash(prof);

            // The deferred check runs only for the still-selected project and only when nothing
            // else is running; the hash is cleared before the check starts, so it is applied once.
            if (!string.IsNullOrEmpty(_deferredCatalogSha) && prof == _selectedProject && !_exiting && !Busy
                && !_isChecking && !_launching && !_downloadService.IsDownloading)
            {
                var sha = _deferredCatalogSha;
                _deferredCatalogSha = null;
                _projectCheckCache.Invalidate(prof.Id);
                FileLogger.Info(prof.Id + ": игра закрыта — применяем отложенную проверку обновления (" + ClientUpdateChecker.ShortHash(sha) + ")");
                CheckFilesAndDecideAsync(false, false);
            }
        }

        /// <summary>
        /// Writes one log line per run: exe, id, launch time ("?" when unknown), how the run was
        /// observed, outcome, exit code, crash file names and crash streak. Crashes go to the log
        /// as warnings, every other outcome as info. files must not be null.
        /// </summary>
        private void Log64Outcome(ProjectProfile prof, ProjectSettings ps, Exit64 outcome, int? code, List<string> files, DateTime? launchUtc, string how)
        {
            var launched = launchUtc?.ToString("yyyy-MM-dd HH:mm:ss") ?? "?";
            var result = outcome == Exit64.Crash
                ? "вылет"
                : outcome == Exit64.Normal ? "нормальный выход" : "выход с ошибкой (не вылет)";
            var codeText = code.HasValue ? ", код " + Crash64.ExitCodeText(code.Value) : "";
            var filesText = files.Count > 0 ? ", " + string.Join(", ", files.Select(Path.GetFileName)) : "";
            var line = prof.Exe64 + " [" + prof.Id + "] (запуск " + launched + " UTC, " + how + "): "
                + result + codeText + filesText + string.Format("; вылетов подряд: {0}", ps.Crash64Streak);
            if (outcome == Exit64.Crash)
            {
                FileLogger.Warn(line);
                return;
            }
            FileLogger.Info(line);
        }

        /// <summary>
        /// For the selected project, a local notice appears as well; for another project, the tray
        /// title gets that project's name as a prefix. No tray message is sent while TrayNotify has
        /// no handler.
        /// </summary>
        private void Notify64Crash(ProjectProfile prof)
        {
            bool isCurrent = prof == _selectedProject;
            if (isCurrent)
                ShowLocalNotice("64-битный клиент завершился с ошибкой. Проверьте файлы игры в настройках.");
            var title = Loc.T("64-битный клиент завершился с ошибкой");
            if (!isCurrent)
                title = prof.Name + ": " + title;
            TrayNotify?.Invoke(title, Loc.T("Проверьте файлы игры в настройках."));
        }

        /// <summary>
        /// Runs on every Loc.Changed: re-translates stored texts by reassigning their source
        /// values, raises change notices for computed texts, and, when SiteActive, reloads live
        /// data, news, restart time and daily bonus without awaiting them.
        /// </summary>
        private void RefreshLanguage()
        {
            AccountChanged();
            StatusText = _statusRaw;
            MessageText = _messageRaw;
            LoadingStatusText = _loadingRaw;
            UpdateButtonText = _updateButtonRaw;
            GamePathDisplay = _gamePathRaw;
            RealmStatus = _realmRaw;
            LocalNoticeText = _localNoticeRaw;
            OnPropertyChanged(nameof(PauseButtonText));
            OnPropertyChanged(nameof(PlayButtonText));
            OnPropertyChanged(nameof(TrayOnlineText));
            OnPropertyChanged(nameof(ClientBadgeText));
            OnPropertyChanged(nameof(ClientBadgeTip));
            if (SiteActive)
            {
                LoadLiveAsync();
                LoadNewsAsync();
                LoadRestartAsync();
                LoadDailyBonusAsync();
                Tick();
            }
        }

        /// <summary>
        /// The setting is written only after the first load and never in preview. "auto" uses the
        /// detected language if one is cached, otherwise the Windows language.
        /// </summary>
        public void SetLanguage(string lang)
        {
            _settings.Language = lang;
            if (!_preview && _settingsLoaded)
            {
                try { _configService.SaveSettings(_settings); }
                catch (Exception ex) { FileLogger.Error("SaveSettings", ex); }
            }
            Loc.Set(lang == "auto"
                ? (string.IsNullOrEmpty(_settings.AutoLanguage) ? Loc.FromWindows() : _settings.AutoLanguage)
                : lang);
        }

        /// <summary>
        /// Страна и автоязык обновляются раз в <see cref="PlayerGeo.RefreshSeconds"/>: страна нужна
        /// прокси загрузки, автоязык — настройке «auto».
        /// </summary>
        private async Task DetectGeoAsync()
        {
            // Staleness is measured in Unix seconds; for a refresh interval of 600 s, a CountryAt
            // of 1000 becomes stale once now reaches 1600.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            bool countryStale = now - _settings.CountryAt >= PlayerGeo.RefreshSeconds;
            bool languageStale = now - _settings.AutoLanguageAt >= PlayerGeo.RefreshSeconds;
            if (!countryStale && !languageStale) return;
            var geo = await PlayerGeo.DetectAsync(false, true, 3000, _lifetimeCts.Token);
            // Results are dropped while the launcher is exiting or when detection found nothing.
            if (_exiting || !geo.Any) return;
            // An empty country keeps the old value and timestamp, so the country stays stale and
            // is detected again next time.
            if (geo.Country.Length > 0)
            {
                _settings.Country = geo.Country;
                _settings.CountryAt = now;
                DownloadProxy.SetPlayer(_settings.DownloadProxyMode, _settings.Country);
            }
            // The automatic language is recalculated only when it is stale, and it is applied at
            // once only if the user's setting is "auto".
            if (languageStale)
            {
                _settings.AutoLanguage = PlayerGeo.LanguageFor(geo.Country, geo.ServerCis, Loc.FromWindows());
                _settings.AutoLanguageAt = now;
                if (_settings.Language == "auto") Loc.Set(_settings.AutoLanguage);
            }
            FileLogger.Info("Страна игрока: " + (geo.Country.Length > 0 ? geo.Country + " (" + geo.CountrySource + ")" : "не определена"));
            SaveSettings();
        }

        /// <summary>
        /// Runs once per view model (preview only fills design data). Error-report providers are
        /// lambdas, so every report reads the current token and state. Settings are loaded before
        /// language and proxy are applied.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (_preview)
            {
                ApplyDesignPreview();
                return;
            }
            if (_initialized) return;
            _initialized = true;

            FileLogger.Initialize(_configService.DataDirectory);
            FileLogger.Info("=== Инициализация ZalraZo v" + ConfigService.LAUNCHER_VERSION + " ===");
            ErrorReporter.TokenProvider = () => _accountService?.Current?.AccessToken;
            ErrorReporter.ContextProvider = () => new ErrorReportContextSnapshot
            {
                ProjectId = _selectedProject?.Id,
                GameDirectory = _gameDirectory,
                ProxyMode = _settings?.DownloadProxyMode,
                Country = _settings?.Country,
                Language = Loc.Lang,
                LightMode = _settings?.LightMode ?? false
            };
            ErrorReporter.FlushPendingAsync();

            IsLoading = true;
            _settings = _configService.LoadSettings();
            // Applied before _settingsLoaded is set, so SetLanguage does not save the file again.
            SetLanguage(_settings.Language);
            DownloadProxy.SetPlayer(_settings.DownloadProxyMode, _settings.Country);
            _settingsLoaded = true;
            OnPropertyChanged(nameof(Settings));
            // Geo detection and account restore run in the background and are not awaited.
            _ = DetectGeoAsync();
            _ = RestoreAccountAsync();

            // ConsumeFirstLaunch is always called first; the last project is reopened only if this
            // is not a first launch and a settings file already existed, otherwise the home screen
            // is shown.
            var project = !Program.ConsumeFirstLaunch() && _configService.SettingsFileExisted
                ? ProjectRegistry.Find(_settings.SelectedProject)
                : null;
            FileLogger.Info("Старт: " + (project != null ? "проект " + project.Id : "главный экран Velletor"));

            // The switch generation is taken before starting; IsLoading is cleared only if no
            // other switch has begun meanwhile, so a newer switch keeps control of the loading
            // indicator.
            int gen = ++_switchGen;
            EnterProject(project);
            RaiseProjectChanged();
            if (project != null)
                await StartProjectAsync(gen, "Старт", false);
            else
                SetHomeState();
            if (gen == _switchGen)
                IsLoading = false;
        }

        /// <summary>
        /// Runs the full file check with true as the second argument, only when a project, its
        /// config and a game folder are all present.
        /// </summary>
        public async Task PostInitCheckAsync()
        {
            if (_preview) return;
            if (_selectedProject != null && _config != null && !string.IsNullOrEmpty(_gameDirectory))
                await CheckFilesAndDecideAsync(false, true);
        }

        /// <summary>
        /// A profile is replaced by the registry instance with the same id when one exists; a
        /// string other than "home" is looked up by id and may give null.
        /// </summary>
        private static ProjectProfile ResolveProject(object p)
        {
            if (p is ProjectProfile profile)
                return ProjectRegistry.Find(profile.Id) ?? profile;
            if (p is string id && !string.Equals(id, "home", StringComparison.OrdinalIgnoreCase))
                return ProjectRegistry.Find(id);
            return null;
        }

        /// <summary>
        /// Returns the first reason that blocks a project switch, checked in order download, file
        /// check, launch, busy; null means switching is allowed.
        /// </summary>
        private string SwitchBlockReason()
        {
            var name = _selectedProject?.Name ?? "";
            if (_downloadService.IsDownloading || DownloadService.IsEngineBusy)
                return Loc.F("Идёт загрузка клиента {0} — сменить проект можно после её окончания (или нажмите «Отмена»).", name);
            if (_isChecking)
                return Loc.F("Идёт проверка файлов {0} — дождитесь окончания или нажмите «Пропустить», затем смените проект.", name);
            if (_launching)
                return Loc.F("Идёт запуск {0} — подождите несколько секунд.", name);
            if (Busy)
                return Loc.F("{0}: идёт работа с файлами клиента — сменить проект можно после её окончания.", name);
            return null;
        }

        /// <summary>
        /// Exceptions thrown by ProjectChanged handlers are logged and not passed on.
        /// </summary>
        private void RaiseProjectChanged()
        {
            OnProjectChangedRemote();
            try { ProjectChanged?.Invoke(this, EventArgs.Empty); }
            catch (Exception ex) { FileLogger.Error("ProjectChanged", ex); }
        }

        /// <summary>
        /// Restores a project's ready or needs-update screen from the session cache without a new
        /// file check. The cache lookup also uses the folder, the executable and whether a
        /// resumable download exists; false means nothing was restored.
        /// </summary>
        private bool TryRestoreVerifiedProjectState(ProjectProfile target)
        {
            var snapshot = _projectCheckCache.TryGetFresh(target.Id, _gameDirectory, target.Exe64,
                DownloadService.HasResumableJob(_gameDirectory), null, null);
            if (snapshot == null) return false;

            _cachedManifest = snapshot.Manifest;
            _lastManifest = snapshot.Manifest;
            RememberRealmlist(snapshot.Manifest);
            // The pending updates are copied into a new list, so later changes to this list do not
            // touch the snapshot's list.
            _pendingUpdates = new List<string>(snapshot.PendingUpdates);
            SkipCheckVisibility = Visibility.Collapsed;
            SpeedVisibility = Visibility.Collapsed;
            DownloadControlsVisibility = Visibility.Collapsed;
            if (snapshot.ReadyToPlay)
            {
                UpdateUI(100, snapshot.StatusText, snapshot.MessageText);
                UpdateButtonVisibility = Visibility.Collapsed;
                PlayEnabled = true;
                PlayButtonVisibility = Visibility.Visible;
                // OnPlayReady can still turn the screen into the "check" state if writing the
                // server address fails.
                OnPlayReady();
            }
            else
            {
                UpdateUI(0, snapshot.StatusText, snapshot.MessageText);
                UpdateButtonText = snapshot.UpdateButtonText;
                UpdateButtonVisibility = Visibility.Visible;
                PlayEnabled = false;
                PlayButtonVisibility = Visibility.Collapsed;
            }
            FileLogger.Info(target.Id + ": состояние клиента восстановлено из кэша сессии (без повторной проверки)");
            // A remote catalog probe is started without being awaited, so a newer client version
            // can still be detected after the cached restore.
            ProbeRemoteCatalogAsync(true);
            return true;
        }
    }
}
