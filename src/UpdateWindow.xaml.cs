/*
 * Shows a borderless update dialog that downloads a new installer to a fixed temp path and checks
 * it against an optional SHA-256 hash. It then launches the installer silently into the launcher's
 * own folder and shuts the application down. UpdateBtn_Click drives the whole flow: reuse a
 * verified earlier download, stream the file with throttled progress, verify, move it into place
 * and launch. _isDownloading and _cts are shared with SkipBtn_Click and ResetButtons, which either
 * cancel the running download or close the dialog as skipped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PrineTo.Services;
using PrineTo.Core;
using PrineTo.Services.Download;

namespace PrineTo
{
    public partial class UpdateWindow : Window
    {
        private readonly string _downloadUrl;
        private readonly string _newVersion;
        private readonly string _currentVersion;
        /// <summary>
        /// Empty means no hash check; a cached installer is then never reused.
        /// </summary>
        private readonly string _expectedSha256;
        /// <summary>
        /// Zero or less means the size reported by the downloader is used for progress instead.
        /// </summary>
        private readonly long _expectedSize;
        private CancellationTokenSource _cts;
        private bool _isDownloading;

        /// <summary>
        /// Starts true so that closing the dialog any other way counts as skipped; it becomes false
        /// as soon as an update starts and stays false after a cancel or error.
        /// </summary>
        public bool WasSkipped { get; private set; } = true;

        public UpdateWindow(string downloadUrl, string currentVersion, string newVersion,
            string expectedSha256 = "", long expectedSize = 0)
        {
            InitializeComponent();
            _downloadUrl = downloadUrl;
            _currentVersion = currentVersion;
            _newVersion = newVersion;
            _expectedSha256 = expectedSha256 ?? "";
            _expectedSize = expectedSize;

            VersionText.Text = $"v{currentVersion}  ›  v{newVersion}";

            // Allow dragging the window (no title bar)
            MouseLeftButtonDown += (s, e) =>
            {
                // DragMove throws if the button is no longer pressed, so failures are ignored.
                try { DragMove(); } catch { }
            };
        }

        private async void UpdateBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_isDownloading) return;
            _isDownloading = true;
            WasSkipped = false;

            UpdateBtn.IsEnabled = false;
            SkipBtn.IsEnabled = false;
            _cts = new CancellationTokenSource();

            var setupPath = Path.Combine(Path.GetTempPath(), "TerraLauncher_Update.exe");
            var partialPath = setupPath + ".partial";

            try
            {
                // A verified installer left by an earlier run is launched without downloading
                // again; a file whose hash does not match is deleted first.
                if (File.Exists(setupPath) && !string.IsNullOrEmpty(_expectedSha256))
                {
                    if (string.Equals(ComputeSha256(setupPath), _expectedSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        StatusText.Text = Loc.T("Установщик уже скачан, запуск...");
                        await Task.Delay(300);
                        LaunchInstallerAndExit(setupPath);
                        return;
                    }
                    try { File.Delete(setupPath); } catch { }
                }

                StatusText.Text = Loc.T("Загрузка обновления...");

                // Half of MinValue lets the first callback pass the 100-tick throttle, because now
                // - lastUi cannot overflow. With long.MinValue the subtraction would wrap to a
                // negative number and suppress the update.
                long lastUi = long.MinValue / 2;
                long shownTotal = _expectedSize;
                await SingleStreamDownloader.DownloadAsync(_downloadUrl, setupPath, 0L, (done, total) =>
                {
                    var now = Clock.Ms;
                    // The final callback, where done reaches total, is never throttled.
                    if (now - Interlocked.Read(ref lastUi) < 100 && done < total) return;
                    Interlocked.Exchange(ref lastUi, now);
                    var effectiveTotal = _expectedSize > 0 ? _expectedSize : total;
                    shownTotal = effectiveTotal;
                    if (effectiveTotal > 0)
                        UpdateProgress((double)done / effectiveTotal * 100.0, done, effectiveTotal);
                }, _cts.Token, 8, 30, 20);

                // Forces the bar to 100% in case the last throttled callback was skipped.
                if (shownTotal > 0)
                    UpdateProgress(100, shownTotal, shownTotal);

                var stateFile = setupPath + ".partial.json";

                // Verify SHA256 if provided
                if (!string.IsNullOrEmpty(_expectedSha256))
                {
                    StatusText.Text = Loc.T("Проверка целостности...");
                    // The hash is taken from partialPath, so the downloaded bytes are expected
                    // there rather than at setupPath. ComputeSha256 returns an empty string for an
                    // unreadable file, and that always counts as a mismatch.
                    var downloadedSha = await Task.Run(() => ComputeSha256(partialPath));
                    if (!string.Equals(downloadedSha, _expectedSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(partialPath); } catch { }
                        try { File.Delete(stateFile); } catch { }
                        // Only the first 12 hex characters of each hash go into the message.
                        var receivedShort = downloadedSha.Length >= 12 ? downloadedSha.Substring(0, 12) : downloadedSha;
                        throw new InvalidDataException(Loc.F("Контрольная сумма установщика не совпадает. Ожидалось: {0}..., получено: {1}...",
                            _expectedSha256.Length >= 12 ? _expectedSha256.Substring(0, 12) : _expectedSha256, receivedShort));
                    }
                }

                try
                {
                    if (File.Exists(setupPath)) File.Delete(setupPath);
                    // If the delete or the move fails, the file is copied over setupPath instead
                    // and the partial file is removed afterwards.
                    File.Move(partialPath, setupPath);
                }
                catch
                {
                    File.Copy(partialPath, setupPath, true);
                    try { File.Delete(partialPath); } catch { }
                }

                try { File.Delete(stateFile); } catch { }

                StatusText.Text = Loc.T("Запуск установщика...");
                await Task.Delay(400);
                LaunchInstallerAndExit(setupPath);
            }
            catch (OperationCanceledException)
            {
                StatusText.Text = Loc.T("Обновление отменено");
                ResetButtons();
            }
            catch (Exception ex)
            {
                FileLogger.Error("UpdateWindow", ex);
                StatusText.Text = Loc.F("Ошибка: {0}", ex.Message);
                ResetButtons();
            }
        }

        private void LaunchInstallerAndExit(string installerPath)
        {
            try
            {
                // Any exception from the game check is swallowed, so installation then goes ahead
                // without asking.
                if (GameClient.IsGameRunning(null))
                {
                    var res = MessageBox.Show(
                        Loc.T("Обнаружен запущенный клиент игры. Закройте игру перед установкой обновления, иначе могут быть повреждены файлы. Продолжить?"),
                        "PrineTo", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (res != MessageBoxResult.Yes)
                    {
                        StatusText.Text = Loc.T("Установка отменена пользователем");
                        ResetButtons();
                        return;
                    }
                }
            }
            catch { }

            // A trailing separator is trimmed because a backslash directly before the closing
            // quote of /DIR would escape that quote on the Windows command line.
            var launcherDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = $"/SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS /DIR=\"{launcherDir}\"",
                UseShellExecute = true
            };
            Process.Start(psi);
            Application.Current.Shutdown();
        }

        private static string ComputeSha256(string filePath)
        {
            try
            {
                using var sha = SHA256.Create();
                using var fs = File.OpenRead(filePath);
                // Produces 64 lowercase hex characters; callers compare them case-insensitively.
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
            catch { return ""; }
        }

        private void UpdateProgress(double percent, long downloaded, long total)
        {
            Dispatcher.Invoke(() =>
            {
                // Example: 5 MB of 20 MB gives 25, so the fill becomes 420 * 25 / 100 = 105 wide
                // when the parent is 420 wide. The cast truncates, and Math.Min caps the value at
                // 100.
                var pct = (int)Math.Min(percent, 100);
                PercentText.Text = $"{pct}%";

                // 420 is used only when ProgressFill's parent is not a FrameworkElement.
                var parentWidth = (ProgressFill.Parent as FrameworkElement)?.ActualWidth ?? 420;
                ProgressFill.Width = parentWidth * pct / 100.0;

                if (total > 0)
                {
                    StatusText.Text = Loc.F("Загрузка: {0} / {1}", FormatBytes(downloaded), FormatBytes(total));
                }
            });
        }

        private static string FormatBytes(long bytes)
        {
            // Uses binary units with one decimal: 1536 gives "1.5 KB" and 1048576 gives "1.0 MB".
            if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
            if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
            if (bytes >= 1024) return $"{bytes / 1024.0:F1} KB";
            return $"{bytes} B";
        }

        private void ResetButtons()
        {
            // Clearing _isDownloading lets UpdateBtn_Click start again after a cancel or an error.
            _isDownloading = false;
            UpdateBtn.IsEnabled = true;
            SkipBtn.IsEnabled = true;
        }

        private void SkipBtn_Click(object sender, RoutedEventArgs e)
        {
            // While a download runs, this only cancels it; UpdateBtn_Click then catches the
            // cancellation and resets the buttons.
            if (_isDownloading && _cts != null)
            {
                // User cancelled mid-download
                _cts.Cancel();
                return;
            }

            WasSkipped = true;
            // Setting DialogResult closes a window shown with ShowDialog, and the caller receives
            // false.
            DialogResult = false;
            Close();
        }
    }
}
