/*
 * Builds and animates a themed launcher screen. The constructor lays out, in drawing order, the
 * background layers, a radar server panel, a hologram, a five-row ladder table with mode tabs, and
 * the news and download panels, with a full-screen boot overlay on top; it keeps transform handles
 * for the animated pieces. OnLadder, OnBar and OnPill refresh those elements from L's data.
 * Animate runs per frame: looping effects, ladder mode rotation and row fade-in, the timed intro
 * up to IntroEnd, and particle motion that Paint draws. The fields mode, modeT0, nextMode and
 * rowsSettled are shared between the ladder hooks and Animate.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace PrineTo.UI.ArenaClassic
{
    internal class ThemeC : Theme
    {
        private Image bg;
        private Xf bgX;
        private Rectangle beam;
        private Canvas srv;
        private Canvas newsHud;
        private Canvas dl;
        private Canvas topBar;
        private Xf srvX;
        private Xf newsX;
        private Xf dlX;
        private Xf topX;
        private Xf embX;
        private Xf subX;
        private Xf tagX;
        private Xf bootX;
        private Canvas sweep;
        private Xf sweepX;
        private Ellipse blip;
        private Grid blipHost;
        private TextBlock srvState;
        private TextBlock srvPlayers;
        private TextBlock pct;
        private TextBlock sub;
        private TextBlock tag;
        private TextBlock boot;
        private Image emb;
        private Grid embHost;
        private Rectangle bootBg;
        private Canvas lad;
        private Canvas tabs;
        private Canvas holo;
        private Xf ladX;
        private Xf holoX;
        private Xf holoEmbX;
        private Xf holoScanX;
        private Rectangle tabLine;
        private Grid tabLineHost;
        private Image holoScan;
        /// <summary>
        /// Static, so every instance shares one set of four scanline bitmaps built by
        /// EnsureHoloScanFrames.
        /// </summary>
        private static ImageSource[] holoScanFrames;
        private TextBlock ladEmpty;
        /// <summary>
        /// Index of the ladder mode on screen; OnLadder reuses it so a data refresh stays on the
        /// same tab while that index is still valid.
        /// </summary>
        private int mode;
        private Image holoEmb;
        private Grid holoEmbHost;
        /// <summary>
        /// Set once all five rows finish their entry animation so Animate stops recomputing them;
        /// ShowMode clears it to replay the entry.
        /// </summary>
        private bool rowsSettled;

        public override string Code { get { return "C"; } }
        private readonly TranslateTransform beamT = new TranslateTransform();
        private readonly Rectangle[] segs = new Rectangle[48];
        /// <summary>
        /// Starts at -1 so the first intro frame always differs from the computed line count and
        /// builds the boot text.
        /// </summary>
        private int bootLines = -1;
        private readonly List<TextBlock> tabTexts = new List<TextBlock>();
        /// <summary>
        /// Starts at -1 so the first Animate frame always assigns a scanline frame.
        /// </summary>
        private int lastHoloPhase = -1;
        private readonly Canvas[] rowC = new Canvas[5];
        private readonly Xf[] rowX = new Xf[5];
        /// <summary>
        /// Five rows by six columns: rank, name, bot tag, race, rating, win–loss text.
        /// </summary>
        private readonly TextBlock[,] cells = new TextBlock[5, 6];
        private readonly Rectangle[] wr = new Rectangle[5];
        /// <summary>
        /// A negative value means no mode has been shown yet; ShowMode then starts the row
        /// animation even for a non-animated call.
        /// </summary>
        private double modeT0 = -10;
        /// <summary>
        /// Values of 1e8 and above act as "rotation paused"; ShowMode only reschedules when
        /// nextMode is below 1e8 or the call is non-animated.
        /// </summary>
        private double nextMode = 1e9;
        private readonly RotateTransform hr1Rot = new RotateTransform();
        private readonly RotateTransform hr2Rot = new RotateTransform();

        /// <summary>
        /// Indexed by a row's Cls in ShowMode; index 0 and any out-of-range value fall back to the
        /// default name colour there.
        /// </summary>
        private static readonly uint[] ClassColor =
        {
            0xFFFFFFFF, 0xFFC79C6E, 0xFFF58CBA, 0xFFABD473, 0xFFFFF569, 0xFFFFFFFF,
            0xFFC41F3B, 0xFF2E8BFF, 0xFF69CCF0, 0xFF9482C9, 0xFFFFFFFF, 0xFFFF7D0A
        };

        public ThemeC(ArenaClassicView l) : base(l)
        {
            // Animate treats IntroEnd + 0.1 (3.55 here) as the moment the intro block runs its
            // last frame and sets introFinal.
            IntroEnd = 3.45;
            newsDelay = 2.75;

            MakeCommon(Btn.Kind.Hud, 130, 130, 26, 11, new PlayBtn(250, 92, 28, false, true),
                Item, 324, 332, false);

            // Арт + скан + лучи
            bg = BgImage(K.BgDuo, 0.55);
            bgX = new Xf(bg, .5, .5);
            bg.Opacity = 0.75;
            Children.Add(bg);
            // The dark gradient and hex pattern share one cached, non-hit-testable canvas so
            // clicks pass through to the panels beneath.
            Canvas gr = K.Cache(new Canvas { Width = W, Height = H, IsHitTestVisible = false });
            gr.Children.Add(K.Rect(W, H, K.LG(new Point(0, 0), new Point(1, 0),
                0d, 0xEB040610, 0.45, 0x59040610u, 1d, 0x8C040610)));
            // The path is one six-sided cell 28 wide and 32.4 tall plus a vertical stub down to
            // 48.5, so stacked tiles join; viewport and viewbox match in absolute units, so each
            // tile repeats at its native size.
            var pat = new DrawingBrush(new GeometryDrawing(null, new Pen(K.B(0xFF2F86FF), 0.7),
                Geometry.Parse("M14,0 L28,8.1 L28,24.3 L14,32.4 L0,24.3 L0,8.1 Z M14,32.4 L14,48.5")))
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 28, 48.5), ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, 28, 48.5), ViewboxUnits = BrushMappingMode.Absolute
            };
            Rectangle pr = K.Rect(W, H, pat); pr.Opacity = 0.22; gr.Children.Add(pr);
            Children.Add(gr);

            // The beam is 80 tall and parked at y = -80, just above the view; Animate moves it
            // down through beamT.
            beam = K.At(K.Rect(W, 80, K.LG(new Point(0, 0), new Point(0, 1),
                0d, 0x002F86FFu, 0.8, 0x2E2F86FFu, 0.99, 0xD98CC8FF, 1d, 0x008CC8FFu)), 0, -80);
            beam.RenderTransform = beamT;
            Children.Add(beam);

            // Children draw in insertion order, so the scanline overlay added next lies above fx
            // and the art, and the boot overlay added near the end covers everything.
            Children.Add(fx);
            Children.Add(K.Cache(K.Rect(W, H, K.Scan(0x29000000))));

            emb = new Image { Source = K.Emblem, Width = 64, Height = 64, Effect = K.Glow(0xFF2F86FF, 10, 0.9) };
            embHost = K.At<Grid>(K.WrapCache(emb), 30, 24);
            embX = new Xf(embHost, 0, 0);
            Children.Add(embHost);
            logo = K.At(new Logo(38, 520, TextAlignment.Left, 0xFF2F86FF), 108, 30);
            logo.RevealStart = 2.35; logo.RevealDur = 0.6; logo.Next = 3.3;
            Children.Add(logo);
            sub = K.At(K.Txt(K.Sp("", 2), K.Mono, 12, 0xFFFF6B86), 110, 76);
            subX = new Xf(sub, 0, 0);
            Children.Add(sub);

            topBar = new Canvas(); topX = new Xf(topBar, 0, 0);
            LayoutTop(1088, 12, topBar);
            Children.Add(topBar);

            // Радар
            srv = Hud(30, 120, 300, 132, "// СЕРВЕР");
            srvX = new Xf(srv, 0, 0);
            Canvas radar = K.At(new Canvas { Width = 96, Height = 96 }, 16, 18);
            radar.Children.Add(new Ellipse { Width = 96, Height = 96, Stroke = K.B(0x992F86FF), StrokeThickness = 1 });
            radar.Children.Add(K.At(new Ellipse { Width = 60, Height = 60, Stroke = K.B(0x402F86FF), StrokeThickness = 1 }, 18, 18));
            radar.Children.Add(K.At(new Ellipse { Width = 28, Height = 28, Stroke = K.B(0x402F86FF), StrokeThickness = 1 }, 34, 34));
            sweep = K.Cache(new Canvas { Width = 96, Height = 96 });
            sweepX = new Xf(sweep, .5, .5);
            for (int i = 0; i < 8; i++)
            {
                // Each of the eight wedges spans 11 degrees on the negative-angle side, so the
                // tail covers 88 degrees; opacity falls from 0.5 at i = 0 to 0.0625 at i = 7.
                double a0 = -i * 11 * Math.PI / 180, a1 = -(i + 1) * 11 * Math.PI / 180;
                // The invariant culture keeps a dot as the decimal separator in the path markup on
                // any system locale.
                sweep.Children.Add(new System.Windows.Shapes.Path
                {
                    Fill = K.B(0xFF37E08A), Opacity = 0.5 * (1 - i / 8.0),
                    Data = Geometry.Parse(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "M48,48 L{0:0.##},{1:0.##} A48,48 0 0 0 {2:0.##},{3:0.##} Z",
                        48 + 47 * Math.Cos(a0), 48 + 47 * Math.Sin(a0), 48 + 47 * Math.Cos(a1), 48 + 47 * Math.Sin(a1)))
                });
            }
            radar.Children.Add(sweep);
            // Animate pulses the blip's host opacity on the same 2.6 period as the sweep rotation.
            blip = new Ellipse { Width = 6, Height = 6, Fill = K.B(0xFF37E08A), Effect = K.Glow(0xFF37E08A, 8) };
            blipHost = K.At<Grid>(K.WrapCache(blip), 60, 30);
            radar.Children.Add(blipHost);
            srv.Children.Add(radar);
            srv.Children.Add(K.At(K.Txt(K.Sp("", 1), K.Mono, 11, 0xFF9C96A8), 128, 20));
            srvState = K.At(K.Txt("…", K.Head, 19, 0xFF37E08A), 128, 34);
            srv.Children.Add(srvState);
            srv.Children.Add(K.At(K.Txt(K.Sp("", 1), K.Mono, 11, 0xFF9C96A8), 128, 70));
            srvPlayers = K.At(K.Txt("—", K.Head, 19, 0xFFFFFFFF), 128, 84);
            srv.Children.Add(srvPlayers);
            Children.Add(srv);
            tag = K.At(K.Txt("Проиграл? Вдохни — и снова в очередь.", K.Ui, 15, 0xFFFF6B86), 32, 268);
            tagX = new Xf(tag, 0, 0);
            tag.FontStyle = FontStyles.Italic;
            Children.Add(tag);

            // ГОЛОГРАММА: эмблема над сценой + кольца + скан-полосы
            holo = new Canvas(); holoX = new Xf(holo, 0, 0);
            holo.Children.Add(K.At(
                new Ellipse { Width = 250, Height = 60, Fill = K.RG(new Point(.5, .5), .5, .5, 0d, 0x662F86FFu, 1d, 0x002F86FFu) }, 400, 230));
            holo.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M432,262 L618,262 L568,150 L482,150 Z"),
                Fill = K.LG(new Point(0, 0), new Point(0, 1), 0d, 0x002F86FFu, 1d, 0x402F86FFu)
            });
            Ellipse ring1 = new Ellipse
            {
                Width = 220, Height = 220, Stroke = K.B(0xCC2F86FF), StrokeThickness = 3,
                StrokeDashArray = new DoubleCollection(new double[] { 5, 3.5 }),
                RenderTransformOrigin = new Point(.5, .5), RenderTransform = hr1Rot
            };
            // The Y scale 0.22727… is 50/220, flattening the 220 ring to 50 px tall; the ring
            // spins inside this grid, so its dashes appear to travel around a tilted disc.
            Grid holoRing = K.At(new Grid
            {
                Width = 220, Height = 220, RenderTransformOrigin = new Point(.5, .5),
                RenderTransform = new ScaleTransform(1, 0.22727272727272727),
                Children = { K.Cache(ring1) }
            }, 415, 151);
            Ellipse ring2 = new Ellipse
            {
                Width = 160, Height = 160, Stroke = K.B(0xFF9CC9FF), StrokeThickness = 1.8,
                StrokeDashArray = new DoubleCollection(new double[] { 2, 5.5 }),
                RenderTransformOrigin = new Point(.5, .5), RenderTransform = hr2Rot
            };
            // Y scale 0.225 makes this 160 ring 36 px tall; at (445, 181) it shares the centre
            // (525, 261) with the outer ring.
            Grid holoRing2 = K.At(new Grid
            {
                Width = 160, Height = 160, RenderTransformOrigin = new Point(.5, .5),
                RenderTransform = new ScaleTransform(1, 0.225),
                Children = { K.Cache(ring2) }
            }, 445, 181);
            holo.Children.Add(holoRing); holo.Children.Add(holoRing2);
            holoEmb = new Image { Source = K.EmblemHolo, Width = 112, Height = 112, Effect = K.Glow(0xFF2F86FF, 22, 0.9) };
            holoEmbHost = K.At<Grid>(K.WrapCache(holoEmb), 469, 112);
            holoEmbX = new Xf(holoEmbHost, .5, .5);
            // Must run before holoScan is built, which reads holoScanFrames[0].
            EnsureHoloScanFrames();
            // Same position and size as holoEmbHost, so the emblem-shaped scanline frames sit
            // exactly over the emblem; Animate moves both together.
            holoScan = K.At(new Image
            {
                Width = 112, Height = 112, Source = holoScanFrames[0],
                Stretch = Stretch.Fill, IsHitTestVisible = false
            }, 469, 112);
            RenderOptions.SetBitmapScalingMode(holoScan, BitmapScalingMode.LowQuality);
            holoScanX = new Xf(holoScan, .5, .5);
            holo.Children.Add(holoEmbHost);
            holo.Children.Add(holoScan);
            holo.IsHitTestVisible = false;
            Children.Add(holo);

            lad = Hud(30, 300, 670, 176, "// ЛУЧШИЕ БОЙЦЫ · СЕЗОН 1");
            ladX = new Xf(lad, 0, 0);
            tabs = K.At(new Canvas { Width = H, Height = 22 }, 14, 12);
            tabLine = K.Rect(10, 2, K.B(0xFF2F86FF));
            tabLine.Effect = K.Glow(0xFF2F86FF, 6);
            tabLineHost = K.At<Grid>(K.WrapCache(tabLine), 0, 19);
            tabs.Children.Add(tabLineHost);
            lad.Children.Add(tabs);
            string[] heads = { "#", "БОЕЦ", "РАСА", "РЕЙТИНГ", "ПОБЕДЫ", "% ПОБЕД" };
            // Rows sit at x = 14 inside lad, so each cell's x plus 14 lines up with a header: rank
            // 4+14 = 18, name 38+14 = 52, race 248+14 = 262, rating 386+14 = 400, wins 488+14 =
            // 502, win bar 566+14 = 580.
            double[] hx = { 18, 52, 262, 400, 502, 580 };
            for (int i = 0; i < heads.Length; i++)
                lad.Children.Add(K.At(K.Txt(heads[i], K.Mono, 10, 0xFF5B5566), hx[i], 40));
            for (int r = 0; r < 5; r++)
            {
                Canvas row = K.At(new Canvas { Width = H, Height = 22 }, 14, 56 + r * 22);
                rowX[r] = new Xf(row, 0, 0);
                cells[r, 0] = K.At(K.Txt("", K.Mono, 12, 0xFF9C96A8), 4, 3);
                cells[r, 1] = K.At(K.Txt("", K.Head, 14, 0xFFFFFFFF), 38, 1);
                cells[r, 1].Width = 170; cells[r, 1].TextTrimming = TextTrimming.CharacterEllipsis;
                cells[r, 2] = K.At(K.Txt("", K.Mono, 9.5, 0xFF5B5566), 212, 5);
                cells[r, 3] = K.At(K.Txt("", K.Ui, 12, 0xFF9C96A8), 248, 3);
                cells[r, 3].Width = 130; cells[r, 3].TextTrimming = TextTrimming.CharacterEllipsis;
                cells[r, 4] = K.At(K.Txt("", K.Head, 15, 0xFFFFFFFF), 386, 1);
                cells[r, 4].Width = 80; cells[r, 4].TextAlignment = TextAlignment.Right;
                cells[r, 5] = K.At(K.Txt("", K.Mono, 12, 0xFFB9C7E6), 488, 3);
                for (int ci = 0; ci < 6; ci++) row.Children.Add(cells[r, ci]);
                // A 70 px track behind the win bar; wr[r] starts at width 0 and ShowMode sizes it
                // to 70·W/G.
                row.Children.Add(K.At(K.Rect(70, 4, K.B(0x332F86FF)), 566, 9));
                wr[r] = K.At(K.Rect(0, 4, K.B(0xFF2F86FF)), 566, 9);
                row.Children.Add(wr[r]);
                rowC[r] = row;
                lad.Children.Add(row);
            }
            ladEmpty = K.At(K.Txt("Рейтинг загружается…", K.Ui, 12.5, 0xFF9C96A8), 18, 70);
            lad.Children.Add(ladEmpty);
            // Hovering the table sets the paused sentinel; leaving schedules the next automatic
            // switch 4 units past T.
            lad.MouseEnter += (_, __) => nextMode = 1e9;
            lad.MouseLeave += (_, __) => nextMode = T + 4;
            Children.Add(lad);

            newsHud = Hud(716, 112, 352, 360, "// НОВОСТИ");
            newsX = new Xf(newsHud, 0, 0);
            newsHud.Children.Add(K.At(news, 14, 18));
            Children.Add(newsHud);

            dl = Hud(30, 492, 1040, 126, "// ЗАГРУЗКА");
            dlX = new Xf(dl, 0, 0);
            // st, det, fold, playBlock and the buttons are not declared in this class; this code
            // only restyles them and places them in the download panel.
            st.FontSize = 17; dl.Children.Add(K.At(st, 18, 16));
            det.FontSize = 12.5; det.Foreground = K.B(0xFFB9C7E6);
            dl.Children.Add(K.At(det, 18, 44));
            pct = K.Txt("0%", K.Head, 40, 0xFFFFFFFF);
            pct.Width = 200; pct.TextAlignment = TextAlignment.Right;
            pct.Effect = K.Glow(0xFF2F86FF, 16, 0.9);
            dl.Children.Add(K.At(K.WrapCache(pct), 554, 8));
            Canvas bar = K.Cache(new Canvas { Width = 760, Height = 90, IsHitTestVisible = false });
            for (int i = 0; i < segs.Length; i++)
            {
                // Segments are spaced 720/48 = 15 px apart and are 12 px wide, leaving 3 px gaps;
                // the first sits at x = 18 and the last at 18 + 47·15 = 723.
                segs[i] = K.At(K.Rect(12, 14, K.B(0x1F2F86FF)), 18 + i * 720.0 / 48, 64);
                bar.Children.Add(segs[i]);
            }
            dl.Children.Add(bar);
            fold.FontFamily = K.Mono; fold.FontSize = 11; dl.Children.Add(K.At(fold, 18, 92));
            playBlock.Width = 448; dl.Children.Add(K.At(playBlock, 18, 107));
            dl.Children.Add(K.At(folder, 470, 90));
            dl.Children.Add(K.At(pause, 470, 90));
            dl.Children.Add(K.At(check, 608, 90));
            dl.Children.Add(K.At(skip, 608, 90));
            check.Text = K.Sp("", 1);
            dl.Children.Add(K.At(play, 772, 16));
            Children.Add(dl);

            // ОБВОДКА ОКНА: тонкая рамка
            Children.Add(new Rectangle { Width = W, Height = H, Stroke = K.B(0x732F86FF), StrokeThickness = 1, IsHitTestVisible = false });

            bootBg = K.Rect(W, H, K.B(0xFF020308));
            Children.Add(bootBg);
            boot = K.At(new TextBlock
            {
                FontFamily = K.Mono, FontSize = 15, LineHeight = 26,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Foreground = K.B(0xFF7FB1FF), IsHitTestVisible = false
            }, 70, 60);
            bootX = new Xf(boot, 0, 0);
            Children.Add(boot);

            // The particle count is halved when K.Lite is set; the initial spawn spreads particles
            // over the whole height.
            int n = K.Lite ? 35 : 70;
            for (int i = 0; i < n; i++) parts.Add(Spawn(true));
        }

        /// <summary>
        /// Builds four 112×112 frames, once: a 4 px repeating stripe that is opaque for its first
        /// 30% and transparent after, shifted down by p px in frame p and masked by the holo
        /// emblem's alpha. Cycling the frames makes the lines crawl. Brushes and bitmaps are frozen
        /// so the static frames can be reused.
        /// </summary>
        private static void EnsureHoloScanFrames()
        {
            if (holoScanFrames != null) return;
            holoScanFrames = new ImageSource[4];
            var maskBrush = new ImageBrush(K.EmblemHolo);
            maskBrush.Freeze();
            for (int p = 0; p < 4; p++)
            {
                var paint = new LinearGradientBrush
                {
                    MappingMode = BrushMappingMode.Absolute,
                    StartPoint = new Point(0, 0), EndPoint = new Point(0, 4),
                    SpreadMethod = GradientSpreadMethod.Repeat,
                    Transform = new TranslateTransform(0, p)
                };
                paint.GradientStops.Add(new GradientStop(K.C(0x80CFE6FF), 0.00));
                paint.GradientStops.Add(new GradientStop(K.C(0x80CFE6FF), 0.30));
                paint.GradientStops.Add(new GradientStop(Colors.Transparent, 0.31));
                paint.GradientStops.Add(new GradientStop(Colors.Transparent, 1.00));
                paint.Freeze();
                var vis = new DrawingVisual();
                using (var dc = vis.RenderOpen())
                {
                    dc.PushOpacityMask(maskBrush);
                    dc.DrawRectangle(paint, null, new Rect(0, 0, 112, 112));
                    dc.Pop();
                }
                var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(112, 112, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(vis); rtb.Freeze();
                holoScanFrames[p] = rtb;
            }
        }

        /// <summary>
        /// Creates a panel at (x, y) with a filled, outlined backing, glowing corner brackets at
        /// top-left and bottom-right, and a label box at y = -8 that straddles the top edge. The
        /// second bracket at w-13, h-13 lets its 14 px arms end 1 px past the corner, mirroring the
        /// first at (-1, -1).
        /// </summary>
        private static Canvas Hud(double x, double y, double w, double h, string label)
        {
            Canvas p = K.At(new Canvas { Width = w, Height = h }, x, y);
            p.Children.Add(new Rectangle { Width = w, Height = h, Fill = K.B(0x9E060A1A), Stroke = K.B(0x592F86FF), StrokeThickness = 1 });
            var c1 = new System.Windows.Shapes.Path { Data = Geometry.Parse("M0,14 L0,0 L14,0"), Stroke = K.B(0xFF2F86FF), StrokeThickness = 2, IsHitTestVisible = false, Effect = K.Glow(0xFF2F86FF, 6) };
            var c2 = new System.Windows.Shapes.Path { Data = Geometry.Parse("M14,0 L14,14 L0,14"), Stroke = K.B(0xFF2F86FF), StrokeThickness = 2, IsHitTestVisible = false, Effect = K.Glow(0xFF2F86FF, 6) };
            p.Children.Add(K.At(K.WrapCache(c1), -1, -1));
            p.Children.Add(K.At(K.WrapCache(c2), w - 13, h - 13));
            Border tag = K.At(new Border
            {
                Background = K.B(0xFF060A1A), Padding = new Thickness(6, 0, 6, 0),
                Child = new TextBlock { Text = K.Sp(label, 2), FontFamily = K.Mono, FontWeight = FontWeights.Bold, FontSize = 10.5, Foreground = K.B(0xFF7FB1FF) }
            }, 12, -8);
            p.Children.Add(tag);
            return p;
        }

        /// <summary>
        /// Builds one news card from n, which needs at least four entries: n[1] upper-cased as a
        /// header, n[0] right-aligned on the same row, n[2] as the title and n[3] as the body. A
        /// dashed 324-wide divider is pinned to the card's bottom.
        /// </summary>
        private FrameworkElement Item(string[] n)
        {
            StackPanel card = new StackPanel();
            Grid g = new Grid();
            var h = K.Txt(K.Sp(n[1].ToUpper(), 1), K.Mono, 10.5, 0xFFFF6B86);
            h.FontWeight = FontWeights.Bold; g.Children.Add(h);
            var dt = K.Txt(n[0], K.Mono, 11, 0xFF9C96A8); dt.HorizontalAlignment = HorizontalAlignment.Right; g.Children.Add(dt);
            card.Children.Add(g);
            var ti = NewsList.Wrap(n[2], K.Head, 14, 0xFFFFFFFF, 18, 2); ti.Margin = new Thickness(0, 3, 0, 4); card.Children.Add(ti);
            card.Children.Add(NewsList.Wrap(n[3], K.Ui, 12, 0xFFC9C2D0, 16, 2));
            Grid wrap = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            card.Margin = new Thickness(0, 6, 0, 10);
            wrap.Children.Add(card);
            wrap.Children.Add(new Line { X1 = 0, X2 = 324, Y1 = 0, Y2 = 0, VerticalAlignment = VerticalAlignment.Bottom, Stroke = K.B(0x402F86FF), StrokeThickness = 1, StrokeDashArray = new DoubleCollection(new double[] { 3, 3 }) });
            return wrap;
        }

        /// <summary>
        /// With init true, Y is spread over the whole height for the first fill; respawns start at
        /// 650 and rise, since Vy is negative (-0.25 to -0.85). S ranges 0.6–2.0, about 70% are
        /// blue, and Ph and Z set the wobble phase and parallax depth.
        /// </summary>
        private Particle Spawn(bool init)
        {
            var p = new Particle();
            p.X = R.NextDouble() * W; p.Y = init ? R.NextDouble() * H : 650;
            p.Vy = -(0.25 + R.NextDouble() * 0.6);
            p.S = 0.6 + R.NextDouble() * 1.4;
            p.Blue = R.NextDouble() < 0.7;
            p.L = 1; p.Ph = R.NextDouble() * 6.28; p.Z = R.NextDouble();
            return p;
        }

        // Вкладки режимов ладдера. Подсветка авто-крутит режимы, а наведение курсора
        // на таблицу замораживает смену.
        public override void OnLadder()
        {
            // Only the tab text blocks are removed; tabLineHost stays in tabs and is moved by
            // ShowMode.
            foreach (var t in tabTexts) tabs.Children.Remove(t);
            tabTexts.Clear();

            ladEmpty.Visibility = L.Ladder.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            double x = 4;
            // Each tab is measured to advance x by its width plus 18; once x passes H, that tab
            // and all later ones are dropped, so tabTexts may hold fewer entries than L.Ladder.
            for (int i = 0; i < L.Ladder.Count; i++)
            {
                int idx = i;
                TextBlock t = K.At(K.Txt(L.Ladder[i].Name.ToUpper(), K.Mono, 11, 0xFF9C96A8), x, 0);
                t.FontWeight = FontWeights.Bold;
                t.IsHitTestVisible = true;
                t.Cursor = System.Windows.Input.Cursors.Hand;
                t.Background = Brushes.Transparent;
                // A click shows that mode with its animation and pauses rotation; the table's
                // MouseLeave handler resumes it later.
                t.MouseLeftButtonDown += (_, e) => { e.Handled = true; ShowMode(idx); nextMode = 1e9; };
                t.Measure(new Size(400, 40));
                x += t.DesiredSize.Width + 18;
                if (x > H) break;
                tabs.Children.Add(t);
                tabTexts.Add(t);
            }
            // Keeps the current mode if it is still in range, without the row animation, unless no
            // mode has ever been shown; with no modes all rows are hidden.
            if (L.Ladder.Count > 0) ShowMode(mode < L.Ladder.Count ? mode : 0, false);
            else foreach (var row in rowC) row.Visibility = Visibility.Hidden;
        }

        // Показать режим ладдера № i: выделить вкладку, перестроить таблицу.
        private void ShowMode(int i) { ShowMode(i, true); }
        /// <summary>
        /// Any index past the tab count wraps to 0. This also covers the modulo step in Animate.
        /// The method recolours the tabs, slides and resizes the underline to the chosen tab, and
        /// fills the visible rows. Example: W = 30 and G = 50 give the text "30–20" and a 70·30/50
        /// = 42 px bar; with G = 0 the bar stays empty.
        /// </summary>
        private void ShowMode(int i, bool anim)
        {
            if (i >= tabTexts.Count) i = 0;
            mode = i;
            LadderMode lad = L.Ladder[i];
            for (int k = 0; k < tabTexts.Count; k++)
                tabTexts[k].Foreground = K.B(k == i ? 0xFFFFFFFF : 0xFF9C96A8);
            if (i < tabTexts.Count)
            {
                tabTexts[i].Measure(new Size(400, 40));
                Canvas.SetLeft(tabLineHost, Canvas.GetLeft(tabTexts[i]));
                tabLine.Width = tabTexts[i].DesiredSize.Width;
            }
            for (int r = 0; r < 5; r++)
            {
                bool has = r < lad.Rows.Count;
                rowC[r].Visibility = has ? Visibility.Visible : Visibility.Hidden;
                if (has)
                {
                    LadderRow row = lad.Rows[r];
                    cells[r, 0].Text = "#" + (r + 1);
                    cells[r, 1].Text = row.Name;
                    cells[r, 1].Foreground = K.B(row.Cls > 0 && row.Cls < ClassColor.Length ? ClassColor[row.Cls] : 0xFFFFFFFF);
                    cells[r, 2].Text = row.Bot ? "БОТ" : "";
                    cells[r, 3].Text = row.Race;
                    cells[r, 4].Text = row.Rt.ToString();
                    // Only the top row's rating glows; other rows clear the effect left by an
                    // earlier mode.
                    cells[r, 4].Effect = r == 0 ? K.Glow(0xFF2F86FF, 12, 0.9) : null;
                    cells[r, 5].Text = row.W + "–" + Math.Max(0, row.G - row.W);
                    wr[r].Width = row.G > 0 ? 70.0 * row.W / row.G : 0;
                }
            }
            // An animated switch, or the very first show, stamps modeT0, which Animate uses to
            // stagger the row fade-in.
            if (anim || modeT0 < 0) { modeT0 = T; rowsSettled = false; }
            // Non-animated calls always schedule the next switch 7 units ahead; animated ones do
            // so only when rotation was already scheduled, so a paused state stays paused.
            if (nextMode < 1e8 || !anim) nextMode = T + 7;
        }

        /// <summary>
        /// Treats L.Bar as a fraction of the 48 segments. With p = 0.5 the label reads "50%" and
        /// filled = 24, so segments 0–23 are lit, and segment 23 gets the brighter fill while
        /// L.Busy is set. Unless K.Lite is set, every fourth lit segment and the last lit one glow.
        /// When not busy, a p of zero or below shows "0%".
        /// </summary>
        public override void OnBar()
        {
            double p = L.Bar;
            pct.Text = (int)Math.Floor((L.Busy || p > 0 ? p : 0) * 100) + "%";
            int filled = (int)Math.Floor(p * segs.Length);
            for (int i = 0; i < segs.Length; i++)
            {
                bool f = i < filled;
                segs[i].Fill = K.B(f ? (i == filled - 1 && L.Busy ? 0xFF9CC9FF : 0xFF2F86FF) : 0x1F2F86FF);
                segs[i].Effect = f && !K.Lite && (i % 4 == 0 || i == filled - 1) ? K.Glow(0xFF2F86FF, 8, 0.8) : null;
            }
        }

        public override void OnPill()
        {
            base.OnPill();
            int s = L.SrvState;
            // State 1, 2 and 3 get their own labels; 0 or any other value shows "…". The colour is
            // split three ways: 0, 1, and all other values.
            srvState.Text = s == 3 ? "НЕТ СВЯЗИ" : s == 2 ? "НЕ В СЕТИ" : s == 1 ? "В СЕТИ" : "…";
            srvState.Foreground = K.B(s == 0 ? 0xFF9C96A8 : s == 1 ? 0xFF37E08A : 0xFFFF3355);
            srvPlayers.Text = L.Players ?? "—";
        }

        /// <summary>
        /// Order of the boot lines; the empty keys fall to BootLine's default and produce blank
        /// lines.
        /// </summary>
        private static readonly string[] BootKeys =
        {
            "title", "", "net", "news", "world", "files", "", "hello"
        };

        /// <summary>
        /// Status lines end with dot padding, then ". " and a value; Animate splits at the last ".
        /// " to colour that value. The net and world values read L.SrvState at the time each line
        /// is built.
        /// </summary>
        private string BootLine(string k)
        {
            switch (k)
            {
                case "title": return "ARENA COPIUM // ЛАУНЧЕР " + Services.ConfigService.LAUNCHER_VERSION;
                case "net": return "> связь с сервером 203.0.113.19 ........ " + (L.SrvState == 0 ? "…" : L.SrvState == 3 ? "НЕТ СВЯЗИ" : "OK");
                case "news": return "> новости .............................. " + (L.News.Count > 0 ? L.News.Count.ToString() : "…");
                case "world": return "> мир ARENA COPIUM ..................... " + (L.SrvState == 1 ? "В СЕТИ" : L.SrvState == 2 ? "НЕ В СЕТИ" : "…");
                case "files": return "> проверка файлов ...................... ЗАПУЩЕНА";
                case "hello": return "> ДОБРО ПОЖАЛОВАТЬ НА АРЕНУ, БОЕЦ_";
                default: return "";
            }
        }

        protected override void Animate(double t, double dt)
        {
            // The zoom swings between 1.00 and 1.08; the background shifts against px and py for
            // parallax.
            double z = 1.04 + 0.04 * Math.Sin(t / 9);
            bgX.Set(z, z, 0, -10 * px, -6 * py);
            // The beam cycle is 5 units long: during its first 3.5 the beam travels from 0 to 740
            // px down, and for the rest it is collapsed. The visibility checks avoid setting the
            // property every frame.
            double ph = (t % 5) / 3.5;
            if (ph < 1)
            {
                if (beam.Visibility != Visibility.Visible) beam.Visibility = Visibility.Visible;
                beamT.Y = 740 * ph;
            }
            else if (beam.Visibility == Visibility.Visible) beam.Visibility = Visibility.Collapsed;
            // One full sweep every 2.6 units, the same period used for the blip.
            sweepX.R.Angle = t * 360 / 2.6;
            double bp = (t % 2.6) / 2.6;
            // For the first tenth of each sweep the blip rises from 0.2 to 1.0 (0.2 + 8·0.1), then
            // dims by up to 0.8 as the K.Cl argument runs from 0 to 1 over bp 0.1–0.6.
            blipHost.Opacity = bp < 0.1 ? 0.2 + 8 * bp : 1 - 0.8 * K.Cl((bp - 0.1) / 0.5);
            hr1Rot.Angle = t * 18; hr2Rot.Angle = -t * 28;
            // The emblem and its scanline overlay get the same bob and shift so the masked lines
            // stay aligned.
            holoEmbX.T.Y = holoScanX.T.Y = 4 * Math.Sin(t * 1.6);
            // For 0.07 of every 4.7 units the emblem drops to 0.35 opacity and jumps 4 px right;
            // otherwise it flickers between 0.73 and 0.87.
            holoEmbHost.Opacity = t % 4.7 < 0.07 ? 0.35 : 0.8 + 0.07 * Math.Sin(t * 23);
            holoEmbX.T.X = holoScanX.T.X = t % 4.7 < 0.07 ? 4 : 0;
            // Steps through frames 0–3 twelve times per unit; the Source is reassigned only when
            // the phase changes.
            int hp = (int)(t * 12) & 3;
            if (hp != lastHoloPhase) { lastHoloPhase = hp; holoScan.Source = holoScanFrames[hp]; }

            // авто-смена режимов ладдера; плавное появление строк каждого режима
            if (L.Ladder.Count > 1 && tabTexts.Count > 1 && t >= nextMode) ShowMode((mode + 1) % tabTexts.Count);
            // Row i uses K.P with start modeT0 + 0.06·i and length 0.35, so the fifth row starts
            // 0.24 after the first; each row slides in from -16 px.
            if (!rowsSettled)
            {
                bool allIn = true;
                for (int i = 0; i < 5; i++)
                {
                    double a = K.EOut(K.P(t, modeT0 + i * 0.06, 0.35));
                    rowC[i].Opacity = a; rowX[i].T.X = -16 * (1 - a);
                    if (a < 1) allIn = false;
                }
                if (allIn) rowsSettled = true;
            }

            if (!introFinal)
            {
                // now is clamped to IntroEnd + 0.1, so the last pass renders the exact end state
                // before introFinal stops this block.
                double now = Math.Min(t, IntroEnd + 0.1);
                if (t > IntroEnd + 0.1) introFinal = true;
                // One boot line appears every 0.23 starting at 0.12: at now = 0.12 the count is 1,
                // and at 1.73 it is floor(1.61/0.23) + 1 = 8, which shows all eight lines.
                int nl = Math.Min(BootKeys.Length, (int)Math.Floor((now - 0.12) / 0.23) + 1);
                // The text is rebuilt only when the count changes and only before 2.25, so the
                // status values are fixed at whatever L held when the last line appeared.
                if (nl != bootLines && now < 2.25)
                {
                    bootLines = nl; boot.Inlines.Clear();
                    for (int i = 0; i < nl; i++)
                    {
                        string ln = BootLine(BootKeys[i]);
                        int bullet = ln.LastIndexOf(". ");
                        if (BootKeys[i] == "hello")
                            boot.Inlines.Add(new Run(ln) { Foreground = K.B(0xFFFF4D6D) });
                        else if (bullet > 0)
                        {
                            string val = ln.Substring(bullet + 2);
                            boot.Inlines.Add(new Run(ln.Substring(0, bullet + 2)));
                            // The value colour depends on whether it is "…", starts with "НЕ"
                            // (which covers both failure labels), or is anything else.
                            boot.Inlines.Add(new Run(val) { Foreground = K.B(val == "…" ? 0xFF9C96A8 : val.StartsWith("НЕ") ? 0xFFFF3355 : 0xFF37E08A) });
                        }
                        else boot.Inlines.Add(new Run(ln));
                        boot.Inlines.Add(new LineBreak());
                    }
                }
                // The boot fade runs in four steps from 2.25 for 0.5: opacity stays 1 for steps
                // 0–1, then 0.3 and 0.15 for steps 2–3; the text jolts -30 px at step 1 and +24 px
                // at step 2. When bt reaches 1 both are collapsed.
                double bt = K.P(now, 2.25, 0.5);
                int bs = (int)Math.Floor(bt * 4);
                bootBg.Opacity = boot.Opacity = bt >= 1 ? 0 : bs >= 2 ? 0.6 - bs * 0.15 : 1;
                bootX.T.X = bs == 1 ? -30 : bs == 2 ? 24 : 0;
                bootBg.Visibility = boot.Visibility = bt >= 1 ? Visibility.Collapsed : Visibility.Visible;

                // Panels start their stepped reveal at 2.5–2.8, the hologram fades in from 2.90,
                // and the header pieces fade from 2.45.
                Reveal(srv, now, 2.5);
                Reveal(newsHud, now, 2.65);
                Reveal(lad, now, 2.7);
                Reveal(dl, now, 2.8);
                holo.Opacity = K.P(now, 2.90, 0.5);
                Fade(embHost, embX, now, 2.45, 0.5, 0, 0);
                Fade(sub, subX, now, 2.45, 0.5, 0, 0);
                Fade(tag, tagX, now, 2.45, 0.5, 0, 0);
                Fade(topBar, topX, now, 2.45, 0.5, 0, 0);
                // The root translation is zeroed on every intro frame before Shake runs.
                root.T.X = root.T.Y = 0;
                Shake(now, 2.25, 0.3, 6);
            }

            // pp scales every particle's alpha and is computed from time since 2.4, so the
            // particles stay dark during the boot screen.
            double pp = K.Cl((t - 2.4) / 1.0);
            for (int i = 0; i < parts.Count; i++)
            {
                Particle pp2 = parts[i];
                pp2.X += Math.Sin(t * 1.43 + pp2.Ph) * 0.2;
                // Vy is scaled by dt·60, so it is a per-1/60 step and the drift speed does not
                // depend on frame rate.
                pp2.Y += pp2.Vy * dt * 60;
                // A particle above y = -20 is replaced by a new one starting at y = 650; continue
                // skips the alpha update for that slot this frame.
                if (pp2.Y < -20) { parts[i] = Spawn(false); continue; }
                pp2.A = (0.55 + 0.45 * Math.Sin(t * 5.5 + pp2.Ph)) * pp;
            }
        }

        /// <summary>
        /// Clips e in six discrete steps over 0.6 units from start. In the first half the width and
        /// height grow together to 40% of the height; in the second half the full width is shown
        /// and the height grows from 40% to 100%. Example: at step 1/3 the clip is 2/3 of the width
        /// and 0.27 of the height; at 5/6 the height is 0.8. The -10 origin and +20 size cover
        /// corner brackets and labels that stick outside the panel. At completion the clip is
        /// removed.
        /// </summary>
        private static void Reveal(FrameworkElement e, double t, double start)
        {
            double x = K.P(t, start, 0.6);
            if (x >= 1) { e.Clip = null; e.Opacity = 1; return; }
            double step = Math.Floor(x * 6) / 6;
            e.Opacity = t < start ? 0 : 1;
            double w = e.Width + 20, h = e.Height + 20;
            e.Clip = step < 0.5
                ? new RectangleGeometry(new Rect(-10, -10, w * step * 2, h * 0.4 * step * 2))
                : new RectangleGeometry(new Rect(-10, -10, w, h * (0.4 + 0.6 * (step - 0.5) * 2)));
        }
        /// <summary>
        /// Draws each particle offset against px and py, scaled by its depth Z, with an extra 1.6
        /// factor horizontally, so nearer particles shift more.
        /// </summary>
        protected override void Paint(DrawingContext dc)
        {
            double px2 = -px * 10, py2 = -py * 6;
            foreach (var p in parts) Sprite(dc, p.X + px2 * p.Z * 1.6, p.Y + py2 * p.Z, p.S, p.A, p.Blue);
        }
    }
}
