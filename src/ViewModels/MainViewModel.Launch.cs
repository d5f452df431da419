using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PrineTo.Core;
using PrineTo.Models;
using PrineTo.Services;
using WpfApp = System.Windows.Application;

namespace PrineTo.ViewModels
{
    // Конец загрузки, рестарт сервера и запуск игры по кнопке «Играть».
    public partial class MainViewModel
    {
        #region Конец загрузки

        /// <summary>
        /// Counterpart of OnDownloadError for a job that ended without an error: finished,
        /// finished with files left behind, or stopped with «Отмена». The service stores its
        /// summary right before raising this event, so the summary is taken at once.
        /// </summary>
        private void OnDownloadCompleted(object sender, string message)
        {
            DownloadJobSummary summary = _downloadService.LastSummary;
            WpfApp.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                SpeedVisibility = Visibility.Collapsed;
                DownloadControlsVisibility = Visibility.Collapsed;
                IsPaused = false;
                CurrentFileName = "";
                EtaText = "";
                _lastProgress = null;
                Busy = false;
                // While the launcher closes nothing more is shown or checked.
                if (_exiting || _selectedProject == null) return;
                string projectId = _selectedProject.Id;
                // The job changed files in the folder, so the cached check result no longer holds.
                _projectCheckCache.Invalidate(projectId);
                string exePath = string.IsNullOrEmpty(_gameDirectory)
                    ? "" : Path.Combine(_gameDirectory, GameClient.Exe64);

                if (summary != null && summary.Cancelled)
                {
                    // Остановлено кнопкой «Отмена»: скачанное сохранено, та же кнопка продолжает загрузку.
                    PlayEnabled = false;
                    PlayButtonVisibility = Visibility.Collapsed;
                    // A stopped install gets the install screen, which shows the stopped job with
                    // the bytes left and the free disk space.
                    if (!File.Exists(exePath) && _cachedManifest != null)
                    {
                        ShowInstallState(_cachedManifest, _gameDirectory);
                        return;
                    }
                    // A stopped update keeps its pending list, so the button downloads the same
                    // files again. The percentage stays below 100 while bytes remain.
                    int stoppedPct = Math.Max(0, Math.Min(99, summary.Percent));
                    UpdateUI(stoppedPct, "ОСТАНОВЛЕНО", summary.BytesTotal > 0
                        ? Loc.F("Загрузка остановлена на {0} %. Скачанное сохранено · осталось {1}", stoppedPct,
                            DownloadService.FormatSize(Math.Max(0, summary.BytesTotal - summary.BytesDone)))
                        : message);
                    UpdateButtonText = "ПРОДОЛЖИТЬ ЗАГРУЗКУ";
                    UpdateButtonVisibility = Visibility.Visible;
                    return;
                }

                if (summary != null && summary.Failed.Count > 0)
                {
                    string reason = FailReasonText(summary);
                    ErrorReporter.Report("download_failed", "Загрузка завершена с ошибками: " + message, projectId, null, null, null, null, null);
                    // «Повторить» checks the files again first: a file dropped from the server list
                    // cannot be downloaded by name, and the check finds what is really missing.
                    _retryCheckOnUpdate = true;
                    UpdateUI(Math.Max(0, Math.Min(99, summary.Percent)), "ЧАСТИЧНО", message);
                    ShowFlowNotice(Loc.F("Часть файлов не скачана: {0}. Нажмите «Повторить».", reason));
                    PlayEnabled = false;
                    PlayButtonVisibility = Visibility.Collapsed;
                    UpdateButtonText = "ПОВТОРИТЬ";
                    UpdateButtonVisibility = Visibility.Visible;
                    return;
                }

                // Всё скачано: файлы проверяются заново, и проверка сама предложит «Играть».
                FileLogger.Info(projectId + ": " + message + " — проверяем файлы");
                _pendingUpdates.Clear();
                _retryCheckOnUpdate = false;
                _ = CheckFilesAndDecideAsync(false, false);
            }));
        }

        #endregion

        #region Рестарт сервера

        /// <summary>
        /// Next daily restart and its length, from the site's world data. Runs only for projects
        /// that use the site API, like the other site loads.
        /// </summary>
        private async Task LoadRestartAsync()
        {
            if (!SiteActive) return;
            ProjectProfile project = _selectedProject;
            try
            {
                WorldResponse world = await _apiService.GetWorldAsync().ConfigureAwait(true);
                // The site may be switched off, or the project changed, while the request was in
                // flight. A failed or empty reply keeps the restart already known.
                if (!SiteActive || !ReferenceEquals(project, _selectedProject)) return;
                RestartInfo restart = world?.Restart;
                if (restart?.NextAt == null) return;
                // A missing duration reads as 0 and keeps the previous one.
                int duration = restart.DurationMin > 0 ? restart.DurationMin : _restartDur;
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // A restart whose window has already closed is not taken. Tick would drop it at
                // once and ask again on every tick.
                if (restart.NextAt.Value - now < -(duration * 60 + 120)) return;
                _restartAt = restart.NextAt.Value;
                _restartDur = duration;
                // The countdown is shown at once instead of waiting for the next clock tick.
                Tick();
            }
            catch (Exception) { }
        }

        #endregion

        #region Запуск игры

        /// <summary>
        /// Starts the selected project's 64-bit client. The project, folder and switch generation
        /// are captured first and checked again after every await. The integrity lock is handed
        /// to the running game and released when it exits; the relay, when one is needed, is
        /// opened last, because its helper waits only 40 seconds for the game's process id.
        /// </summary>
        private async Task<LaunchOutcome> LaunchGameAsync()
        {
            ProjectProfile project = _selectedProject;
            if (_preview || project == null || string.IsNullOrEmpty(_gameDirectory)) return LaunchOutcome.Failed;
            string gameDir = _gameDirectory;
            int gen = _switchGen;
            CancellationToken ct = _lifetimeCts.Token;

            bool Stale() => _exiting || gen != _switchGen || !ReferenceEquals(project, _selectedProject)
                || !string.Equals(gameDir, _gameDirectory, StringComparison.Ordinal);

            LaunchOutcome LaunchFailed(string text)
            {
                FileLogger.Warn("Запуск " + project.Id + " не выполнен: " + text);
                if (!_exiting) ShowFlowNotice(text);
                return LaunchOutcome.Failed;
            }

            // Один запуск проекта за раз.
            bool second;
            lock (_launchStateLock)
                second = !_launchingProjects.Add(project.Id);
            if (second)
            {
                FileLogger.Info("Запуск " + project.Id + " уже идёт — повторный отклонён");
                ShowFlowNotice(AlreadyRunningNotice(project));
                return LaunchOutcome.Failed;
            }

            GameIntegrity integrity = null;
            GameRelay relay = null;
            // The list the launch is checked against; a file mismatch re-downloads by it.
            FileManifestResponse manifest = null;
            // Text shown before this method replaced it with its own progress; it is put back in
            // finally. Null means nothing is to be put back.
            string restoreMessage = null;
            try
            {
                // A failed process query is treated as "not running".
                bool running = false;
                try { running = GameClient.IsProjectGameRunning(project.ProcessNames, gameDir); }
                catch { }
                if (running)
                {
                    FileLogger.Info("Играть: " + project.Id + " уже запущен из " + gameDir);
                    ShowFlowNotice(AlreadyRunningNotice(project));
                    return LaunchOutcome.Failed;
                }

                string exePath = Path.Combine(gameDir, project.Exe64);
                if (!File.Exists(exePath))
                    return LaunchFailed(Loc.F("Файл {0} не найден в папке игры.", project.Exe64));

                // Свежий список файлов: вышло обновление — вместо запуска обновляемся.
                restoreMessage = _messageRaw;
                MessageText = "Проверяем файлы…";
                // Same source as the file check: arena reads its own release catalog.
                IManifestSource source = project.Id == ProjectRegistry.ArenaId
                    ? new ReleaseGameCatalogSource(project) : _manifestSource;
                ManifestFetchResult fetch;
                try
                {
                    fetch = source != null
                        ? await source.FetchAsync(ct)
                        : ManifestFetchResult.Fail(ManifestFetchStatus.NetworkError, "нет источника списка файлов");
                }
                catch (OperationCanceledException) { return LaunchOutcome.Failed; }
                catch (Exception fex) { fetch = ManifestFetchResult.Fail(ManifestFetchStatus.NetworkError, fex.Message); }
                if (Stale() || fetch.Status == ManifestFetchStatus.Cancelled) return LaunchOutcome.Failed;

                manifest = _lastManifest;
                if (fetch.IsSuccess)
                {
                    FileManifestResponse fresh = fetch.Manifest;
                    // Files are read again only when the list differs from the one last checked.
                    if (!ClientUpdateChecker.ManifestsMatch(_lastManifest, fresh))
                    {
                        var cache = new HashCache(_configService.DataDirectory, gameDir);
                        List<string> updates = await Task.Run(() =>
                        {
                            // Saved even when the scan throws, so hashes computed so far are kept.
                            try { return DownloadService.GetUpdatedFilesFromManifest(fresh, gameDir, null, ct, cache); }
                            finally { cache.Save(); }
                        });
                        if (Stale()) return LaunchOutcome.Failed;
                        if (updates.Count > 0)
                        {
                            FileLogger.Info(project.Id + ": перед запуском вышло обновление клиента — нужно обновить "
                                + updates.Count + " (" + DownloadService.ShortFileList(updates) + ")");
                            restoreMessage = null;
                            PrepareLaunchUpdate(project.Id, gameDir, fresh, updates);
                            return LaunchOutcome.UpdateRequired;
                        }
                        _lastManifest = fresh;
                        _cachedManifest = fresh;
                        RememberRealmlist(fresh);
                    }
                    manifest = fresh;
                }
                else if (manifest == null)
                {
                    FileLogger.Error("Список файлов перед запуском недоступен — " + fetch.ErrorMessage);
                    return LaunchFailed(FetchFailReason(fetch.Status));
                }
                else
                    FileLogger.Warn("Список файлов перед запуском недоступен (" + fetch.ErrorMessage + ") — сверяем по последнему полученному");
                MessageText = restoreMessage;
                restoreMessage = null;

                // Игровой аккаунт Velletor; сообщение с логином остаётся на экране после запуска.
                if (!await PrepareVelletorGameAsync(project.Id, gameDir, gen)) return LaunchOutcome.Failed;
                if (Stale()) return LaunchOutcome.Failed;
                restoreMessage = _messageRaw;

                // Кэш, посторонние исполняемые файлы и замок файлов клиента — в фоне.
                bool clearCache = _settings.ClearCache;
                FileManifestResponse checkedManifest = manifest;
                integrity = await Task.Run(() =>
                    PrepareFilesForLaunch(project, gameDir, exePath, checkedManifest, clearCache, ct));
                if (Stale()) return LaunchOutcome.Failed;

                // Вход на сервер: прямой или резервный, а если не ответил ни один — локальный ретранслятор.
                string host = null;
                if (project.WritesRealmlist)
                {
                    MessageText = "Подключение к серверу…";
                    try
                    {
                        host = project.Id == ProjectRegistry.ArenaId
                            ? await ArenaGameRoute.SelectAsync(ct)
                            : await ElvezoGameRoute.SelectAsync(ct);
                    }
                    catch (OperationCanceledException) { return LaunchOutcome.Failed; }
                    catch (Exception rex) { FileLogger.Warn("Выбор входа " + project.Id + ": " + FileLogger.FormatException(rex)); }
                    if (Stale()) return LaunchOutcome.Failed;
                    if (host == null)
                    {
                        FileLogger.Info(project.Id + ": прямой и резервный входы не ответили — открываем локальный ретранслятор");
                        try { relay = await GameRelay.OpenAsync(project.Id == ProjectRegistry.ArenaId, ct); }
                        catch (OperationCanceledException) { return LaunchOutcome.Failed; }
                        catch (Exception gex)
                        {
                            FileLogger.Error("Ретранслятор " + project.Id, gex);
                            return LaunchFailed(Loc.F("Сервер {0} не отвечает — возможно, обслуживание.", project.Name));
                        }
                        if (Stale()) return LaunchOutcome.Failed;
                        FileLogger.Info(project.Id + ": вход через ретранслятор " + relay.Address);
                    }
                    else
                        FileLogger.Info(project.Id + ": вход " + host);
                }
                string server = relay?.Address ?? host ?? project.Realmlist;
                // Write failures show their own dialog; the notice also covers a refused address.
                if (!WriteRealmlistBeforeLaunch(host, relay))
                    return LaunchFailed(Loc.F("Не удалось записать адрес нашего сервера {0}. Запуск приостановлен.", server));

                // The stamp is taken before the start, so crash files the client writes are newer.
                DateTime launchUtc = DateTime.UtcNow;
                Process process;
                try
                {
                    process = Process.Start(new ProcessStartInfo(exePath)
                    {
                        WorkingDirectory = gameDir,
                        UseShellExecute = false
                    });
                }
                catch (Exception pex)
                {
                    FileLogger.Error("Запуск " + project.Exe64, pex);
                    return LaunchFailed(Loc.F("Не удалось запустить игру: {0}", pex.Message));
                }
                if (process == null)
                    return LaunchFailed(Loc.F("Не удалось запустить игру: {0}", project.Exe64));

                // The lock now belongs to the running game and is released when it exits.
                integrity.HoldWhileRunning(process);
                integrity = null;
                if (relay != null)
                {
                    // The helper keeps the tunnels open until the game exits.
                    try { relay.HoldUntilExit(process); }
                    catch (Exception hex)
                    {
                        FileLogger.Error("Ретранслятор " + project.Id + ": не передан процесс игры", hex);
                        relay.Dispose();
                    }
                    relay = null;
                }
                FileLogger.Info("Запущен " + project.Exe64 + " [" + project.Id + "], pid " + process.Id + ", сервер " + server);

                // Отметка запуска для проверки вылета; наблюдатель владеет процессом.
                _proj.Last64Launch = launchUtc;
                SaveSettings();
                Watch64(process, launchUtc);

                MessageText = restoreMessage;
                restoreMessage = null;
                // Handler exceptions are logged so they cannot turn a started game into a failure.
                try { GameLaunched?.Invoke(_settings.AfterLaunch); }
                catch (Exception ex) { FileLogger.Error("GameLaunched", ex); }
                return LaunchOutcome.Launched;
            }
            catch (OperationCanceledException)
            {
                return LaunchOutcome.Failed;
            }
            catch (ClientFileMismatchException ex)
            {
                // A client file differs from the signed list: it is downloaded again instead of
                // launching.
                FileLogger.Warn(project.Id + ": файл клиента не совпадает со списком перед запуском — " + ex.FilePath);
                if (Stale()) return LaunchOutcome.Failed;
                restoreMessage = null;
                PrepareLaunchUpdate(project.Id, gameDir, manifest, new List<string> { ex.FilePath });
                return LaunchOutcome.UpdateRequired;
            }
            catch (Exception ex)
            {
                FileLogger.Error("Запуск " + project.Id, ex);
                if (Stale()) return LaunchOutcome.Failed;
                if (!_exiting) ShowFlowNotice(Loc.F("Не удалось запустить игру: {0}", Loc.T(ex.Message)));
                return LaunchOutcome.Failed;
            }
            finally
            {
                // Whatever was not handed to the game is released here.
                integrity?.Dispose();
                relay?.Dispose();
                lock (_launchStateLock)
                    _launchingProjects.Remove(project.Id);
                if (restoreMessage != null && !_exiting) MessageText = restoreMessage;
            }
        }

        /// <summary>
        /// Runs off the UI thread. Clears the game cache when the setting asks for it, removes
        /// executables the signed list does not know (the integrity check refuses them), then
        /// opens the integrity lock. Throws what OpenForLaunch throws.
        /// </summary>
        private static GameIntegrity PrepareFilesForLaunch(ProjectProfile project, string gameDir, string exePath,
            FileManifestResponse manifest, bool clearCache, CancellationToken ct)
        {
            if (clearCache) ClearGameCache(gameDir);
            ExtraCleanupResult extra = DownloadService.CleanupCriticalExtrasForLaunch(manifest, gameDir, project);
            if (extra.Deleted > 0)
                FileLogger.Info("Перед запуском удалено посторонних исполняемых файлов: " + extra.Deleted);
            if (extra.Skipped)
                FileLogger.Warn("Посторонние исполняемые файлы перед запуском не удалены: " + extra.Reason);
            ct.ThrowIfCancellationRequested();
            return GameIntegrity.OpenForLaunch(gameDir, exePath, manifest, project, ct);
        }

        /// <summary>
        /// Deletes the game's Cache\WDB and Cache\WDB64 (names and icons the 32- and 64-bit clients
        /// cache). A failure is logged and never stops the launch.
        /// </summary>
        private static void ClearGameCache(string gameDir)
        {
            foreach (string name in new[] { "WDB", "WDB64" })
            {
                string wdb = Path.Combine(gameDir, "Cache", name);
                try
                {
                    if (!Directory.Exists(wdb)) continue;
                    // A link would lead the deletion out of the game folder, so it is left alone.
                    if (GameClient.IsReparsePoint(wdb) || GameClient.IsBehindReparsePoint(gameDir, wdb))
                    {
                        FileLogger.Warn("Кэш игры не очищен: Cache\\" + name + " — ссылка");
                        continue;
                    }
                    Directory.Delete(wdb, true);
                    FileLogger.Info("Кэш игры очищен: Cache\\" + name);
                }
                catch (Exception ex)
                {
                    FileLogger.Warn("Кэш игры не очищен: " + ex.Message);
                }
            }
        }

        #endregion
    }
}
