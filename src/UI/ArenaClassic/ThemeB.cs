/*
 * Builds and animates a dark-red themed launcher screen: a fogged background, a portal of aura,
 * three rotating dashed rings and a glowing emblem, a headline ticker with a slide-in news drawer,
 * bottom status controls, particles spiralling into the portal, and lightning. The constructor
 * builds the element tree once and places the shared controls it inherits (st, det, play, pill and
 * others). Animate runs every frame with elapsed time t and step dt. It moves transforms, eases
 * the drawer, cycles the ticker, plays the intro, advances the particles and schedules bolts.
 * Paint then draws the parts and bolts lists that Animate has left for that frame.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Point = System.Windows.Point;

namespace PrineTo.UI.ArenaClassic
{
    // Разлом: багровый туман, частицы, стягивающиеся к центру, вспышки молний,
    // три магических контура и герб в сияющем портале.
    internal class ThemeB : Theme
    {
        public override string Code => "B";
        /// <summary>
        /// Copies the view's busy flag and progress value into the plasma bar whenever the base
        /// signals a change.
        /// </summary>
        public override void OnBar() { bar.Busy = L.Busy; bar.Value = L.Bar; }

        /// <summary>
        /// Portal centre in screen coordinates: the portal canvas, particle orbits and bolt
        /// endpoints are all measured from here.
        /// </summary>
        private const double CX = 550, CY = 206;
        private Image bg; private Xf bgX;
        private Canvas portal, rings, top, bottom, drawer; private Xf ringsX, auraX, embX, logoX, topX, botX, drawerX, dbtnX;
        private Ellipse aura, ringSh; private Image emb; private Grid embHost; private Rectangle blk, flash;
        private TextBlock sub, tag, ticker; private Xf subX, tagX, tickX;
        private Xf ringShX; private Xf rg1, rg2, rg3;
        private Border dbtn; private Grid dbtnHost;
        private TranslateTransform fogShift;
        private PlasmaBar bar;
        /// <summary>
        /// nextBolt and nextTick are absolute times in seconds; tickStart of -1 means no ticker
        /// transition is running.
        /// </summary>
        private double nextBolt = 1.3, nextTick = 1.5, tickStart = -1;
        /// <summary>
        /// drawerOpen is the eased 0..1 slide position, and drawerTarget is what clicks set it
        /// toward (0 closed, 1 open).
        /// </summary>
        private double drawerOpen, drawerTarget = 0;
        private int tickIdx = 0;
        /// <summary>
        /// Each bolt stores its polyline, the time it was created and whether it uses the blue
        /// pens; Animate drops it 0.26 s after creation.
        /// </summary>
        private readonly List<System.Tuple<Point[], double, bool>> bolts = new List<System.Tuple<Point[], double, bool>>();

        // Молния рисуется тремя перьями: широкое свечение, цветной контур и белая сердцевина; перья кэшируются.
        private static readonly Pen[] redPens = { MkPen(0x59FF2850, 9), MkPen(0xFFFF8AA0, 3), MkPen(0xFFFFFFFF, 1.2) };
        private static readonly Pen[] bluePens = { MkPen(0x595096FF, 9), MkPen(0xFF9CC9FF, 3), MkPen(0xFFFFFFFF, 1.2) };
        private static Pen MkPen(uint c, double w)
        {
            // Round joins and caps keep the sharp zigzag corners of a bolt from turning into long
            // miter spikes at the wide 9 px glow width.
            var p = new Pen(K.B(c), w) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            // Freezing makes the static pens immutable, so every instance and every frame can
            // reuse them without copies.
            p.Freeze(); return p;
        }

        public ThemeB(ArenaClassicView l) : base(l)
        {
            // IntroEnd controls when Animate stops running the intro block, at IntroEnd + 0.1 =
            // 2.2 s.
            IntroEnd = 2.1; newsDelay = 99999;

            MakeCommon(Btn.Kind.Outline, 138, 190, 44, 12.5, new PlayBtn(240, 52, 25, true, false), Item, 342, 370, false);

            // ——— фон: dusk-картинка, дымка 50% непрозрачности и прокручиваемый туман.
            bg = Theme.BgImage(K.BgDark, 0.5);
            bgX = new Xf(bg, 0.5, 0.5); Children.Add(bg);
            // fogShift is handed back so Animate can scroll this layer horizontally.
            Children.Add(Theme.FogScrollLayer(0, W, H, 0.1, out fogShift));

            // The overlay ignores hit testing, so clicks pass through the tint gradients to the
            // controls underneath.
            var over = K.Cache(new Canvas { Width = W, Height = H, IsHitTestVisible = false });
            over.Children.Add(K.Rect(W, H, K.RG(new Point(0.5, 0.34), 0.45, 0.55, 0.0, 0x33F0103Cu, 0.7, 0x00F0103Cu)));
            over.Children.Add(K.Rect(W, H, K.RG(new Point(0.5, 0.4), 1.2, 0.9, 0.35, 0u, 0.8, 0xEB000000u)));
            over.Children.Add(K.At(K.Rect(W, 200, K.LG(new Point(0, 0), new Point(0, 1), 0.0, 0x00050308u, 0.7, 0xF2050308u)), 0, 440)); Children.Add(over);
            Children.Add(fx);

            // The portal canvas sits at (CX, CY), so its children use negative offsets equal to
            // half their size (-190, -200, -72, -20) to centre on that point.
            portal = K.At(new Canvas(), CX, CY);

            // Аура — эллипс 380×380 с радиальной заливкой.
            aura = K.Cache(K.At(new Ellipse() { Width = 380, Height = 380, Fill = K.RG(new Point(0.5, 0.5), 0.5, 0.5, 0.0, 0x8CFF2850u, 0.35, 0x38F0103Cu, 0.55, 0x142F86FFu, 0.7, 0u) }, -190, -190));
            auraX = new Xf(aura, 0.5, 0.5); portal.Children.Add(aura);

            // The 400×400 ring canvas is offset by -200 so its centre (200, 200) lands on the
            // portal centre; Circle places every contour around that same centre.
            rings = K.At(new Canvas { Width = 400, Height = 400 }, -200, -200);
            ringsX = new Xf(rings, 0.5, 0.5);
            // Три контура кольца, каждый кэшируется отдельно и вращается своим Xf.
            var r1 = Ring(); r1.Children.Add(Circle(182, 0xBFF0103C, 2, new double[] { 90, 30, 20, 30 })); r1.Children.Add(Circle(192, 0x4DF0103C, 1, null));
            if (!K.Lite) r1.Effect = K.Glow(0xFFF0103C, 10, 0.7);
            // This outer contour is turned by rg3, once every 70 s; the Xf names do not follow the
            // contour order.
            var c1 = K.WrapCache(r1); c1.Width = 400; c1.Height = 400; rg3 = new Xf(c1, 0.5, 0.5);
            var r2 = Ring(); r2.Children.Add(Circle(160, 0xE6FF4D6D, 5, new double[] { 0.4, 1.8 })); r2.Children.Add(Circle(150, 0xCCF0103C, 1.2, null));
            // Four triangles at the top, bottom, left and right of the middle ring, each with its
            // apex on the outer edge, e.g. apex (200,30) with base at y = 44.
            r2.Children.Add(new Path { Data = Geometry.Parse("M200,30 l7,14 h-14z M200,370 l7,-14 h-14z M30,200 l14,7 v-14z M370,200 l-14,7 v-14z"), Fill = K.B(0xFFFF4D6D) });
            if (!K.Lite) r2.Effect = K.Glow(0xFFF0103C, 10, 0.7);
            // The middle contour is turned by rg1, one turn per 38 s.
            var c2 = K.WrapCache(r2); c2.Width = 400; c2.Height = 400; rg1 = new Xf(c2, 0.5, 0.5);
            var r3 = Ring(); r3.Children.Add(Circle(128, 0xE62F86FF, 2, new double[] { 30, 7, 3, 7 })); r3.Children.Add(Circle(118, 0xE62F86FF, 0.8, new double[] { 1.25, 6.25 }));
            if (!K.Lite) r3.Effect = K.Glow(0xFFF0103C, 10, 0.7);
            // The inner blue contour is turned by rg2 in the opposite direction, one turn per 22
            // s.
            var c3 = K.WrapCache(r3); c3.Width = 400; c3.Height = 400; rg2 = new Xf(c3, 0.5, 0.5);
            rings.Children.Add(c1); rings.Children.Add(c2); rings.Children.Add(c3); portal.Children.Add(rings);

            emb = new Image { Source = K.Emblem, Width = 144, Height = 144, Effect = K.Glow(0xFFF0103C, 30, 1) };
            embHost = K.At(K.WrapCache(emb), -72, -72);
            embX = new Xf(embHost, 0.5, 0.5); portal.Children.Add(embHost);

            // Shock ring for the intro; Animate scales this 40 px circle up about twelvefold while
            // it fades.
            ringSh = K.At(new Ellipse { Width = 40, Height = 40, Stroke = K.B(0xFFFF3355), StrokeThickness = 3, Effect = K.Glow(0xFFFF1744, 24, 1) }, -20, -20);
            ringShX = new Xf(ringSh, 0.5, 0.5); portal.Children.Add(ringSh);
            Children.Add(portal);

            logo = K.At(new Logo(58, W, TextAlignment.Center, 0xFFF0103C), 0, 400);
            logoX = new Xf(logo, 0.5, 0.5); Children.Add(logo);
            sub = K.At(K.Txt(K.Sp(K.Loc.Brand, 2), K.Mono, 12.5, 0xFF9FC4FF), 0, 468); subX = new Xf(sub, 0, 0); sub.Width = W; sub.TextAlignment = TextAlignment.Center;
            tag = K.At(K.Txt("Проиграл? Вдохни — и снова в очередь.", K.Ui, 15, 0xFF8FBAFF), 0, 488); tagX = new Xf(tag, 0, 0); tag.Width = W; tag.TextAlignment = TextAlignment.Center; tag.FontStyle = FontStyles.Italic;
            Children.Add(sub); Children.Add(tag);

            // Верхняя полоса с бегущей строкой новостей; клик открывает панель новостей.
            top = new Canvas(); topX = new Xf(top, 0, 0);
            var ann = K.At(new Canvas { Width = H, Height = 28, ClipToBounds = true, Background = K.LG(new Point(0, 0), new Point(1, 0), 0.0, 0x40F0103Cu, 1.0, 0x00F0103Cu) }, 20, 16);
            ann.Children.Add(K.Rect(2, 28, K.B(0xFFF0103C)));
            var cap = K.At(K.Txt(K.Sp("", 1), K.Mono, 11, 0xFFFF4D6D), 12, 6); cap.FontWeight = FontWeights.Bold; ann.Children.Add(cap);
            ticker = K.At(K.Txt("", K.Ui, 13, uint.MaxValue), 104, 5); tickX = new Xf(ticker, 0, 0); ticker.Width = 528; ticker.TextTrimming = TextTrimming.CharacterEllipsis; ann.Children.Add(ticker);
            // Marking the click handled keeps it from reaching elements underneath; the click only
            // sets the target, and Animate does the sliding.
            ann.MouseLeftButtonDown += (s, e) => { e.Handled = true; drawerTarget = 1; }; ann.Cursor = Cursors.Hand;
            top.Children.Add(ann); LayoutTop(1086, 14, top); Children.Add(top);

            // Вертикальная вкладка у правого края — открывает панель новостей.
            dbtn = new Border { Width = 34, Height = 150, Background = K.B(0x38F0103C), BorderBrush = K.B(0x99F0103C), BorderThickness = new Thickness(1, 1, 0, 1), Cursor = Cursors.Hand, Effect = K.Glow(0xFFF0103C, 18, 0.5) };
            // The 90° LayoutTransform rotates the caption before layout, so the 34 px wide tab
            // measures it as vertical text.
            var dl = K.Txt(K.Sp(K.Loc.CapConsole, 2), K.Head, 13, uint.MaxValue); dl.LayoutTransform = new RotateTransform(90);
            dl.HorizontalAlignment = HorizontalAlignment.Center; dl.VerticalAlignment = VerticalAlignment.Center;
            dbtn.Child = dl;
            dbtnHost = K.At(K.WrapCache(dbtn), 1066, 120); dbtnX = new Xf(dbtnHost, 0, 0);
            dbtn.MouseLeftButtonDown += (s, e) => { e.Handled = true; drawerTarget = 1; };
            dbtn.MouseEnter += (s, e) => dbtn.Background = K.B(0x73F0103C); dbtn.MouseLeave += (s, e) => dbtn.Background = K.B(0x38F0103C);
            Children.Add(dbtnHost);

            // Панель новостей выезжает справа.
            drawer = K.At(new Canvas { Width = 370, Height = 440, Background = K.B(0xEB0A060E), Visibility = Visibility.Collapsed }, 730, 56); drawerX = new Xf(drawer, 0, 0); drawerX.T.X = 380;
            drawer.Children.Add(new Rectangle { Width = 370, Height = 440, Stroke = K.B(0x59F0103C), StrokeThickness = 1 });
            drawer.Children.Add(K.At(K.Txt(K.Sp(K.Loc.CapNews, 2), K.Head, 18, uint.MaxValue), 20, 15));
            var closeBtn = new Btn(Btn.Kind.Ghost, "", 34, 30, 11, Geometry.Parse("M1,1 L13,13 M13,1 L1,13"));
            closeBtn.Click += () => drawerTarget = 0; drawer.Children.Add(K.At(closeBtn, 326, 10));
            drawer.Children.Add(K.At(news, 14, 56));
            // Swallowing clicks inside the drawer stops them from falling through to whatever lies
            // beneath it.
            drawer.MouseLeftButtonDown += (s, e) => e.Handled = true;
            Children.Add(drawer);

            // Низ: статус, детали, полоса прогресса и кнопки.
            bottom = new Canvas(); botX = new Xf(bottom, 0, 0);
            st.FontSize = 16; bottom.Children.Add(K.At(st, 40, 526));
            det.FontSize = 12.5; det.Width = 600; det.TextAlignment = TextAlignment.Right; det.TextTrimming = TextTrimming.CharacterEllipsis; bottom.Children.Add(K.At(det, 460, 529));
            bar = K.At(new PlasmaBar(1020, 8), 40, 554); bottom.Children.Add(bar);
            bottom.Children.Add(K.At(folder, 40, 576));
            // pause shares folder's position and, on the next lines, skip shares check's; both
            // members of each pair are added at the same spot.
            bottom.Children.Add(K.At(pause, 40, 576));
            bottom.Children.Add(K.At(check, 188, 576));
            bottom.Children.Add(K.At(skip, 188, 576));
            bottom.Children.Add(K.At(play, 430, 574));
            playBlock.Width = 382; bottom.Children.Add(K.At(playBlock, 680, 618));
            bottom.Children.Add(pill);
            fold.FontSize = 11; bottom.Children.Add(K.At(fold, 130, 622));
            Children.Add(bottom);

            // ——— рамка ———
            Children.Add(K.Cache(K.Rect(W, H, K.Scan(0x1A000000))));
            // The border frame is not hit-testable, so it never blocks clicks on the controls it
            // covers.
            Children.Add(new Rectangle { Width = W, Height = H, Stroke = K.B(0x8CF0103C), StrokeThickness = 1, IsHitTestVisible = false });

            // blk and flash are added last so they cover everything; the intro in Animate fades
            // them and then collapses them.
            blk = K.Rect(W, H, Brushes.Black); flash = K.Rect(W, H, Brushes.White);
            Children.Add(blk); Children.Add(flash);

            // 150 частиц (в облегчённом режиме — 70).
            for (int n = 0, m = K.Lite ? 70 : 150; n < m; n++) parts.Add(Spawn(true));
        }

        /// <summary>
        /// Every ring layer is 400×400, like the rings canvas, so all contours share the centre
        /// (200, 200).
        /// </summary>
        private static Canvas Ring() => new Canvas { Width = 400, Height = 400 };

        /// <summary>
        /// Returns a circle of radius r centred on (200, 200): for r = 182 the ellipse is 364 wide
        /// and placed at (18, 18); a null dash gives a solid stroke.
        /// </summary>
        private static Ellipse Circle(double r, uint c, double w, double[] dash)
        {
            var e = new Ellipse { Width = r * 2, Height = r * 2, Stroke = K.B(c), StrokeThickness = w };
            if (dash != null) e.StrokeDashArray = new DoubleCollection(dash);
            return K.At(e, 200 - r, 200 - r);
        }

        /// <summary>
        /// Expects at least four fields: n[0] is the date, n[1] the label (uppercased), n[2] the
        /// title and n[3] the body text.
        /// </summary>
        private System.Windows.FrameworkElement Item(string[] n)
        {
            // Карточка новости: метка и дата, заголовок, текст.
            var bd = new StackPanel { Margin = new Thickness(0) };
            var head = new Grid();
            var label = K.Txt(K.Sp(n[1].ToUpper(), 1), K.Mono, 10.5, 0xFFFF4D6D); label.FontWeight = FontWeights.Bold; head.Children.Add(label);
            var date = K.Txt(n[0], K.Mono, 11, 0xFF9C96A8); date.HorizontalAlignment = HorizontalAlignment.Right; head.Children.Add(date);
            bd.Children.Add(head);
            var title = NewsList.Wrap(n[2], K.Head, 14.5, uint.MaxValue, 18.5, 2); title.Margin = new Thickness(0, 3, 0, 4); bd.Children.Add(title);
            bd.Children.Add(NewsList.Wrap(n[3], K.Ui, 12, 0xFFC9C2D0, 16, 3));
            return new Border { Child = bd, Padding = new Thickness(0, 9, 0, 11), BorderBrush = K.B(0x12FFFFFF), BorderThickness = new Thickness(0, 0, 0, 1) };
        }

        /// <summary>
        /// Angles cover a full turn (0..6.28 rad). Initial particles spread over radius 60..480,
        /// while respawns start on the rim at 380..500. About 30% are blue, and Z (0..1) sets how
        /// strongly Paint shifts each particle for parallax.
        /// </summary>
        private Particle Spawn(bool init) => new Particle { A = R.NextDouble() * 6.28, Rad = init ? 60 + R.NextDouble() * 420 : 380 + R.NextDouble() * 120, S = 0.7 + R.NextDouble() * 2.2, Blue = R.NextDouble() < 0.3, Sp = 0.004 + R.NextDouble() * 0.01, Z = R.NextDouble() };
        public override void OpenDrawer() => drawerTarget = 1;
        /// <summary>
        /// Right-aligns the pill so its right edge sits at x = 1060; a 120 px pill, for example,
        /// goes to x = 940.
        /// </summary>
        public override void OnPill() { base.OnPill(); K.At(pill, 1060 - pill.Width, 578); }

        public override void OnNews()
        {
            base.OnNews();
            // Restarts the headline cycle from the first entry and delays the first swap until at
            // least 1.6 s, after the top bar has begun fading in.
            newsT0 = -1; tickIdx = 0;
            nextTick = Math.Max(T, 1.6);
        }

        // Ломаная из 11 точек: концы фиксированы, промежуточные точки смещены случайно.
        private Point[] Bolt(double x0, double y0, double x1, double y1)
        {
            // Example from (0,0) to (100,0): the middle point i = 5 lies at (50, 0) shifted by up
            // to ±23 px on each axis.
            var pts = new Point[11];
            pts[0] = new Point(x0, y0);
            for (int i = 1; i < 10; i++)
            {
                double f = i / 10.0;
                pts[i] = new Point(x0 + (x1 - x0) * f + (R.NextDouble() - 0.5) * 46, y0 + (y1 - y0) * f + (R.NextDouble() - 0.5) * 46);
            }
            pts[10] = new Point(x1, y1);
            return pts;
        }

        protected override void Animate(double t, double dt)
        {
            // fogA is the eased intro progress of the background, starting 0.5 s in; it drives
            // both the fade-in and the end of the entry zoom.
            double fogA = K.EOut(K.P(t, 0.5, 1.8));
            // At fogA = 0 the scale is about 1.25 × 1.04 = 1.3; at fogA = 1 it settles to 1.04 ±
            // 0.04 with a 2π·9 ≈ 57 s period.
            double bz = (1.04 + 0.04 * Math.Sin(t / 9.0)) * (1.25 - 0.25 * fogA); // медленная пульсация фона поверх въездного зума 1.25→1
            bgX.Set(bz, bz, 0, -12 * px, -8 * py); bg.Opacity = fogA;
            // The fog scrolls one width per 60 s and wraps with %: at t = 90 the offset is -(1.5W
            // % W) = -0.5W.
            fogShift.X = -(t * W / 60.0 % W);
            bar.Tick(t);
            // Angles are in degrees, so 360/38 gives one full turn every 38 s; the middle term
            // spins counter-clockwise.
            rg1.R.Angle = t * (360.0 / 38); rg2.R.Angle = -(t * (360.0 / 22)); rg3.R.Angle = t * (360.0 / 70);
            // depa makes the aura breathe by ±6% over a 3 s period.
            double depa = 1.0 + 0.06 * Math.Sin(t * 2 * Math.PI / 3.0);
            double hs = K.P(t, 0.45, 0.9), ass = K.P(t, 0.45, 0.8);
            // rings slide in from -120 while scaling with back easing; their opacity fills in over
            // the first third of hs.
            ringsX.Set(K.EBack(hs), K.EBack(hs), -120 * (1 - K.EOut(hs)), 0, 0); rings.Opacity = K.Cl(hs * 3);
            double asc = K.EOut(ass); auraX.S.ScaleX = auraX.S.ScaleY = asc * depa; aura.Opacity = asc * (0.8 + 0.2 * Math.Sin(t * 2 * Math.PI / 3.0));
            double es = K.P(t, 0.5, 0.5);
            // The emblem stays hidden until 0.5 s, pops in with back easing, then bobs with
            // amplitude 3.5 over a 4 s period.
            embX.Set(K.EBack(es), K.EBack(es), 0, 0, 3.5 * Math.Sin(t * 2 * Math.PI / 4.0)); embHost.Opacity = t < 0.5 ? 0 : 1;

            if (Math.Abs(drawerTarget - drawerOpen) > 0.0005)
            {
                // Exponential easing at a rate of 9 per second: at dt = 1/60 each frame closes 15%
                // of the gap. The Min(1, …) keeps a long frame from overshooting the target.
                drawerOpen += (drawerTarget - drawerOpen) * Math.Min(1, dt * 9);
                // Snapping when within 0.0005 ends the easing exactly at the target, so the outer
                // check stops running this block.
                if (Math.Abs(drawerTarget - drawerOpen) <= 0.0005) drawerOpen = drawerTarget;
                drawerX.T.X = 380 * (1 - drawerOpen);
                // Below 0.01 the drawer is collapsed, so an almost-closed panel neither renders
                // nor catches clicks.
                drawer.Visibility = drawerOpen < 0.01 ? Visibility.Collapsed : Visibility.Visible;
            }

            if (L.News.Count > 0 && t >= nextTick)
            {
                // A new headline transition starts every 5.2 s, and only while there is at least
                // one news entry.
                tickStart = t; nextTick = t + 5.2;
            }
            if (tickStart >= 0)
            {
                double s = t - tickStart;
                // For the first 0.45 s the old headline rises up to 18 px and fades out; its
                // offset ends negative.
                if (s < 0.45) { tickX.T.Y = -18 * s / 0.45; ticker.Opacity = 1 - s / 0.45; }
                else
                {
                    // Смещение ≤ 0 оставляет только затухание, поэтому заголовок меняется на первом кадре появления.
                    if (tickX.T.Y <= 0 || ticker.Text == "") { ticker.Text = L.News[tickIdx % L.News.Count][2]; tickIdx++; }
                    // The new headline drops in from 18 px above its place to 0 as it fades in;
                    // once p reaches 1, tickStart = -1 ends the transition.
                    double p = K.P(s, 0.45, 0.45); tickX.T.Y = 18 * (1 - K.EOut(p)); ticker.Opacity = p; if (p >= 1) tickStart = -1;
                }
            }
            // Вход: затемнение, вспышка, расходящееся кольцо, появление логотипа и панелей с тряской.
            if (!introFinal)
            {
                if (t > IntroEnd + 0.1) introFinal = true;
                // Clamping k means the frame that sets introFinal still renders the intro's end
                // state before the block stops running.
                double k = Math.Min(t, IntroEnd + 0.1);
                // Fully black until 0.55 s, then eased to clear over 0.8 s; collapsed once
                // invisible so it stops blocking input.
                blk.Opacity = k < 0.55 ? 1 : 1 - K.EOut(K.P(k, 0.55, 0.8)); blk.Visibility = blk.Opacity > 0.001 ? Visibility.Visible : Visibility.Collapsed;
                // The white flash jumps to 0.8 at 0.42 s and fades linearly over 0.5 s.
                flash.Opacity = k < 0.42 ? 0 : 0.8 * (1 - K.P(k, 0.42, 0.5)); flash.Visibility = flash.Opacity > 0.001 ? Visibility.Visible : Visibility.Collapsed;
                double stk = K.P(k, 0.55, 1);
                ringSh.Opacity = k < 0.55 ? 0 : 1 - stk; ringSh.Visibility = ringSh.Opacity > 0.001 ? Visibility.Visible : Visibility.Collapsed;
                // The shock ring grows from 0.6 to 11.6 times its size, i.e. from 24 px to about
                // 464 px across, over the 1 s after 0.55 s.
                ringShX.S.ScaleX = ringShX.S.ScaleY = 0.6 + 11 * K.EOut(stk);
                double lg = K.P(k, 0.95, 0.5);
                // The logo appears at 0.95 s at 1.9× size and settles to 1× with back easing.
                logoX.S.ScaleX = logoX.S.ScaleY = K.Lerp(1.9, 1, K.EBack(lg)); logo.Opacity = k < 0.95 ? 0 : K.Cl(lg * 2);
                Fade(sub, subX, k, 1.3, 0.6, 0, 0); Fade(tag, tagX, k, 1.3, 0.6, 0, 0);
                // Staggered entrances: subtitle and tagline at 1.3 s, bottom and top bars at 1.45
                // s, the drawer tab at 1.70 s.
                Fade(bottom, botX, k, 1.45, 0.6, 0, 50); Fade(top, topX, k, 1.45, 0.6, 0, -30); Fade(dbtnHost, dbtnX, k, 1.70, 0.5, 40, 0);
                // The root offset is zeroed before the two Shake calls, which fall at 0.44 s and
                // 0.96 s, near the flash and the logo's entrance.
                root.T.Y = root.T.X = 0; Shake(k, 0.44, 0.51, 9); Shake(k, 0.96, 0.49, 7);
                // Clearing the glow effect after the intro stops the hidden shock ring from being
                // rendered at all.
                if (introFinal) { ringSh.Visibility = Visibility.Collapsed; ringSh.Effect = null; flash.Visibility = Visibility.Collapsed; }
            }

            // go fades all particles in, linearly from 0.6 s to 1.6 s.
            double go = K.Cl((t - 0.6) / 1.0);
            for (int n = 0; n < parts.Count; n++)
            {
                // dt·60 scales every step to a 60 fps frame. Angular speed grows as 220/Rad, so
                // inner particles whirl faster. Inward speed rises from 0.55 px per frame at Rad
                // 500 to about 1.63 at Rad 40.
                var pt = parts[n]; pt.A += pt.Sp * (220 / Math.Max(40, pt.Rad)) * dt * 60; pt.Rad -= (0.55 + (1 - pt.Rad / 500) * 1.2) * dt * 60;
                // A particle that reaches radius 40 is replaced by a new one on the rim. Positions
                // use a flattened ellipse (1.25 wide, 0.62 tall), and L fades to zero over the
                // last 80 px.
                if (pt.Rad < 40) parts[n] = Spawn(false);
                else { pt.X = CX + Math.Cos(pt.A) * pt.Rad * 1.25; pt.Y = CY + Math.Sin(pt.A) * pt.Rad * 0.62; pt.L = Math.Min(1, (pt.Rad - 40) / 80) * go; }
            }

            // Разряд от портала наружу; иногда следующий идёт почти сразу (двойная вспышка).
            if (t > nextBolt && t > 1.2)
            {
                // The bolt starts on a 90 px circle around the portal and ends in a direction up
                // to ±0.8 rad away, at 260..520 px horizontally and 150..270 px vertically.
                double a = R.NextDouble() * 6.28, a2 = a + (R.NextDouble() - 0.5) * 1.6;
                bolts.Add(System.Tuple.Create(Bolt(CX + Math.Cos(a) * 90, CY + Math.Sin(a) * 90, CX + Math.Cos(a2) * (260 + R.NextDouble() * 260), CY + Math.Sin(a2) * (150 + R.NextDouble() * 120)), t, R.NextDouble() < 0.35));
                // Half the time the next bolt follows 0.09 s later; otherwise the wait is 1.8..4.4
                // s.
                nextBolt = R.NextDouble() < 0.5 ? t + 0.09 : t + 1.8 + R.NextDouble() * 2.6;
            }
            bolts.RemoveAll(b => t - b.Item2 > 0.26);
        }

        protected override void Paint(DrawingContext dc)
        {
            // Parallax offset from the pointer values px/py; each particle moves by it in
            // proportion to its Z.
            double ox = -px * 10, oy = -py * 6;
            foreach (var pt in parts) Sprite(dc, pt.X + ox * pt.Z, pt.Y + oy * pt.Z, pt.S, pt.L, pt.Blue);
            // Between 0.33 s and 0.62 s a fresh random bolt from above the top edge to the portal
            // is built on every Paint, so it flickers.
            if (T > 0.33 && T < 0.62) DrawBolt(dc, Bolt(560, -20, CX, CY), 1, false);
            // Alpha falls linearly over the 0.26 s lifetime (half at 0.13 s), and on about 30% of
            // frames it drops to 40% for flicker.
            foreach (var b in bolts) DrawBolt(dc, b.Item1, (1 - (T - b.Item2) / 0.26) * (R.NextDouble() < 0.3 ? 0.4 : 1), b.Item3);
        }

        private void DrawBolt(DrawingContext dc, Point[] pts, double a, bool blue)
        {
            var g = new StreamGeometry();
            // The figure starts at the first point unfilled and open; the remaining points go in
            // as one stroked polyline.
            using (var gc = g.Open()) { gc.BeginFigure(pts[0], false, false); var rest = new List<Point>(pts); rest.RemoveAt(0); gc.PolyLineTo(rest, true, true); }
            g.Freeze();
            // Max(0, …) keeps opacity from going negative for a bolt that is older than its
            // lifetime.
            dc.PushOpacity(Math.Max(0, a));
            // The pens go from the wide glow to the white core, so each narrower stroke is painted
            // on top of the wider one.
            foreach (var p in blue ? bluePens : redPens) dc.DrawGeometry(null, p, g);
            dc.Pop();
        }
    }
}
