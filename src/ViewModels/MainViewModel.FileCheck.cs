/*
 * Drives the launcher's main screen for the selected project: it applies user settings, loads the
 * project's configuration, verifies game files against a manifest and decides whether to offer
 * install, update, repair or play. CheckFilesAndDecideAsync is the hub. It fetches a manifest,
 * hashes local files on a worker thread and removes extra files. It then sets the status line,
 * buttons and a per-project snapshot in _projectCheckCache, and may hand off to OnUpdateAsync to
 * resume a download. Async steps capture _switchGen and compare it after each await, so results
 * that belong to a project switched away are dropped. ApplyDesignPreview skips all of this and
 * paints fixed screens when _preview is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Threading;
using PrineTo.Core;
using PrineTo.Models;
using PrineTo.Services;

namespace PrineTo.ViewModels
{
    public partial class MainViewModel : PrineTo.Core.ViewModelBase, IDisposable
    {
        /// <summary>
        /// Acts only in preview mode. It resets project state, selects the profile and fills the UI
        /// with fixed values for the requested state, with no network or disk access. A null
        /// profile ends on the home screen. A null or unrecognised state string falls to the
        /// ready-to-play layout.
        /// </summary>
        private void ApplyDesignPreview(ProjectProfile p, string state)
        {
            if (!_preview) return;
            ResetProjectState();
            _selectedProject = p;
            if (p != null) GameClient.Profile = p;
            _proj = new ProjectSettings();
            // The folder is built from a fixed drive path and the profile's default folder name.
            // It is used only for display, and is empty when there is no profile.
            _gameDirectory = p != null ? @"C:\Games\" + p.DefaultFolderName : "";
            // The backing fields were assigned directly, bypassing the property setters, so each
            // dependent property is announced by hand.
            OnPropertyChanged(nameof(SelectedProject));
            OnPropertyChanged(nameof(IsHome));
            OnPropertyChanged(nameof(SelectedProjectId));
            OnPropertyChanged(nameof(ProjectSettings));
            UpdateGamePathDisplay();
            RaiseProjectChanged();
            // Loading is cleared so the painted state is not hidden behind the loading view.
            IsLoading = false;
            if (p == null)
            {
                SetHomeState();
                return;
            }
            // The state is trimmed and lower-cased before matching, so " Check " selects the
            // "check" case.
            switch ((state ?? "").Trim().ToLowerInvariant())
            {
                case "download":
                    Busy = true;
                    UpdateUI(37, "СКАЧИВАНИЕ", "1,52 ГБ / 4,10 ГБ  (файлов: 12/49)");
                    SpeedText = Loc.En ? "12.4 MB/s" : "12,4 МБ/с";
                    EtaText = Loc.En ? "≈ 6 min" : "≈ 6 мин";
                    SpeedVisibility = Visibility.Visible;
                    DownloadControlsVisibility = Visibility.Visible;
                    CurrentFileName = "Data/ruRU/patch-ruRU-C.MPQ";
                    break;
                case "install":
                    // The arena profile shows a different download size than every other profile.
                    UpdateUI(0, "УСТАНОВКА", Loc.F("Скачаем {0}",
                        p.Id == "arena" ? DownloadService.FormatSize(23085449216L) : DownloadService.FormatSize(50573639680L))
                        + " · " + Loc.F("на диске {0} свободно {1}", "C:", DownloadService.FormatSize(128849018880L)));
                    UpdateButtonText = "УСТАНОВИТЬ";
                    UpdateButtonVisibility = Visibility.Visible;
                    break;
                case "check":
                    Busy = true;
                    UpdateUI(64, "ПРОВЕРКА", Loc.F("Проверено {0} · {1}", DownloadService.FormatSizeOf(32212254720L, 50573639680L), "patch-ruRU-C.MPQ"));
                    SkipCheckVisibility = Visibility.Visible;
                    break;
                case "update":
                    UpdateUI(0, "ОБНОВЛЕНИЕ", "Нужно обновить: 3 файла.");
                    UpdateButtonText = "ОБНОВИТЬ (3)";
                    UpdateButtonVisibility = Visibility.Visible;
                    break;
                default:
                    UpdateUI(100, "МОЖНО ИГРАТЬ", "Клиент в порядке.");
                    StatusText = "Клиент готов к игре";
                    PlayEnabled = true;
                    PlayButtonVisibility = Visibility.Visible;
                    break;
            }
            RaiseClientChanged();
            // Asks WPF to re-query CanExecute on commands now that Busy and PlayEnabled have
            // changed.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Does nothing in preview mode or before settings have been loaded, so an unread, default
        /// _settings is never written over the stored file. The game path is copied into the
        /// per-project settings only while a project is selected. Save failures are logged and
        /// swallowed.
        /// </summary>
        private void SaveSettings()
        {
            if (_preview || !_settingsLoaded) return;
            if (_selectedProject != null)
                _proj.GamePath = _gameDirectory;
            // With no project selected, an empty id is stored.
            _settings.SelectedProject = _selectedProject?.Id ?? "";
            try { _configService.SaveSettings(_settings); }
            catch (Exception ex) { FileLogger.Error("SaveSettings", ex); }
        }

        /// <summary>
        /// Copies each listed field into the existing _settings rather than replacing the object,
        /// so any field not listed keeps its value. A null argument is ignored entirely. With a
        /// project selected, it also validates and applies the new game folder, and may start a
        /// fresh check.
        /// </summary>
        public void ApplySettings(LauncherSettings s, string newGameDir)
        {
            if (s == null) return;
            _settings.ClearCache = s.ClearCache;
            _settings.AfterLaunch = s.AfterLaunch;
            _settings.NotifyBoss = s.NotifyBoss;
            _settings.NotifyRestart = s.NotifyRestart;
            _settings.NotifyEvents = s.NotifyEvents;
            _settings.CloseToTray = s.CloseToTray;
            _settings.Language = s.Language;
            _settings.AutoLanguage = s.AutoLanguage;
            _settings.AutoLanguageAt = s.AutoLanguageAt;
            _settings.LightMode = s.LightMode;
            // An empty proxy mode is normalised to "auto".
            _settings.DownloadProxyMode = string.IsNullOrEmpty(s.DownloadProxyMode) ? "auto" : s.DownloadProxyMode;
            // An explicit "ru" or "en" wins. Otherwise the stored auto language is used, and if
            // that is empty, the Windows language. For example, Language "" with AutoLanguage ""
            // resolves through Loc.FromWindows().
            Core.Loc.Set(s.Language == "ru" || s.Language == "en" ? s.Language
                : (string.IsNullOrEmpty(s.AutoLanguage) ? Core.Loc.FromWindows() : s.AutoLanguage));
            // Without a project there is no folder to apply, so only save and notify.
            if (_selectedProject == null)
            {
                SaveSettings();
                OnPropertyChanged(nameof(Settings));
                return;
            }
            string dir = newGameDir ?? "";
            // The comparison ignores case, so changing "C:\Game" to "c:\game" does not count as a
            // change. A null folder becomes an empty string.
            bool gameFolderChanged = !string.Equals(dir, _gameDirectory, StringComparison.OrdinalIgnoreCase);
            if (gameFolderChanged && dir.Length > 0)
            {
                // A non-null result names another project that already uses this folder. The
                // change is refused, the user is told which project owns it, and the previous
                // folder is kept.
                string taken = FolderOwner(dir, _selectedProject.Id, out string ownerPath);
                if (taken != null)
                {
                    FileLogger.Warn("Папка " + dir + " отклонена для " + _selectedProject.Id + ": занята проектом " + taken);
                    ShowLocalNoticeText(FolderTakenText(dir, taken, ownerPath));
                    dir = _gameDirectory;
                    gameFolderChanged = false;
                }
            }
            // A folder that UseGameFolder rejects also reverts to the previous one.
            if (gameFolderChanged && dir.Length > 0 && !UseGameFolder(dir))
            {
                dir = _gameDirectory;
                gameFolderChanged = false;
            }
            // An empty folder is accepted here. It leads to the choose-folder state below rather
            // than to a check.
            _gameDirectory = dir;
            SaveSettings();
            OnPropertyChanged(nameof(Settings));
            UpdateGamePathDisplay();
            RaiseClientChanged();
            // A new check starts only when nothing is busy. Otherwise the new folder is saved but
            // not checked yet. The cached check, pending update list and manifest are cleared
            // first so nothing from the old folder is reused.
            if (gameFolderChanged && !Busy)
            {
                _projectCheckCache.Invalidate(_selectedProject.Id);
                _pendingUpdates.Clear();
                _cachedManifest = null;
                if (string.IsNullOrEmpty(_gameDirectory))
                    ShowChooseFolderState();
                else
                    _ = CheckFilesAndDecideAsync();
            }
        }

        /// <summary>
        /// Sets _config for the selected project. Profiles without the remote config take
        /// everything from the profile. The others ask the API and fall back first to the
        /// per-project cached config, then to fixed defaults. The gen argument is compared with
        /// _switchGen after the await, so a late reply for a previous project never overwrites the
        /// current config.
        /// </summary>
        private async System.Threading.Tasks.Task LoadConfigurationAsync(int gen, System.Threading.CancellationToken ct)
        {
            var p = _selectedProject;
            if (p == null) return;
            if (!p.UsesValorConfig)
            {
                // Конфигурация проекта — в его профиле, без запросов к серверу лаунчера.
                _config = MakeConfig(p, "", 0);
                _maintenance = false;
                // Profile-based configs pass no remote data to the 64-bit flag.
                ApplyClient64Flag(null);
                FileLogger.Info("Конфигурация " + p.Id + ": файлы " + _config.FilesBaseUrl);
                return;
            }
            try
            {
                var remote = await _apiService.GetConfigAsync(ct);
                if (gen != _switchGen) return;
                if (remote != null)
                {
                    _config = MakeConfig(p, remote.RemotePath, remote.ClientVersion);
                    // A successful reply is cached under the project id for the fallback path
                    // below.
                    _configService.SaveConfigCache(remote, p.Id);
                    ApplyClient64Flag(remote);
                    FileLogger.Info($"Конфигурация {p.Id}: версия клиента {_config.ClientVersion}, файлы {_config.FilesBaseUrl}");
                }
                else
                {
                    var cached = _configService.LoadConfigCache(p.Id);
                    ApplyClient64Flag(cached);
                    // The fallback is used when the API returned nothing, not when it threw.
                    _config = cached != null ? MakeConfig(p, cached.RemotePath, cached.ClientVersion) : MakeConfig(p, "https://launcher.example", 15877);
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("LoadConfiguration", ex);
                if (gen != _switchGen) return;
                // On an exception the 64-bit flag is left as it was, and only the fixed default
                // config is set.
                _config = MakeConfig(p, "https://launcher.example", 15877);
            }
        }

        /// <summary>
        /// A blank remote path becomes the default base for remote-config profiles and an empty
        /// string otherwise. The files URL is the profile's own URL with trailing slashes trimmed
        /// when set. Otherwise it is the remote path plus "/downloads/game". Example: remote path R
        /// and no profile URL give "R/downloads/game". A profile-based project without its own URL
        /// gets just "/downloads/game".
        /// </summary>
        private static LauncherConfig MakeConfig(ProjectProfile p, string remotePath, int clientVersion)
        {
            string rp = string.IsNullOrWhiteSpace(remotePath) ? (p.UsesValorConfig ? "https://launcher.example" : "") : remotePath;
            // Файлы профиля: свой путь у проекта (полный URL) или раздача под проект.
            string fb = !string.IsNullOrWhiteSpace(p.FilesBaseUrl)
                ? p.FilesBaseUrl.TrimEnd('/') : rp + "/downloads/game";
            return new LauncherConfig { RemotePath = rp, ClientVersion = clientVersion, FilesBaseUrl = fb };
        }

        /// <summary>
        /// SiteActive is checked before and after the await, so a reply arriving after the site
        /// went inactive changes nothing. Errors are logged and leave the current visibility
        /// untouched.
        /// </summary>
        private async System.Threading.Tasks.Task LoadNotificationAsync()
        {
            if (!SiteActive) return;
            try
            {
                var notif = await _apiService.GetNotificationAsync();
                if (!SiteActive) return;
                // Only an active notice with a non-blank message is shown, trimmed. Anything else
                // hides the banner.
                if (notif != null && notif.Active && !string.IsNullOrWhiteSpace(notif.Message))
                {
                    NotificationText = notif.Message.Trim();
                    NotificationVisibility = Visibility.Visible;
                }
                else
                {
                    NotificationVisibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("LoadNotification", ex);
            }
        }

        /// <summary>
        /// Returns true only when it actually started a resumed download. That happens only on the
        /// startup check, never in repair mode, only with work to do, and only when config is
        /// loaded, the app is not exiting and arena actions are allowed. The resume is fired
        /// without awaiting.
        /// </summary>
        private bool TryAutoResume(bool startup, bool force, bool hasWork, string checkedDir)
        {
            if (!startup || force || !hasWork || _config == null || _exiting || !ArenaActionsAllowed)
                return false;
            if (_maintenance)
            {
                FileLogger.Info("Незавершённая загрузка не продолжается сама: сервер на обслуживании");
                return false;
            }
            // The folder that was checked must still be the current one. A switch during the check
            // cancels the resume.
            if (!JobDirSame(checkedDir, _gameDirectory)) return false;
            // A job stopped with the Cancel button is reported in the log but not resumed.
            if (!DownloadService.HasResumableJob(checkedDir))
            {
                if (DownloadService.HasInterruptedJob(checkedDir))
                    FileLogger.Info("Незавершённая загрузка прервана кнопкой «Отмена» — сама не продолжается (скачанное сохранено)");
                return false;
            }
            FileLogger.Info("Найдена незавершённая загрузка — продолжаем");
            _ = OnUpdateAsync(resume: true);
            return true;
        }

        /// <summary>
        /// Compares full paths ignoring trailing separators and case, so "C:\Games\X\" equals
        /// "c:\games\x". Any exception from GetFullPath, such as a null or malformed path, counts
        /// as different.
        /// </summary>
        private static bool JobDirSame(string a, string b)
        {
            try
            {
                return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                    Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Verifies the current folder and picks the next screen. With no folder it goes to the
        /// update flow. A missing folder shows its own state. A missing 64-bit executable means
        /// install: the manifest is fetched only to size the download. Otherwise every manifest
        /// file is hashed, extra files are cleaned up, and the result becomes an update or repair
        /// offer or a ready-to-play state. With force set, cached results are discarded and the
        /// screen reads as a repair.
        /// </summary>
        private async System.Threading.Tasks.Task CheckFilesAndDecideAsync(bool force = false, bool startup = false)
        {
            if (_preview || _config == null || _selectedProject == null || _manifestSource == null) return;
            if (string.IsNullOrEmpty(_gameDirectory))
            {
                await OnUpdateAsync(resume: false);
                return;
            }
            // Re-entry guard: a running download or check makes this call a no-op.
            if (_downloadService.IsDownloading || _isChecking) return;

            // Flags left over from a previous check are reset before a new one.
            _retryCheckOnUpdate = false;
            _checkSkippedByUser = false;
            _deferredCatalogSha = null;
            if (!Directory.Exists(_gameDirectory))
            {
                ShowFolderMissingState();
                return;
            }
            HideFlowNotice();
            SetPlayUnchecked(false);
            // The folder and generation are captured here, so every later await can detect a
            // folder change or a project switch.
            string checkedDir = _gameDirectory;
            int checkGen = _switchGen;
            // Any earlier check's token is cancelled and disposed before a new source replaces it.
            _checkCts?.Cancel();
            _checkCts?.Dispose();
            _checkCts = new CancellationTokenSource();
            _isChecking = true;
            Busy = true;
            string checkLabel = force ? "ПОЧИНКА" : "ПРОВЕРКА";
            SkipCheckVisibility = force ? Visibility.Collapsed : Visibility.Visible;
            UpdateButtonVisibility = Visibility.Collapsed;
            PlayEnabled = false;
            PlayButtonVisibility = Visibility.Collapsed;
            UpdateUI(0, checkLabel, force ? "Сверяем каждый файл клиента с сервером…" : "Проверяем файлы…");
            string checkProjectId = _selectedProject.Id;
            if (force)
                _projectCheckCache.Invalidate(checkProjectId);

            bool arenaCheck = checkProjectId == "arena";
            // The arena project reads a release catalog built from its profile. Other projects use
            // the shared manifest source.
            IManifestSource source = arenaCheck ? new ReleaseGameCatalogSource(_selectedProject) : _manifestSource;

            var ct = _checkCts?.Token ?? CancellationToken.None;
            string exePath = Path.Combine(_gameDirectory, GameClient.Exe64);
            // Without the 64-bit executable the client counts as not installed, so there is no
            // hashing. The manifest only feeds the install estimate.
            if (!File.Exists(exePath))
            {
                SkipCheckVisibility = Visibility.Collapsed;
                UpdateUI(0, "УСТАНОВКА", "Узнаём размер клиента…");
                ManifestFetchResult fetch;
                try { fetch = await source.FetchAsync(ct); }
                catch (Exception fex) { fetch = ManifestFetchResult.Fail(ManifestFetchStatus.NetworkError, fex.Message); }
                if (checkGen != _switchGen) return;
                _isChecking = false;
                Busy = false;
                if (ct.IsCancellationRequested || fetch.Status == ManifestFetchStatus.Cancelled) return;
                // If the folder changed during the fetch, the whole check restarts for the new
                // folder.
                if (!JobDirSame(checkedDir, _gameDirectory))
                {
                    _ = CheckFilesAndDecideAsync();
                    return;
                }
                if (fetch.Status != ManifestFetchStatus.Ok || fetch.Manifest == null)
                {
                    FileLogger.Error("Манифест недоступен (установка) — " + fetch.ErrorMessage);
                    ShowCheckFailedState(FetchFailReason(fetch.Status), clientInstalled: false);
                    return;
                }
                _cachedManifest = fetch.Manifest;
                _lastManifest = fetch.Manifest;
                RememberRealmlist(fetch.Manifest);
                RaiseClientChanged();
                ShowInstallState(fetch.Manifest, checkedDir);
                WarnUnverified(fetch.Manifest);
                // An install always has work, so hasWork is passed as true.
                TryAutoResume(startup, force, hasWork: true, checkedDir);
                return;
            }

            int localVer = _configService.LoadLocalVersion(checkProjectId);
            var cache = new HashCache(_configService.DataDirectory, _gameDirectory, force);
            List<string> updates;
            FileManifestResponse manifest;
            try
            {
                ManifestFetchResult fetch = await source.FetchAsync(ct);
                // If the project was switched, this check is stale and another one is already
                // running, so it exits without touching _isChecking or Busy.
                if (checkGen != _switchGen) return; // проект переключён — устаревшая проверка; новая уже идёт
                if (ct.IsCancellationRequested || fetch.Status == ManifestFetchStatus.Cancelled)
                    return;
                if (fetch.Status != ManifestFetchStatus.Ok || fetch.Manifest == null)
                {
                    FileLogger.Error("Манифест недоступен — " + fetch.ErrorMessage);
                    _projectCheckCache.Invalidate(checkProjectId);
                    _isChecking = false;
                    Busy = false;
                    SkipCheckVisibility = Visibility.Collapsed;
                    ShowCheckFailedState(FetchFailReason(fetch.Status), clientInstalled: true);
                    return;
                }
                manifest = fetch.Manifest;
                _cachedManifest = manifest;
                _lastManifest = manifest;
                // Records when this project's catalog was last fetched successfully.
                _lastCatalogProbeUtc[checkProjectId] = DateTime.UtcNow;
                RememberRealmlist(manifest);
                string gameDir = _gameDirectory;
                int lastPct = -1;
                int lastTick = 0;
                string lastFile = "";
                // Hashing runs on the thread pool. The progress callback therefore runs off the UI
                // thread and posts its updates through the dispatcher.
                updates = await System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        return DownloadService.GetUpdatedFilesFromManifest(manifest, gameDir, null, ct, cache, force,
                            (done, total, file) =>
                            {
                                // Integer percent, capped at 100, and 0 when the total is unknown.
                                // For example, done = 3 GB of total = 12 GB gives 25.
                                int pct = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
                                int now = Environment.TickCount;
                                bool fileChanged = file.Length > 0 && file != lastFile;
                                // Throttles UI posts. A post happens when the percent changes, or
                                // when a new file name appears at least 250 ms after the last
                                // post. Otherwise the callback returns early.
                                if (pct == lastPct && !(fileChanged && now - lastTick >= 250))
                                    return;
                                lastPct = pct;
                                lastTick = now;
                                if (file.Length > 0) lastFile = file;
                                // An empty file argument keeps the last name on screen. Slashes
                                // are normalised, so "Data/ruRU/x.MPQ" shows as "x.MPQ".
                                string name = Path.GetFileName((file.Length > 0 ? file : lastFile).Replace('/', '\\'));
                                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    // A post that runs after the check ended or the project
                                    // switched is discarded.
                                    if (!_isChecking || checkGen != _switchGen) return;
                                    UpdateUI(pct, checkLabel, Loc.F("Проверено {0} · {1}", DownloadService.FormatSizeOf(done, total), name));
                                }));
                            });
                    }
                    finally
                    {
                        // The hash cache is saved even on cancellation or an error, so work
                        // already hashed is kept for the next run.
                        cache.Save();
                    }
                }, ct);
                if (checkGen != _switchGen) return;
                _pendingUpdates = new List<string>(updates);
            }
            catch (OperationCanceledException)
            {
                FileLogger.Info("Проверка файлов отменена");
                if (checkGen != _switchGen) return;
                _isChecking = false;
                Busy = false;
                SkipCheckVisibility = Visibility.Collapsed;
                return;
            }
            catch (Exception ex)
            {
                FileLogger.Error("Ошибка проверки файлов", ex);
                // The snapshot is invalidated before the generation test, so it happens even for a
                // stale check.
                _projectCheckCache.Invalidate(checkProjectId);
                if (checkGen != _switchGen) return;
                _isChecking = false;
                Busy = false;
                SkipCheckVisibility = Visibility.Collapsed;
                // Whether the client counts as installed is re-read from disk for the failure
                // screen.
                ShowCheckFailedState(Loc.F("Не удалось проверить файлы: {0}", ex.Message), clientInstalled: File.Exists(exePath));
                return;
            }
            int updateCount = updates.Count;
            _isChecking = false;
            SkipCheckVisibility = Visibility.Collapsed;
            // Тот же профиль, что прогнал манифест, — не оборачивается сменой проекта.
            var cleanupProject = _selectedProject
                ?? ProjectRegistry.Find(checkProjectId) ?? GameClient.Profile;
            // Cleanup is skipped, giving an empty result, while a download runs or the project's
            // game is running from the checked folder.
            ExtraCleanupResult extra = (_downloadService.IsDownloading ||
                GameClient.IsProjectGameRunning(cleanupProject.ProcessNames, checkedDir))
                ? new ExtraCleanupResult()
                : await System.Threading.Tasks.Task.Run(() =>
                    DownloadService.CleanupExtraFilesSafe(manifest, checkedDir, cleanupProject));
            if (checkGen != _switchGen) return; // смена проекта во время очистки: результат относится к прежней папке игры
            int extraDeleted = extra.Deleted;
            Busy = false;
            WarnUnverified(manifest);
            string extraSuffix = "";
            string extraFooter = "";
            // Each skip reason gets a suffix for the update line and a footer that replaces the
            // ready message.
            if (extra.Skip == ExtraSkip.TooMany)
            {
                extraSuffix = Loc.F(", посторонних файлов: {0} (не тронуты)", extra.Found);
                extraFooter = Loc.F("Посторонних файлов: {0} — не тронуты, подробности в журнале.", extra.Found);
            }
            else if (extra.Skip == ExtraSkip.SuspiciousList)
            {
                extraSuffix = Loc.T(", список сервера неполный — лишнее не тронуто");
                extraFooter = Loc.T("Список файлов с сервера неполный — лишнее не тронуто.");
            }
            else if (extra.Skip == ExtraSkip.UnsafeFolder)
            {
                extraSuffix = Loc.T(", системная папка — лишнее не тронуто");
                extraFooter = Loc.T("Выбрана системная или корневая папка — посторонние файлы не тронуты.");
            }
            if (updateCount > 0)
            {
                string extraText = extraDeleted > 0 ? Loc.F(", удалено лишних: {0}", extraDeleted) : extraSuffix;
                // For arena, the size of the changed files is shown: the sizes of manifest entries
                // whose path is in the update list, matched case-insensitively, are summed.
                if (arenaCheck)
                {
                    var changed = new HashSet<string>(updates, StringComparer.OrdinalIgnoreCase);
                    long changedBytes = manifest.Files.Where(f => changed.Contains(f.Path)).Sum(f => f.Size);
                    extraText = " · " + DownloadService.FormatBytes(changedBytes)
                        + (extraDeleted > 0 ? Loc.F(", удалено лишних: {0}", extraDeleted) : extraSuffix);
                }
                string status = force ? "НУЖНА ПОЧИНКА" : "ОБНОВЛЕНИЕ";
                string msg = Loc.T(force ? "Повреждено или устарело" : "Нужно обновить") + ": "
                    + Plural(updateCount, "файл", "файла", "файлов") + extraText + ".";
                string btn = force ? Loc.F("ПОЧИНИТЬ ({0})", updateCount) : Loc.F("ОБНОВИТЬ ({0})", updateCount);
                UpdateUI(0, status, msg);
                UpdateButtonText = btn;
                UpdateButtonVisibility = Visibility.Visible;
                PlayEnabled = false;
                PlayButtonVisibility = Visibility.Collapsed;
                if (manifest != null)
                {
                    // The snapshot records the folder, manifest, pending list and the exact texts
                    // shown.
                    _projectCheckCache.Store(new ProjectCheckSnapshot(
                        checkProjectId, checkedDir, manifest, _pendingUpdates, status, msg, btn, DateTime.UtcNow));
                }
                TryAutoResume(startup, force, hasWork: true, checkedDir);
            }
            else
            {
                // With nothing to update, an interrupted-job marker for this folder is cleared.
                if (DownloadService.HasInterruptedJob(checkedDir))
                    DownloadService.ClearInterruptedJob();
                // The stored local version is only raised to the config's version, never lowered.
                if (localVer < (_config?.ClientVersion ?? 0))
                    _configService.SaveLocalVersion(_config.ClientVersion, checkProjectId);
                string cleanLine = extraDeleted > 0
                    ? " " + Loc.F("Лишние файлы ({0}) удалены (Interface, WTF и Screenshots сохранены).", extraDeleted) : "";
                // Arena reports "files checked" rather than "ready to play".
                string okTitle = arenaCheck ? "ФАЙЛЫ ПРОВЕРЕНЫ" : "МОЖНО ИГРАТЬ";
                // A cleanup footer, when present, replaces the normal ready message.
                string okMsg = extraFooter != ""
                    ? extraFooter
                    : Loc.T(force ? "Все файлы клиента целы." : "Клиент в порядке.") + cleanLine;
                UpdateUI(100, okTitle, okMsg);
                UpdateButtonVisibility = Visibility.Collapsed;
                PlayEnabled = true;
                PlayButtonVisibility = Visibility.Visible;
                if (manifest != null)
                {
                    _projectCheckCache.Store(new ProjectCheckSnapshot(
                        checkProjectId, checkedDir, manifest, Array.Empty<string>(), okTitle, okMsg, "ОБНОВИТЬ", DateTime.UtcNow));
                }
                OnPlayReady();
            }
        }

        /// <summary>
        /// Connectivity is tested first. If the probe throws, the machine is assumed online. A
        /// malformed manifest gets its own wording, and every other status reads as "server not
        /// responding".
        /// </summary>
        private string FetchFailReason(ManifestFetchStatus status)
        {
            string server = _selectedProject?.Name ?? "";
            bool online = true;
            try { online = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); } catch { }
            if (!online)
                return Loc.T("Нет подключения к интернету.");
            if (status == ManifestFetchStatus.InvalidResponse)
                return Loc.F("Сервер {0} прислал неверный список файлов — возможно, обслуживание.", server);
            return Loc.F("Сервер {0} не отвечает — возможно, обслуживание.", server);
        }

        /// <summary>
        /// Ends the check and turns the update button into a retry, with _retryCheckOnUpdate set.
        /// An installed client stays playable in unchecked mode, with a warning that login may fail
        /// if the server updated. Without a client, Play is hidden.
        /// </summary>
        private void ShowCheckFailedState(string reason, bool clientInstalled)
        {
            _isChecking = false;
            Busy = false;
            SkipCheckVisibility = Visibility.Collapsed;
            _retryCheckOnUpdate = true;
            UpdateButtonText = "ПОВТОРИТЬ";
            UpdateButtonVisibility = Visibility.Visible;
            if (clientInstalled)
            {
                FileLogger.Warn("Проверка не удалась — можно играть без проверки: " + reason);
                UpdateUI(0, "НЕТ СВЯЗИ", reason);
                ShowFlowNotice(Loc.T("Не удалось проверить обновления. Можно играть на текущей версии, но если сервер обновился, войти может не получиться."));
                SetPlayUnchecked(true);
                PlayEnabled = true;
                PlayButtonVisibility = Visibility.Visible;
                RaiseClientChanged();
            }
            else
            {
                UpdateUI(0, "НЕТ СВЯЗИ", reason);
                ShowFlowNotice(Loc.F("Не удалось получить список файлов {0}. Проверьте интернет и нажмите «Повторить».", _selectedProject?.Name ?? ""));
                PlayEnabled = false;
                PlayButtonVisibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Stores the estimate in _installEstimate and logs it. The screen then shows either a
        /// stopped download with its progress or a fresh install size, plus free disk space. A
        /// low-space notice is added when the estimate says the space is not enough.
        /// </summary>
        private void ShowInstallState(FileManifestResponse manifest, string dir)
        {
            InstallEstimate est = DownloadService.EstimateInstall(manifest, dir);
            _installEstimate = est;
            FileLogger.Info("Установка в " + dir + ": клиент " + DownloadService.FormatBytes(est.TotalBytes) +
                ", скачать " + DownloadService.FormatBytes(est.NeedBytes) +
                ", займёт ещё " + DownloadService.FormatBytes(est.DiskNeedBytes) +
                ", свободно на " + est.Drive + " " + (est.FreeBytes >= 0 ? DownloadService.FormatBytes(est.FreeBytes) : "?"));
            bool resumable = DownloadService.HasInterruptedJob(dir);
            // Percent already on disk, clamped to 0..99 so it never reads 100 while work remains.
            // Example: total 1000, need 250 gives 75.
            int donePct = est.TotalBytes > 0
                ? (int)Math.Max(0, Math.Min(99, (est.TotalBytes - est.NeedBytes) * 100 / est.TotalBytes))
                : 0;
            // A negative free-space value means unknown. The disk line is then omitted, and the
            // log shows "?".
            string diskLine = est.FreeBytes >= 0
                ? " · " + Loc.F("на диске {0} свободно {1}", est.Drive, DownloadService.FormatSize(est.FreeBytes)) : "";
            if (resumable)
            {
                UpdateUI(donePct, "ОСТАНОВЛЕНО",
                    Loc.F("Загрузка остановлена на {0} %. Скачанное сохранено · осталось {1}", donePct, DownloadService.FormatSize(est.NeedBytes)) + diskLine);
                UpdateButtonText = "ПРОДОЛЖИТЬ ЗАГРУЗКУ";
            }
            else
            {
                string head = est.Partly
                    ? Loc.F("Скачаем {0} (часть клиента уже есть)", DownloadService.FormatSize(est.NeedBytes))
                    : Loc.F("Скачаем {0}", DownloadService.FormatSize(est.NeedBytes));
                UpdateUI(0, "УСТАНОВКА", head + diskLine);
                UpdateButtonText = "УСТАНОВИТЬ";
            }
            if (!est.EnoughSpace)
            {
                FileLogger.Warn("Мало места для установки: нужно " + DownloadService.FormatBytes(est.DiskWantBytes) +
                    ", свободно " + DownloadService.FormatBytes(est.FreeBytes));
                ShowFlowNotice(LowSpaceText(est));
            }
            UpdateButtonVisibility = Visibility.Visible;
            PlayEnabled = false;
            PlayButtonVisibility = Visibility.Collapsed;
        }

        private static string LowSpaceText(InstallEstimate est)
        {
            return Loc.F("Не хватает места: для установки нужно {0}, а на диске {1} свободно {2}. Освободите место или выберите другую папку.",
                DownloadService.FormatSize(est.DiskWantBytes), est.Drive, DownloadService.FormatSize(est.FreeBytes));
        }
        private void WarnUnverified(FileManifestResponse manifest)
        {
            // All unverified entries are logged, with at most 20 names listed.
            List<string> unverified = DownloadService.UnverifiedEntries(manifest);
            if (unverified.Count == 0) return;
            FileLogger.Warn($"Список файлов {_selectedProject?.Id}: без MD5 {unverified.Count}: {string.Join(", ", unverified.Take(20))}" +
                (unverified.Count > 20 ? " …" : ""));
            // A notice is shown only if no other notice is up, and only once per project with this
            // exact list. HashSet.Add returns false for a repeat.
            if (_flowNotice.Length > 0) return; // выше уже сказано важное — не перекрываем
            if (!_unverifiedShown.Add(_selectedProject?.Id + "|" + string.Join("|", unverified)))
                return; // этот список проект уже сообщал — повтор только в журнале
            ShowFlowNotice(Loc.F("В списке файлов {0} без контрольной суммы (MD5): {1}. Их подмену лаунчер не обнаружит — подробности в журнале.",
                DownloadService.FilesCountText(unverified.Count), DownloadService.ShortFileList(unverified)));
        }

        /// <summary>
        /// Gates run in order: tester access, then preview, no project or a launch already in
        /// progress, then no folder (opens settings), maintenance, 64-bit availability, and a
        /// running download or check. _launching is cleared in finally even if the launch throws.
        /// If the game reports that an update is required and updates are pending, the update
        /// starts right after.
        /// </summary>
        private async System.Threading.Tasks.Task OnPlayAsync()
        {
            if (!await CheckTesterAccessAsync()) return;
            if (_preview || _selectedProject == null || _launching) return;
            if (string.IsNullOrEmpty(_gameDirectory))
            {
                SettingsRequested?.Invoke();
                return;
            }
            if (RefuseToPlayForMaintenance()) return;
            if (!OsInfo.CanRunX64 || _client64Disabled)
            {
                Report64Unavailable(Loc.T(_client64Disabled
                    ? "64-битный клиент временно отключён сервером."
                    : OsInfo.X64UnavailableReason));
                return;
            }
            if (_downloadService.IsDownloading || _isChecking)
            {
                MessageText = "Идёт загрузка или проверка файлов — дождитесь её окончания и нажмите «ИГРАТЬ» снова.";
                return;
            }
            bool autoStartUpdate = false;
            _launching = true;
            try
            {
                CheckPrevious64Launch(atStartup: false);
                if (await Ensure64FilesAsync())
                {
                    var outcome = await LaunchGameAsync();
                    autoStartUpdate = outcome == LaunchOutcome.UpdateRequired;
                }
            }
            finally
            {
                _launching = false;
            }
            if (autoStartUpdate && !_exiting && _selectedProject != null && _pendingUpdates.Count > 0)
                await OnUpdateAsync(false, true);
        }
    }
}
