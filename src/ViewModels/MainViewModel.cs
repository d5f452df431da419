/*
 * Account sign-in, project-tab selection, design-preview switches, the launcher-update gate and
 * most bound display properties of the main window view model live here. Every account operation
 * waits on the shared _accountGate semaphore and cancels through _lifetimeCts. Change events from
 * the account service are sent back to the dispatcher captured in InitializeAccounts before any
 * property notification fires. Sign-in, restore and per-project preparation report their outcome
 * through MessageText instead of throwing, and only unexpected failures go to ErrorReporter. Many
 * text properties keep the untranslated value in a raw field and publish a Loc.T-translated copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PrineTo.Core;
using PrineTo.Models;
using PrineTo.Services;

namespace PrineTo.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>Адрес сайта проекта.</summary>
        public const string SiteUrl = "https://velletor.example";

        private readonly ValorApiService _apiService;
        private readonly DownloadService _downloadService;
        private readonly ConfigService _configService;
        private LauncherConfig _config;
        private ProjectProfile _selectedProject;
        private IManifestSource _manifestSource;
        /// <summary>
        /// Project-switch generation. PrepareVelletorGameAsync compares the value it captured with
        /// this field after awaiting, and drops its result when they differ.
        /// </summary>
        private int _switchGen;
        private CancellationTokenSource _projectCts;
        private readonly bool _preview;
        private CancellationTokenSource _checkCts;
        private volatile bool _isChecking;
        private FileManifestResponse _cachedManifest;
        private bool _maintenance;
        /// <summary>
        /// Set by StopDownloadForExitAsync and cleared by CancelExit. Async continuations check it
        /// before writing MessageText or the avatar, and it is volatile because those checks can
        /// run off the UI thread.
        /// </summary>
        private volatile bool _exiting;
        /// <summary>
        /// Read by CanApplyLauncherUpdate, which refuses to apply an update while the settings
        /// dialog is open.
        /// </summary>
        internal volatile bool IsSettingsDialogOpen;
        private HomeLiveResponse _live;
        private long _restartAt;
        private int _progressValue;
        private bool _playEnabled;
        private bool _isPaused;
        private bool _playUnchecked;
        private bool _busy;
        private bool _bossAlive;
        private ImageSource _bonusImage;
        private ImageSource _firstKillIcon;
        private bool _client64Disabled;
        private SystemInfo _osInfo;
        private FileManifestResponse _lastManifest;
        private bool _isLoading;
        private DispatcherTimer _pingTimer;
        private DispatcherTimer _liveTimer;
        private DispatcherTimer _newsTimer;
        private DispatcherTimer _clockTimer;
        private DispatcherTimer _catalogPollTimer;
        private int _slowTick;
        private bool _initialized;
        private bool _settingsLoaded;
        private volatile bool _isProbingCatalog;
        private bool _checkSkippedByUser;
        private string _deferredCatalogSha;
        private bool _retryCheckOnUpdate;
        private InstallEstimate _installEstimate;
        private bool _launching;
        private PrineTo.Services.DownloadProgressEventArgs _lastProgress;
        private bool _remoteAttached;
        private DispatcherTimer _remoteTimer;
        private DispatcherTimer _serverStatusTimer;
        private int _serverStatusGen;
        private bool? _liveOnline;
        private int? _livePlayers;
        private bool _maintenanceActive;
        private DispatcherTimer _testerTimer;
        private bool _testerRefreshing;

        // ---------- Аккаунт ----------
        private VelletorAccountService _accountService;
        /// <summary>
        /// Captured in InitializeAccounts. AccountChanged and the login-prompt callback post their
        /// UI work to it.
        /// </summary>
        private Dispatcher _accountDispatcher;
        /// <summary>
        /// Exists only while EnsureVelletorAccountAsync runs, linked to _lifetimeCts.
        /// AccountCommand cancels it, and the finally block disposes it and sets it back to null.
        /// </summary>
        private CancellationTokenSource _accountLoginCts;
        /// <summary>
        /// True for the whole of an interactive sign-in attempt. It turns the account button into a
        /// cancel button and disables sign-out.
        /// </summary>
        private bool _accountBusy;
        /// <summary>
        /// Together with _avatarVersion, this is the key of the avatar currently shown or loading.
        /// It is 0 when no one is signed in.
        /// </summary>
        private long _avatarAccountId;
        public RelayCommand AccountCommand { get; private set; }
        public AsyncRelayCommand LogoutAccountCommand { get; private set; }
        public BitmapSource AccountAvatar { get; private set; }
        /// <summary>
        /// False whenever the service was never created, as in design preview, so every
        /// account-dependent property falls back to the signed-out state.
        /// </summary>
        public bool AccountSignedIn { get { return _accountService != null && _accountService.HasValidSession; } }
        public string AccountLabel
        {
            // Busy wins over signed-in. A signed-in session whose Name is null still shows the
            // sign-in label.
            get
            {
                if (_accountBusy) return Loc.En ? "Cancel" : "Отмена";
                var session = AccountSignedIn ? _accountService.Current : null;
                string name = session == null ? null : session.Name;
                return name == null ? (Loc.En ? "Sign in" : "Войти") : name;
            }
        }
        public string AccountTip
        {
            get
            {
                if (_accountBusy)
                    return Loc.En
                        ? "Cancel Velletor sign in"
                        : "Отменить вход в Velletor";

                // Current is read only when AccountSignedIn is true, so an expired session shows
                // the sign-in tip.
                var session = AccountSignedIn ? _accountService.Current : null;
                return session == null
                    ? (Loc.En
                        ? "Sign in with Velletor"
                        : "Войти через Velletor")
                    : (Loc.En
                        ? "Velletor account: "
                        : "Аккаунт Velletor: ") + session.Name;
            }
        }
        public string AccountLogoutLabel { get { return Loc.En ? "Sign out" : "Выйти"; } }
        public string AccountLogoutTip { get { return Loc.En ? "Sign out of the launcher" : "Выйти из аккаунта в лаунчере"; } }

        /// <summary>
        /// Must run on the UI thread, because the dispatcher it captures is where every later
        /// account notification is marshalled.
        /// </summary>
        private void InitializeAccounts()
        {
            _accountDispatcher = Dispatcher.CurrentDispatcher;
            // One button, three roles: cancel a running sign-in, open the account page when signed
            // in, or start a sign-in otherwise. The sign-in task is discarded because
            // EnsureVelletorAccountAsync catches and reports its own failures.
            AccountCommand = new RelayCommand(delegate(object a)
            {
                if (_accountBusy) { if (_accountLoginCts != null) _accountLoginCts.Cancel(); }
                else if (AccountSignedIn) OpenUrl("https://velletor.example/" + Loc.Lang + "/account");
                else _ = SignInAccountAsync();
            });
            // Sign-out is offered only with a valid session and no sign-in in progress.
            // AccountChanged re-runs this check through InvalidateRequerySuggested.
            LogoutAccountCommand = new AsyncRelayCommand(
                SignOutAccountAsync,
                delegate { return AccountSignedIn && !_accountBusy; });
            // In preview the service stays null, so AccountSignedIn is false and
            // EnsureVelletorAccountAsync returns false without prompting.
            if (!_preview)
            {
                // The session store is rooted in the launcher data directory and keyed by the same
                // origin the service talks to.
                _accountService = new VelletorAccountService(
                    VelletorAccountService.PublicOrigin,
                    new ProtectedLauncherSessionStore(
                        _configService.DataDirectory,
                        VelletorAccountService.PublicOrigin));
                _accountService.Changed += AccountChanged;
            }
            // Called on both paths, including design preview.
            InitializeTesterAccess();
        }

        /// <summary>
        /// Not async, so the missing-service case throws at the call itself instead of inside the
        /// returned task. The caller's download then stops with this sign-in message.
        /// </summary>
        private Task<Uri> AuthorizeArenaDownloadAsync(Uri url, CancellationToken ct)
        {
            if (_accountService == null)
                throw new VelletorLoginException(
                    "Перед загрузкой Arena Copium войдите в Velletor.");
            return _accountService.AuthorizeArenaDownloadAsync(url, ct);
        }

        private void AccountChanged()
        {
            // Skips notifications during exit or dispatcher shutdown, where posting would either
            // be pointless or fail.
            if (_exiting || _accountDispatcher.HasShutdownStarted) return;
            if (!_accountDispatcher.CheckAccess())
            {
                // Re-posts itself so the property notifications below are raised on the UI thread,
                // whichever thread the service's Changed event came from.
                _accountDispatcher.BeginInvoke(new Action(AccountChanged));
                return;
            }

            OnPropertyChanged("AccountLabel");
            OnPropertyChanged("AccountTip");
            OnPropertyChanged("AccountSignedIn");
            OnPropertyChanged("AccountLogoutLabel");
            OnPropertyChanged("AccountLogoutTip");
            RefreshAccountAvatar();
            OnPropertyChanged("ArenaActionsAllowed");
            OnPropertyChanged("ArenaPlayBlockReason");
            OnPropertyChanged("PlayButtonVisibility");
            OnPropertyChanged("UpdateButtonVisibility");
            // Forces WPF to re-query CanExecute, so LogoutAccountCommand and other commands follow
            // the new sign-in state.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Reloads the avatar only when the (account id, avatar version) key changes. Signing out
        /// turns the key into (0, ""), so a second sign-out notification does nothing.
        /// </summary>
        private void RefreshAccountAvatar()
        {
            var session = _accountService == null ? null : _accountService.Current;
            long accountId = session == null ? 0 : session.AccountId;
            string version = session == null ? "" : session.AvatarVersion ?? "";
            if (accountId == _avatarAccountId && version == _avatarVersion) return;
            _avatarAccountId = accountId;
            _avatarVersion = version;
            // Clears the old picture before the new one loads, so a different account never
            // briefly shows the previous user's avatar.
            AccountAvatar = null;
            OnPropertyChanged("AccountAvatar");
            // An empty version means there is nothing to fetch, and the avatar stays null.
            if (session != null && version.Length != 0)
            {
                // Fire-and-forget. The load handles its expected failures itself and checks the
                // key again before it publishes anything.
                _ = LoadAccountAvatarAsync(session, version);
            }
        }

        private async Task LoadAccountAvatarAsync(
            LauncherAccountSession session,
            string version)
        {
            try
            {
                var bytes = await _accountService.GetAvatarAsync(
                    session,
                    version,
                    _lifetimeCts.Token);
                // The key may have changed while the download was in flight. A result for an older
                // account or version is thrown away instead of overwriting a newer one.
                if (bytes == null || _exiting
                    || _avatarAccountId != session.AccountId
                    || _avatarVersion != version)
                {
                    return;
                }

                using (var stream = new MemoryStream(bytes))
                {
                    // OnLoad decodes the whole image before the MemoryStream is disposed. Freeze
                    // makes the bitmap immutable, so it can be bound from any thread.
                    var frame = BitmapFrame.Create(
                        stream,
                        BitmapCreateOptions.None,
                        BitmapCacheOption.OnLoad);
                    frame.Freeze();
                    AccountAvatar = frame;
                }
                OnPropertyChanged("AccountAvatar");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (
                ex is IOException || ex is NotSupportedException ||
                ex is FormatException || ex is HttpRequestException ||
                ex is VelletorLoginException || ex is ObjectDisposedException)
            {
                FileLogger.Info(
                    "Аватар Velletor недоступен: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Silent restore of a stored session, serialized with the other account operations through
        /// _accountGate. Cancellation while waiting returns before the gate is taken, so there is
        /// nothing to release.
        /// </summary>
        public async Task RestoreAccountAsync()
        {
            if (_preview || _accountService == null) return;
            try { await _accountGate.WaitAsync(_lifetimeCts.Token); }
            catch (OperationCanceledException) { return; }
            try { await _accountService.RestoreAsync(_lifetimeCts.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                FileLogger.Error("Восстановление сессии Velletor", ex);
                // A restore failure is not fatal. It only prompts the user to sign in before
                // playing.
                if (!_exiting) MessageText = Loc.En
                    ? "Sign in to Velletor before playing."
                    : "Перед запуском войдите через Velletor.";
            }
            finally { _accountGate.Release(); }
        }

        /// <summary>
        /// Discards the boolean result. Feedback reaches the user through MessageText and the
        /// refreshed account properties.
        /// </summary>
        private async Task SignInAccountAsync()
        {
            await EnsureVelletorAccountAsync();
        }

        /// <summary>
        /// Returns true when a session is already valid, can be restored, or an interactive login
        /// completes. It returns false in preview, on exit, on cancellation and on any failure,
        /// after setting MessageText for the user.
        /// </summary>
        private async Task<bool> EnsureVelletorAccountAsync()
        {
            if (_preview || _accountService == null || _exiting) return false;
            try { await _accountGate.WaitAsync(_lifetimeCts.Token); }
            catch (OperationCanceledException) { return false; }
            // Linked so that both the account button and application shutdown can abort the login.
            _accountLoginCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
            // Busy is set and published before the first await, so the button shows the cancel
            // label for the whole attempt.
            _accountBusy = true;
            AccountChanged();
            try
            {
                // Cheapest path first: an in-memory valid session, then the stored session, and
                // only then the interactive device login.
                bool active = _accountService.HasValidSession;
                if (!active) active = await _accountService.RestoreAsync(_accountLoginCts.Token);
                if (active) return true;
                string lang = Loc.Lang;
                // The prompt callback may run off the UI thread, so the code message is posted to
                // the dispatcher. The verification page is opened straight away in the default
                // browser through the shell.
                await _accountService.LoginAsync(delegate(LauncherLoginPrompt prompt)
                {
                    _accountDispatcher.BeginInvoke(new Action(delegate
                    {
                        if (!_exiting) MessageText = (Loc.En
                            ? "Confirm Velletor sign in. Code: "
                            : "Подтвердите вход на сайте Velletor. Код: ") + prompt.UserCode;
                    }));
                    Process.Start(new ProcessStartInfo(
                        prompt.VerificationUri.AbsoluteUri) { UseShellExecute = true });
                }, lang, _accountLoginCts.Token);
                // Reached only after LoginAsync returns without throwing, and Current is then
                // expected to hold the new session.
                MessageText = (Loc.En
                    ? "Velletor account: "
                    : "Аккаунт Velletor: ") + _accountService.Current.Name;
                return true;
            }
            catch (OperationCanceledException)
            {
                if (!_exiting) MessageText = Loc.En ? "Sign in cancelled." : "Вход отменён.";
            }
            catch (VelletorLoginException ex)
            {
                // The expected outcomes are recognised by substrings of the message: an expired
                // confirmation window and not being among the approved testers. Any other wording
                // is reported. The message itself is still shown to the user either way.
                FileLogger.Warn("Вход Velletor: " + ex.Message);
                // Отказ/нет прав — ожидаемый исход, отчёт не отправляем.
                if (!ex.Message.Contains("Срок подтверждения истёк")
                    && !ex.Message.Contains("одобренных тестеров"))
                    ErrorReporter.Report(
                        "auth_failed",
                        "Ошибка входа Velletor: " + ex.Message,
                        _selectedProject?.Id);
                if (!_exiting) MessageText = ex.Message;
            }
            catch (Exception ex)
            {
                FileLogger.Error("Вход Velletor", ex);
                ErrorReporter.Report(
                    "auth_failed",
                    "Сбой входа Velletor: " + ex.GetType().Name,
                    _selectedProject?.Id, exception: ex);
                if (!_exiting) MessageText = Loc.En
                    ? "Velletor sign in is unavailable. Try again."
                    : "Вход через Velletor недоступен. Повторите попытку.";
            }
            finally
            {
                // Order matters. The busy flag is cleared and the token source disposed and nulled
                // before the UI is notified, so AccountCommand never cancels a disposed source.
                // The gate is released last, so the next waiter starts from a clean state.
                _accountBusy = false;
                _accountLoginCts.Dispose();
                _accountLoginCts = null;
                AccountChanged();
                _accountGate.Release();
            }
            return false;
        }

        /// <summary>
        /// The gate is released in the inner finally before any catch runs. A failure other than
        /// cancellation tells the user that only the local session was reset.
        /// </summary>
        private async Task SignOutAccountAsync()
        {
            if (_accountService == null) return;
            try
            {
                await _accountGate.WaitAsync(_lifetimeCts.Token);
                try { await _accountService.LogoutAsync(_lifetimeCts.Token); }
                finally { _accountGate.Release(); }
            }
            catch (OperationCanceledException) { }
            catch (Exception) { if (!_exiting) MessageText = Loc.En
                ? "Signed out locally. Revoke other sessions in your Velletor account."
                : "Вход на устройстве сброшен. Другие сессии можно отозвать в кабинете Velletor."; }
        }

        /// <summary>
        /// Ensures a signed-in account, then asks the service to prepare the given project and
        /// shows the returned login. The result counts only if, after the await, the launcher is
        /// not exiting and the generation, selected project and game directory still match the
        /// captured values. For example, switching tabs during the request makes it return false
        /// without a message.
        /// </summary>
        private async Task<bool> PrepareVelletorGameAsync(
            string project, string directory, int generation)
        {
            if (!await EnsureVelletorAccountAsync()) return false;
            try
            {
                string login = await _accountService.PrepareProjectAsync(project, _lifetimeCts.Token);
                if (_exiting || generation != _switchGen
                    || _selectedProject?.Id != project
                    || _gameDirectory != directory)
                    return false;
                // Shows the login the server returned for this project. The password is the
                // Velletor one, not a separate game password.
                MessageText = (Loc.En
                    ? "Use your Velletor password. Login: "
                    : "Используйте пароль Velletor. Логин: ") + login;
                return true;
            }
            catch (OperationCanceledException) { }
            catch (VelletorLoginException ex)
            {
                FileLogger.Warn("Подготовка аккаунта (" + project + "): " + ex.Message);
                // Нет доступа к проекту — ожидаемый исход, отчёт не отправляем.
                if (!ex.Message.Contains("одобренных тестеров")
                    && !ex.Message.Contains("Войдите в аккаунт"))
                    ErrorReporter.Report(
                        "auth_failed",
                        "Ошибка подготовки аккаунта (" + project + "): " + ex.Message,
                        project);
                if (!_exiting) MessageText = ex.Message;
            }
            catch (Exception ex)
            {
                FileLogger.Error("Подготовка аккаунта (" + project + ")", ex);
                ErrorReporter.Report(
                    "auth_failed",
                    "Сбой подготовки аккаунта (" + project + "): " + ex.GetType().Name,
                    project, exception: ex);
                if (!_exiting) MessageText = Loc.En
                    ? "Cannot prepare the game account. Try again."
                    : "Не удалось подготовить игровой аккаунт. Повторите попытку.";
            }
            return false;
        }

        // ---------- Проекты (вкладки слева) ----------

        /// <summary>Выбранный в левом списке проект; null = главная (сводка).</summary>
        public ProjectProfile SelectedProject
        {
            get { return _selectedProject; }
            set
            {
                // Сравнение по ссылке: вкладки — записи одного реестра, анти-цикл достаточен.
                if (!ReferenceEquals(value, _selectedProject)) SwitchProjectAsync(value);
            }
        }

        /// <summary>Главная (сводка): проект не выбран.</summary>
        public bool IsHome { get { return _selectedProject == null; } }
        /// <summary>Id активной записи списка («» — на главной).</summary>
        public string SelectedProjectId { get { return _selectedProject?.Id ?? ""; } }

        public event EventHandler ProjectChanged;

        public ICommand SelectProjectCommand { get; }
        public ICommand GoHomeCommand { get; }
        /// <summary>Ручной выбор папки игры.</summary>
        public ICommand BrowseFolderCommand { get; }
        /// <summary>Открыть текущую папку проекта в Проводнике.</summary>
        public ICommand OpenFolderCommand { get; }
        /// <summary>Настройки выбранного проекта.</summary>
        public ProjectSettings ProjectSettings
        {
            get { return _proj; }
        }

        /// <summary>
        /// On the home view the caption is the bare title, otherwise the title followed by a dash
        /// and the project name.
        /// </summary>
        private string Caption
        {
            get { return _selectedProject == null ? "Velletor" : "Velletor — " + _selectedProject.Name; }
        }

        // ---------- API сайта проекта ----------
        private bool SiteActive
        {
            get { return !_preview && _selectedProject != null && _selectedProject.UsesValorSiteApi; }
        }

        // ---------- Дизайн-превью ----------
        public static bool DesignPreview { get; private set; }
        public static string DesignPreviewProject { get; private set; }
        /// <summary>
        /// Static configuration applied before any view model is built. An unknown project id
        /// becomes null. A blank state becomes "play", and other states are trimmed and
        /// lower-cased, so "  Update " turns into "update". File logging is switched off.
        /// </summary>
        public static void ConfigureDesignPreview(string projectId, string state)
        {
            DesignPreview = true;
            DesignPreviewProject = ProjectRegistry.Find(projectId)?.Id;
            DesignPreviewState = string.IsNullOrWhiteSpace(state) ? "play" : state.Trim().ToLowerInvariant();
            FileLogger.Disabled = true;
        }
        /// <summary>
        /// Returns this instance's _preview flag, not the static DesignPreview property.
        /// </summary>
        public bool IsDesignPreview { get { return _preview; } }
        public bool IsDownloading { get { return _downloadService.IsDownloading; } }
        /// <summary>
        /// Allows a launcher update only when nothing is active and no project folder overlaps the
        /// launcher's parent directory or has the project's game running in it. For example, a
        /// BaseDirectory of C:\L\app\ is trimmed to C:\L\app, so the launcher directory is C:\L,
        /// and a game path of C:\L\game blocks the update because it lies inside it.
        /// </summary>
        internal bool CanApplyLauncherUpdate()
        {
            if (_exiting || _launching || _isChecking || IsDownloading || Busy
                || _accountBusy || IsSettingsDialogOpen)
                return false;
            string launcherDirectory = Directory.GetParent(
                    AppDomain.CurrentDomain.BaseDirectory
                        .TrimEnd(Path.DirectorySeparatorChar)).FullName;
            foreach (var entry in _settings.Projects)
            {
                ProjectSettings project = entry.Value;
                string[] processNames = ProjectRegistry.Find(entry.Key)
                    ?.ProcessNames ?? Array.Empty<string>();
                // A null OwnedFolders counts as empty. The configured GamePath is always checked
                // as well, and blank entries are skipped below.
                var directories = (project.OwnedFolders
                    ?? new List<string>()).Concat(new[] { project.GamePath });
                foreach (string directory in directories)
                {
                    if (string.IsNullOrWhiteSpace(directory)) continue;
                    // Full path without a trailing separator, so "C:\G\" and "C:\G" compare equal,
                    // case-insensitively.
                    string normalized = Path.GetFullPath(directory)
                        .TrimEnd(Path.DirectorySeparatorChar);
                    // Overlap is checked in both directions, because either folder may contain the
                    // other.
                    if (string.Equals(normalized, launcherDirectory,
                            StringComparison.OrdinalIgnoreCase)
                        || GameClient.IsInsideDirectory(
                            launcherDirectory, normalized)
                        || GameClient.IsInsideDirectory(
                            normalized, launcherDirectory)
                        || GameClient.IsProjectGameRunning(
                            processNames, normalized))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Sets _exiting before stopping the download, so continuations that finish during the stop
        /// no longer touch the UI. It passes 2500 to the download service's exit stop.
        /// </summary>
        public Task StopDownloadForExitAsync()
        {
            _exiting = true;
            return _downloadService.StopForExitAsync(2500);
        }

        /// <summary>
        /// Only clears the flag so UI updates resume. A download that was stopped for exit is not
        /// restarted here.
        /// </summary>
        public void CancelExit()
        {
            _exiting = false;
        }

        // ---------- Трей ----------
        public event Action<string, string> TrayNotify;
        /// <summary>Клиент запущен; параметр — настройка AfterLaunch: «tray», «close» или «none».</summary>
        public event Action<string> GameLaunched;

        /// <summary>Запрос открыть настройки.</summary>
        public event Action SettingsRequested;

        // ---------- Привязанные свойства ----------

        public int ProgressValue { get { return _progressValue; } set { SetProperty(ref _progressValue, value, "ProgressValue"); } }
        public string ProgressPercent { get { return _progressPercent; } set { SetProperty(ref _progressPercent, value, "ProgressPercent"); } }

        public string StatusText
        {
            get { return _statusText; }
            // The raw value is kept before translation. SetProperty compares the translated text,
            // so a change notification fires only when the displayed string differs.
            set { _statusRaw = value; SetProperty(ref _statusText, Loc.T(value), "StatusText"); }
        }
        public string MessageText
        {
            get { return _messageText; }
            set { _messageRaw = value; SetProperty(ref _messageText, Loc.T(value), "MessageText"); }
        }
        public string LoadingStatusText { get { return _loadingStatusText; } set { _loadingRaw = value; SetProperty(ref _loadingStatusText, Loc.T(value), "LoadingStatusText"); } }

        public string VersionText { get { return "v" + ConfigService.LAUNCHER_VERSION; } }
        public string SpeedText { get { return _speedText; } set { SetProperty(ref _speedText, value, "SpeedText"); } }
        public string EtaText { get { return _etaText; } set { SetProperty(ref _etaText, value, "EtaText"); } }
        public Visibility SpeedVisibility { get { return _speedVisibility; } set { SetProperty(ref _speedVisibility, value, "SpeedVisibility"); } }

        // На время обслуживания «Играть» недоступна.
        public bool PlayEnabled
        {
            // Maintenance overrides the stored flag. The setter refreshes commands only when the
            // stored value actually changes.
            get { return _playEnabled && !MaintenanceActive; }
            set { if (SetProperty(ref _playEnabled, value, "PlayEnabled")) CommandManager.InvalidateRequerySuggested(); }
        }
        public Visibility PlayButtonVisibility
        {
            // When ArenaActionsAllowed is false the button is collapsed whatever value was stored.
            // AccountChanged raises this property, so sign-in changes show or hide it.
            get { return ArenaActionsAllowed
                ? _playButtonVisibility : Visibility.Collapsed; }
            set { SetProperty(ref _playButtonVisibility, value, "PlayButtonVisibility"); }
        }
        public Visibility DownloadControlsVisibility { get { return _downloadControlsVisibility; } set { SetProperty(ref _downloadControlsVisibility, value, "DownloadControlsVisibility"); } }
        public Visibility UpdateButtonVisibility
        {
            get { return ArenaActionsAllowed
                ? _updateButtonVisibility : Visibility.Collapsed; }
            set { SetProperty(ref _updateButtonVisibility, value, "UpdateButtonVisibility"); }
        }
        public string UpdateButtonText { get { return _updateButtonText; } set { _updateButtonRaw = value; SetProperty(ref _updateButtonText, Loc.T(value), "UpdateButtonText"); } }
        /// <summary>
        /// The pause label follows the flag, so its notification is raised only on a real change.
        /// </summary>
        public bool IsPaused { get { return _isPaused; } set { if (SetProperty(ref _isPaused, value, "IsPaused")) OnPropertyChanged("PauseButtonText"); } }
        public string PauseButtonText { get { return Loc.T(_isPaused ? "Продолжить" : "Пауза"); } }
        // ---------- Кнопка «ИГРАТЬ» ----------
        public string PlayButtonText { get { return Loc.T(_playUnchecked ? "ИГРАТЬ БЕЗ ПРОВЕРКИ" : "ИГРАТЬ"); } }

        /// <summary>
        /// Notifies only on a real change, since PlayButtonText is computed from this flag.
        /// </summary>
        private void SetPlayUnchecked(bool on)
        {
            if (_playUnchecked == on) return;
            _playUnchecked = on;
            OnPropertyChanged("PlayButtonText");
        }

        public Visibility SkipCheckVisibility { get { return _skipCheckVisibility; } set { SetProperty(ref _skipCheckVisibility, value, "SkipCheckVisibility"); } }

        public string CurrentFileName { get { return _currentFileName; } set { SetProperty(ref _currentFileName, value, "CurrentFileName"); } }
        public string GamePathDisplay { get { return _gamePathDisplay; } set { _gamePathRaw = value; SetProperty(ref _gamePathDisplay, Loc.T(value), "GamePathDisplay"); } }

        public bool Busy
        {
            get { return _busy; }
            // NotBusy is computed from the same field, so it is raised together with Busy, and
            // commands are re-queried.
            set { if (SetProperty(ref _busy, value, "Busy")) { OnPropertyChanged("NotBusy"); CommandManager.InvalidateRequerySuggested(); } }
        }
        public bool NotBusy { get { return !_busy; } }

        // ---------- Блок онлайна и боссов ----------

        public string NotificationText { get { return _notificationText; } set { SetProperty(ref _notificationText, value, "NotificationText"); } }
        public Visibility NotificationVisibility
        {
            get { return _notificationVisibility; }
            set
            {
                // ServerNoticeVisibility depends on this value, so its notification is chained
                // here.
                if (SetProperty(ref _notificationVisibility, value, "NotificationVisibility"))
                    OnPropertyChanged("ServerNoticeVisibility");
            }
        }
        /// <summary>Серверное уведомление показывается, только если
        /// не показано локальное.</summary>
        public Visibility ServerNoticeVisibility
        {
            get
            {
                // Visible only when a notification is visible and the local notice is not, so the
                // two never show at the same time.
                return NotificationVisibility == Visibility.Visible
                    && _localNoticeVisibility != Visibility.Visible
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public string OnlineBig { get { return _onlineBig; } set { SetProperty(ref _onlineBig, value, "OnlineBig"); } }
        public string OnlineWord { get { return _onlineWord; } set { SetProperty(ref _onlineWord, value, "OnlineWord"); } }
        public string OnlineAlliance { get { return _onlineAlliance; } set { SetProperty(ref _onlineAlliance, value, "OnlineAlliance"); } }
        public string OnlineHorde { get { return _onlineHorde; } set { SetProperty(ref _onlineHorde, value, "OnlineHorde"); } }
        public string OnlineBots { get { return _onlineBots; } set { SetProperty(ref _onlineBots, value, "OnlineBots"); } }
        /// <summary>Пропорции колонок Альянса и Орды.</summary>
        public GridLength AllianceStar { get { return _allianceStar; } set { SetProperty(ref _allianceStar, value, "AllianceStar"); } }
        public GridLength HordeStar { get { return _hordeStar; } set { SetProperty(ref _hordeStar, value, "HordeStar"); } }
        public string RealmStatus { get { return _realmStatus; } set { _realmRaw = value; SetProperty(ref _realmStatus, Loc.T(value), "RealmStatus"); } }
        public bool RealmOnline { get { return _realmOnline; } set { SetProperty(ref _realmOnline, value, "RealmOnline"); } }
        /// <summary>Пинг до игрового сервера.</summary>
        public string PingText { get { return _pingText; } set { SetProperty(ref _pingText, value, "PingText"); } }
        public Brush PingBrush { get { return _pingBrush; } set { SetProperty(ref _pingBrush, value, "PingBrush"); } }

        public string BossName { get { return _bossName; } set { SetProperty(ref _bossName, value, "BossName"); } }
        public string BossStatus { get { return _bossStatus; } set { SetProperty(ref _bossStatus, value, "BossStatus"); } }
        public bool BossAlive { get { return _bossAlive; } set { SetProperty(ref _bossAlive, value, "BossAlive"); } }

        public string BonusTitle { get { return _bonusTitle; } set { SetProperty(ref _bonusTitle, value, "BonusTitle"); } }
        public string BonusDay { get { return _bonusDay; } set { SetProperty(ref _bonusDay, value, "BonusDay"); } }
        public string BonusDesc { get { return _bonusDesc; } set { SetProperty(ref _bonusDesc, value, "BonusDesc"); } }
        public ImageSource BonusImage { get { return _bonusImage; } set { SetProperty(ref _bonusImage, value, "BonusImage"); } }

        public string RestartText { get { return _restartText; } set { SetProperty(ref _restartText, value, "RestartText"); } }

        public string FirstKillTitle { get { return _firstKillTitle; } set { SetProperty(ref _firstKillTitle, value, "FirstKillTitle"); } }
        public string FirstKillSub { get { return _firstKillSub; } set { SetProperty(ref _firstKillSub, value, "FirstKillSub"); } }
        public ImageSource FirstKillIcon { get { return _firstKillIcon; } set { SetProperty(ref _firstKillIcon, value, "FirstKillIcon"); } }
        public Visibility FirstKillVisibility { get { return _firstKillVisibility; } set { SetProperty(ref _firstKillVisibility, value, "FirstKillVisibility"); } }

        // ---------- Подсказки трея ----------

        public string TrayOnlineText
        {
            get
            {
                // При провале онлайн-запроса показ «0/0/0» тождественен подлинному нулю — честная метка недоступности.
                if (_live?.Online == null) return Loc.T("Онлайн: …");
                // For example, totals of 120, 70 and 50 format as "Онлайн: 120 (А 70 · О 50)"
                // before translation.
                return Loc.F("Онлайн: {0} (А {1} · О {2})", _live.Online.Total, _live.Online.Alliance, _live.Online.Horde);
            }
        }
        /// <summary>
        /// Built from the already displayed boss name and status, so it shows whatever the main
        /// block currently shows.
        /// </summary>
        public string TrayBossText { get { return BossName + ": " + BossStatus; } }

        // ---------- Настройки ----------

        public LauncherSettings Settings { get { return _settings; } }

        /// <summary>Папка клиента выбранного проекта.</summary>
        public string GameDirectory { get { return _gameDirectory; } }
        /// <summary>Каталог данных лаунчера.</summary>
        public string DataDirectory { get { return _configService.DataDirectory; } }

        /// <summary>
        /// Lazily caches SystemInfo.Current on first use.
        /// </summary>
        private SystemInfo OsInfo { get { return _osInfo ?? (_osInfo = SystemInfo.Current); } }

        /// <summary>
        /// Both badge strings are empty on the home view. With a project selected, the tip names
        /// that project's Exe64.
        /// </summary>
        public string ClientBadgeText { get { return _selectedProject != null ? Loc.T("64 бит") : ""; } }
        public string ClientBadgeTip { get { return _selectedProject != null ? Loc.F("«Играть» запустит {0}.", _selectedProject.Exe64) : ""; } }

        private void RaiseClientChanged()
        {
            OnPropertyChanged("ClientBadgeText");
            OnPropertyChanged("ClientBadgeTip");
        }

        /// <summary>Stores the server's 64-bit client flag.</summary>
        private void ApplyClient64Flag(LauncherConfigResponse cfg)
        {
            // A missing config counts as enabled. The state is stored and logged only when it
            // differs from the current value, so repeated responses do not fill the log.
            bool disabled = cfg != null && cfg.IsClient64Disabled();
            if (disabled == _client64Disabled) return;
            _client64Disabled = disabled;
            FileLogger.Info("Сервер: 64-битный клиент " + (disabled ? "отключён" : "доступен"));
        }
    }
}
