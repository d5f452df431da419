/*
 * A modal settings dialog. The constructor copies the view model's current settings into
 * checkboxes and radio buttons, sizes the window and makes Escape cancel. Save and repair both
 * rebuild a settings object from the controls with Collect. They hand it and the chosen folder to
 * ApplySettings, push the proxy mode and country to DownloadProxy, and close with DialogResult
 * true. The network status line is recomputed when a proxy radio button changes or when
 * DownloadProxy raises Changed, and that subscription lives only until the window closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using PrineTo.Models;
using PrineTo.ViewModels;

namespace PrineTo
{
    public partial class SettingsWindow : Window
    {
        private readonly MainViewModel _vm;
        /// <summary>
        /// Working copy of the game folder. It starts from GameDirectory or an empty string,
        /// changes only through Browse, and reaches the view model only on Save or Repair.
        /// </summary>
        private string _path;

        /// <summary>
        /// Set only by Repair_Click, and true there only when the folder was left unchanged.
        /// </summary>
        public bool RepairRequested { get; private set; }

        /// <summary>
        /// Added to both layout heights for the network section, so the height is 742 with a
        /// project and 594 without one.
        /// </summary>
        private const double NetSectionHeight = 92;
        /// <summary>
        /// True while InitNetwork checks a radio button from code, so Proxy_Changed does not
        /// rebuild the line on each Checked event. A single UpdateNetLine follows instead.
        /// </summary>
        private bool _netInit;

        public SettingsWindow(MainViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _path = vm.GameDirectory ?? "";

            var s = vm.Settings;
            ClearCacheCheck.IsChecked = s.ClearCache;

            LightModeCheck.IsChecked = s.LightMode;
            if (MainWindow.AutoLightMode)
                LightModeHint.Text = Core.Loc.T("Сейчас включён сам: компьютер рисует окно без видеокарты или это удалённый рабочий стол.");
            CloseToTrayCheck.IsChecked = s.CloseToTray;

            // Unknown or missing values select Auto and Tray, the same fallbacks Collect writes
            // back as "auto" and "tray".
            switch (s.Language)
            {
                case "ru": LangRu.IsChecked = true; break;
                case "en": LangEn.IsChecked = true; break;
                default: LangAuto.IsChecked = true; break;
            }
            switch (s.AfterLaunch)
            {
                case "close": AfterClose.IsChecked = true; break;
                case "none": AfterNone.IsChecked = true; break;
                default: AfterTray.IsChecked = true; break;
            }

            // Runs after InitializeComponent, so NetLine and the proxy buttons already exist.
            InitNetwork(s);

            var proj = vm.SelectedProject;
            ProjectSection.Visibility = proj != null ? Visibility.Visible : Visibility.Collapsed;
            HomeNote.Visibility = proj != null ? Visibility.Collapsed : Visibility.Visible;
            var busy = vm.Busy;
            // Browse and Repair stay disabled while busy or with no project, and Repair also needs
            // a folder. Browse_Click later re-enables Repair checking only Busy.
            BrowseBtn.IsEnabled = !busy && proj != null;
            RepairBtn.IsEnabled = !busy && proj != null && !string.IsNullOrEmpty(_path);
            BusyNote.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;

            VersionLabel.Text = "ZalraZo v" + PrineTo.Services.ConfigService.LAUNCHER_VERSION + " · @launcher_dev";
            Title = proj != null ? Core.Loc.T("Настройки") + " — Velletor · " + proj.Name
                                 : Core.Loc.T("Настройки") + " — Velletor";
            SubTitle.Text = proj != null ? proj.Name : "Velletor";
            ProjectKicker.Text = proj != null ? Core.Loc.T("КЛИЕНТ ИГРЫ") + " · " + proj.Name.ToUpperInvariant()
                                              : Core.Loc.T("КЛИЕНТ ИГРЫ");

            ShowPath();
            ApplyLayout(WindowHeight);

            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) DialogResult = false;
            };
        }

        private void ShowPath()
        {
            PathText.Text = _vm.SelectedProject == null ? Core.Loc.T("Проект не выбран")
                          : string.IsNullOrEmpty(_path) ? Core.Loc.T("Папка не выбрана")
                          : _path;
            OpenFolderBtn.IsEnabled = !string.IsNullOrEmpty(_path) && Directory.Exists(_path);
        }

        private double WindowHeight => (_vm.SelectedProject != null ? 650 : 502) + NetSectionHeight;

        private void ApplyLayout(double height)
        {
            Root.Height = height;
            // The clip is 2 pixels narrower and shorter than the 640-wide window.
            RootClip.Rect = new Rect(0, 0, 638, height - 2);
            // На мелком экране (например ноут 1366x768) уменьшаем окно целиком
            // (масштабом WPF), не меняя макет. На стандартном мониторе scale = 1.
            var wa = SystemParameters.WorkArea;
            // For example, a 728-high work area with height 742 gives (728-20)/742 ≈ 0.954. The
            // width term (1366-20)/640 ≈ 2.1 is larger, so the window becomes about 610 by 708.
            var scale = Math.Min(1.0, Math.Min((wa.Width - 20) / 640.0, (wa.Height - 20) / height));
            if (scale < 1.0)
            {
                Width = Math.Floor(640 * scale);
                Height = Math.Floor(height * scale);
            }
            else
            {
                Width = 640;
                Height = height;
            }
        }

        /// <summary>
        /// Only the options shown here are read from controls. The notification flags, the
        /// auto-language fields and Country are copied from the current settings, so saving does
        /// not reset them.
        /// </summary>
        private LauncherSettings Collect() => new LauncherSettings
        {
            ClearCache = ClearCacheCheck.IsChecked == true,
            CloseToTray = CloseToTrayCheck.IsChecked == true,
            NotifyBoss = _vm.Settings.NotifyBoss,
            NotifyRestart = _vm.Settings.NotifyRestart,
            NotifyEvents = _vm.Settings.NotifyEvents,
            AfterLaunch = AfterClose.IsChecked == true ? "close"
                        : AfterNone.IsChecked == true ? "none" : "tray",
            Language = LangRu.IsChecked == true ? "ru" : LangEn.IsChecked == true ? "en" : "auto",
            AutoLanguage = _vm.Settings.AutoLanguage,
            AutoLanguageAt = _vm.Settings.AutoLanguageAt,
            LightMode = LightModeCheck.IsChecked == true,
            DownloadProxyMode = SelectedProxyMode(),
            Country = _vm.Settings.Country          // выбран в предложении — оставляем
        };

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the left button is no longer down, and that exception is
            // swallowed.
            try { DragMove(); } catch { }
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dir = _vm.PickGameFolder(this);
            // A null result means the picker was cancelled, so the previous path is kept.
            if (dir == null) return;
            _path = dir;
            RepairBtn.IsEnabled = !_vm.Busy; // выбрали папку — чинить можно
            ShowPath();
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e) => OpenInExplorer(_path);

        private void OpenLogs_Click(object sender, RoutedEventArgs e) => OpenInExplorer(_vm.DataDirectory);

        private static void OpenInExplorer(string dir)
        {
            // An empty or missing folder is ignored without a message. Shell start failures are
            // only logged.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            try { Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true }); }
            catch (Exception ex) { PrineTo.Services.FileLogger.Error("OpenInExplorer", ex); }
        }

        private void Repair_Click(object sender, RoutedEventArgs e)
        {
            // Если пользователь перед «Проверить клиент» указал папку проекта —
            // сначала сохраняем её (она сразу заполняет пути запуска), иначе чинить нужно было бы дважды.
            var pathChanged = !string.Equals(_path, _vm.GameDirectory ?? "", StringComparison.OrdinalIgnoreCase);
            _vm.ApplySettings(Collect(), _path);
            // The proxy service is updated from the settings just applied, so the choice takes
            // effect before the dialog returns.
            PrineTo.Services.DownloadProxy.SetPlayer(_vm.Settings.DownloadProxyMode, _vm.Settings.Country);
            RepairRequested = !pathChanged;  // проверяем клиент, только если папка не менялась
            DialogResult = true;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            _vm.ApplySettings(Collect(), _path);
            PrineTo.Services.DownloadProxy.SetPlayer(_vm.Settings.DownloadProxyMode, _vm.Settings.Country);
            DialogResult = true;
        }

        /// <summary>Кнопка режима прокси для загрузок + живая строка «страна игрока / через прокси или напрямую».</summary>
        private void InitNetwork(LauncherSettings s)
        {
            _netInit = true;
            // Any normalized mode other than "always" or "never" selects Auto.
            switch (PrineTo.Services.DownloadProxy.NormalizeMode(s.DownloadProxyMode))
            {
                case "always": ProxyAlways.IsChecked = true; break;
                case "never": ProxyNever.IsChecked = true; break;
                default: ProxyAuto.IsChecked = true; break;
            }
            _netInit = false;
            UpdateNetLine();
            // Страна определилась позже (в фоне) — пересчитываем строку.
            Action onChanged = () => Dispatcher.BeginInvoke(new Action(UpdateNetLine));
            PrineTo.Services.DownloadProxy.Changed += onChanged;
            Closed += (_, __) => PrineTo.Services.DownloadProxy.Changed -= onChanged;
        }

        private string SelectedProxyMode()
            => ProxyAlways.IsChecked == true ? "always" : ProxyNever.IsChecked == true ? "never" : "auto";

        private void Proxy_Changed(object sender, RoutedEventArgs e)
        {
            if (!_netInit) UpdateNetLine();
        }

        private void UpdateNetLine()
        {
            if (NetLine == null) return; // до InitializeComponent не вызываем
            var mode = SelectedProxyMode();
            var country = PrineTo.Services.DownloadProxy.NormalizeCountry(_vm.Settings.Country);
            // With no country in settings, the one DownloadProxy detected is used, which may still
            // be empty.
            if (country.Length == 0) country = PrineTo.Services.DownloadProxy.Country; // ещё может определиться
            var countryName = country.Length > 0
                ? PrineTo.Services.PlayerGeo.DisplayName(country, Core.Loc.En) : Core.Loc.T("не определена");
            // The decision uses the radio button currently selected, not the saved mode, so the
            // line previews the choice before Save.
            var d = PrineTo.Services.DownloadProxy.Decide(
                PrineTo.Services.DownloadProxy.ConfiguredUrl,
                PrineTo.Services.DownloadProxy.Countries, mode, country);
            string how;
            if (!d.UseProxy) how = Core.Loc.T("напрямую");
            else if (PrineTo.Services.DownloadProxy.Decide().FellBack) how = Core.Loc.T("напрямую (прокси не отвечает)");
            else how = Core.Loc.T("через прокси");
            NetLine.Text = Core.Loc.T("Ваша страна:") + " " + countryName + " · " + Core.Loc.T("сейчас:") + " " + how;
            // The tooltip shows the proxy only when one would be used, and is cleared otherwise.
            NetLine.ToolTip = d.UseProxy ? d.ProxyDisplay : null;
        }

        /// <summary>
        /// Closes without applying anything, the same as Escape. RepairRequested stays false.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
