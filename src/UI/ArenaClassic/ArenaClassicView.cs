/*
 * Hosts the animated launcher scene for the "arena" project and connects it to MainViewModel.
 * Setting the DataContext attaches the model; its PropertyChanged events either re-evaluate
 * visibility or push fresh state into the current Theme. The themes read that state through the
 * derived properties and call back through the action methods. UpdateVisibility creates the scene
 * on first display and drives a clock-paced loop hooked to CompositionTarget.Rendering, together
 * with looping music and one-shot effects. StopRendering pauses all of this whenever the view is
 * hidden, unloaded or the project changes. Btn supplies the themed clickable buttons, and Fx is a
 * non-interactive surface drawn through a callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using PrineTo.Core;
using PrineTo.ViewModels;
using PrineTo.Services;
using PropChangedArgs = System.ComponentModel.PropertyChangedEventArgs;
using PropHandler = System.ComponentModel.PropertyChangedEventHandler;
namespace PrineTo.UI.ArenaClassic
{
    /// <summary>Отрисовка трех версий внутри вкладки Arena Copium и связь с логикой лаунчера.</summary>
    public sealed class ArenaClassicView : Grid
    {
        /// <summary>
        /// Minimum seconds between scene ticks. RenderFrame drops Rendering events that arrive
        /// sooner, so the scene advances at most 30 times per second whatever the display rate is.
        /// </summary>
        const double FrameInterval = 1.0 / 30.0;
        const string ArchiveDiscord = "https://discord.gg/example-invite";
        // Три версии одного сюжета. Код темы сохраняется в настройках.
        static readonly (string Code, string Title, string Hint)[] Views =
        {
            ("A", "ЯРОСТЬ АРЕНЫ", "искры, дым, удар меча"),
            ("B", "ПОРТАЛ", "молнии и вращающийся портал"),
            ("C", "ГОЛОГРАММА", "киберпанк-интерфейс, радар")
        };
        /// <summary>
        /// The current theme. It is null until the view is first shown for the arena project, and
        /// SetView replaces it as a whole when the view or language changes.
        /// </summary>
        Theme scene;
        Canvas viewMenu;
        /// <summary>
        /// Added as the first child in the constructor. SetView inserts each scene at index 0, so
        /// the popup menu on this layer always draws above the scene.
        /// </summary>
        readonly Canvas menuLayer = new Canvas();
        /// <summary>
        /// The single time source for the view. lastFrame and sceneStart are both seconds on this
        /// stopwatch.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();
        MainViewModel vm;
        internal List<LadderMode> Ladder { get; } = new List<LadderMode>();
        /// <summary>
        /// Each entry is a four-string array. UpdateNews keeps at most one entry, with the
        /// localized heading in the second slot and the notice in the third.
        /// </summary>
        internal List<string[]> News { get; } = new List<string[]>();

        public ArenaClassicView()
        {
            // The size is fixed to the theme canvas, and clipping keeps glows and particles from
            // drawing outside it.
            Width = Theme.W; Height = Theme.H;
            ClipToBounds = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
            Children.Add(menuLayer);
            DataContextChanged += (_, e) => Attach(e.NewValue as MainViewModel);
            IsVisibleChanged += (_, __) => UpdateVisibility();
            // The language subscription lives only while the view is loaded, and the Unloaded
            // handler removes it.
            Loaded += (_, __) => { Loc.Changed += RefreshLanguage; UpdateVisibility(); };
            // Teardown releases both players and nulls them, so a later UpdateMusic call builds a
            // fresh MediaPlayer. Attach(null) drops the model subscription.
            Unloaded += (_, __) => { Loc.Changed -= RefreshLanguage; StopRendering(); music?.Close(); music = null; effect?.Dispose(); effect = null; Attach(null); };
            PreviewMouseLeftButtonDown += (_, e) =>
            {
                // The preview event reaches this handler before the menu rows see the click. It
                // only acts while a menu is open.
                if (viewMenu == null) return;
                var start = e.OriginalSource as DependencyObject;
                // Клик вне меню и вне кнопки выбора вида закрывает открытое меню.
                if (start != null && !IsInside(start, viewMenu) && (scene == null || !IsInside(start, scene.ViewControl))) CloseMenu();
            };
        }

        /// <summary>
        /// IsArena is false when vm is null. The other properties test it first, so their later vm
        /// accesses run only with a model set. Otherwise they return neutral values.
        /// </summary>
        internal bool IsArena { get { return vm?.SelectedProjectId == "arena"; } }
        bool HasFolder { get { return IsArena && !string.IsNullOrWhiteSpace(vm?.GameDirectory); } }
        internal bool Updating { get { return IsArena && vm?.UpdateButtonVisibility == Visibility.Visible; } }
        bool Downloading { get { return IsArena && vm?.DownloadControlsVisibility == Visibility.Visible; } }
        bool Checking { get { return IsArena && vm?.SkipCheckVisibility == Visibility.Visible; } }
        internal bool Busy { get { return IsArena && (vm.Busy || Downloading || Checking); } }
        internal bool Paused { get { return IsArena && vm.IsPaused; } }
        internal bool CanPause { get { return Downloading && vm?.PauseCommand.CanExecute(null) == true; } }
        internal bool CanSkip { get { return (Downloading || Checking) && SkipCommand?.CanExecute(null) == true; } }
        internal bool CanCheck { get { return HasFolder && vm.RepairCommand.CanExecute(null); } }
        /// <summary>
        /// While an update is pending, the button runs UpdateCommand. Otherwise it needs a visible
        /// play button and an executable PlayCommand. It is never available while Busy.
        /// </summary>
        internal bool CanPlay { get { return IsArena && !Busy && (Updating ? vm.UpdateCommand.CanExecute(null) : vm.PlayButtonVisibility == Visibility.Visible && vm.PlayCommand.CanExecute(null)); } }
        /// <summary>
        /// Converts the percentage to a fraction; for example, a ProgressValue of 45 gives 0.45.
        /// </summary>
        internal double Bar { get { return IsArena ? vm.ProgressValue / 100.0 : 0; } }
        internal string GameDir { get { return HasFolder ? vm.GameDirectory : null; } }
        /// <summary>
        /// Comparing with false means a null model or unset value counts as sound on.
        /// </summary>
        internal bool SoundEnabled { get { return vm?.Settings.ArenaClassicSound != false; } }
        internal string DefaultPlayCaption { get { return Label("ИГРАТЬ", "PLAY"); } }
        /// <summary>
        /// Priority runs update text first, then the model's play text, then the localized default.
        /// </summary>
        internal string PlayCaption { get { return Updating ? vm.UpdateButtonText : IsArena && vm.PlayButtonVisibility == Visibility.Visible ? vm.PlayButtonText : DefaultPlayCaption; } }
        internal string SkipCaption { get { return Downloading ? Label("ПРОПУСТИТЬ", "SKIP") : Label("ПРОПУСТИТЬ ПРОВЕРКУ", "SKIP CHECK"); } }
        /// <summary>
        /// When no folder is set and nothing is running, the text prompts the user to choose a
        /// folder instead of showing the model status.
        /// </summary>
        internal string StatusText { get { return IsArena ? (HasFolder || Busy ? vm.StatusText : Label("Нажмите «ПАПКА ИГРЫ»", "Choose GAME FOLDER")) : ""; } }
        /// <summary>
        /// While maintenance is active, the maintenance text replaces the regular message.
        /// </summary>
        internal string DetailText { get { return IsArena && !vm.MaintenanceActive ? vm.MessageText ?? "" : IsArena ? vm.MaintenanceText : ""; } }
        internal string PlayBlockReason { get { return IsArena ? vm.ArenaPlayBlockReason : ""; } }
        internal string PillText { get { return IsArena && !string.IsNullOrEmpty(vm.ServerStatusText) ? vm.ServerStatusText : "…"; } }
        /// <summary>
        /// "down" maps to 2, "ok" and "warn" map to 1, and any other level maps to 0.
        /// </summary>
        internal int SrvState { get { return IsArena ? (vm.ServerStatusLevel == "ok" ? 1 : vm.ServerStatusLevel == "warn" ? 1 : vm.ServerStatusLevel == "down" ? 2 : 0) : 0; } }
        internal string Players { get { return IsArena ? vm.ArenaServerPlayers : null; } }
        /// <summary>
        /// This property has only a setter. It applies the state to the hosting window and does
        /// nothing when the view is not in a window.
        /// </summary>
        internal WindowState WindowState { set { var window = Window.GetWindow(this); if (window != null) window.WindowState = value; } }

        internal void ChooseFolder() { if (IsArena && !Busy) Run(vm.BrowseFolderCommand); }
        internal void StartSync(bool full) { if (CanCheck) Run(vm.RepairCommand); }
        internal void TogglePause() { if (CanPause) Run(vm.PauseCommand); }
        internal void Skip() { if (CanSkip) Run(SkipCommand); }
        /// <summary>
        /// The play sound is skipped for updates. The guard is rechecked here because the themes
        /// may call this at any time.
        /// </summary>
        internal void Play() { if (CanPlay) { if (!Updating) PlayEffect("play.wav"); Run(Updating ? vm.UpdateCommand : vm.PlayCommand); } }
        internal void Close() { Window.GetWindow(this)?.Close(); }
        internal void OpenSite() { MainViewModel.OpenUrl(ProjectVisuals.For("arena").SiteUrl); }
        internal void OpenDiscord() { MainViewModel.OpenUrl(ProjectVisuals.For("arena").DiscordUrl ?? ArchiveDiscord); }
        /// <summary>
        /// During a download, skip cancels the download; otherwise it skips the file check.
        /// </summary>
        ICommand SkipCommand { get { return Downloading ? vm?.CancelCommand : vm?.SkipCheckCommand; } }
        /// <summary>
        /// CanExecute is checked again, so a command that has become unavailable is ignored.
        /// </summary>
        static void Run(ICommand command) { if (command != null && command.CanExecute(null)) command.Execute(null); }
        internal string Label(string ru, string en) { return Loc.En ? en : ru; }

        /// <summary>
        /// The old model is unsubscribed before the new one is stored, so no model ever holds two
        /// handlers. Before Loaded, the Loaded handler calls UpdateVisibility itself.
        /// </summary>
        void Attach(MainViewModel next)
        {
            if (vm != null) vm.PropertyChanged -= ModelChanged;
            vm = next;
            if (vm != null) vm.PropertyChanged += ModelChanged;
            if (IsLoaded) UpdateVisibility();
        }
        void ModelChanged(object sender, PropChangedArgs e)
        {
            // PropertyChanged may be raised off the UI thread, so the call is re-posted to the
            // dispatcher before touching elements.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)(() => ModelChanged(sender, e))); return; }
            // Hidden views ignore changes. UpdateVisibility calls RefreshScene when the view
            // becomes visible again, which catches up on anything missed.
            if (!IsVisible) return;
            // A project switch can start or stop rendering, so visibility is re-evaluated before
            // the scene refresh below.
            if (e.PropertyName == "SelectedProject" || e.PropertyName == "SelectedProjectId") UpdateVisibility();
            switch (e.PropertyName)
            {
                case "StatusText": case "MessageText": case "PlayEnabled": case "GameDirectory": case "ProgressValue":
                case "PlayButtonVisibility": case "ArenaPlayBlockReason": case "UpdateButtonVisibility": case "UpdateButtonText":
                case "ServerStatusText": case "DownloadControlsVisibility": case "SkipCheckVisibility": case "ArenaActionsAllowed":
                case "Busy": case "IsPaused": case "ServerStatusLevel":
                case "ProjectNoticeText":
                case "MaintenanceActive": case "MaintenanceText":
                    RefreshScene(); break;
            }
        }
        void RefreshScene()
        {
            if (scene == null) return; // сцена создается при открытии вкладки
            // Every group of scene state is pushed, whichever property changed.
            scene.OnStatus(); scene.OnBar(); scene.OnFolder(); scene.OnBusy(); scene.OnPill();
            UpdateNews();
        }
        string displayedNotice;
        // Сравнение сохраняет видимую ленту, когда обновление вернуло тот же текст.
        void UpdateNews()
        {
            string next = IsArena ? vm.ProjectNoticeText : null;
            if (next == displayedNotice) return;
            displayedNotice = next;
            // A null or blank notice leaves the list empty.
            News.Clear();
            if (!string.IsNullOrWhiteSpace(next)) News.Add(new[] { "", Label("ОБЪЯВЛЕНИЕ", "ANNOUNCEMENT"), next, "" });
            scene?.OnNews();
        }
        // Переключение языка конструирует новую сцену из шаблонных строк; интро уже завершено.
        void RefreshLanguage() { if (scene != null && IsVisible) SetView(scene.Code, false); }
        /// <summary>
        /// Rebuilds the scene for the theme code. Any code other than "B" or "C" falls back to
        /// ThemeA.
        /// </summary>
        void SetView(string code, bool intro)
        {
            K.Init();
            if (scene != null) Children.Remove(scene);
            scene = code == "B" ? (Theme)new ThemeB(this) : code == "C" ? (Theme)new ThemeC(this) : new ThemeA(this);
            Children.Insert(0, scene);
            UpdateNews();
            scene.RefreshAll();
            lastFrame = clock.Elapsed.TotalSeconds;
            // With the intro, scene time starts at 0. Without it, sceneStart is backdated, for
            // example with IntroEnd 2 the first tick sees time 2.3, which is already past the
            // intro.
            sceneStart = lastFrame - (intro ? 0 : scene.IntroEnd + 0.3);
            scene.Intro = intro;
            // A zero-step tick with the mouse centred lays out the scene before the first
            // Rendering event.
            scene.Tick(lastFrame - sceneStart, 0, 0, 0);
        }
        double sceneStart;
        double lastFrame;
        /// <summary>
        /// Lowering sceneStart moves scene time forward by the elapsed seconds on every later tick.
        /// </summary>
        internal void ShiftTheme(double elapsed) { sceneStart -= elapsed; }
        bool quiet;
        /// <summary>
        /// Visibility is only re-evaluated when the flag actually changes.
        /// </summary>
        internal void SetQuiet(bool q) { if (quiet != q) { quiet = q; UpdateVisibility(); } }
        void UpdateVisibility()
        {
            // Rendering always stops first, so RenderFrame is never attached twice and hidden
            // views stay idle.
            StopRendering();
            if (!IsLoaded || !IsVisible || !IsArena) return;
            // The first display builds the scene from the saved theme code. The intro is skipped
            // in design preview and in quiet mode.
            if (scene == null) { SetView(vm.Settings.ArenaClassicTheme, !MainWindow.IsDesignPreview && !quiet); PlayEffect("intro.wav"); }
            RefreshScene();
            // Quiet mode renders one still frame at least 0.3 s past the intro end and starts
            // neither the loop nor music.
            if (quiet) { scene.Intro = false; scene.Tick(Math.Max(scene.T, scene.IntroEnd + 0.3), 0, 0, 0); return; }
            // lastFrame is backdated by one interval, so the first Rendering event draws
            // immediately.
            lastFrame = clock.Elapsed.TotalSeconds - FrameInterval;
            CompositionTarget.Rendering += RenderFrame;
            if (!MainWindow.IsDesignPreview) UpdateMusic(SoundEnabled);
        }
        void StopRendering()
        {
            CompositionTarget.Rendering -= RenderFrame;
            music?.Pause(); effect?.Stop(); CloseMenu();
        }
        // Сцена синхронизируется по часам: кадр рисуется не чаще 30 раз в секунду, шаг ограничен 0,06 с.
        void RenderFrame(object sender, EventArgs e)
        {
            double now = clock.Elapsed.TotalSeconds;
            double dt = now - lastFrame;
            if (dt < FrameInterval) return;
            // The step is clamped to between 0 and 0.06 s. After a 0.5 s stall the step is 0.06,
            // while scene time still jumps by the full gap because it is measured from sceneStart.
            double step = Math.Min(0.06, Math.Max(0, dt));
            lastFrame = now;
            // The mouse position is normalized to -1..1 on each axis, so the canvas centre gives
            // 0,0. Without the mouse over the view, a fixed point is used.
            var mp = IsMouseOver ? Mouse.GetPosition(this) : new Point(550, 320);
            scene?.Tick(now - sceneStart, step, mp.X / Theme.W * 2 - 1, mp.Y / Theme.H * 2 - 1);
        }
        internal void ShowViewMenu(Theme from)
        {
            // Calling this while a menu is open closes the menu, so the view button acts as a
            // toggle.
            if (viewMenu != null) { CloseMenu(); return; }
            var a = from.ViewAnchor;
            // The height is 16 plus 52 per row, which gives 172 for the three views. The left edge
            // sits 210 left of the anchor and is capped at 838.
            viewMenu = K.At(new Canvas { Width = 250, Height = 16 + Views.Length * 52 }, Math.Min(a.X - 210, 838), a.Y + 4);
            viewMenu.Children.Add(new Path { Data = K.Cham(250, viewMenu.Height, 10), Fill = K.B(0xF20C0912), Stroke = K.B(0x99F0103C), StrokeThickness = 1, Effect = K.Glow(0xFFF0103C, 20, 0.5) });
            for (int i = 0; i < Views.Length; i++)
            {
                var v = Views[i];
                // v and selected are declared inside the loop, so each row's handlers capture
                // their own view.
                bool selected = from.Code == v.Code;
                var row = K.At(new Grid { Width = 234, Height = 48, Cursor = Cursors.Hand, Focusable = true, Background = K.B(selected ? 0x33F0103C : 0x00000000u) }, 8, 8 + i * 52);
                var sp = new StackPanel { Margin = new Thickness(12, 6, 8, 6), IsHitTestVisible = false };
                sp.Children.Add(K.Txt(K.Sp(v.Title, 1) + (selected ? "   ✓" : ""), K.Head, 14, selected ? 0xFFFFFFFF : 0xFFF3F1F7));
                sp.Children.Add(K.Txt(v.Hint, K.Ui, 11.5, 0xFF9C96A8));
                row.Children.Add(sp);
                row.MouseEnter += (_, __) => row.Background = K.B(0x52F0103C);
                row.MouseLeave += (_, __) => row.Background = K.B(selected ? 0x33F0103C : 0x00000000u);
                // Marking the event handled stops the click from bubbling further. The preview
                // handler has already seen it inside the menu and did not close it.
                row.MouseLeftButtonDown += (_, e) => { e.Handled = true; SelectView(v.Code); };
                row.KeyDown += (_, e) => { if (e.Key == Key.Return || e.Key == Key.Space) { e.Handled = true; SelectView(v.Code); } };
                viewMenu.Children.Add(row);
            }
            menuLayer.Children.Add(viewMenu);
        }
        /// <summary>
        /// The choice is saved with the current sound flag, and the scene is rebuilt with its intro
        /// unless quiet mode is on.
        /// </summary>
        void SelectView(string code) { CloseMenu(); vm?.SetArenaClassicAppearance(code, SoundEnabled); SetView(code, !quiet); PlayEffect("intro.wav"); }
        void CloseMenu() { if (viewMenu == null) return; menuLayer.Children.Remove(viewMenu); viewMenu = null; }
        static bool IsInside(DependencyObject node, DependencyObject parent)
        {
            // The walk uses the visual parent, falling back to the logical parent for non-visual
            // sources such as text elements inside a TextBlock.
            while (node != null) { if (node == parent) return true; node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node); }
            return false;
        }

        // ---- Звук и музыка ----
        internal void ToggleSound() { if (!IsArena) return; vm.SetArenaClassicAppearance(scene?.Code ?? "A", !SoundEnabled); if (!SoundEnabled) effect?.Stop(); scene?.SetSoundIcon(); UpdateMusic(SoundEnabled); }
        void PlayEffect(string asset)
        {
            if (!SoundEnabled || quiet || MainWindow.IsDesignPreview) return;
            // The previous player is disposed before the new one is created, so only one effect
            // plays at a time. Failures are logged and ignored.
            try { effect?.Dispose(); effect = new System.Media.SoundPlayer(K.Res(asset)); effect.Play(); }
            catch (Exception ex) { FileLogger.Info("Звук Arena Copium: " + ex.Message); }
        }
        void UpdateMusic(bool play)
        {
            // Music pauses rather than closes, so a later call resumes from the same position.
            if (!play || quiet || MainWindow.IsDesignPreview) { music?.Pause(); return; }
            // After any failure, music is not retried for the life of this view.
            if (musicFailed) return;
            try
            {
                if (music == null)
                {
                    using (var source = K.Res("music.mp3"))
                    {
                        var dir = System.IO.Path.Combine(AppPaths.DataDirectory, "arena-classic");
                        System.IO.Directory.CreateDirectory(dir);
                        var path = System.IO.Path.Combine(dir, "music.mp3");
                        // The resource is copied to a file because MediaPlayer opens a Uri. The
                        // copy is rewritten only when the file is missing or its length differs.
                        if (!System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length != source.Length)
                            using (var target = System.IO.File.Create(path)) source.CopyTo(target);
                        music = new MediaPlayer { Volume = 0.32 };
                        // Looping restarts from zero only while sound is still enabled and the
                        // view is visible.
                        music.MediaEnded += (_, __) => { if (music != null) { music.Position = TimeSpan.Zero; if (SoundEnabled && IsVisible) music.Play(); } };
                        music.MediaFailed += (_, __) => { musicFailed = true; music?.Close(); };
                        music.Open(new Uri(path));
                    }
                }
                music.Play();
            }
            catch (Exception ex) { musicFailed = true; FileLogger.Info("Музыка Arena Copium: " + ex.Message); }
        }
        bool musicFailed;
        System.Media.SoundPlayer effect;
        MediaPlayer music;
    }
    // ===============================================================
    //  Компоненты отрисовки
    // ===============================================================
    class Btn : Grid
    {
        /// <summary>
        /// A single transform animated by Zoom, scaling around the centre set by
        /// RenderTransformOrigin.
        /// </summary>
        readonly ScaleTransform sc = new ScaleTransform(1, 1);
        readonly TextBlock tb;
        bool hover;
        public event Action Click;
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            // Accessibility invoke raises Click, and the peer's enabled state follows the On flag.
            return new ArenaButtonPeer(this, () => Click?.Invoke(), () => enabled);
        }
        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Enter or Space activates the button, but only when both the WPF IsEnabled and the On
            // flag allow it.
            if (!IsEnabled || !enabled || e.Key != System.Windows.Input.Key.Return && e.Key != System.Windows.Input.Key.Space) return;
            e.Handled = true;
            Click?.Invoke();
        }

        public Btn(Kind k, string text, double w, double h, double fs, Geometry ic)
        {
            // Hair spaces (U+200A) used for letter spacing are removed from the accessible name.
            kind = k; AutomationProperties.SetName(this, text.Replace("\u200A", ""));
            Width = w; Height = h;
            Background = Brushes.Transparent; Focusable = true; Cursor = Cursors.Hand;
            RenderTransform = sc; RenderTransformOrigin = new Point(0.5, 0.5);
            face = new Path { Data = K.Cham(w, h, k == Kind.Hud ? 6 : 9), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            // Ghost buttons show no face shape, only text, icon and hover colour.
            if (k != Kind.Ghost) Children.Add(face);
            if (ic != null)
            {
                icon = new Path { Data = ic, StrokeThickness = 1.7, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                Children.Add(icon);
            }
            tb = new TextBlock { Text = text, FontFamily = k == Kind.Ghost ? K.Ui : K.Head, FontWeight = k == Kind.Ghost ? FontWeights.Bold : FontWeights.Normal, FontSize = fs, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 0, 0) };
            Children.Add(tb);
            MouseEnter += (_, __) => { hover = true; Refresh(); Zoom(1.04); };
            MouseLeave += (_, __) => { hover = false; Refresh(); Zoom(1); };
            // Capturing the mouse makes the release event arrive here even if the pointer has left
            // the button.
            MouseLeftButtonDown += (s, e) => { e.Handled = true; CaptureMouse(); Zoom(0.96); };
            // Click fires only if the release lands inside the bounds, so dragging off the button
            // cancels it.
            MouseLeftButtonUp += (s, e) => { e.Handled = true; if (IsMouseCaptured) { ReleaseMouseCapture(); Zoom(hover ? 1.04 : 1); Point p = e.GetPosition(this); if (enabled && p.X >= 0 && p.Y >= 0 && p.X <= ActualWidth && p.Y <= ActualHeight && Click != null) Click(); } };
            Refresh();
        }
        public enum Kind { Outline, Ghost, Hud }
        Kind kind;
        bool enabled = true;
        Path face, icon;

        public string Text { get { return tb.Text; } set { tb.Text = value; AutomationProperties.SetName(this, value.Replace("\u200A", "")); } }
        /// <summary>
        /// Turning the button off also disables hit testing, so mouse handling stops. Refresh then
        /// dims it to 0.45 opacity.
        /// </summary>
        public bool On { get { return enabled; } set { enabled = value; IsHitTestVisible = value; Refresh(); } }
        void Zoom(double z)
        {
            // Ghost buttons never scale.
            if (kind == Kind.Ghost) return;
            // One animation, from the current value to z over 120 ms, drives both axes so they
            // stay equal.
            var a = new System.Windows.Media.Animation.DoubleAnimation(z, TimeSpan.FromMilliseconds(120));
            sc.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            sc.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        }
        public void SetIcon(Geometry g) { if (icon != null) icon.Data = g; }
        void Refresh()
        {
            Opacity = enabled ? 1 : 0.45;
            if (kind == Kind.Outline)
            {
                face.Fill = K.B(hover ? 0x732F86FFu : 0x590C3A8Cu);
                face.Stroke = K.B(0xFF2F86FF); face.StrokeThickness = 1.2;
                tb.Foreground = Brushes.White;
                // The glow effect exists only while hovered, and is null otherwise.
                Effect = hover ? K.Glow(0xFF2F86FF, 16, 0.8) : null;
            }
            else if (kind == Kind.Hud)
            {
                face.Fill = K.B(hover ? 0x592F86FFu : 0x99061432u);
                face.Stroke = K.B(0xCC2F86FF); face.StrokeThickness = 1;
                tb.Foreground = Brushes.White;
                Effect = hover ? K.Glow(0xFF2F86FF, 12, 0.8) : null;
            }
            else
            {
                tb.Foreground = K.B(hover ? 0xFFFFFFFF : 0xFF9C96A8);
                if (icon != null) icon.Stroke = K.B(hover ? 0xFFFFFFFF : 0xFF9C96A8);
                Effect = hover ? K.Glow(0xFFF0103C, 12, 0.9) : null;
            }
        }
    }
    class Fx : FrameworkElement // всё, что рисуется вручную в 30 кадров
    {
        /// <summary>
        /// Drawing goes through this callback during WPF rendering. Nothing is drawn while it is
        /// null.
        /// </summary>
        public Action<DrawingContext> Paint;
        /// <summary>
        /// The surface ignores hit testing, so buttons underneath stay clickable. Low-quality
        /// bitmap scaling keeps per-frame drawing cheaper.
        /// </summary>
        public Fx() { IsHitTestVisible = false; Width = Theme.W; Height = Theme.H; RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.LowQuality); }
        protected override void OnRender(DrawingContext dc) { if (Paint != null) Paint(dc); }
    }
}
