/*
 * Builds and animates a launcher screen. PlayBtn is a chamfered play button with a blurred glow, a
 * sweeping sheen, an optional dashed HUD border with chevrons and an optional orbiting stroke.
 * Theme is an abstract 1100 × 640 canvas that creates the shared buttons, status texts, pill and
 * news list. A subclass calls MakeCommon with its own PlayBtn and news item factory; after that,
 * Tick runs every frame with time and mouse position, calls the subclass's Animate, then ticks
 * each animated child. State changes arrive through the On... methods, RefreshAll calls all of
 * them, and the button clicks wired in MakeCommon go to the ArenaClassicView passed to the
 * constructor.
 */
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Velopack;
using Velopack.Sources;
using Path = System.Windows.Shapes.Path;

namespace PrineTo.UI.ArenaClassic
{
    /// <summary>
    /// The ready flag gates mouse, keyboard and automation clicks alike, and SetReady switches the
    /// whole look along with it.
    /// </summary>
    internal class PlayBtn : Grid
    {
        readonly Grid glowHost;
        /// <summary>
        /// orbit and orbitGlow exist only when withOrbit is true, and dash and chev only when hud
        /// is true, so they stay null otherwise and every use checks for null.
        /// </summary>
        readonly Path face, orbit, orbitGlow, dash;
        readonly Canvas sheenHost;
        readonly Rectangle sheen;
        readonly TextBlock tb, chev;
        readonly RectangleGeometry[] chevClips;
        /// <summary>
        /// perim is set only when withOrbit is true; it is the sum of all four sides and serves as
        /// the cycle length of the orbit dash.
        /// </summary>
        readonly double w, h, perim;
        bool ready, hover;
        public bool Ready { get { return ready; } }
        public event Action Click;

        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        {
            // The peer gets a delegate that raises Click and a predicate that reports ready, so
            // automation sees the same gate as the mouse.
            return new ArenaButtonPeer(this, delegate { if (Click != null) Click(); },
                delegate { return ready; });
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Only Return or Space act, and only when the button is enabled and ready; other keys
            // are left unhandled.
            if (!IsEnabled || !ready || (e.Key != Key.Return && e.Key != Key.Space)) return;
            e.Handled = true;
            if (Click != null) Click();
        }
        readonly ScaleTransform glowSc = new ScaleTransform(1, 1);
        readonly TranslateTransform sheenT = new TranslateTransform(-140, 0);
        /// <summary>
        /// Starts at -1 so the first Tick always assigns a clip.
        /// </summary>
        int lastChev = -1;
        readonly ScaleTransform sc = new ScaleTransform(1, 1);
        readonly double labelSize;

