/*
 * Builds and animates one arena screen theme. The constructor stacks layers in drawing order:
 * background, heat glow, two fog strips, scrims, the shared fx, vignette, emblem, logo, texts, top
 * bar, a glass news panel, corner marks, bottom controls and a border. Four intro overlays go on
 * top, and the constructor then seeds the particle list. Animate takes the time t and the frame
 * step dt. It zooms and pans the background, plays the intro timeline until IntroEnd + 0.1 s and
 * then sets introFinal, and moves particles. Paint draws the particles from that same parts list,
 * shifted by px/py parallax.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using static System.Math;

namespace PrineTo.UI.ArenaClassic
{
    internal class ThemeA : Theme
    {
        /// <summary>
        /// bgX is reset on every Animate call with the background's zoom and its parallax offset.
        /// </summary>
        Image bg; Xf bgX;
        Image glassImg; Rectangle heat, blk, flash, slash;
        Ellipse ring;
        Xf slashX, ringX;
        TranslateTransform fog1Shift, fog2Shift;
        Image emb; Grid embHost;
        Xf embX;
        TextBlock sub, tag;
        Grid tagHost;
        Xf subX, tagX, pillX, topX, newsX, botX;
        Canvas newsBox, bottom, topBar, corners;
        PlasmaBar bar;
        /// <summary>
        /// Set only when not Lite, and cleared by Animate once the blur-out ends, so a null here
        /// means no blur work is left.
        /// </summary>
        BlurEffect bgBlur;

        public override string Code { get { return "A"; } }

        public ThemeA(ArenaClassicView l)
            : base(l)
        {
            // The intro block in Animate clamps its time to IntroEnd + 0.1 = 2.1 s, then sets
            // introFinal.
            IntroEnd = 2.0;
            MakeCommon(Btn.Kind.Outline, 142, 196, 46, 13,
                new PlayBtn(226, 64, 27, false, false), Item, 332, 298, true);

            bg = BgImage(K.Bg, 0.58);
            bgX = new Xf(bg, 0.515, 0.5);
            Children.Add(bg);

            // Lite mode skips the animated blur entirely, so the background is sharp from the
            // first frame.
            if (!K.Lite)
            {
                bgBlur = new BlurEffect { Radius = 10 };
                bg.Effect = bgBlur;
            }

            heat = K.Cache(K.At(K.Rect(W, 330, K.RG(new Point(0.45, 1), 0.6, 0.7,
                0.0, 0x6BFF3C14u, 0.5, 0x1FF0103Cu, 0.75, 0x00F0103Cu)), 0, 370));
            Children.Add(heat);

            Children.Add(FogScrollLayer(0, W, H, 0.11, out fog1Shift));
            // The second fog strip is 1500 wide, the same period fog2Shift wraps at in Animate.
            Children.Add(FogScrollLayer(120, 1500, 760, 0.08, out fog2Shift));

            Canvas scrims = K.Cache(new Canvas { Width = W, Height = H, IsHitTestVisible = false });
            scrims.Children.Add(K.Rect(W, H, K.LG(new Point(0, 0), new Point(1, 0),
                0.0, 0xE6080307, 0.38, 0x73080307u, 0.62, 0x0D080307u, 1.0, 0x80080307)));
            scrims.Children.Add(K.Rect(W, H, K.LG(new Point(0, 0), new Point(0, 1),
                0.55, 0x0007060Bu, 0.86, 0xF507060B)));
            Children.Add(scrims);
            // fx sits above the darkening scrims but under the vignette and scanlines.
            Children.Add(fx);

            Canvas vig = K.Cache(new Canvas { Width = W, Height = H, IsHitTestVisible = false });
            vig.Children.Add(K.Rect(W, H, K.RG(new Point(0.5, 0.5), 0.78, 0.78,
                0.55, 0x00000000u, 1.0, 0xD9000000)));
            vig.Children.Add(K.Rect(W, H, K.Scan(0x29000000u)));
            Children.Add(vig);

            emb = new Image { Source = K.Emblem, Width = 78, Height = 78,
                Effect = K.Glow(0xFFF0103C, 12, 0.8) };
            embHost = K.At(K.WrapCache(emb), 26, 16);
            // The pivot at (0.5, 0.5) keeps the emblem's intro scale centred on the emblem.
            embX = new Xf(embHost, 0.5, 0.5);
            Children.Add(embHost);

            logo = K.At(new Logo(42, 560, TextAlignment.Left, 0xFFF0103C),
                116, 22);
            logo.RevealStart = 0.85;
            Children.Add(logo);

            sub = K.At(K.Txt(K.Sp("", 1), K.Mono, 12.5, 0xFF9FC4FF), 120, 74);
            subX = new Xf(sub, 0, 0);
            tag = K.Txt("Проиграл? Вдохни — и снова в очередь.", K.Ui, 17, 0xFF8FBAFF);
            tag.FontStyle = FontStyles.Italic;
            tag.Effect = K.Glow(0xFF2F86FF, 12, 0.6);
            tagHost = K.At(K.WrapCache(tag), 34, 124);
            tagX = new Xf(tagHost, 0, 0);
            Children.Add(sub);
            Children.Add(tagHost);
            Children.Add(K.At(pill, 34, 166));
            // pillX gives Fade a transform to offset the pill during the intro.
            pillX = new Xf(pill, 0, 0);

            topBar = new Canvas();
            topX = new Xf(topBar, 0, 0);
            LayoutTop(1086, 14, topBar);
            Children.Add(topBar);

            newsBox = K.At(new Canvas { Width = 356, Height = 370 }, 712, 102);
            newsX = new Xf(newsBox, 0, 0);
            // One clip geometry serves both the glass mask and the outlined border, so both have
            // the same chamfered shape.
            Geometry clip = K.Cham(356, 370, 14);

            Canvas clipHost = K.Cache(new Canvas { Width = 356, Height = 370, Clip = clip,
                IsHitTestVisible = false });
            // The glass image is as large as bg and uses the same 0.515/0.5 origin as bgX. Its
            // fixed 1.04 scale equals the middle of bg's idle zoom (1.04 ± 0.04).
            glassImg = new Image { Source = K.BgBlur, Width = bg.Width, Height = bg.Height,
                Stretch = Stretch.Fill, RenderTransformOrigin = new Point(0.515, 0.5) };
            RenderOptions.SetBitmapScalingMode(glassImg, BitmapScalingMode.LowQuality);
            glassImg.RenderTransform = new ScaleTransform(1.04, 1.04);
            // Subtracting the panel's own position (712, 102) places the glass image where bg sits
            // on screen, so the blurred copy lines up with the background behind the panel.
            K.At(glassImg, Canvas.GetLeft(bg) - 712, Canvas.GetTop(bg) - 102);
            clipHost.Children.Add(glassImg);
            newsBox.Children.Add(clipHost);

            newsBox.Children.Add(new Path { Data = clip,
                Fill = K.B(0x8C0E0810), Stroke = K.B(0x47F0103C), StrokeThickness = 1 });
            newsBox.Children.Add(K.At(K.Txt(K.Sp("", 2), K.Head, 18, 0xFFFFFFFF), 20, 15));
            Rectangle rule = K.Rect(38, 2, K.B(0xFFF0103C));
            rule.Effect = K.Glow(0xFFF0103C, 8, 1.0);
            newsBox.Children.Add(K.At(K.WrapCache(rule), 20, 46));
            newsBox.Children.Add(K.At(news, 12, 62));
            Children.Add(newsBox);

            corners = new Canvas();
            // The brackets sit 7 px outside the panel: 705 = 712 − 7 and 95 = 102 − 7. The second
            // one ends at 1057 + 18 = 1075 = 712 + 356 + 7 and 461 + 18 = 479 = 102 + 370 + 7.
            corners.Children.Add(K.At(K.WrapCache(new Path {
                Data = Geometry.Parse("M0,18 L0,0 L18,0"), Stroke = K.B(0xFFF0103C),
                StrokeThickness = 2, IsHitTestVisible = false,
                Effect = K.Glow(0xFFF0103C, 6, 1) }), 705, 95));
            corners.Children.Add(K.At(K.WrapCache(new Path {
                Data = Geometry.Parse("M18,0 L18,18 L0,18"), Stroke = K.B(0xFFF0103C),
                StrokeThickness = 2, IsHitTestVisible = false,
                Effect = K.Glow(0xFFF0103C, 6, 1) }), 1057, 461));
            Children.Add(corners);

            bottom = new Canvas();
            botX = new Xf(bottom, 0, 0);
            st.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 10,
                ShadowDepth = 0, Opacity = 0.9 };
            bottom.Children.Add(K.At(K.WrapCache(st), 32, 478));
            bottom.Children.Add(K.At(det, 34, 508));
            bar = K.At(new PlasmaBar(1036, 10), 32, 538);
            bottom.Children.Add(bar);
            bottom.Children.Add(K.At(fold, 34, 568));
            playBlock.Width = 432;
            bottom.Children.Add(K.At(playBlock, 34, 590));
            // folder and pause share one spot, as do check and skip, so each pair overlaps.
            bottom.Children.Add(K.At(folder, 476, 566));
            bottom.Children.Add(K.At(pause, 476, 566));
            bottom.Children.Add(K.At(check, 628, 566));
            bottom.Children.Add(K.At(skip, 628, 566));
            bottom.Children.Add(K.At(play, 842, 556));
            Children.Add(bottom);

            Children.Add(new Rectangle { Width = W, Height = H, Stroke = K.B(0x8CF0103C),
                StrokeThickness = 1, IsHitTestVisible = false });

            // The overlays are added last so the intro's black fade, slash, ring and flash cover
            // everything else.
            blk = K.Rect(W, H, Brushes.Black);
            slash = K.At(K.Rect(1500, 6, K.LG(new Point(0, 0), new Point(1, 0),
                0.0, 0x00FF2D55u, 0.2, 0xFFFF2D55, 0.5, 0xFFFFFFFF,
                0.8, 0xFFFF2D55, 1.0, 0x00FF2D55u)), -200, 300);
            slash.Effect = K.Glow(0xFFFF1744, 30, 1);
            // With the pivot at the left middle and a −24° tilt, growing ScaleX from 0 makes the
            // slash extend from its left end along the tilt.
            slashX = new Xf(slash, 0, 0.5);
            slashX.R.Angle = -24;
            ring = K.At(new Ellipse { Width = 40, Height = 40, Stroke = K.B(0xFFFF3355),
                StrokeThickness = 3, IsHitTestVisible = false,
                Effect = K.Glow(0xFFFF1744, 24, 1) }, 45, 35);
            ringX = new Xf(ring, 0.5, 0.5);
            flash = K.Rect(W, H, Brushes.White);
            Children.Add(blk);
            Children.Add(slash);
            Children.Add(ring);
            Children.Add(flash);

            // Initial particles are spread over the whole screen height. Lite uses 60 of them
            // instead of 130.
            for (int i = 0, cnt = K.Lite ? 60 : 130; i < cnt; i++) parts.Add(Spawn(true));
        }

        /// <summary>
        /// n holds the date (n[0], right-aligned), kind (n[1]), headline (n[2]) and body (n[3]).
        /// Any kind other than the fixed update label gets the red accent; that label gets blue.
        /// </summary>
        FrameworkElement Item(string[] n)
        {
            bool red = n[1].ToUpper() != "ОБНОВЛЕНИЕ";
            Grid g = new Grid { Margin = new Thickness(0, 0, 0, 8), Background = K.B(0x09FFFFFF) };
            StackPanel p = new StackPanel { Margin = new Thickness(14, 9, 12, 10) };
            Grid top = new Grid();
            top.Children.Add(K.Txt(K.Sp(n[1].ToUpper(), 1), K.Mono, 10.5,
                red ? 0xFFFF4D6D : 0xFF7FB1FF));
            TextBlock d = K.Txt(n[0], K.Mono, 11, 0xFF9C96A8);
            d.HorizontalAlignment = HorizontalAlignment.Right;
            top.Children.Add(d);
            // Bolds the first child, which is the kind label.
            top.Children[0].SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            p.Children.Add(top);
            TextBlock h = NewsList.Wrap(n[2], K.Head, 14.5, 0xFFFFFFFF, 18.5, 2);
            h.Margin = new Thickness(0, 3, 0, 4);
            p.Children.Add(h);
            p.Children.Add(NewsList.Wrap(n[3], K.Ui, 12, 0xFFC9C2D0, 16, 2));
            g.Children.Add(p);
            g.Children.Add(new Rectangle { Width = 2, HorizontalAlignment = HorizontalAlignment.Left,
                Fill = K.B(red ? 0xFFF0103C : 0xFF2F86FF) });

            // Hovering brightens the row and adds a glow in its accent colour. Leaving restores
            // the base brush and removes the effect.
            g.MouseEnter += (o, e) =>
            {
                g.Background = K.B(0x17FFFFFF);
                g.Effect = K.Glow(red ? 0xFFF0103C : 0xFF2F86FF, 16, 0.5);
            };
            g.MouseLeave += (o, e) =>
            {
                g.Background = K.B(0x09FFFFFF);
                g.Effect = null;
            };
            return g;
        }

        /// <summary>
        /// Respawned particles start 650–690 px down and rise 0.5–2.1 px per 1/60 s. Life falls by
        /// 0.0015–0.0055 per 1/60 s, so a particle lasts about 182–667 such steps, roughly 3–11 s.
        /// About 13 % are blue, and Ph is a random phase in [0, 6.28).
        /// </summary>
        Particle Spawn(bool init)
        {
            return new Particle
            {
                X = R.NextDouble() * W,
                Y = init ? R.NextDouble() * H : 650 + R.NextDouble() * 40,
                Vx = (R.NextDouble() - 0.5) * 0.4,
                Vy = -(0.5 + R.NextDouble() * 1.6),
                S = 0.8 + R.NextDouble() * 2.6,
                L = 1,
                D = 0.0015 + R.NextDouble() * 0.004,
                Blue = R.NextDouble() < 0.13,
                Ph = R.NextDouble() * 6.28,
                Z = R.NextDouble()
            };
        }

        public override void OnBar()
        {
            // Copies the busy flag and progress value into the plasma bar.
            bar.Busy = L.Busy;
            bar.Value = L.Bar;
        }

        protected override void Animate(double t, double dt)
        {
            // zk multiplies the idle zoom zs, which breathes between 1.00·zk and 1.08·zk on
            // Sin(t/9), a period of about 56.5 s.
            double zk = 1.35 - 0.35 * K.EOut(K.P(t, 0.3, 1.6));
            double zs = (1.04 + 0.04 * Sin(t / 9)) * zk;
            bgX.Set(zs, zs, 0, -16 * px, -10 * py);
            // The blur shrinks from radius 10 during the first 1.6 s. After that the effect is
            // removed and the field nulled, so this branch never runs again.
            if (bgBlur != null)
                if (t < 1.6)
                    bgBlur.Radius = 10 * (1 - K.EOut(K.P(t, 0.3, 1.2)));
                else
                {
                    bg.Effect = null;
                    bgBlur = null;
                }
            // The heat glow pulses between 0.55 and 1.0 opacity on a 4.5 s period.
            heat.Opacity = 0.55 + 0.45 * (0.5 + 0.5 * Sin(t * PI * 2 / 4.5));
            // With t ≥ 0 the shift lies in (−W, 0]. The first strip moves W every 70 s and the
            // second moves 1500 every 45 s.
            fog1Shift.X = -t * W / 70 % W;
            fog2Shift.X = -t * 1500 / 45 % 1500;
            bar.Tick(t);

            if (!introFinal)
            {
                // Clamping ti makes the frame that sets introFinal draw every intro element at its
                // 2.1 s end state, then run the cleanup below.
                double ti = Min(t, IntroEnd + 0.1);
                if (t > IntroEnd + 0.1) introFinal = true;
                blk.Opacity = ti < 0.35 ? 1 : 1 - K.EOut(K.P(ti, 0.35, 0.9));
                // Collapsing a layer once its opacity is near zero keeps it from being drawn.
                blk.Visibility = blk.Opacity > 0.001
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                double k = K.EOut(K.P(ti, 0.08, 0.225));
                // The slash is hidden before 0.08 s, fully opaque until 0.305 s, then fades over
                // 0.275 s. Meanwhile its height shrinks toward 0.2 of its size.
                slash.Opacity = ti < 0.08 ? 0 : (ti < 0.305 ? 1 : 1 - K.P(ti, 0.305, 0.275));
                slash.Visibility = slash.Opacity > 0.001
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                slashX.S.ScaleX = k;
                slashX.S.ScaleY = 1 - 0.8 * K.P(ti, 0.305, 0.275);
                // The white flash appears at 0.3 s at 0.85 opacity and fades over 0.45 s.
                flash.Opacity = ti < 0.3 ? 0 : 0.85 * (1 - K.P(ti, 0.3, 0.45));
                flash.Visibility = flash.Opacity > 0.001
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                // From 0.55 s the emblem scale goes from 3.2 to 1 and its x offset goes from −25
                // to 0. It is fully opaque once u reaches 0.6.
                double u = K.P(ti, 0.55, 0.55), sc = K.Lerp(3.2, 1, K.EBack(u));
                embX.Set(sc, sc, -25 * (1 - K.EOut(u)), 0, 0);
                embHost.Opacity = ti < 0.55 ? 0 : K.Cl(u / 0.6);
                double rv = K.P(ti, 0.82, 0.8);
                ring.Opacity = ti < 0.82 ? 0 : 1 - rv;
                ring.Visibility = ring.Opacity > 0.001
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                // The ring grows from 0.6 to 9.0 times its 40 px size while fading out from 0.82
                // s.
                ringX.S.ScaleX = ringX.S.ScaleY = 0.6 + 8.4 * K.EOut(rv);

                // Each block starts its entrance between 1.15 and 1.45 s. Left-column items get
                // −24 on x, the top bar −16 on y, the news panel +60 on x and the bottom block +50
                // on y.
                Fade(sub, subX, ti, 1.25, 0.5, -24, 0);
                Fade(tagHost, tagX, ti, 1.35, 0.5, -24, 0);
                Fade(pill, pillX, ti, 1.45, 0.5, -24, 0);
                Fade(topBar, topX, ti, 1.2, 0.5, 0, -16);
                Fade(newsBox, newsX, ti, 1.15, 0.6, 60, 0);
                corners.Opacity = K.P(ti, 1.6, 0.3);
                Fade(bottom, botX, ti, 1.3, 0.6, 0, 50);
                // The root offset is zeroed on each intro frame ahead of Shake.
                root.T.Y = root.T.X = 0;
                Shake(ti, 0.56, 0.54, 9);

                // After the latch, the glows are dropped and the overlays collapsed. blk is
                // already collapsed by its opacity check.
                if (introFinal)
                {
                    slash.Visibility = Visibility.Collapsed;
                    slash.Effect = null;
                    ring.Visibility = Visibility.Collapsed;
                    ring.Effect = null;
                    flash.Visibility = Visibility.Collapsed;
                }
            }

            // ambient rises from 0 at t = 0.6 s to its clamped maximum at 1.6 s, so particles fade
            // in after the intro begins.
            double ambient = K.Cl((t - 0.6) / 1.0);
            for (int i = 0; i < parts.Count; i++)
            {
                Particle q = parts[i];
                // The horizontal drift is applied once per call. The vertical move and life decay
                // are scaled by dt·60, so they run at the same rate whatever the frame step.
                q.X += q.Vx + Sin(t * 1.43 + q.Ph) * 0.25;
                q.Y += q.Vy * dt * 60;
                q.L -= q.D * dt * 60;
                // A particle that has risen above −20 or run out of life is replaced. continue
                // skips the alpha update for the fresh one.
                if (q.Y < -20 || q.L <= 0)
                {
                    parts[i] = Spawn(false);
                    continue;
                }
                // Alpha is capped at 1 until life drops below 1/1.4 ≈ 0.71, then fades. It
                // flickers between 0.1 and 1.0 and is scaled by ambient.
                q.A = Min(1, q.L * 1.4) * (0.55 + 0.45 * Sin(t * 5.5 + q.Ph)) * ambient;
            }
        }

        protected override void Paint(DrawingContext dc)
        {
            // Particles shift against the px/py parallax in proportion to their depth Z.
            // Horizontal shift is scaled by an extra 1.6, so at Z = 1 a particle moves 16·px on x
            // and 6·py on y.
            double ox = -px * 10, oy = -py * 6;
            foreach (Particle q in parts)
                Sprite(dc, q.X + ox * q.Z * 1.6, q.Y + oy * q.Z, q.S, q.A, q.Blue);
        }
    }
}
