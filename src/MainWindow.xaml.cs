/*
 * Code-behind for the launcher's main window: it creates the view model and wires its events to
 * the tray icon, the theme, the news slider and the close logic, and it sizes the window from a
 * fixed 1240×720 design. Loading runs in a fixed order: the loading animation and tray start, the
 * update trial is confirmed, the view model initializes, light mode applies, the overlay fades,
 * the updater monitor starts, and then the post-init check runs. Closing goes through several
 * flags that decide whether to hide to the tray, ask before leaving a running download, or let a
 * Windows session end go through. News slides rotate on a 7-second timer with fades, and a request
 * counter drops image loads that arrive too late.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Threading;
using PrineTo.Services;
using PrineTo.UI;
using PrineTo.ViewModels;

namespace PrineTo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// FitToScreen and ToggleBig scale the window from this size, so the 1240:720 aspect is
        /// kept.
        /// </summary>
        private const double DesignW = 1240, DesignH = 720;

        private readonly MainViewModel _vm;
        private TrayService? _tray;
        /// <summary>
        /// Set when a close is meant to quit (tray Exit, the "close" launch mode, or a confirmed
        /// close during a download); while it is false and close-to-tray is on, Closing hides the
        /// window instead.
        /// </summary>
        private bool _exiting;
        private bool _trayHintShown;
        /// <summary>
        /// Makes FitToScreen act only on its first call.
        /// </summary>
        private bool _fitted;
        /// <summary>
        /// Index of the news item on screen; ShowSlide only sets it to a valid index.
        /// </summary>
        private int _slide;
        private DispatcherTimer? _slideTimer;
        /// <summary>
        /// True from the start of a fade-out until its fade-in completes; ShowSlide calls during
        /// that time apply the slide without starting another fade.
        /// </summary>
        private bool _animating;
        /// <summary>
        /// Incremented by each ApplySlide; an image load whose number no longer matches is
        /// discarded.
        /// </summary>
        private int _imageRequest;
        /// <summary>
        /// Set once the user agrees to close during a download, so the next Closing lets the window
        /// close.
        /// </summary>
        private bool _closeConfirmed;
        /// <summary>
        /// Set by OnSessionEnding so Closing does not hold up a Windows shutdown with a dialog; the
        /// 60-second timer clears it again.
        /// </summary>
        private bool _sessionEnding;
        private DispatcherTimer? _sessionTimer;
        /// <summary>
        /// Stops a second confirmation from being queued while one is still pending.
        /// </summary>
        private bool _closeAsking;
        /// <summary>
        /// Lets a confirmation that was already queued do nothing once the window has closed.
        /// </summary>
        private bool _windowClosed;
        /// <summary>
        /// Cancelled in Closed to stop LauncherUpdater.MonitorAsync.
        /// </summary>
        private readonly CancellationTokenSource _updaterCts = new CancellationTokenSource();

        /// <summary>Живое главное окно; null, пока его нет или после закрытия.</summary>
        public static MainWindow Current { get; private set; }

        /// <summary>Облегчённый режим включился сам: окно рисуется без видеокарты или через удалённый рабочий стол.</summary>
        public static bool AutoLightMode => (RenderCapability.Tier >> 16) == 0 || SystemParameters.IsRemoteSession;

        /// <summary>То же, что <see cref="MainViewModel.DesignPreview"/>.</summary>
        public static bool IsDesignPreview => MainViewModel.DesignPreview;

        public MainWindow()
        {
            InitializeComponent();
            Current = this;

            _vm = new MainViewModel();
            DataContext = _vm;

            // Every change to the news collection rebuilds the dots and restarts the slider from
            // the first item.
            _vm.NewsItems.CollectionChanged += (_, __) => InitSlider();
            _vm.PropertyChanged += Vm_PropertyChanged;
            _vm.SettingsRequested += OpenSettings;
            // Notifications are dropped while the tray does not exist, either before InitTray or
            // after it fails.
            _vm.TrayNotify += (title, text) => _tray?.Notify(title, text);
            Core.Loc.Changed += () => _tray?.Relabel();
            _vm.GameLaunched += OnGameLaunched;
            // The theme follows the selected project and the remote changes of its visual.
            _vm.ProjectChanged += (_, __) => ApplyVisual(true);
            // A static event; Closed unsubscribes it so the window is not kept alive by it.
            ProjectVisuals.Changed += ApplyVisual;
            Activated += (_, __) => _vm.TriggerCatalogProbeIfStale();
            // Both handlers are needed because hiding to the tray changes visibility but not
            // WindowState.
            StateChanged += (_, __) => Ambient.Paused = WindowState == WindowState.Minimized || !IsVisible;
            IsVisibleChanged += (_, __) => Ambient.Paused = WindowState == WindowState.Minimized || !IsVisible;
            // A launcher update staged from here leaves without a tray icon or a running download.
            UpdateRecovery.BeforeExit = () => Dispatcher.Invoke(() =>
            {
                _tray?.Dispose();
                _tray = null;
                if (_vm.IsDownloading) _vm.StopDownloadForExitAsync().Wait(2500);
            });

            // Sizing happens before the window is first shown, so it opens at its fitted size.
            SourceInitialized += (_, __) => FitToScreen();
            Loaded += async (_, __) =>
            {
                StartLoadingAnimation();
                InitTray();
                // The overlay stays up until initialization finishes, and the post-init check runs
                // only after the overlay starts fading.
                // This build started properly, so an update trial is confirmed.
                UpdateRecovery.Ready();
                await _vm.InitializeAsync();
                ApplyLightMode();
                HideLoadingOverlay();
                // Not awaited; the callback asks the view model on the UI thread whether an update
                // may be applied now, and the token stops it when the window closes.
                _ = LauncherUpdater.MonitorAsync(() => Dispatcher.Invoke(() => _vm.CanApplyLauncherUpdate()), _updaterCts.Token);
                await _vm.PostInitCheckAsync();
            };
            Closing += Window_Closing;
            try { Application.Current.SessionEnding += OnSessionEnding; } catch { }
            Closed += (_, __) =>
            {
                _windowClosed = true;
                // Clears Current only if it still points to this window.
                if (Current == this) Current = null;
                _updaterCts.Cancel();
                ProjectVisuals.Changed -= ApplyVisual;
                try { Application.Current.SessionEnding -= OnSessionEnding; } catch { }
                _slideTimer?.Stop();
                _tray?.Dispose();
                _vm.Dispose();
            };
        }

        /// <summary>
        /// Only shrinks: the scale is capped at 1, and a 16 px margin is kept. Example: a 1096×636
        /// work area gives min(1080/1240, 620/720) ≈ 0.861, so the window becomes about 1067×620
        /// and is centred.
        /// </summary>
        private void FitToScreen()
        {
            if (_fitted) return;
            _fitted = true;
            var wa = SystemParameters.WorkArea;
            double scale = Math.Min(1, Math.Min((wa.Width - 16) / DesignW, (wa.Height - 16) / DesignH));
            if (scale < 1)
            {
                Width = Math.Floor(DesignW * scale);
                Height = Math.Floor(DesignH * scale);
                Left = wa.Left + (wa.Width - Width) / 2;
                Top = wa.Top + (wa.Height - Height) / 2;
            }
        }

        /// <summary>
        /// Holds the bounds from before enlarging; a zero width means the window is not enlarged,
        /// and that is how ToggleBig picks its direction.
        /// </summary>
        private Rect _restore;

        // Двойной клик по заголовку — развернуть до размеров рабочей области и обратно.
        private void ToggleBig()
        {
            var wa = SystemParameters.WorkArea;
            if (_restore.Width > 0)
            {
                Left = _restore.Left;
                Top = _restore.Top;
                Width = _restore.Width;
                Height = _restore.Height;
                _restore = default;
                return;
            }
            _restore = new Rect(Left, Top, Width, Height);
            // Unlike FitToScreen there is no margin and the scale may exceed 1. Example: a
            // 1920×1040 work area gives min(1.548, 1.444), which makes the window about 1791×1040.
            double scale = Math.Min(wa.Width / DesignW, wa.Height / DesignH);
            Width = Math.Floor(DesignW * scale);
            Height = Math.Floor(DesignH * scale);
            Left = wa.Left + (wa.Width - Width) / 2;
            Top = wa.Top + (wa.Height - Height) / 2;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is wrapped because it throws when the left button is no longer pressed.
            if (e.ClickCount == 2) { ToggleBig(); return; }
            try { DragMove(); } catch { }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Крестик сворачивает в трей, если включена такая настройка.
            if (!_exiting && _vm.Settings.CloseToTray && _tray != null)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            // The close goes ahead when the user already confirmed it, Windows is ending the
            // session, or no download is running.
            if (_closeConfirmed || _sessionEnding || !_vm.IsDownloading) return;

            // Идёт загрузка — спрашиваем подтверждение после выхода из обработчика.
            e.Cancel = true;
            // Reset so that, if the user declines, a later click on the close button follows
            // close-to-tray again.
            _exiting = false;
            if (_closeAsking) return;
            _closeAsking = true;
            // Posted rather than run here because ConfirmCloseDuringDownload calls Close(), which
            // WPF does not allow while a Closing handler is running.
            Dispatcher.BeginInvoke(new Action(ConfirmCloseDuringDownload));
        }

        /// <summary>
        /// Checks IsDownloading again because the download may have ended while this call was
        /// queued; in that case the answer stays Yes and the window closes without asking.
        /// </summary>
        private async void ConfirmCloseDuringDownload()
        {
            try
            {
                if (_windowClosed || Dispatcher.HasShutdownStarted) return;
                var answer = MessageBoxResult.Yes;
                if (_vm.IsDownloading)
                {
                    // The message box is owned by this window, so a window hidden in the tray is
                    // shown first.
                    if (!IsVisible) ShowFromTray();
                    answer = MessageBox.Show(this,
                        Core.Loc.T("Загрузка не завершена. Скачанное сохранится и продолжится при следующем запуске. Закрыть?"),
                        "PrineTo", MessageBoxButton.YesNo, MessageBoxImage.Question);
                }
                if (answer != MessageBoxResult.Yes) return;
                if (_vm.IsDownloading)
                {
                    FileLogger.Info("Закрытие лаунчера во время загрузки — подтверждено");
                    try { await _vm.StopDownloadForExitAsync(); }
                    catch (Exception ex) { FileLogger.Error("Остановка загрузки при выходе", ex); }
                }
                // Both flags are needed so the second Closing passes both the tray check and the
                // download check.
                _closeConfirmed = true;
                _exiting = true;
                await System.Windows.Threading.Dispatcher.Yield();
                Close();
            }
            catch (Exception ex) { FileLogger.Error("Закрытие лаунчера во время загрузки", ex); }
            finally { _closeAsking = false; }
        }

        /// <summary>
        /// Blocks the UI thread for up to 2.5 s while the download stops, and marks the session as
        /// ending so Closing does not ask.
        /// </summary>
        private void OnSessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            _sessionEnding = true;
            try
            {
                if (_vm.IsDownloading) _vm.StopDownloadForExitAsync().Wait(2500);
            }
            catch { }
            // One timer is reused; each SessionEnding restarts the 60-second countdown through
            // Stop and Start.
            if (_sessionTimer == null)
            {
                // Если сеанс так и не завершился — считаем, что выход отменён.
                _sessionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
                _sessionTimer.Tick += (s, a) =>
                {
                    _sessionTimer?.Stop();
                    _sessionTimer = null;
                    _sessionEnding = false;
                    _vm.CancelExit();
                    FileLogger.Info("Завершение сеанса Windows отменено — лаунчер продолжает работу");
                };
            }
            _sessionTimer.Stop();
            _sessionTimer.Start();
        }

        /// <summary>
        /// If the tray fails to start, the error is logged and _tray stays null, and OnGameLaunched
        /// then minimizes the window instead of hiding it.
        /// </summary>
        private void InitTray()
        {
            try
            {
                _tray = new TrayService();
                _tray.OpenRequested += ShowFromTray;
                _tray.PlayRequested += () =>
                {
                    if (_vm.PlayCommand.CanExecute(null)) _vm.PlayCommand.Execute(null);
                    else ShowFromTray();
                };
                // Setting _exiting first stops Closing from turning this exit back into hiding to
                // the tray.
                _tray.ExitRequested += () => { _exiting = true; Close(); };
            }
            catch (Exception ex) { FileLogger.Error("Tray init", ex); _tray = null; }
        }

        /// <summary>Обновляет подсказку трея при смене статуса сервера/ивентов.</summary>
        private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_tray == null) return;
            if (e.PropertyName == nameof(MainViewModel.TrayOnlineText))
                _tray.SetOnline(_vm.TrayOnlineText);
            else if (e.PropertyName == nameof(MainViewModel.TrayBossText))
                _tray.SetBoss(_vm.TrayBossText);
        }

        private void HideToTray()
        {
            Hide();
            // The hint is shown once for the life of the window.
            if (!_trayHintShown)
            {
                _trayHintShown = true;
                _tray?.Notify(Core.Loc.T("Лаунчер в трее"),
                    Core.Loc.T("Он напомнит о мировом боссе, рестарте и событиях. Открыть — щелчок по значку."));
            }
        }

        public void BringToFront() => ShowFromTray();

        private void ShowFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            // Switching Topmost on and straight off raises the window above others without leaving
            // it pinned on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        /// <summary>Что делает лаунчер после кнопки «Играть» (в трей / свернуть / закрыть) — из настроек.</summary>
        private void OnGameLaunched(string mode)
        {
            // The default branch covers "tray" and any unknown mode; without a tray icon it falls
            // back to minimizing.
            switch (mode)
            {
                case "close":
                    _exiting = true;
                    Close();
                    break;
                default: // tray
                    if (_tray != null) HideToTray();
                    else WindowState = WindowState.Minimized;
                    break;
                case "none": // лаунчер остаётся открытым
                    break;
            }
        }

        private void OpenSettings()
        {
            var dlg = new SettingsWindow(_vm) { Owner = this };
            // A launcher update waits while the dialog is open.
            _vm.IsSettingsDialogOpen = true;
            bool? saved;
            // The flag is cleared in finally so it is reset even if the dialog throws.
            try { saved = dlg.ShowDialog(); }
            finally { _vm.IsSettingsDialogOpen = false; }
            // Applied again because the dialog may have changed the light-mode setting.
            ApplyLightMode();
            // Repair runs only when the dialog was saved with repair requested and the command can
            // run.
            if (saved == true && dlg.RepairRequested && _vm.RepairCommand.CanExecute(null))
                _vm.RepairCommand.Execute(null);
        }

        private void ApplyVisual() => ApplyVisual(false);

        /// <summary>
        /// Switching project passes animate true; remote visual changes come through the
        /// parameterless overload without animation.
        /// </summary>
        private void ApplyVisual(bool animate)
        {
            var visual = ProjectVisuals.For(_vm.SelectedProjectId);
            TerraTheme.Apply(visual, animate);
            TerraTheme.ApplyFonts(visual);
        }

        /// <summary>Облегчённый режим (настройка или сам, см. <see cref="AutoLightMode"/>) гасит декоративные циклы.</summary>
        private void ApplyLightMode()
        {
            // Turning the setting off brings the effects back only when AutoLightMode is also
            // false.
            bool light = _vm.Settings.LightMode || AutoLightMode;
            Ambient.Enabled = !light;
            ArenaView.SetQuiet(light);
        }

        private void CommunityBtn_Click(object sender, RoutedEventArgs e)
        {
            CommunityMenu.PlacementTarget = CommunityBtn;
            CommunityMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            CommunityMenu.VerticalOffset = 4;
            CommunityMenu.IsOpen = true;
        }

        private void Lang_Click(object sender, RoutedEventArgs e)
        {
            // Switches between the two languages.
            _vm.SetLanguage(Core.Loc.En ? "ru" : "en");
        }

        private void MenuLink_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
                MainViewModel.OpenUrl(mi.CommandParameter as string);
        }

        // Слайдер новостей.
        private static readonly Brush DotOn = MakeBrush(241, 194, 45);   // активная точка — золото
        private static readonly Brush DotOff = MakeBrush(77, 71, 66);    // неактивная точка
        /// <summary>
        /// The dots are rebuilt even for an empty list, which clears them. The timer is created
        /// once, skips its tick while the window is hidden or the mouse is over the open button,
        /// and is stopped in Closed.
        /// </summary>
        private void InitSlider()
        {
            BuildDots();
            if (_vm.NewsItems.Count == 0) return;
            _slide = 0;
            ShowSlide(0, animate: false);
            if (_slideTimer == null)
            {
                _slideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
                _slideTimer.Tick += (_, __) => { if (IsVisible && !NewsOpenBtn.IsMouseOver) NextSlide(); };
                _slideTimer.Start();
            }
        }

        private void BuildDots()
        {
            NewsDots.Children.Clear();
            for (int i = 0; i < _vm.NewsItems.Count; i++)
            {
                // Each dot is a 9 px square turned 45° into a diamond, with its index kept in Tag
                // for the click handler.
                var dot = new Rectangle
                {
                    Width = 9,
                    Height = 9,
                    Margin = new Thickness(3, 0, 3, 0),
                    Stroke = Brushes.Black,
                    StrokeThickness = 1,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = i,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new RotateTransform(45)
                };
                dot.MouseLeftButtonDown += (s, ev) =>
                {
                    // The click is marked handled so it does not bubble further up.
                    ev.Handled = true;
                    if (s is Rectangle r && r.Tag is int idx) { ResetTimer(); ShowSlide(idx, animate: true); }
                };
                NewsDots.Children.Add(dot);
            }
            UpdateDots();
        }

        /// <summary>
        /// The brush is frozen so the shared static instance cannot be changed.
        /// </summary>
        private static Brush MakeBrush(byte r, byte g, byte b)
        {
            var br = new SolidColorBrush(Color.FromRgb(r, g, b));
            br.Freeze();
            return br;
        }

        private void UpdateDots()
        {
            for (int i = 0; i < NewsDots.Children.Count; i++)
                if (NewsDots.Children[i] is Rectangle r) r.Fill = i == _slide ? DotOn : DotOff;
        }

        /// <summary>
        /// An index out of range is ignored. The dots update at once, while the text and image
        /// change only after the fade-out.
        /// </summary>
        private void ShowSlide(int index, bool animate)
        {
            if (index < 0 || index >= _vm.NewsItems.Count) return;
            var item = _vm.NewsItems[index];
            _slide = index;
            UpdateDots();

            void Apply() => ApplySlide(item);

            if (!animate || _animating) { Apply(); return; }
            _animating = true;

            // The same 220 ms fade-out and 380 ms fade-in run on both the image and the text.
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220))
                { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
            fadeOut.Completed += (_, __) =>
            {
                Apply();
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(380))
                    { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                fadeIn.Completed += (_, ___) => _animating = false;
                NewsImage.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                NewsText.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            };
            NewsImage.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            NewsText.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        private async void ApplySlide(Models.NewsItem item)
        {
            NewsTitle.Text = item.Title;
            NewsDate.Text = item.Date;
            NewsDesc.Text = item.Description;
            NewsOpenBtn.Tag = item.Url;
            var req = ++_imageRequest;
            // The text changes at once; if the image load returns null, the bundled hall
            // background is shown instead.
            var img = await ImageService.Remote(item.ImageUrl, 1000);
            if (req != _imageRequest) return;          // пользователь уже перелистнул — не дёргаем картинку
            NewsImage.Source = img ?? ImageService.Resource("/Resources/Site/bg-hall.jpg");
        }

        private void NextSlide()
        {
            if (_vm.NewsItems.Count == 0) return;
            // Wraps around: with 3 items, slide 2 goes to 0.
            ShowSlide((_slide + 1) % _vm.NewsItems.Count, animate: true);
        }

        private void ResetTimer()
        {
            if (_slideTimer == null) return;
            _slideTimer.Stop();
            _slideTimer.Start();
        }

        private void NewsNext_Click(object sender, RoutedEventArgs e) { ResetTimer(); NextSlide(); }

        private void NewsPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.NewsItems.Count == 0) return;
            ResetTimer();
            // Adding Count keeps the value non-negative: with 3 items, slide 0 gives (0 − 1 + 3) %
            // 3 = 2.
            ShowSlide((_slide - 1 + _vm.NewsItems.Count) % _vm.NewsItems.Count, animate: true);
        }

        private void NewsOpen_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to the fixed news page when no slide has set a link.
            MainViewModel.OpenUrl(NewsOpenBtn.Tag as string ?? "https://velletor.example/news");
        }

        // ===== анимация загрузки =====
        private void StartLoadingAnimation()
        {
            // пульсация эмблемы
            var pulse = new DoubleAnimation(1.0, 1.07, TimeSpan.FromMilliseconds(900))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            // One animation drives both axes, so the emblem scales evenly from 1 to 1.07 and back.
            EmblemPulse.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, pulse);
            EmblemPulse.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, pulse);

            // дыхание свечения
            var glow = new DoubleAnimation(0.35, 0.8, TimeSpan.FromMilliseconds(900))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            EmblemGlow.BeginAnimation(UIElement.OpacityProperty, glow);

            // бегунок по полосе
            var shift = new DoubleAnimation(-90, 260, TimeSpan.FromMilliseconds(1300))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            // Without AutoReverse, the runner moves from −90 to 260 in 1.3 s and then jumps back
            // to the start.
            RunnerShift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, shift);
        }

        private void HideLoadingOverlay()
        {
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(420))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            // Passing null removes the endless animations, which would otherwise keep running on
            // the collapsed overlay.
            fade.Completed += (_, __) =>
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
                // остановить анимации
                EmblemPulse.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
                EmblemPulse.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
                EmblemGlow.BeginAnimation(UIElement.OpacityProperty, null);
                RunnerShift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            };
            LoadingOverlay.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }
}
