/*
 * Handles moving between launcher projects and the home screen, and choosing and validating each
 * project's game folder. A switch saves settings, tears down the old project in ResetProjectState,
 * points settings, the game module and the download service at the new project in EnterProject,
 * and then loads configuration, site data and timers in StartProjectAsync before any file check.
 * The counter _switchGen is shared by every async path, and each path checks it again after an
 * await, so work from an earlier switch stops instead of touching the new project. Folder
 * selection keeps game folders from nesting or overlapping between projects and keeps a short list
 * of folders each project has used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PrineTo.Core;
using PrineTo.Models;
using PrineTo.Services;
using PrineTo.UI;

namespace PrineTo.ViewModels
{
    // Переключение проектов лаунчера, главный экран и папки игры.
    public partial class MainViewModel
    {
        // Смена проекта: сохранить → сбросить → показать новый проект.
        // Панель сайта и панель процесса перезаполняются заново под выбранный проект.
        async Task SwitchProjectAsync(ProjectProfile target)
        {
            // The target is swapped for the registry's instance when one exists, so the
            // ReferenceEquals test below matches the same project even when the caller passed a
            // different copy.
            if (target != null) target = ProjectRegistry.Find(target.Id) ?? target;
            // In preview mode the chosen project is only drawn with the preview state, with no
            // saving and no loading.
            if (_preview) { ApplyDesignPreview(target, DesignPreviewState); return; }
            if (!_initialized) return;
            if (ReferenceEquals(target, _selectedProject)) return;
            // A non-null reason means a switch is not allowed right now, for example while other
            // work is running.
            var busyReason = SwitchBlockReason();
            if (busyReason != null)
            {
                FileLogger.Info("Смена проекта отклонена: " + busyReason);
                ShowLocalNoticeText(busyReason);
                // The notification is queued on the dispatcher instead of raised inline, so it
                // runs after the current selection change finishes and the bound selector reads
                // the unchanged project back.
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => OnPropertyChanged(nameof(SelectedProject))));
                return;
            }

            // Each await below compares its captured gen with _switchGen. For example, if project
            // A starts with gen 5 and the user picks B (gen 6) while A is loading, A's
            // continuation sees 5 ≠ 6 and returns.
            int gen = ++_switchGen;      // поколение переключения: устаревшие продолжения выходят
            FileLogger.Info("Смена проекта: " + (_selectedProject?.Id ?? "главный экран") + " → " + (target?.Id ?? "главный экран"));
            // The first save stores the outgoing project's state before ResetProjectState clears
            // it. The second save stores the new SelectedProject id and any GamePath that
            // EnterProject cleared.
            SaveSettings();
            EnterProject(target);        // показывает выбранный проект
            SaveSettings();

            RaiseProjectChanged();
            // A null target means the home screen, which needs no configuration, timers or file
            // check.
            if (target == null) { SetHomeState(); IsLoading = false; return; }

            // A fresh cached check result for this project, folder, executable and
            // resumable-download state means the files were verified recently, so the loading
            // overlay is not shown.
            bool skipLoadingOverlay = _projectCheckCache
                .TryGetFresh(target.Id, _gameDirectory, target.Exe64, DownloadService.HasResumableJob(_gameDirectory)) != null;

            try
            {
                await StartProjectAsync(
                    gen, "Проект " + target.Id, skipLoadingOverlay);
            }
            finally
            {
                // Only the latest switch clears IsLoading, so an older switch that finishes late
                // cannot hide the overlay of a newer one.
                if (gen == _switchGen)
                    IsLoading = false;
            }

            // The generation is tested again here because StartProjectAsync can return early on a
            // mismatch without throwing.
            if (gen != _switchGen) return;   // успел переключиться ещё раз
            if (_config != null && !string.IsNullOrEmpty(_gameDirectory))
            {
                // If the verified state from an earlier check can be restored, the full file check
                // is skipped.
                if (TryRestoreVerifiedProjectState(target)) return;
                await CheckFilesAndDecideAsync(force: false, startup: true);
            }
        }

        // Показать проект: его настройки, папку игры и источник манифеста.
        void EnterProject(ProjectProfile p)
        {
            // The reset runs before _selectedProject changes, so cancellations and cleared fields
            // belong to the previous project.
            ResetProjectState();
            _selectedProject = p;
            _settings.SelectedProject = p?.Id ?? "";

            if (p != null)
            {
                // Игровой модуль смотрит профиль проекта — выбираем его до любых операций с клиентом.
                GameClient.Profile = p;
                // _proj is the stored per-project settings object, so the GamePath and
                // OwnedFolders changes below go into the settings that SaveSettings writes.
                _proj = _settings.For(p.Id);
                _gameDirectory = _proj.GamePath ?? "";
                // A folder that is missing is only logged and its path is kept. StartProjectAsync
                // later shows the folder-missing state so the user can reconnect the drive.
                if (!string.IsNullOrEmpty(_gameDirectory) && !Directory.Exists(_gameDirectory))
                    FileLogger.Info("Папка игры " + p.Id + " не найдена (диск отключён или папку перенесли) — путь сохраняем: " + _gameDirectory);

                // Папка занята другим проектом — не даём двум проектам делить одну папку.
                var taken = FolderOwner(_gameDirectory, p.Id, out var ownerPath);
                if (taken != null)
                {
                    FileLogger.Warn("Папка " + _gameDirectory + " уже у проекта " + taken + " — для " + p.Id + " не используется");
                    ShowLocalNoticeText(FolderTakenText(_gameDirectory, taken, ownerPath));
                    _gameDirectory = "";
                }
                // The path is written back even when it was cleared, so the conflicting folder
                // does not come back on the next start.
                _proj.GamePath = _gameDirectory;
                _proj.OwnedFolders ??= new List<string>();
                // A project that has a folder but no owned-folder history gets its current folder
                // recorded, so IsOwnedFolder recognises it later.
                if (_proj.OwnedFolders.Count == 0 && _gameDirectory.Length > 0) MarkOwnedFolder(_gameDirectory);

                // Only the project whose Id is "arena" gets a download-authorization callback.
                // Every other project passes null to both the download service and the manifest
                // source.
                Func<Uri, CancellationToken, Task<Uri>> arenaAuth = p.Id == "arena"
                    ? AuthorizeArenaDownloadAsync : null;
                _downloadService.ArenaRequestAuthorization = arenaAuth;
                _manifestSource = ManifestSources.For(p, _apiService, arenaAuth);
                _downloadService.ManifestProvider = ManifestSources.AsProvider(_manifestSource);
            }
            else
            {
                // On the home screen a new, unsaved ProjectSettings is used, so code that reads
                // _proj still gets an object and never a null.
                _proj = new ProjectSettings(); _gameDirectory = "";
                _manifestSource = null;
                _downloadService.ManifestProvider = null;
                _downloadService.ArenaRequestAuthorization = null;
            }

            // The property notifications come after all fields are assigned, so bindings read a
            // consistent project, folder and settings together.
            OnPropertyChanged(nameof(SelectedProject));
            OnPropertyChanged(nameof(IsHome));
            OnPropertyChanged(nameof(SelectedProjectId));
            OnPropertyChanged(nameof(ProjectSettings));
            OnPropertyChanged(nameof(Settings));
            UpdateGamePathDisplay();
            RaiseClientChanged();
            CommandManager.InvalidateRequerySuggested();
        }

        // Сбрасывает состояние предыдущего проекта: отменяет его проверки, останавливает таймеры
        // и возвращает панели и кнопки в исходный вид.
        void ResetProjectState()
        {
            // The old project token is cancelled and then replaced, so work started for the new
            // project gets a token that is not cancelled. An exception from Cancel is ignored so
            // the reset always completes.
            try { _projectCts?.Cancel(); } catch { }
            _projectCts = new CancellationTokenSource();

            // The file-check token is only cancelled here. The code that starts a check supplies a
            // new one.
            try { _checkCts?.Cancel(); } catch { }
            StopSiteTimers();
            StopCatalogPollTimer();
            _checkSkippedByUser = false;
            _deferredCatalogSha = null;

            // Updates, manifests and config from the previous project must not carry over, or the
            // new project could show or apply the wrong file list.
            _pendingUpdates.Clear();
            _cachedManifest = null;
            _lastManifest = null;
            _config = null;
            _maintenance = false;
            _client64Disabled = false;
            _live = null;
            _restartAt = 0;
            _upcomingSig = "";
            Upcoming.Clear();
            NewsItems.Clear();
            NotificationText = "";
            NotificationVisibility = Visibility.Collapsed;
            HideLocalNotice();
            // The API caches are cleared so site data such as news and online counts is fetched
            // again for the new project.
            _apiService.ResetCaches();

            _lastProgress = null;
            _installEstimate = null;
            _retryCheckOnUpdate = false;
            _flowNotice = "";

            // Play and progress controls go back to a neutral hidden state. StartProjectAsync or
            // the file check makes them visible again.
            SetPlayUnchecked(false);
            _isChecking = false;
            Busy = false;
            IsPaused = false;
            ProgressValue = 0;
            ProgressPercent = "0%";
            SpeedText = "";
            EtaText = "";
            CurrentFileName = "";
            SpeedVisibility = Visibility.Collapsed;
            DownloadControlsVisibility = Visibility.Collapsed;
            SkipCheckVisibility = Visibility.Collapsed;
            UpdateButtonVisibility = Visibility.Collapsed;
            PlayButtonVisibility = Visibility.Collapsed;
            PlayEnabled = false;
            UpdateButtonText = "ОБНОВИТЬ";

            // Placeholder texts are shown in the site panels until the first site data for the new
            // project arrives.
            OnlineBig = "…";
            OnlineWord = Loc.T("игроков");
            OnlineAlliance = "—";
            OnlineHorde = "—";
            OnlineBots = "";
            RealmStatus = "Проверяем реалм…";
            RealmOnline = true;
            PingText = "";
            BossName = Loc.T("Мировой босс");
            BossStatus = Loc.T("узнаём, где он…");
            BossAlive = false;
            RestartText = "";
            FirstKillVisibility = Visibility.Collapsed;
            OnPropertyChanged(nameof(TrayOnlineText));
            OnPropertyChanged(nameof(TrayBossText));
        }

        /// <summary>
        /// Loads server settings for the selected project, starts the site panels and timers when
        /// the site is active, and then puts the main panel in the state that matches the folder.
        /// The caller runs the file check after this returns.
        /// </summary>
        async Task StartProjectAsync(int gen, string when, bool skipLoadingOverlay = false)
        {
            if (_selectedProject == null) return;
            // The token belongs to the current project, so a later ResetProjectState cancels these
            // loads.
            var pt = _projectCts?.Token ?? CancellationToken.None;
            if (!skipLoadingOverlay)
            {
                IsLoading = true;
                LoadingStatusText = "Получаем настройки сервера…";
            }
            await LoadConfigurationAsync(gen, pt);
            // The configuration load awaits, so a newer switch may have begun. Nothing from this
            // project is started in that case.
            if (gen != _switchGen) return;
            FileLogger.Info(when + ": " + OsInfo.LogLine + "; клиент " + _selectedProject?.Exe64);
            CheckPrevious64Launch(atStartup: true);

            if (SiteActive)
            {
                if (!skipLoadingOverlay)
                    LoadingStatusText = "Смотрим, что происходит в мире…";
                // The notification text and live data load in parallel, and the screen is updated
                // before the timers start.
                await Task.WhenAll(LoadNotificationAsync(), LoadLiveAsync());    // текст над полосой/первые сигналы
                if (gen != _switchGen) return;
                // The daily bonus is started without waiting for it, so a slow response does not
                // delay the timers or the folder state.
                _ = LoadDailyBonusAsync();
                StartSiteTimers();
            }

            // StartCatalogPollTimer stops the timer instead when the project has no signed-catalog
            // support.
            StartCatalogPollTimer();

            // Three cases: no folder means asking for one, a missing folder means the retry state,
            // and an existing folder shows the preparing text unless the cached check skipped the
            // overlay.
            if (string.IsNullOrEmpty(_gameDirectory))
                ShowChooseFolderState();
            else if (!Directory.Exists(_gameDirectory))
                ShowFolderMissingState();
            else if (!skipLoadingOverlay)
                UpdateUI(0, "ПОДГОТОВКА", "Проверяем файлы…");
            // The overlay is cleared here as well as in the caller's finally block, so it is
            // hidden before the file check starts.
            IsLoading = false;
        }

        // Главный экран: проект не выбран, кнопки и полосы скрыты.
        void SetHomeState()
        {
            // The fixed title and prompt replace any project progress text. The path display is
            // cleared because no folder applies.
            UpdateUI(0, "Velletor", "Выберите проект.");
            UpdateButtonVisibility = Visibility.Collapsed;
            PlayEnabled = false;
            PlayButtonVisibility = Visibility.Collapsed;
            SkipCheckVisibility = Visibility.Collapsed;
            DownloadControlsVisibility = Visibility.Collapsed;
            SpeedVisibility = Visibility.Collapsed;
            GamePathDisplay = "";
        }

        // Папка игры проекта не выбрана — предлагаем её выбрать.
        void ShowChooseFolderState()
        {
            var p = _selectedProject;
            // With no project, or with the project Id "elvezo", a fixed prompt is used. Other
            // projects get a localized prompt that includes the project name.
            var text = p == null || p.Id == "elvezo"
                ? "Выберите пустую папку для установки игры или папку с уже установленным клиентом Valor."
                : Loc.F("Выберите пустую папку для установки {0} или папку с уже установленным клиентом.", p.Name);
            UpdateUI(0, "ВЫБОР ПАПКИ", text);
            UpdateButtonText = "ВЫБРАТЬ ПАПКУ";
            UpdateButtonVisibility = Visibility.Visible;
            PlayEnabled = false;
            PlayButtonVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shown when a folder path is stored but the directory does not exist. Check state is
        /// cleared and the update button becomes a retry.
        /// </summary>
        void ShowFolderMissingState()
        {
            FileLogger.Info("Папка игры не найдена: " + _gameDirectory);
            _isChecking = false;
            Busy = false;
            SkipCheckVisibility = Visibility.Collapsed;

            UpdateUI(0, "ПАПКА НЕ НАЙДЕНА",
                "Подключите диск и нажмите «Повторить» или укажите новую папку.");
            // The flow notice names the missing path, so the user can tell which drive or folder
            // to reconnect.
            ShowFlowNotice(Loc.F("Папка «{0}» не найдена (диск отключён или папку перенесли). Подключите диск и нажмите «Повторить» или укажите новую.", _gameDirectory));

            _retryCheckOnUpdate = true; // клик по этой кнопке — заново проверить, а не искать ссылку автообновления
            UpdateButtonText = "ПОВТОРИТЬ";
            UpdateButtonVisibility = Visibility.Visible;
            PlayEnabled = false;
            PlayButtonVisibility = Visibility.Collapsed;
        }

        // Таймеры сайта работают, только пока сайт активен.
        void StartSiteTimers()
        {
            if (!SiteActive) return;
            // The timers are created only once and their Tick handlers attached only once. Later
            // calls just restart them, so a handler never runs twice per tick.
            if (_pingTimer == null)
            {
                _pingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
                // Each handler checks SiteActive again and ignores exceptions, because a failing
                // async lambda raised from a timer tick would otherwise reach the dispatcher.
                _pingTimer.Tick += async (_, __) => { try { if (SiteActive) await CheckPingAsync(); } catch { } };

                _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
                _liveTimer.Tick += async (_, __) => { try { if (SiteActive) await LoadLiveAsync(); } catch { } };

                _newsTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
                _newsTimer.Tick += async (_, __) => { try { if (SiteActive) { await LoadNewsAsync(); await LoadNotificationAsync(); } } catch { } };

                // Часы — раз в секунду для обратного отсчёта рестартов и состояния босса.
                _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _clockTimer.Tick += (_, __) =>
                {
                    if (!SiteActive) return;
                    Tick();
                    // At one tick per second, 600 ticks is 10 minutes between restart-schedule and
                    // daily-bonus refreshes.
                    if (++_slowTick >= 600) { _slowTick = 0; _ = LoadRestartAsync(); _ = LoadDailyBonusAsync(); }
                };
            }
            _pingTimer.Start();
            _liveTimer.Start();
            _newsTimer.Start();
            _clockTimer.Start();
            // Ping, restart and news are fetched once right away, so the panels do not wait for
            // the first 60-second or 10-minute tick.
            _ = CheckPingAsync();
            _ = LoadRestartAsync();
            _ = LoadNewsAsync();
        }

        void StopSiteTimers()
        {
            _pingTimer?.Stop();
            _liveTimer?.Stop();
            _newsTimer?.Stop();
            _clockTimer?.Stop();
            // The slow counter is reset so each project starts a full 10-minute cycle.
            _slowTick = 0;
        }

        void StartCatalogPollTimer()
        {
            var selected = _selectedProject;
            // Preview mode and projects without signed-catalog updates never poll, and a timer
            // left running from another project is stopped.
            if (_preview || !ClientUpdateChecker.SupportsSignedCatalogUpdates(selected))
            {
                StopCatalogPollTimer();
                return;
            }
            if (_catalogPollTimer == null)
            {
                _catalogPollTimer = new DispatcherTimer { Interval = ClientUpdateChecker.PollInterval };
                // Timer polls ignore the cooldown because the timer interval already limits their
                // rate.
                _catalogPollTimer.Tick += (_, __) => _ = ProbeRemoteCatalogAsync(enforceCooldown: false);
            }
            _catalogPollTimer.Start();
        }

        void StopCatalogPollTimer()
        {
            _catalogPollTimer?.Stop();
        }

        // Вернулись во вкладку — если проект давно не проверялся, дёргаем фоновую проверку.
        public void TriggerCatalogProbeIfStale()
        {
            if (_preview || _exiting) return;
            // The cooldown applies here because returning to the tab can happen many times in a
            // short period.
            _ = ProbeRemoteCatalogAsync(enforceCooldown: true);
        }

        /// <summary>
        /// Compares the remote catalog hash with the one in the last local manifest. On a mismatch
        /// it runs a file check, or waits while the game is running. The tray notice about pending
        /// files is shown once per project and hash.
        /// </summary>
        async Task ProbeRemoteCatalogAsync(bool enforceCooldown)
        {
            if (_preview || _exiting || _lifetimeCts.IsCancellationRequested) return;
            // The probe does not start while any check, download, launch or earlier probe is
            // running, so two operations never compete over the same folder.
            if (_isProbingCatalog || Busy || _isChecking || _launching
                || _downloadService.IsDownloading || DownloadService.IsEngineBusy) return;
            // After the user skipped a check, background probes do not start one again for this
            // project.
            if (_checkSkippedByUser) return;

            var project = _selectedProject;
            if (!ClientUpdateChecker.SupportsSignedCatalogUpdates(project)) return;

            var projectId = project.Id;
            var dir = _gameDirectory;
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            // Without the project executable there is no installed client to compare, so probing
            // is pointless.
            if (!File.Exists(Path.Combine(dir, project.Exe64))) return;

            var now = DateTime.UtcNow;
            if (enforceCooldown
                && _lastCatalogProbeUtc.TryGetValue(projectId, out var last)
                && ClientUpdateChecker.IsProbeCooldownActive(last, now, ClientUpdateChecker.TabProbeCooldown))
                return;

            int gen = _switchGen;
            var pt = _projectCts?.Token ?? _lifetimeCts.Token;
            _isProbingCatalog = true;
            // The time is recorded before the fetch, so a failed or cancelled probe still counts
            // for the cooldown.
            _lastCatalogProbeUtc[projectId] = now;

            string remoteSha;
            try
            {
                remoteSha = await ClientUpdateChecker.FetchRemoteCatalogSha256Async(projectId, pt);
            }
            catch (OperationCanceledException) { return; }
            catch { return; }
            finally { _isProbingCatalog = false; }

            if (string.IsNullOrEmpty(remoteSha)) return;
            // The await may span a project switch or the start of other work, so every guard is
            // checked again against the state captured before it.
            if (_exiting || gen != _switchGen || !ReferenceEquals(project, _selectedProject)) return;
            if (Busy || _isChecking || _launching || _downloadService.IsDownloading
                || DownloadService.IsEngineBusy) return;

            // The folder may have changed while the fetch ran. In that case the result does not
            // apply to the current folder.
            if (!JobDirSame(dir, _gameDirectory)) return;

            var local = _lastManifest?.CatalogSha256;
            // A refresh is needed when the hashes differ, or when play is allowed without a check
            // and no local hash is known.
            var needsRefresh = ClientUpdateChecker.NeedsCatalogRefresh(local, remoteSha)
                || (_playUnchecked && string.IsNullOrEmpty(local));
            if (!needsRefresh) return;

            // The cached check result is dropped so the next switch or start does not skip the
            // overlay on outdated data.
            _projectCheckCache.Invalidate(projectId);

            // While the game is running its files are not checked. The hash is kept so the
            // deferral is logged only once per new remote hash.
            if (GameClient.IsProjectGameRunning(project.ProcessNames, dir))
            {
                if (!string.Equals(_deferredCatalogSha, remoteSha, StringComparison.OrdinalIgnoreCase))
                {
                    _deferredCatalogSha = remoteSha;
                    FileLogger.Info(projectId + ": в фоне обнаружено обновление клиента (" +
                        ClientUpdateChecker.ShortHash(local) + " → " + ClientUpdateChecker.ShortHash(remoteSha) +
                        "), отложено до закрытия игры");
                }

                return;
            }

            // The game is not running, so the deferral is cleared and the file check goes ahead.
            _deferredCatalogSha = null;
            FileLogger.Info(projectId + ": в фоне обнаружено обновление клиента (" +
                ClientUpdateChecker.ShortHash(local) + " → " + ClientUpdateChecker.ShortHash(remoteSha) +
                ") — проверяем файлы");
            await CheckFilesAndDecideAsync(force: false, startup: false);

            // Add returns false for a project and hash pair that was already seen, so a repeated
            // probe of the same update does not notify again.
            if (!_exiting && gen == _switchGen && ReferenceEquals(project, _selectedProject)
                && _pendingUpdates.Count > 0
                && _notifiedCatalogSha.Add(projectId + ":" + remoteSha))
            {
                TrayNotify?.Invoke(
                    PrineTo.Core.Loc.F("Доступно обновление {0}", project.Name),
                    PrineTo.Core.Loc.F("Нужно обновить: {0}.",
                        Plural(_pendingUpdates.Count, "файл", "файла", "файлов")));
            }
        }

        // Папки проектов не должны пересекаться: нормализуем и сравниваем без учёта регистра.
        static string NormDir(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Example: " D:\Games\Foo\ " becomes "D:\Games\Foo". A drive root "C:\" becomes "C:",
            // and the prefix checks in FolderOwner still work because they add the separator back.
            // Any exception from GetFullPath gives null.
            try { return Path.GetFullPath(path.Trim()).TrimEnd('\\', '/'); } catch { return null; }
        }

        // Другой проект, чья папка совпадает с этим путём, лежит внутри него или содержит его. Возвращает его название.
        public string FolderOwner(string path, string exceptProjectId = null)
        {
            return FolderOwner(path, exceptProjectId, out _);
        }

        // Вариант, возвращающий ещё и путь папки проекта-владельца.
        public string FolderOwner(string path, string exceptProjectId, out string ownerPath)
        {
            ownerPath = "";
            var p = NormDir(path);
            if (p == null || _settings.Projects == null) return null;
            // With no explicit exception, the current project is excluded.
            var except = exceptProjectId ?? _selectedProject?.Id ?? "";
            foreach (var kv in _settings.Projects)
            {
                if (string.Equals(kv.Key, except, StringComparison.OrdinalIgnoreCase)) continue;
                var q = NormDir(kv.Value?.GamePath);
                if (q == null) continue;
                // A match means the same folder or one inside the other. For example, "D:\Games\A"
                // against "D:\Games" matches through the "D:\Games\" prefix. The added separator
                // stops "D:\GamesX" from matching "D:\Games".
                if (string.Equals(p, q, StringComparison.OrdinalIgnoreCase)
                    || p.StartsWith(q + "\\", StringComparison.OrdinalIgnoreCase)
                    || q.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    // The stored path is returned as the user saw it, and the normalized form is
                    // used only when no stored path exists.
                    ownerPath = kv.Value?.GamePath ?? q;
                    // The registry name is preferred, and the settings key is used for projects
                    // the registry does not know.
                    return ProjectRegistry.Find(kv.Key)?.Name ?? kv.Key;
                }
            }
            return null;
        }

        static string FolderTakenText(string path, string owner, string ownerPath = "")
        {
            var picked = NormDir(path) ?? path;
            var taken = NormDir(ownerPath) ?? ownerPath;
            var suffix = " " + PrineTo.Core.Loc.T("У каждого проекта своя папка — выберите другую.");
            // The wording depends on the overlap: the same folder (or an unknown owner path), the
            // chosen folder inside the owner's, or the owner's folder inside the chosen one.
            if (taken.Length == 0 || string.Equals(picked, taken, StringComparison.OrdinalIgnoreCase))
                return PrineTo.Core.Loc.F("Папка «{0}» уже используется проектом {1}.", path, owner) + suffix;
            if (picked.StartsWith(taken + "\\", StringComparison.OrdinalIgnoreCase))
                return PrineTo.Core.Loc.F("Папка «{0}» находится внутри папки проекта {1} («{2}»).", path, owner, ownerPath) + suffix;
            return PrineTo.Core.Loc.F("В папке «{0}» находится папка проекта {1} («{2}»).", path, owner, ownerPath) + suffix;
        }

        bool IsOwnedFolder(string dir)
        {
            var n = NormDir(dir);
            if (n == null) return false;

            // The current folder always counts as owned, even before it is recorded in
            // OwnedFolders.
            if (string.Equals(n, NormDir(_gameDirectory), StringComparison.OrdinalIgnoreCase))
                return true;

            if (_proj.OwnedFolders == null) return false;

            foreach (var f in _proj.OwnedFolders)
                if (string.Equals(n, NormDir(f), StringComparison.OrdinalIgnoreCase))
                    return true;

            return false;
        }

        // Запоминает папку, которую лаунчер использовал для проекта.
        void MarkOwnedFolder(string dir)
        {
            // Unlike IsOwnedFolder, this check ignores the current folder, so the current folder
            // can still be added to the list.
            if (string.IsNullOrWhiteSpace(dir) || IsOwnedFolderListed(dir)) return; // без дублей
            _proj.OwnedFolders ??= new List<string>();
            _proj.OwnedFolders.Add(dir.Trim());

            // The list is capped at 20 entries by removing the oldest ones from the front.
            while (_proj.OwnedFolders.Count > 20)
                _proj.OwnedFolders.RemoveAt(0);
        }

        bool IsOwnedFolderListed(string dir)
        {
            var n = NormDir(dir);
            if (n == null || _proj.OwnedFolders == null) return false;

            return _proj.OwnedFolders.Any(f => string.Equals(n, NormDir(f), StringComparison.OrdinalIgnoreCase));
        }

        // Есть ли в папке клиент WoW 3.3.5a: exe проекта, Wow.exe или основные MPQ-архивы в Data.
        public static bool HasWowClient(string dir, ProjectProfile p)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return false;
                // Any one of three executable names is enough: Wow.exe, the project's 64-bit
                // executable, or its legacy executable when one is set.
                if (File.Exists(Path.Combine(dir, "Wow.exe"))
                    || File.Exists(Path.Combine(dir, p.Exe64))
                    || (!string.IsNullOrEmpty(p.LegacyExecutable) && File.Exists(Path.Combine(dir, p.LegacyExecutable))))
                    return true;
                var data = Path.Combine(dir, "Data");
                // Without an executable, one of the two core archives in Data also counts as an
                // installed client. An I/O error gives false.
                return File.Exists(Path.Combine(data, "common.MPQ")) || File.Exists(Path.Combine(data, "lichking.MPQ"));
            }
            catch { return false; }
        }

        // Проверяет, что в папку (или в ближайшую существующую родительскую) можно писать.
        // Возвращает текст ошибки с подсказкой или null, если папка годится.
        public static string CheckWritable(string dir)
        {
            string root = null;
            try
            {
                var full = Path.GetFullPath(dir ?? "");
                // The loop walks up to the nearest existing ancestor, at most 64 levels. For
                // "E:\New\Sub" when only "E:\" exists, root becomes "E:\".
                for (int i = 0; i < 64 && !string.IsNullOrEmpty(full); i++, full = Path.GetDirectoryName(full))
                    if (Directory.Exists(full)) { root = full; break; }
            }
            catch { }

            if (root == null) return Loc.F("Диск папки «{0}» недоступен. Выберите другую папку, например C:\\Games.", dir ?? "");

            // A random name means the probe never collides with a real file or with another probe.
            var test = Path.Combine(root, ".terra_write_test_" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // CreateNew fails if the file exists. Writing one byte proves write access, and
                // DeleteOnClose removes the file when the stream closes.
                using (var _ = new FileStream(test, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                    _.WriteByte(0);
                if (File.Exists(test)) File.Delete(test);
                return null;
            }
            catch (Exception ex)
            {
                // Cleanup must not hide the real error, so any delete failure is ignored.
                try { if (File.Exists(test)) File.Delete(test); } catch { }
                FileLogger.Warn("Нет прав на запись в " + root + ": " + ex.Message);
                return Loc.T("Нет прав на запись в эту папку. Выберите папку вне Program Files, например C:\\Games");
            }
        }

        // Выбирает папку игры проекта. Для чужого клиента WoW спрашивает игрока. Непустую папку без клиента
        // и с другим именем заменяет подпапкой с именем проекта. Папку, занятую другим проектом
        // или недоступную для записи, отклоняет.
        public string PickGameFolder(Window owner)
        {
            var p = _selectedProject;
            if (p == null || _preview) return null;
            var start = BrowseGameFolder(owner);
            if (start == null) return null;

            var dir = start;
            try
            {
                // At most three passes. Each pass may move dir into a project subfolder, and the
                // next pass checks that subfolder again.
                for (int step = 0; step < 3; step++)
                {
                    if (HasWowClient(dir, p))
                    {
                        // A folder this project already used is accepted without asking.
                        if (IsOwnedFolder(dir)) break;
                        var sub = Path.Combine(dir, p.DefaultFolderName);
                        // A separate subfolder is offered only when the project has a default
                        // folder name and the chosen folder is not already named that way.
                        var hasSub = !string.IsNullOrEmpty(p.DefaultFolderName)
                            && !string.Equals(Path.GetFileName(dir.TrimEnd('\\', '/')), p.DefaultFolderName, StringComparison.OrdinalIgnoreCase);

                        var text = PrineTo.Core.Loc.F("В этой папке уже есть клиент WoW 3.3.5a. {0} обновит в ней {1} и файлы клиента, а лишние файлы и чужие патчи удалит (папки Interface, WTF и Screenshots сохранятся) — другой сервер из этой папки перестанет запускаться.", p.Name, p.Exe64) + "\n\n" + dir
                            + (hasSub ? "\n\n" + PrineTo.Core.Loc.F("«Поставить отдельно» — установить {0} в подпапку «{1}».", p.Name, sub) : "");
                        var ans = hasSub
                            ? Dialogs.Show(text, Caption, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning,
                                new[] { Loc.T("Использовать папку"), Loc.T("Поставить отдельно"), Loc.T("Отмена") })
                            : Dialogs.Show(text, Caption, MessageBoxButton.OKCancel, MessageBoxImage.Warning,
                                new[] { Loc.T("Использовать папку"), Loc.T("Отмена") });

                        FileLogger.Info($"Папка {dir}: чужой клиент WoW, ответ игрока: {ans}");
                        if (ans == MessageBoxResult.Yes || ans == MessageBoxResult.OK) break;              // папка согласована,
                        if (ans == MessageBoxResult.No && hasSub) { dir = sub; continue; }                  // подпапка,
                        return null;                                                                        // отмена
                    }

                    // Клиента нет, а папка не пуста и не названа как этот проект — ставим не в неё
                    // (там может лежать чужое), а в подпапку проекта. Пустую папку или папку
                    // с именем проекта берём как есть.
                    var empty = !Directory.Exists(dir) || !Directory.EnumerateFileSystemEntries(dir).Any();
                    var named = string.Equals(Path.GetFileName(dir.TrimEnd('\\', '/')), p.DefaultFolderName, StringComparison.OrdinalIgnoreCase);
                    if (empty || named || string.IsNullOrEmpty(p.DefaultFolderName)) break;
                    var rec = Path.Combine(dir, p.DefaultFolderName);
                    FileLogger.Info("Папка " + dir + " не пуста и без клиента " + p.Name + " — клиент будет в " + rec);
                    // Example: a non-empty "D:\Games" with no client and a default name of "X"
                    // becomes "D:\Games\X". The next pass finds it missing, treats it as empty and
                    // stops there.
                    dir = rec;
                }
            }
            catch (Exception ex) { FileLogger.Warn("Выбор папки: " + ex.Message); }

            var conflict = FolderOwner(dir, p.Id, out var conflictPath);
            if (conflict != null)
            {
                // If the folder the user picked already conflicts, that path is shown. Otherwise
                // the derived subfolder is shown, because that is where the conflict is.
                var shownPath = FolderOwner(start, p.Id) != null ? start : dir;
                var msg = FolderTakenText(shownPath, conflict, conflictPath);
                FileLogger.Warn("Папка " + dir + " отклонена для " + p.Id + ": занята проектом " + conflict + " (" + conflictPath + ")");
                Dialogs.Show(msg, Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            // The write check runs on the final folder, which may not exist yet. CheckWritable
            // tests its nearest existing parent.
            var unwritable = CheckWritable(dir);
            if (unwritable != null)
            {
                FileLogger.Warn("Папка " + dir + " отклонена для " + p.Id + ": " + unwritable);
                Dialogs.Show(unwritable, Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            return dir;
        }

        // Назначает проекту папку. Возвращает false, если папку не удалось создать.
        bool UseGameFolder(string dir)
        {
            if (_selectedProject == null) return false;
            // The folder is created first, so a failure leaves the project's current folder and
            // state unchanged.
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex)
            {
                FileLogger.Error("Создание папки игры", ex);
                Dialogs.Show(Loc.F("Не удалось создать папку «{0}»: {1}", dir, ex.Message), Caption, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            FileLogger.Info("Папка игры (" + _selectedProject.Id + "): " + (_gameDirectory.Length > 0 ? _gameDirectory : "—") + " → " + dir);
            _gameDirectory = dir;
            // Recording the folder means a later pick of it skips the foreign-client prompt.
            MarkOwnedFolder(dir);
            // Cached results, pending updates and estimates were based on the old folder and are
            // dropped so the next check starts clean.
            _projectCheckCache.Invalidate(_selectedProject.Id);
            _pendingUpdates.Clear();          // те считались по старой папке
            _cachedManifest = null;
            _installEstimate = null;
            _retryCheckOnUpdate = false;
            HideFlowNotice();
            SaveSettings();
            UpdateGamePathDisplay();
            RaiseClientChanged();
            return true;
        }

        void OnBrowseFolder()
        {
            if (_selectedProject == null || _preview) return;
            // Changing the folder during a check, download or launch would move files out from
            // under that work, so the request is refused with a notice.
            if (Busy || _downloadService.IsDownloading || _isChecking || _launching)
            {
                ShowLocalNotice("Идёт проверка или загрузка — сменить папку и починить клиент можно после неё.");
                return;
            }

            var dir = PickGameFolder(Application.Current?.MainWindow);
            if (dir == null) return;

            // Picking the current folder again, while it exists, only starts a new check and does
            // not reset anything.
            if (string.Equals(NormDir(dir), NormDir(_gameDirectory), StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(dir))
            {
                // Та же папка, что уже выбрана: просто перепроверяем файлы
                _ = CheckFilesAndDecideAsync(force: false);
                return;
            }

            // The new folder is checked only after it has been created and assigned.
            if (!UseGameFolder(dir)) return;
            _ = CheckFilesAndDecideAsync(force: false);
        }

        void OpenGameFolder()
        {
            if (_preview || string.IsNullOrEmpty(_gameDirectory) || !Directory.Exists(_gameDirectory)) return;
            // Shell execute opens the folder in the system file browser. A failure is only logged.
            try { Process.Start(new ProcessStartInfo { FileName = _gameDirectory, UseShellExecute = true }); }
            catch (Exception ex) { FileLogger.Error("OpenGameFolder", ex); }
        }

        public void ApplyDesignPreview()
        {
            // The preview project and state come from the design-preview settings. Find may return
            // null, which the overload receives as is.
            ApplyDesignPreview(ProjectRegistry.Find(DesignPreviewProject), DesignPreviewState);
        }
    }
}