        /// <summary>
        /// Children are added back to front: blurred glow, face, clipped sheen, optional dashed
        /// border and chevrons, optional orbit, then the label on top.
        /// </summary>
        public PlayBtn(double w, double h, double fs, bool withOrbit, bool hud)
            : base()
        {
            labelSize = fs;
            this.w = w; this.h = h;
            Width = w; Height = h;
            Background = Brushes.Transparent;
            Focusable = true;
            RenderTransform = sc; RenderTransformOrigin = new Point(0.5, 0.5);
            Geometry g = K.Cham(w, h, 14);
            // The glow reuses geometry g with a 22 px blur and stays collapsed until
            // SetReady(true).
            Path glow = new Path { Data = g, Fill = K.B(0xFFF0103C), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, Effect = new BlurEffect { Radius = 22 } };
            glowHost = K.WrapCache(glow);
            glowHost.RenderTransform = glowSc; glowHost.RenderTransformOrigin = new Point(0.5, 0.5);
            glowHost.Visibility = Visibility.Collapsed;
            Children.Add(glowHost);
            face = new Path { Data = g, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            Children.Add(face);
            // Clipping the sheen canvas to g keeps the sweeping highlight inside the chamfered
            // outline.
            sheenHost = new Canvas { Width = w, Height = h, Clip = g, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            // The strip is 1.6 times the button height and skewed by -20 degrees, so placing it
            // 0.3h above the top lets it cover the full height while slanted.
            sheen = new Rectangle { Width = 70, Height = h * 1.6, RenderTransform = new TransformGroup { Children = { new SkewTransform(-20, 0), sheenT } },
                Fill = K.LG(new Point(0, 0), new Point(1, 0), 0.0, 0x00FFFFFFu, .5, 0x8CFFFFFFu, 1.0, 0x00FFFFFFu) };
            K.At(sheen, 0, (0 - h) * .3);
            sheenHost.Children.Add(sheen);
            Children.Add(sheenHost);
            if (hud)
            {
                dash = new Path
                {
                    Data = K.Cham(4, 4, w - 8, h - 8, 10),
                    Stroke = K.B(0x8CFFFFFF),
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection(new[] { 4.0, 3.0 }),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    IsHitTestVisible = false
                };
                Children.Add(dash);
                chevClips = new RectangleGeometry[3];
                for (int i = 0; i < 3; i++)
                {
                    // The clips are 10, 20 and 30 px wide and 40 px high, so the chevrons show
                    // one, two, then three at a time.
                    RectangleGeometry rg = new RectangleGeometry(new Rect(0, 0, (i + 1) / 3.0 * 30, 40));
                    // Each clip is frozen once here because Tick swaps them in three times a
                    // second.
                    rg.Freeze();
                    chevClips[i] = rg;
                }
                chev = new TextBlock { Text = "›››", FontFamily = K.Mono, FontWeight = FontWeights.Bold, FontSize = 22, Foreground = K.B(0xD9FFFFFF), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 2), IsHitTestVisible = false };
                Children.Add(chev);
            }
            if (withOrbit)
            {
                perim = 2 * (w + h);
                // WPF dash lengths are multiples of StrokeThickness. Here 16 × 2.5 gives a 40 px
                // dash and (perim − 40)/2.5 × 2.5 gives a perim − 40 px gap, so one dash plus its
                // gap spans the full perimeter.
                DoubleCollection orbitDash = new DoubleCollection(new[] { 16.0, (perim - 40) / 2.5 });
                // This is the same 40 px dash and perim − 40 px gap, expressed for the 7.5
                // thickness: 16/3 × 7.5 = 40.
                orbitGlow = new Path { Data = g, Stroke = K.B(0x55FFFFFF), StrokeThickness = 7.5, StrokeDashCap = PenLineCap.Round, StrokeDashArray = new DoubleCollection(new[] { 16.0 / 3, (perim - 40) / 7.5 }), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
                orbit = new Path { Data = g, Stroke = Brushes.White, StrokeThickness = 2.5, StrokeDashCap = PenLineCap.Round, StrokeDashArray = orbitDash, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
                Children.Add(orbitGlow); Children.Add(orbit);
            }
            // With hud the label moves 18 px left, clear of the chevrons on the right edge.
            tb = new TextBlock { Text = K.Sp("", 2), FontFamily = K.Head, FontSize = fs, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(hud ? -18 : 0, 2, 0, 0), IsHitTestVisible = false, Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 6, ShadowDepth = 2, Opacity = .45, Direction = 270 } };
            Children.Add(K.WrapCache(tb));
            MouseEnter += delegate { hover = true; Zoom(ready ? 1.035 : 1); };
            MouseLeave += delegate { hover = false; Zoom(1); };
            // Presses are swallowed even when the button is not ready; capture and the 0.97 shrink
            // happen only when it is ready.
            MouseLeftButtonDown += (s, e) => { e.Handled = true; if (ready) { CaptureMouse(); Zoom(.97); } };
            MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                // Capture is taken only on a ready press, so this guard ignores releases that did
                // not start on the button.
                if (IsMouseCaptured)
                {
                    ReleaseMouseCapture(); Zoom(hover ? 1.035 : 1);
                    Point p = e.GetPosition(this);
                    // Click fires only if the pointer is released inside the w × h bounds;
                    // dragging out before release cancels it.
                    if (ready && p.X >= 0 && p.Y >= 0 && p.X <= w && p.Y <= h && Click != null)
                        Click();
                }
            };
            // This call comes last because SetReady touches face, tb, glowHost and sheen, which
            // must exist first.
            SetReady(false);
        }

        void Zoom(double z)
        {
            // One 120 ms animation drives both axes so the scale stays uniform; a new call
            // replaces any running one.
            DoubleAnimation a = new DoubleAnimation(z, TimeSpan.FromMilliseconds(120));
            sc.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            sc.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        }
        public void SetCaption(string caption)
        {
            tb.Text = K.Sp(caption, 2);
            // Longer captions get smaller fonts: 15 for more than 13 characters, 18 for 10 to 13,
            // otherwise the constructor size. For example, an 11 character caption uses 18.
            tb.FontSize = caption.Length > 13 ? 15 : (caption.Length > 9 ? 18 : labelSize);
        }
        public void SetReady(bool r)
        {
            // Besides the visuals, this sets the cursor and the ready flag that gates Click.
            ready = r; Cursor = r ? Cursors.Hand : Cursors.Arrow;
            face.Fill = r ? K.LG(new Point(0, 0), new Point(0, 1), 0.0, 0xFFFF3D64u, .55, 0xFFC50F37u, 1.0, 0xFF7D0820u)
                          : K.LG(new Point(0, 0), new Point(0, 1), 0.0, 0xFF4A3E45u, 1.0, 0xFF231C21u);
            face.Stroke = K.B(r ? 0xFFFF5A7A : 0xFF4A3E45);
            face.StrokeThickness = 1.2;
            tb.Foreground = K.B(r ? 0xFFFFFFFF : 0xFF8C8088);
            glowHost.Visibility = r ? Visibility.Visible : Visibility.Collapsed;
            if (orbit != null) orbit.Visibility = orbitGlow.Visibility = r ? Visibility.Visible : Visibility.Collapsed;
            if (chev != null) chev.Opacity = r ? 1 : .35;
            sheen.Visibility = r ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// t is in seconds. Nothing animates while the button is not ready, so the values from the
        /// last ready frame stay.
        /// </summary>
        public void Tick(double t)
        {
            if (!ready) return;
            // A pulse with a 2.4 s period, mapped to 0..1. At t = 0.6, p = 1, giving glow opacity
            // 0.95 and scale 1.03 × 1.08; at t = 1.8, p = 0, giving 0.48 and 0.98 × 0.96.
            double p = (Math.Sin(t * Math.PI * 2 / 2.4) + 1) / 2;
            glowHost.Opacity = .48 + .47 * p;
            glowSc.ScaleX = .98 + .05 * p; glowSc.ScaleY = .96 + .12 * p;
            // The sheen repeats every 3.2 s: for the first 35 % (1.12 s) it sweeps from x = -140
            // to w + 40, then it hides for the rest of the cycle.
            double c = (t % 3.2) / 3.2;
            if (c < 0.35) { if (sheen.Visibility != Visibility.Visible) sheen.Visibility = Visibility.Visible; sheenT.X = K.Lerp(-140, w + 40, c / 0.35); }
            else { if (sheen.Visibility == Visibility.Visible) sheen.Visibility = Visibility.Collapsed; }
            // The dash head moves 160 px per second around the perimeter. Each offset is divided
            // by its stroke's thickness because dash offsets are also in thickness units, which
            // keeps both dashes aligned.
            if (orbit != null) { double o = (0 - (t * 160) % perim); orbit.StrokeDashOffset = o / 2.5; orbitGlow.StrokeDashOffset = o / 7.5; }
            // Moves the HUD border dash along at 6 px per second.
            if (dash != null) dash.StrokeDashOffset = 0 - t * 6;
            if (chev != null)
            {
                // Steps through clips 0, 1 and 2, each for a third of a second, so a full cycle
                // lasts one second; Clip is reassigned only when the index changes.
                int i = (int)Math.Floor((t * 3) % 3);
                if (i != lastChev) { lastChev = i; chev.Clip = chevClips[i]; }
            }
        }
    }
    /// <summary>
    /// Subclasses supply Code, Paint and Animate and must call MakeCommon before RefreshAll or
    /// Tick, since both use the fields it creates.
    /// </summary>
    internal abstract class Theme : Canvas
    {
        /// <summary>
        /// The fixed design size of the canvas; BgImage and FogScrollLayer are sized against it.
        /// </summary>
        public const double W = 1100, H = 640;
        protected readonly ArenaClassicView L;
        protected readonly Random R = new Random();
        /// <summary>
        /// Length of the intro in seconds; Tick clears Intro once t passes IntroEnd + 0.05.
        /// </summary>
        public double IntroEnd = 2.1;
        public bool Intro = true;
        public double T;
        protected bool introFinal;
        /// <summary>
        /// The smoothed pointer position, updated in Tick.
        /// </summary>
        protected double px, py;
        protected readonly Xf root;
        protected PlayBtn play;
        protected Btn check, folder, pause, skip, view, sound, site, discord, minB, closeB;
        protected Pill pill;
        protected NewsList news;
        protected TextBlock st, det, playBlock, fold;
        protected Fx fx;
        protected Logo logo;
        protected readonly List<Particle> parts = new List<Particle>();
        readonly List<Tuple<Ellipse, double, Xf>> bursts = new List<Tuple<Ellipse, double, Xf>>();
        /// <summary>
        /// newsT0 is the start time of the news fade-in, or -1 when none is running; newsDelay
        /// keeps that start from falling before 1.35 s.
        /// </summary>
        protected double newsT0 = -1, newsDelay = 1.35;
        /// <summary>
        /// The previous CanPlay value, which lets OnBusy detect the change to ready.
        /// </summary>
        bool wasReady;
        public abstract string Code { get; }
        protected abstract void Paint(DrawingContext dc);
        protected abstract void Animate(double t, double dt);

        internal FrameworkElement ViewControl
        {
            get { return view; }
        }

        /// <summary>
        /// Returns the right edge of the view button, 32 px below its top, which is 2 px under its
        /// 30 px height. It reads the Canvas position, so the button must be placed first.
        /// </summary>
        public Point ViewAnchor
        {
            get
            {
                return new Point(
                    Canvas.GetLeft(view) + view.Width,
                    Canvas.GetTop(view) + 32);
            }
        }

        protected Theme(ArenaClassicView l)
        {
            // Clipping keeps overhanging layers, such as the background image, inside the 1100 ×
            // 640 area.
            L = l; Width = W; Height = H; ClipToBounds = true; Background = Brushes.Black;
            root = new Xf(this, .5, .5);
        }

        /// <summary>
        /// bw1 and bw2 are the widths of the swapping action buttons: folder and pause share bw1,
        /// check and skip share bw2, so each pair can trade places in OnBusy.
        /// </summary>
        protected void MakeCommon(Btn.Kind kind, double bw1, double bw2, double bh, double bfs, PlayBtn pb,
            Func<string[], FrameworkElement> newsItem, double nw, double nh, bool pillFramed)
        {
            // Subscribes L.Play to the supplied button; the play button is built by the caller,
            // not here.
            play = pb; play.Click += L.Play;
            check = new Btn(kind, K.Sp(L.Label("ПРОВЕРИТЬ ФАЙЛЫ", "CHECK FILES"), 1), bw2, bh, bfs, null);
            AutomationProperties.SetAutomationId(check, "RepairButton");
            check.Click += delegate { L.StartSync(true); };
            folder = new Btn(kind, K.Sp(L.Label("ПАПКА ИГРЫ", "GAME FOLDER"), 1), bw1, bh, bfs, null);
            AutomationProperties.SetAutomationId(folder, "BrowseFolderButton");
            folder.Click += delegate { L.ChooseFolder(); };
            // pause and skip start with empty captions; OnBusy sets their text.
            pause = new Btn(kind, K.Sp("", 1), bw1, bh, bfs, null);
            AutomationProperties.SetAutomationId(pause, "PauseBtn");
            pause.Click += delegate { L.TogglePause(); };
            skip = new Btn(kind, K.Sp("", 1), bw2, bh, bfs, null); skip.Click += delegate { L.Skip(); };
            view = new Btn(Btn.Kind.Ghost, "ВИД", 52, 30, 11, null);
            AutomationProperties.SetAutomationId(view, "ArenaViewMenu");
            view.Click += delegate { L.ShowViewMenu(this); };
            sound = new Btn(Btn.Kind.Ghost, "", 34, 30, 11, SpeakerIcon(L.SoundEnabled));
            AutomationProperties.SetName(sound, L.Label("Звук", "Sound"));
            sound.Click += delegate { L.ToggleSound(); };
            site = new Btn(Btn.Kind.Ghost, "САЙТ", 58, 30, 11, null); site.Click += delegate { L.OpenSite(); };
            discord = new Btn(Btn.Kind.Ghost, "DISCORD", 82, 30, 11, null); discord.Click += delegate { L.OpenDiscord(); };
            // Each icon-only button gets an automation name because it shows no text.
            minB = new Btn(Btn.Kind.Ghost, "", 38, 30, 11, Geometry.Parse("M1,1 L15,1")); AutomationProperties.SetName(minB, L.Label("Свернуть", "Minimize")); minB.Click += delegate { L.WindowState = WindowState.Minimized; };
            closeB = new Btn(Btn.Kind.Ghost, "", 38, 30, 11, Geometry.Parse("M1,1 L13,13 M13,1 L1,13")); AutomationProperties.SetName(closeB, L.Label("Закрыть", "Close")); closeB.Click += delegate { L.Close(); };
            pill = new Pill(pillFramed, 12.5);
            news = new NewsList(nw, nh, newsItem);
            st = K.Txt("", K.Head, 19, 0xFFF3F1F7); det = K.Txt("", K.Ui, 13, 0xFFCFC6D4);
            AutomationProperties.SetAutomationId(st, "StatusLine"); AutomationProperties.SetAutomationId(det, "ActionMessage");
            playBlock = K.Txt("", K.Ui, 12, 0xFFFFA368);
            playBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            AutomationProperties.SetAutomationId(playBlock, "ArenaPlayBlockReason");
            fold = K.Txt("", K.Ui, 11.5, 0xFF5B5566);
            // fx.Paint points at the subclass's Paint override.
            fx = new Fx(); fx.Paint = Paint;
        }

        public static Geometry SpeakerIcon(bool on)
        {
            // Both shapes share the speaker body; the on variant adds two curved arcs and the off
            // variant adds a cross.
            return Geometry.Parse(on ? "M1,5 L5,5 L10,1 L10,15 L5,11 L1,11 Z M13,4.5 Q15.5,8 13,11.5 M15.5,1.5 Q20,8 15.5,14.5"
                : "M1,5 L5,5 L10,1 L10,15 L5,11 L1,11 Z M13.5,4.5 L19.5,11.5 M19.5,4.5 L13.5,11.5");
        }

        /// <summary>
        /// Places the buttons right to left with no gaps, subtracting each width before
        /// positioning. closeB therefore ends at right, and with widths 38, 38, 82, 58, 34 and 52,
        /// view starts 302 px to the left of it.
        /// </summary>
        protected void LayoutTop(double right, double y, Panel to)
        {
            double x = right;
            foreach (Btn b in new[] { closeB, minB, discord, site, sound, view })
            { x -= b.Width; to.Children.Add(K.At(b, x, y)); }
        }

        public void SetSoundIcon() { sound.SetIcon(SpeakerIcon(L.SoundEnabled)); }

        public virtual void OpenDrawer() { }
        public virtual void OnStatus()
        {
            st.Text = L.StatusText; det.Text = L.DetailText;
            playBlock.Text = L.PlayBlockReason;
            AutomationProperties.SetHelpText(play, L.PlayBlockReason);
        }
        public virtual void OnBar() { }
        /// <summary>
        /// A null GameDir clears the text instead of showing a prefix.
        /// </summary>
        public virtual void OnFolder() { fold.Text = L.GameDir == null ? "" : "Папка: " + L.GameDir; }
        public virtual void OnPill() { pill.Set(L.PillText, L.SrvState); }
        /// <summary>
        /// Restarts the staggered fade-in at T or 1.35 s, whichever is later.
        /// </summary>
        public virtual void OnNews() { news.Set(L.News); newsT0 = Math.Max(T, newsDelay); }
        public virtual void OnBusy()
        {
            bool busy = L.Busy;
            // Hidden, unlike Collapsed, keeps each button's layout slot, so the busy pair and the
            // idle pair occupy the same places.
            check.Visibility = folder.Visibility = busy ? Visibility.Hidden : Visibility.Visible;
            pause.Visibility = skip.Visibility = busy ? Visibility.Visible : Visibility.Hidden;
            pause.Text = K.Sp(L.Paused ? L.Label("ПРОДОЛЖИТЬ", "RESUME") : L.Label("ПАУЗА", "PAUSE"), 1);
            skip.Text = K.Sp(L.SkipCaption, 1);
            bool ready = L.CanPlay;
            play.SetCaption(L.PlayCaption);
            // The automation id switches between the update and play ids depending on L.Updating.
            AutomationProperties.SetAutomationId(play, L.Updating ? "UpdateButton" : "PlayButton");
            play.SetReady(ready);
            AutomationProperties.SetName(play, L.PlayCaption);
            check.IsEnabled = L.CanCheck; pause.IsEnabled = L.CanPause; skip.IsEnabled = L.CanSkip;
            // The burst fires only on a change to ready after the first half second, so being
            // ready at startup does not trigger it.
            if (ready && !wasReady && T > 0.5) Burst(play);
            wasReady = ready;
        }
        public virtual void OnLadder() { }

        public void RefreshAll() { OnStatus(); OnBar(); OnFolder(); OnPill(); OnNews(); OnBusy(); OnLadder(); }

        public void Tick(double t, double dt, double mx, double my)
        {
            T = t;
            // Exponential smoothing toward the mouse with k = min(1, 6·dt). At 60 fps k ≈ 0.1, so
            // px covers 10 % of the gap each frame; a dt of 1/6 s or more jumps straight to the
            // target.
            double k = Math.Min(1, dt * 6); px += (mx - px) * k; py += (my - py) * k;
            if (Intro && t > IntroEnd + 0.05) Intro = false;
            Animate(t, dt);
            play.Tick(t);
            pill.Tick(t);
            if (logo != null) logo.Tick(t, R);
            // Each item's start is offset by 0.09 s per index, with a 0.45 duration, and the item
            // slides in from 60 px to the right as its opacity rises. Once every item reaches
            // opacity 1, newsT0 returns to -1 and this loop stops running.
            if (newsT0 >= 0)
            {
                bool done = true;
                for (int i = 0; i < news.Items.Count; i++)
                {
                    double op = K.EOut(K.P(t, newsT0 + i * .09, .45));
                    news.Items[i].Opacity = op; news.Shift[i].X = 60 * (1 - op);
                    if (op < 1) done = false;
                }
                if (done) newsT0 = -1;
            }
            // Iterates backwards so that RemoveAt does not skip the next burst.
            for (int i = bursts.Count - 1; i >= 0; i--)
            {
                // Each burst lasts 0.7 s from the T stored when Burst created it.
                double b = (t - bursts[i].Item2) / .7;
                if (b >= 1) { Children.Remove(bursts[i].Item1); bursts.RemoveAt(i); continue; }
                // s is 1 plus 15 times K.EOut(b); when that term reaches 1, the 20 px ring spans
                // 320 px.
                double s = 1 + 15 * K.EOut(b);
                bursts[i].Item3.S.ScaleX = bursts[i].Item3.S.ScaleY = s;
                bursts[i].Item1.Opacity = 1 - b;
                // Dividing by s cancels the ScaleX and ScaleY just set, so the visible stroke is
                // 2·(1 + b): 2 px at first, nearing 4 px at the end.
                bursts[i].Item1.StrokeThickness = 2 / s * (1 + b);
            }
            fx.InvalidateVisual();
        }

        /// <summary>
        /// Acts only during the intro, passing the remaining intro time to L.ShiftTheme.
        /// </summary>
        public void SkipIntro() { if (Intro) L.ShiftTheme(IntroEnd - T); }

        public void Burst(FrameworkElement at)
        {
            // The element's centre in this canvas's coordinates; the 20 × 20 ring is placed 10 px
            // up and left of it so it is centred there.
            Point p = at.TranslatePoint(new Point(at.Width / 2, at.Height / 2), this);
            Ellipse e = new Ellipse { Width = 20, Height = 20, Stroke = Brushes.White, StrokeThickness = 2, IsHitTestVisible = false, Effect = K.Glow(0xFFF0103C, 12, 1) };
            Xf xf = new Xf(e, .5, .5);
            Children.Add(K.At(e, p.X - 10, p.Y - 10));
            bursts.Add(Tuple.Create(e, T, xf));
        }
        protected void Shake(double t, double a, double d, double amp)
        {
            // Inside the window from a to a + d, the amplitude falls linearly from amp to 0 (amp /
            // 2 halfway), and each frame picks random X and Y offsets within ±v. Outside the
            // window, root.T keeps whatever was last set.
            if (t >= a && t <= a + d)
            {
                double v = amp * (1 - (t - a) / d);
                root.T.X = (R.NextDouble() * 2 - 1) * v;
                root.T.Y = (R.NextDouble() * 2 - 1) * v;
            }
        }
        protected void Sprite(DrawingContext dc, double x, double y, double s, double a, bool blue)
        {
            if (a <= .01) return;
            // The index is alpha × K.SpriteLevels, clamped to 0..K.SpriteLevels − 1, so alpha 1
            // gives the top index; alphas at or below 0.01 were already skipped.
            int lv = (int)Math.Min(K.SpriteLevels - 1, Math.Max(0, a * K.SpriteLevels));
            // The image is drawn as a square of side 8·s centred on (x, y).
            double z = s * 4;
            dc.DrawImage(blue ? K.SparkLevels[lv] : K.EmberLevels[lv], new Rect(x - z, y - z, z * 2, z * 2));
        }

        protected static void Fade(UIElement e, Xf x, double t, double start, double dur, double dx, double dy)
        {
            // Sets opacity to v and the offset to (dx, dy) times 1 − v, so the full offset applies
            // at v = 0 and none at v = 1.
            double v = e.Opacity = K.EOut(K.P(t, start, dur));
            x.T.X = dx * (1 - v); x.T.Y = dy * (1 - v);
        }

        protected static Image BgImage(ImageSource src, double focusX)
        {
            // The height is fixed at 720, 80 more than H, and the width follows the source aspect
            // ratio; the image starts 40 px above the canvas, overhanging 40 px at top and bottom.
            double bh = 720, bw = bh * src.Width / src.Height;
            Image im = new Image { Source = src, Width = bw, Height = bh, Stretch = Stretch.Fill, IsHitTestVisible = false };
            RenderOptions.SetBitmapScalingMode(im, BitmapScalingMode.LowQuality);
            // focusX selects the visible part: 0 puts the left edge at -40 and 1 puts the right
            // edge at W + 40. For example, a 16:9 source is 1280 wide, so focusX 0.5 gives x = -40
            // − 100 × 0.5 = -90.
            return K.At(im, -40 - (bw - W - 80) * focusX, -40);
        }
        protected static Canvas FogScrollLayer(double top, double tileW, double tileH, double opacity, out TranslateTransform shift)
        {
            // shift is returned so the caller can move the tiles. Only the inner canvas carries
            // it; the outer canvas stays fixed and clips.
            shift = new TranslateTransform();
            Canvas c = new Canvas { RenderTransform = shift, IsHitTestVisible = false };
            // Two tiles sit side by side, 2 × tileW wide in total.
            for (int i = 0; i < 2; i++)
            {
                Image img = new Image { Source = K.Fog, Width = tileW, Height = tileH, Stretch = Stretch.Fill, IsHitTestVisible = false };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.LowQuality);
                c.Children.Add(K.At(img, i * tileW, 0));
            }
            // The clip height is tileH, limited to the space below top, with a floor of 1 so it
            // stays positive when top reaches or passes H.
            return K.At(new Canvas { Width = W, Height = Math.Max(1, Math.Min(H - top, tileH)), ClipToBounds = true, Opacity = opacity,
                IsHitTestVisible = false, Children = { c } }, 0, top);
        }
    }
}
