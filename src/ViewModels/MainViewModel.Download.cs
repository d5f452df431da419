/*
 * Downloads the game client for the main view model. Before a launch it fetches any missing 64-bit
 * client files listed in the server manifest, and from the update button it runs full installs and
 * updates. It also reacts to the download service's progress and error events. Ensure64FilesAsync
 * and OnUpdateAsync lock the UI through Busy and the button visibilities, then report back through
 * UpdateUI and flow notices. The fields _lastManifest, _cachedManifest, _pendingUpdates and
 * _projectCheckCache link these paths to the file check. The error and skip handlers empty
 * _pendingUpdates, so the next update press with the exe present becomes a recheck via
 * CheckFilesAndDecideAsync. The file also stores and writes the project's allowed realmlist host
 * and measures ping, falling back from ICMP to a timed TCP connect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Ookii.Dialogs.Wpf;
using PrineTo.Core;
using PrineTo.Models;
using PrineTo.Services;
using PrineTo.UI;
using WpfApp = System.Windows.Application;

namespace PrineTo.ViewModels
{
    /// <summary>
    /// MainViewModel: конфигурация по <see cref="ProjectProfile"/>, установка game-клиента,
    /// PLAY→Realmlist.
    /// </summary>
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        #region Конфиг и подбор рабочего источника

        /// <summary>Докачивает недостающие файлы 64-битного клиента перед запуском.</summary>
        private async Task<bool> Ensure64FilesAsync()
        {
            string gameDir, prevMessage;
            FileManifestResponse manifest = _lastManifest;
            // Starts from the last manifest held in memory, which may be null. The missing list
            // comes from the game folder alone, so an empty list does not yet prove the files
            // match the manifest.
            IReadOnlyList<string> missing = GameClient.MissingFor64(_gameDirectory, manifest);

            if (missing.Count == 0)
            {
                // With nothing missing and no manifest there is nothing to compare against, so the
                // launch goes ahead. With a manifest, the fetch plan must also report Ready.
                // Otherwise control falls through and the cached manifest is used without fetching
                // again.
                if (manifest == null || GameClient.PlanFetch64(manifest, _gameDirectory).Ready) return true;
            }

            if (missing.Count > 0)
            {
                // The current message is saved so it can be put back once the manifest fetch ends,
                // whatever the fetch returns.
                prevMessage = _messageRaw;
                MessageText = "Получаем список файлов 64-битного клиента…";
                ManifestFetchResult fetch;
                try
                {
                    if (_manifestSource == null) return false;
                    fetch = await _manifestSource.FetchAsync(_lifetimeCts.Token);
                }
                catch (ObjectDisposedException) { return false; }
                // The launcher may have started closing during the await. In that case no notice
                // is shown and the launch is abandoned.
                if (_exiting) return false;
                if (fetch.Status == ManifestFetchStatus.Ok && fetch.Manifest != null)
                {
                    manifest = fetch.Manifest;
                    // A good fetch replaces the shared _lastManifest, so later checks and launches
                    // use the fresh list. Its realmlist is also offered for saving. A failed fetch
                    // keeps the old manifest, which may still be null.
                    _lastManifest = manifest;
                    RememberRealmlist(manifest);
                }
                else FileLogger.Warn("Список файлов для 64 бит недоступен: " + fetch.ErrorMessage);
                MessageText = prevMessage;
                RaiseClientChanged();
            }
            if (manifest == null)
                return Report64Unavailable(Loc.T("Не удалось получить список файлов с сервера — 64-битный клиент нельзя скачать. Проверьте интернет."));

            GameClient.Fetch64Plan plan = GameClient.PlanFetch64(manifest, _gameDirectory);
            // Files the plan needs that the server manifest does not list cannot be fetched at
            // all. Downloading is refused and their names are shown.
            if (plan.NotOnServer.Count > 0)
            {
                FileLogger.Warn("Файлов 64-бит нет в списке сервера: " + string.Join(", ", plan.NotOnServer));
                return Report64Unavailable(Loc.F("Файлов 64-битного клиента нет на сервере: {0}.", string.Join(", ", plan.NotOnServer)));
            }
            if (plan.Ready) return true;
            // Downloading needs a base URL from the loaded config. Without one, the same no-list
            // message is shown as when the manifest is missing.
            if (_config == null || string.IsNullOrEmpty(_config.FilesBaseUrl))
                return Report64Unavailable(Loc.T("Не удалось получить список файлов с сервера — 64-битный клиент нельзя скачать. Проверьте интернет."));

            List<string> paths = plan.ToDownload.Select(f => f.Path).ToList();
            FileLogger.Info("Докачиваем 64-битный клиент перед запуском: " + string.Join(", ", paths) + " (" + DownloadService.FormatBytes(plan.Bytes) + ")");
            // The update button's visibility is saved before it is hidden, so the finally block
            // can restore it rather than forcing it visible or hidden.
            Visibility updateVis = UpdateButtonVisibility;
            Busy = true;
            PlayEnabled = false;
            PlayButtonVisibility = Visibility.Collapsed;
            UpdateButtonVisibility = Visibility.Collapsed;
            SkipCheckVisibility = Visibility.Collapsed;
            UpdateUI(0, "ЗАГРУЗКА 64 БИТ", Loc.F("Скачиваем 64-битный клиент: {0}", DownloadService.FormatBytes(plan.Bytes)));
            List<string> bad = new List<string>();
            FilesDownloadResult result;
            try
            {
                result = await _downloadService.DownloadFilesAsync(_config.FilesBaseUrl, _gameDirectory, paths, manifest, "ЗАГРУЗКА 64 БИТ");
                // The folder is copied into a local so the Task.Run lambda uses the value from
                // this moment, not the field read later on a worker thread.
                gameDir = _gameDirectory;
                // Hashes are verified only after a download that reports Ok. Otherwise bad stays
                // empty and the failure reasons come from result.
                if (result.Ok)
                    bad = await Task.Run(() => GameClient.Verify64(manifest, gameDir));
            }
            finally
            {
                // Runs even if the download throws. This puts the play button and progress
                // controls back, so the UI never stays locked in Busy state.
                SpeedVisibility = Visibility.Collapsed;
                DownloadControlsVisibility = Visibility.Collapsed;
                IsPaused = false;
                CurrentFileName = "";
                EtaText = "";
                Busy = false;
                PlayEnabled = true;
                PlayButtonVisibility = Visibility.Visible;
                UpdateButtonVisibility = updateVis;
                RaiseClientChanged();
            }
            // A stop caused by quitting the launcher is silent: false without a notice, so no
            // dialog appears during shutdown.
            if (result.Stopped || _exiting)
            {
                FileLogger.Info("Докачка 64 бит остановлена выходом из лаунчера — игра не запускается, вопросов нет");
                return false;
            }
            // Another download or check already holds the service. The player is told to wait and
            // press play again, and no notice is raised.
            if (result.Busy)
            {
                MessageText = "Идёт загрузка или проверка файлов — дождитесь её окончания и нажмите «ИГРАТЬ» снова.";
                return false;
            }
            // Success needs both a clean download and an empty verification list. Either one
            // failing leads to the reason chain below.
            if (result.Ok && bad.Count == 0)
            {
                FileLogger.Info("64-битный клиент докачан и проверен");
                UpdateUI(100, "МОЖНО ИГРАТЬ", "64-битный клиент скачан.");
                return true;
            }
            string why;
            // The reason is picked in fixed order: cancellation, then the error text, then failed
            // file names, and last the post-download hash check. For example, Ok with bad =
            // ["a.exe"] skips the first three and names a.exe in the antivirus hint.
            if (result.Cancelled)
                why = Loc.T("Скачивание 64-битного клиента отменено.");
            else if (result.Error.Length > 0)
                why = Loc.F("Не удалось скачать 64-битный клиент: {0}", Loc.T(result.Error));
            else if (result.Failed.Count > 0)
                why = Loc.F("Не удалось скачать 64-битный клиент: {0}", string.Join(", ", result.Failed));
            else
                why = Loc.F("Файлы 64-битного клиента не прошли проверку после скачивания: {0}. Возможно, их удаляет антивирус — добавьте папку игры в исключения.", string.Join(", ", bad));
            FileLogger.Warn("Докачка 64 бит не удалась: " + why);
            // The status line only tells cancelled apart from not downloaded. The detailed reason
            // goes to the log and the flow notice.
            UpdateUI(0, "МОЖНО ИГРАТЬ", result.Cancelled ? "Скачивание 64-битного клиента отменено." : "64-битный клиент не скачан.");
            return Report64Unavailable(why);
        }

        /// <summary>
        /// Always returns false, so callers can return its result directly. The notice is skipped
        /// while the launcher is exiting.
        /// </summary>
        private bool Report64Unavailable(string problem)
        {
            if (!_exiting) ShowFlowNotice(problem);
            return false;
        }

        private string AlreadyRunningNotice(ProjectProfile project)
        {
            // The text is built inline from project.Name in each language instead of going through
            // Loc, picked by Loc.En.
            return Loc.En
                ? project.Name + " is already running. Only one window of this game can be open at a time."
                : project.Name + " уже запущен. Одновременно можно открыть только одно окно этой игры.";
        }

        /// <summary>Перед запуском вышло обновление клиента: показываем причину и кнопку обновления вместо «ИГРАТЬ».</summary>
        private void PrepareLaunchUpdate(string projectId, string gameDirectory, FileManifestResponse freshManifest, List<string> updates)
        {
            // Dropping the cached check result and the deferral and skip flags makes the next file
            // check run fully once the update is done.
            _projectCheckCache.Invalidate(projectId);
            _deferredCatalogSha = null;
            _checkSkippedByUser = false;
            _retryCheckOnUpdate = false;
            SetPlayUnchecked(false);
            // The fresh manifest is stored as both last and cached. OnUpdateAsync passes
            // _cachedManifest to DownloadUpdatesAsync, so the update uses this list and not an
            // older one.
            _lastManifest = freshManifest;
            _cachedManifest = freshManifest;
            RememberRealmlist(freshManifest);
            // The list is copied, so later changes to the caller's list do not touch
            // _pendingUpdates.
            _pendingUpdates = new List<string>(updates);
            var message = Loc.F("Вышло обновление клиента — скачиваем: {0}.", Plural(updates.Count, "файл", "файла", "файлов"));
            string button = Loc.F("ОБНОВИТЬ ({0})", updates.Count);
            UpdateUI(0, "ОБНОВЛЕНИЕ", message);
            UpdateButtonText = button;
            UpdateButtonVisibility = Visibility.Visible;
            // Play is hidden and the update button shown with a file count, so the only way
            // forward is the update path.
            PlayEnabled = false;
            PlayButtonVisibility = Visibility.Collapsed;
            ShowFlowNotice(Loc.T("Вышло обновление клиента — начинаем загрузку."));
        }

        #endregion

        #region Загрузка и обновление

        /// <summary>Диалог выбора папки игры. Null — отменено.</summary>
        public string BrowseGameFolder(Window owner)
        {
            // The description depends on the selected project. A null project or one specific id
            // gets the fixed wording, and any other project gets its name put into the text.
            var dlg = new VistaFolderBrowserDialog
            {
                Description = _selectedProject == null || _selectedProject.Id == "elvezo"
                    ? Loc.T("Папка игры: пустая — для новой установки, или папка с клиентом Brightvale")
                    : Loc.F("Папка игры {0}: пустая — для новой установки, или папка с его клиентом", _selectedProject.Name),
                UseDescriptionForTitle = true,
                SelectedPath = _gameDirectory,
            };
            // Returns null when the dialog is cancelled or returns an empty path. A null owner
            // opens the dialog without a parent window.
            return (owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog()) == true && !string.IsNullOrEmpty(dlg.SelectedPath)
                ? dlg.SelectedPath
                : null;
        }

        private async Task OnUpdateAsync(bool resume = false, bool keepFlowNotice = false)
        {
            // Tester access is checked before anything else. Preview mode, a missing config or no
            // project then end the press with no change.
            if (!await CheckTesterAccessAsync()) return;
            if (_preview || _config == null || _selectedProject == null) return;

            if (string.IsNullOrEmpty(_gameDirectory))
            {
                string picked = null;
                // Dispatcher.Invoke runs the dialog on the UI thread and blocks until it closes.
                // picked stays null if there is no main window or the user cancels.
                WpfApp.Current.Dispatcher.Invoke(() =>
                {
                    var dlg = new VistaFolderBrowserDialog
                    {
                        Description = _selectedProject.Id == "elvezo"
                            ? Loc.T("Выберите папку с Elvezo Online: пустую для новой установки или ту, где уже стоит клиент Brightvale")
                            : Loc.F("Выберите папку с сервером {0}: пустую для новой установки или папку его клиента", _selectedProject.Name),
                        UseDescriptionForTitle = true,
                        SelectedPath = _gameDirectory,
                    };
                    if (MainWindow.Current != null && dlg.ShowDialog(MainWindow.Current) == true)
                        picked = dlg.SelectedPath;
                });
                // If the folder is rejected, the button is reset to its choose-folder state. A
                // good folder goes to a file check instead of starting a download, so the check
                // decides install or update.
                if (picked == null || !UseGameFolder(picked))
                {
                    UpdateButtonText = "ВЫБРАТЬ ПАПКУ";
                    UpdateButtonVisibility = Visibility.Visible;
                    return;
                }
                await CheckFilesAndDecideAsync(false, false);
                return;
            }

            // A retry flag or a folder that has since vanished sends the press back to the file
            // check. The flag is cleared first so the following press downloads.
            if (_retryCheckOnUpdate || !Directory.Exists(_gameDirectory))
            {
                _retryCheckOnUpdate = false;
                await CheckFilesAndDecideAsync(false, false);
                return;
            }

            string exePath = Path.Combine(_gameDirectory, GameClient.Exe64);
            // With the client exe present and no pending updates, there is nothing to download.
            // This is the path the retry and check buttons take after errors or a skipped check.
            if (File.Exists(exePath) && _pendingUpdates.Count == 0)
            {
                await CheckFilesAndDecideAsync(false, false);
                return;
            }

            // Updating while the game runs from this folder needs explicit consent, since files in
            // use cannot be replaced. Any answer but Yes ends the press.
            if (File.Exists(exePath) && GameClient.IsGameRunning(_gameDirectory))
            {
                FileLogger.Warn("Обновление клиента при запущенной игре — спрашиваем игрока");
                if (Dialogs.Show(Loc.T("Игра сейчас запущена. Закройте её перед обновлением, иначе занятые файлы клиента не удастся заменить. Продолжить обновление?"),
                        Caption, MessageBoxButton.YesNo, MessageBoxImage.Warning,
                        Loc.T("Обновить всё равно"), Loc.T("Отмена")) != MessageBoxResult.Yes)
                    return;
            }

            // The disk space check runs only for a fresh install that is not being resumed.
            // Resuming skips it, because part of the client is already on disk.
            if (!File.Exists(exePath) && !resume)
            {
                // A cached manifest gives a fresh estimate. Without one, the last stored estimate
                // is reused. Free space is read again on every press, so freeing disk space lets
                // the same estimate pass.
                var install = _cachedManifest != null
                    ? DownloadService.EstimateInstall(_cachedManifest, _gameDirectory)
                    : _installEstimate;
                if (install != null)
                {
                    _installEstimate = install;
                    install.FreeBytes = DownloadService.FreeSpace(_gameDirectory);
                    if (!install.EnoughSpace)
                    {
                        var again = Dialogs.Show(LowSpaceText(install),
                            Caption, MessageBoxButton.YesNo, MessageBoxImage.Warning,
                            Loc.T("Выбрать другую папку"), Loc.T("Отмена"));
                        FileLogger.Info($"Мало места перед установкой ({DownloadService.FormatBytes(install.FreeBytes)} из {DownloadService.FormatBytes(install.DiskWantBytes)}): ответ {again}");
                        // Yes opens the folder picker. Either answer ends this press without
                        // downloading.
                        if (again == MessageBoxResult.Yes) OnBrowseFolder();
                        return;
                    }
                }
            }

            if (!keepFlowNotice) HideFlowNotice();
            // From here the UI is locked for the download. Busy is not cleared in this method.
            SetPlayUnchecked(false);
            UpdateButtonVisibility = Visibility.Collapsed;
            PlayEnabled = false;
            PlayButtonVisibility = Visibility.Collapsed;
            SkipCheckVisibility = Visibility.Collapsed;

            Busy = true;
            UpdateUI(0, "ПОДГОТОВКА", resume ? "Продолжаем загрузку…" : "Начинаем загрузку…");

            // A missing exe means a full install. Otherwise only the files in _pendingUpdates are
            // fetched.
            if (!File.Exists(exePath))
                await _downloadService.DownloadFullClientAsync(_config.FilesBaseUrl, _gameDirectory);
            else
            {
                FileManifestResponse manifest = _cachedManifest;
                // For one specific project id, the manifest is fetched again right before
                // updating, so the download is checked against the current server list.
                if (_selectedProject.Id == "arena" && _manifestSource != null)
                {
                    var fresh = await _manifestSource.FetchAsync(_lifetimeCts.Token);
                    // The launcher closed during the fetch, so the method stops without changing
                    // the UI.
                    if (_exiting) return;
                    if (!fresh.IsSuccess || fresh.Manifest == null)
                    {
                        Busy = false;
                        UpdateUI(0, "НЕТ СВЯЗИ", Loc.T("Не удалось получить список для загрузки Arena Copium."));
                        UpdateButtonVisibility = Visibility.Visible;
                        return;
                    }
                    // If the server's file set changed since the last check, or nothing was
                    // cached, the pending update list is stale. Busy is cleared and a new check is
                    // run instead.
                    if (manifest == null || !SameArenaInventory(manifest, fresh.Manifest))
                    {
                        Busy = false;
                        await CheckFilesAndDecideAsync(false, false);
                        return;
                    }
                    manifest = fresh.Manifest;
                }
                await _downloadService.DownloadUpdatesAsync(_config.FilesBaseUrl, _gameDirectory, _pendingUpdates, manifest);
            }
        }

        /// <summary>
        /// Manifests match only with the same count and, for every right-hand file, a left entry at
        /// the same path with equal Size and SignedSha256. Paths are compared with slashes
        /// normalised and case ignored, so "Data\x.MPQ" matches "data/x.mpq".
        /// </summary>
        private static bool SameArenaInventory(FileManifestResponse left, FileManifestResponse right)
        {
            if (left.Files.Count != right.Files.Count) return false;
            var old = left.Files.ToDictionary(f => f.Path.Replace('\\', '/'), StringComparer.OrdinalIgnoreCase);
            return right.Files.All(f => old.TryGetValue(f.Path.Replace('\\', '/'), out var prev)
                && prev.Size == f.Size && prev.SignedSha256 == f.SignedSha256);
        }

        private void OnPause(object p)
        {
            // The paused state is read back from the service after the call, not assumed. If the
            // service is no longer paused, the last progress text is restored.
            _downloadService.Pause();
            IsPaused = _downloadService.IsPaused;
            if (IsPaused)
            {
                StatusText = "ПАУЗА";
                MessageText = "Загрузка приостановлена";
                EtaText = "";
            }
            else if (_lastProgress != null && _downloadService.IsDownloading)
            {
                StatusText = _lastProgress.Status;
                MessageText = Dots(_lastProgress.SizeText);
                // Speed shows a connecting hint until the next progress event brings a real value.
                SpeedText = Loc.T("подключение…");
            }
        }

        private void OnCancelDownload()
        {
            // During verification, with no transfer running, cancel needs no confirmation.
            if (!_downloadService.IsDownloading) { _downloadService.Cancel(); return; } // во время проверки просто отменяется

            long done = _downloadService.JobBytesDone, total = _downloadService.JobBytesTotal;
            // The message shows the downloaded amount when the job total is known, and a general
            // wording when it is zero.
            var result = Dialogs.Show(total > 0 ? Loc.F("Остановить загрузку? Скачанное ({0}) сохранится.", DownloadService.FormatSizeOf(done, total)) : Loc.T("Остановить загрузку? Скачанное сохранится."),
                Caption,
                MessageBoxButton.YesNo, MessageBoxImage.Question,
                Loc.T("Остановить"), Loc.T("Продолжить загрузку"));
            // IsDownloading is checked again after the modal dialog, since the download may have
            // ended while the dialog was open.
            if (result == MessageBoxResult.Yes && _downloadService.IsDownloading) _downloadService.Cancel();
        }

        private static string Dots(string s)
        {
            // Null becomes "", and each three-dot run becomes a single ellipsis character.
            return (s ?? "").Replace("...", "…");
        }

        private async Task OnRefreshAsync()
        {
            // Ignored while Busy, so a refresh cannot start a check on top of a download or
            // another check.
            if (_preview || _selectedProject == null || Busy) return;
            _checkSkippedByUser = false;
            _deferredCatalogSha = null;
            _projectCheckCache.Invalidate(_selectedProject.Id);
            // The project switch counter is taken before awaiting. If the user switches project
            // during loading, the stale refresh stops instead of checking the wrong folder.
            int gen = _switchGen;
            await LoadConfigurationAsync(gen, _projectCts?.Token ?? CancellationToken.None);
            if (gen != _switchGen) return;
            if (SiteActive)
            {
                await LoadNotificationAsync();
                LoadLiveAsync();
                LoadNewsAsync();
            }
            // The counter is checked again because the notification load also awaits. Busy is
            // checked again too, since a check may have started meanwhile.
            if (gen == _switchGen && _config != null && !string.IsNullOrEmpty(_gameDirectory) && !Busy)
                await CheckFilesAndDecideAsync(false, false);
        }

        private void OnSkipCheck()
        {
            // Only has an effect while a check runs. The cache entry is dropped so the skipped
            // project is checked again later.
            if (!_isChecking) return;
            _checkSkippedByUser = true;
            _projectCheckCache.Invalidate(_selectedProject?.Id);
            _checkCts?.Cancel();
            _isChecking = false;
            Busy = false;
            FileLogger.Info("Проверка пропущена пользователем");
            SkipCheckVisibility = Visibility.Collapsed;
            SpeedVisibility = Visibility.Collapsed;
            DownloadControlsVisibility = Visibility.Collapsed;

            // Whether play is allowed rests only on the 64-bit exe being in the folder.
            bool clientFound = !string.IsNullOrEmpty(_gameDirectory)
                && File.Exists(Path.Combine(_gameDirectory, GameClient.Exe64));
            if (clientFound)
            {
                UpdateUI(0, "ПРОПУЩЕНО", "Проверка пропущена — часть файлов может быть устаревшей.");
                PlayEnabled = true;
                PlayButtonVisibility = Visibility.Visible;
                // Emptying the pending updates makes the update button, now labelled check, run a
                // fresh file check through OnUpdateAsync and not an update.
                _pendingUpdates.Clear();
                UpdateButtonText = "ПРОВЕРИТЬ";
                UpdateButtonVisibility = Visibility.Visible;
                OnPlayReady();
                return;
            }

            UpdateUI(0, "УСТАНОВКА", "Клиент в этой папке не найден — нажмите «Установить».");
            UpdateButtonText = "УСТАНОВИТЬ";
            UpdateButtonVisibility = Visibility.Visible;
            PlayEnabled = false;
            PlayButtonVisibility = Visibility.Collapsed;
        }

        private void OnDownloadProgress(object sender, DownloadProgressEventArgs e)
        {
            // Progress may arrive off the UI thread, so all view updates are queued to the
            // dispatcher.
            WpfApp.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Events that arrive after a pause are dropped, so they cannot overwrite the
                // paused status. _lastProgress is kept so OnPause can restore the text on resume.
                if (_downloadService.IsPaused) return;
                _lastProgress = e;
                DownloadControlsVisibility = Visibility.Visible;
                ProgressValue = e.Percent;
                ProgressPercent = $"{e.Percent}%";
                StatusText = e.Status;
                MessageText = Dots(e.SizeText);
                SpeedText = Dots(e.SpeedText);
                bool showEta = !_downloadService.IsPaused && !string.IsNullOrEmpty(e.EtaText);
                // The remaining-time label appears only when the service sends ETA text.
                EtaText = showEta ? Loc.T("осталось ") + e.EtaText : "";
                SpeedVisibility = Visibility.Visible;
                CurrentFileName = e.CurrentFile ?? "";
            }));
        }

        /// <summary>Понятная игроку причина, по которой файлы не скачались. Файлы, придержанные из-за других, смотрим последними.</summary>
        private static string FailReasonText(DownloadJobSummary s)
        {
            // A null summary or an empty failed list gets a general message, without looking for
            // reasons.
            if (s == null || s.Failed.Count == 0) return Loc.T("часть файлов не скачана");

            string reason = "";
            // Held-back files, which failed only because other files did, sort last. The first
            // non-empty reason is then more likely a real cause.
            foreach (string file in s.Failed.OrderBy(f => IsHeldBack(s, f) ? 1 : 0))
            {
                if (s.Reasons.TryGetValue(file, out string r) && !string.IsNullOrEmpty(r))
                {
                    reason = r;
                    break;
                }
            }

            // Matching is by keywords in the lowercased reason, in this order. For example "HTTP
            // 404" hits the 404 rule before the generic http rule, giving "file not on server".
            string low = reason.ToLowerInvariant();
            if (low.Contains("404") || low.Contains("нет на сервере"))
                return Loc.T("файла нет на сервере");
            if (low.Contains("убрали из списка"))
                return Loc.T("файл убрали из списка сервера во время загрузки");
            if (low.Contains("md5"))
                return Loc.T("файл на сервере не совпадает со списком файлов");
            if (low.Contains("занят другой программой"))
                return Loc.En
                    ? "a file is locked by another program — close the game or antivirus"
                    : "файл занят другой программой — закройте игру или антивирус";
            if (low.Contains("записи на диск") || low.Contains("открыть файл"))
                return Loc.T("ошибка записи на диск — проверьте место и антивирус");
            if (low.Contains("меняется") || low.Contains("выкладка") || low.Contains("версию файла"))
                return Loc.T("файл на сервере сейчас обновляется — повторите позже");
            if (low.Contains("недопустимый путь"))
                return Loc.T("недопустимый путь в списке файлов");
            if (low.Contains("не все остальные файлы"))
                return Loc.T("скачаны не все файлы клиента");
            if (low.Contains("http"))
                return Loc.T("сервер отвечает ошибкой");
            // With no match, the raw reason is shown only in Russian mode. English mode, or an
            // empty reason, gets the general server message.
            return reason.Length > 0 && !Loc.En ? reason : Loc.T("сервер не отдал файл");
        }

        private static bool IsHeldBack(DownloadJobSummary s, string file)
        {
            // A file counts as held back when its recorded reason contains the phrase, ignoring
            // case.
            return s != null
                && s.Reasons.TryGetValue(file, out string reason)
                && reason != null
                && reason.IndexOf("не все остальные файлы", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void OnDownloadError(object sender, string error)
        {
            WpfApp.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Dropping the check cache and the cached manifest makes the next step start from
                // a fresh file check.
                _projectCheckCache.Invalidate(_selectedProject?.Id);
                ErrorReporter.Report("download_failed", "Ошибка загрузки: " + error, _selectedProject?.Id, null, null, null, null, null);
                UpdateUI(0, "ОШИБКА", error);
                ShowFlowNotice(Loc.T(error));
                // With pending updates empty, the retry button sends OnUpdateAsync to a recheck
                // when the exe exists, and to a full download when it does not.
                _pendingUpdates.Clear();
                _cachedManifest = null;
                SpeedVisibility = Visibility.Collapsed;
                DownloadControlsVisibility = Visibility.Collapsed;
                IsPaused = false;
                PlayEnabled = false;
                PlayButtonVisibility = Visibility.Collapsed;
                CurrentFileName = "";
                EtaText = "";
                Busy = false;
                UpdateButtonText = "ПОВТОРИТЬ";
                UpdateButtonVisibility = Visibility.Visible;
            }));
        }

        #endregion

        #region Realmlist и пинг

        /// <summary>Запоминает адрес сервера из списка файлов, если он из разрешённых для проекта.</summary>
        private void RememberRealmlist(FileManifestResponse manifest)
        {
            // Nothing is saved without a project, a manifest or a non-blank realmlist.
            if (_selectedProject == null || manifest == null || string.IsNullOrWhiteSpace(manifest.Realmlist)) return;
            // A host outside the project's allow list is logged and ignored, so a manifest cannot
            // redirect the saved realmlist.
            if (!_selectedProject.IsRealmlistAllowed(manifest.Realmlist))
            {
                FileLogger.Warn("Реалм " + _selectedProject.Id + ": " + manifest.Realmlist + " не из разрешённых адресов — не сохраняем");
                return;
            }
            // An equal host, ignoring case, is not saved again, which avoids a settings write on
            // every manifest fetch.
            if (string.Equals(_proj.Realmlist, manifest.Realmlist, StringComparison.OrdinalIgnoreCase)) return;
            string previous = _proj.Realmlist.Length > 0 ? _proj.Realmlist : "—";
            FileLogger.Info("Реалм " + _selectedProject.Id + ": " + previous + " → " + manifest.Realmlist);
            _proj.Realmlist = manifest.Realmlist;
            SaveSettings();
        }

        private bool WriteRealmlistBeforeLaunch(string selectedHost = null, GameRelay relay = null)
        {
            ProjectProfile project = _selectedProject;
            // Projects that do not write a realmlist, or have no game folder, let the launch go on
            // with true.
            if (project == null || !project.WritesRealmlist || string.IsNullOrEmpty(_gameDirectory)) return true;

            // Host priority is the relay address, then the host passed in, then the project's
            // saved realmlist. Surrounding spaces are trimmed.
            string host = (relay?.Address ?? selectedHost ?? project.Realmlist ?? "").Trim();
            // Every host must be a valid realm host. The allow list applies only without a relay,
            // so a relay address skips it.
            if (!TextManifestParser.IsValidRealmHost(host) || (relay == null && !project.IsRealmlistAllowed(host)))
            {
                FileLogger.Error("Неверный закреплённый адрес сервера проекта " + project.Id);
                return false;
            }

            string details;
            try
            {
                RealmlistWriter.Result r = RealmlistWriter.Write(_gameDirectory, host);
                // Files already written are logged even when others fail.
                if (r.Written.Count > 0)
                    FileLogger.Info("realmlist " + host + ": записано " + string.Join(", ", r.Written));
                if (r.Ok) return true;
                FileLogger.Warn("realmlist " + host + ": не удалось — " + string.Join("; ", r.Errors));
                // Only the first three errors go into the dialog. The full list is in the log.
                details = string.Join("\n", r.Errors.Take(3));
            }
            catch (Exception ex)
            {
                FileLogger.Error("realmlist", ex);
                details = ex.Message;
            }
            // During exit the write failure stays silent, but it still returns false, so the
            // launch stops.
            if (_exiting) return false;
            Dialogs.Show(Loc.F("Не удалось записать адрес нашего сервера {0}. Запуск приостановлен.", host)
                    + "\n\n" + details + "\n\n"
                    + Loc.T("Закройте игру, если она запущена из этой папки, и попробуйте снова. Подробности — в журнале."),
                Caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return false;
        }

        /// <summary>Пинг до сервера входа: ICMP, а если он не прошёл — время TCP-подключения.</summary>
        private async Task CheckPingAsync()
        {
            if (!SiteActive) return;
            // -1 means no measurement yet. Any exception from either probe leaves it there, and
            // the neutral text is shown.
            long ms = -1;
            try
            {
                using (var ping = new Ping())
                {
                    // ICMP with a 2000 ms timeout. Any status other than Success falls through to
                    // the TCP probe.
                    PingReply reply = await ping.SendPingAsync("logon.brightvale.example", 2000);
                    if (reply.Status == IPStatus.Success) ms = reply.RoundtripTime;
                }
            }
            catch { }

            if (ms < 0)
            {
                try
                {
                    var sw = Stopwatch.StartNew();
                    using (var tcp = new TcpClient())
                    {
                        Task connectTask = tcp.ConnectAsync("logon.brightvale.example", 3724);
                        // The connect races a 2500 ms delay. The time counts only if the connect
                        // won the race and the socket is connected.
                        Task first = await Task.WhenAny(connectTask, Task.Delay(2500));
                        sw.Stop();
                        if (first == connectTask && tcp.Connected) ms = sw.ElapsedMilliseconds;
                    }
                }
                catch { }
            }

            if (ms >= 0)
            {
                PingText = Loc.F("пинг {0} мс", ms);
                // Three bands: under 80 ms, 80 to 159 ms, and 160 ms or more. For example 120 ms
                // gets the middle brush.
                PingBrush = ms < 80 ? Frozen(142, 209, 79)
                    : ms < 160 ? Frozen(232, 179, 90)
                    : Frozen(217, 80, 60);
            }
            else
            {
                PingText = Loc.T("пинг —");
                PingBrush = Frozen(150, 140, 128);
            }
        }

        #endregion
    }
}
