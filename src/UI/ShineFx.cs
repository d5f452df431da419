/*
 * Builds and drives a decorative overlay on a logo image inside a Grid, adding a glint image and a
 * Canvas of star shapes just above the logo in the host's children. SetSource supplies the art,
 * the crystal point and the tint, and derives a brightness mask and a list of normalized spark
 * points, cached per URI. PlaceCrystal sizes the star and bloom from the logo's rendered size.
 * Setting Enabled to true starts a bloom pulse, an immediate sweep repeated every six seconds by
 * TriggerSweep, and a randomized twinkle timer that spawns short-lived sparks; setting it false
 * cancels all of these and resets the shared gradient stops and transforms, while Freeze poses
 * everything statically instead. The shared counter _sweepGen lets animation completion handlers
 * tell whether their pass was canceled.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace PrineTo.UI
{
    /// <summary>
    /// Decorative twinkle effects for the server emblem. Two layers, both derived from the logo art:
    ///
    /// - A glint band sweeping diagonally over the logo. Its shape is the logo's own bright
    ///   pixels thresholded into an alpha mask, revealed through a moving gradient.
    /// - Star sparkles glowing in the emblem's tint, on the crystal and on random bright points.
    ///
    /// Everything animates on its own (transform, opacity or gradient offset).
    /// </summary>
    public sealed class ShineFx
    {
        /// <summary>
        /// Static cache shared by every instance, keyed by source URI with ordinal comparison, so
        /// each emblem's mask and sparks are built once; nothing here removes an entry, and
        /// instances using the same URI share one Sparks list.
        /// </summary>
        private static readonly Dictionary<string, (BitmapSource Mask, List<Point> Sparks)> Masks = new Dictionary<string, (BitmapSource, List<Point>)>(StringComparer.Ordinal);

        /// <summary>
        /// Four-point star spanning -1..1 on both axes; paths using it set Stretch.Fill, so the
        /// containing Grid's size decides how big it draws.
        /// </summary>
        private static readonly Geometry StarShape = Geometry.Parse("M 0,-1 L 0.16,-0.16 L 1,0 L 0.16,0.16 L 0,1 L -0.16,0.16 L -1,0 L -0.16,-0.16 Z");

        private readonly Grid _host;
        private readonly Image _logo;
        private readonly Image _glint = new Image { IsHitTestVisible = false, Opacity = 0.95, Visibility = Visibility.Collapsed };
        /// <summary>
        /// Rest offsets -0.3, -0.2 and -0.1 all lie before the gradient's start, so the mask is
        /// transparent across the whole logo and the glint shows nothing until a sweep moves the
        /// white stop in.
        /// </summary>
        private readonly GradientStop _s0 = new GradientStop(Colors.Transparent, -0.3);
        private readonly GradientStop _s1 = new GradientStop(Colors.White, -0.2);
        private readonly GradientStop _s2 = new GradientStop(Colors.Transparent, -0.1);
        private readonly Canvas _layer = new Canvas { IsHitTestVisible = false };
        private readonly Ellipse _bloom;
        private readonly Grid _star;
        private readonly Path _starPath;
        private readonly DropShadowEffect _starGlow;
        private readonly ScaleTransform _starScale = new ScaleTransform(0, 0);
        private readonly RotateTransform _starTurn = new RotateTransform();
        /// <summary>
        /// The interval is set in Start and then re-randomized on every tick.
        /// </summary>
        private readonly DispatcherTimer _twinkle = new DispatcherTimer(DispatcherPriority.Background);
        private readonly DispatcherTimer _cycle = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(6) };
        private readonly Random _rnd = new Random();

        /// <summary>
        /// Crystal position as fractions of the logo's width and height, multiplied by its rendered
        /// size wherever it is used; null hides the star and bloom.
        /// </summary>
        private Point? _crystal;
        private const int FxFps = 30;
        private List<Point> _sparkPoints = new List<Point>();
        private bool _enabled;
        /// <summary>
        /// Count of animating sparks on the layer; still sparks are not counted, and Twinkle adds
        /// nothing while three are live.
        /// </summary>
        private int _live;
        private Color _tint = Colors.White;
        /// <summary>
        /// Raised by every sweep and by Stop; completion handlers capture it at start and do
        /// nothing once it has moved on.
        /// </summary>
        private int _sweepGen;

        public ShineFx(Grid host, Image logo)
        {
            _host = host;
            _logo = logo;

            // The gradient axis runs from (0,0.1) to (1,0.9), so the band crosses the logo
            // diagonally from upper left to lower right.
            _glint.OpacityMask = new LinearGradientBrush(
                new GradientStopCollection { _s0, _s1, _s2 },
                new Point(0.0, 0.1), new Point(1.0, 0.9));
            RenderOptions.SetBitmapScalingMode(_glint, BitmapScalingMode.LowQuality);

            // BitmapCache lets opacity and transform animations reuse a cached bitmap rather than
            // re-render the element each frame.
            _bloom = new Ellipse { Opacity = 0, IsHitTestVisible = false, CacheMode = new BitmapCache { EnableClearType = false } };
            _starGlow = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 0, Opacity = 1.0, Color = Colors.White };
            _starPath = new Path { Data = StarShape, Stretch = Stretch.Fill, Fill = Brushes.White, IsHitTestVisible = false, Effect = _starGlow };
            _star = new Grid
            {
                Width = 30, Height = 30, IsHitTestVisible = false,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new TransformGroup { Children = { _starScale, _starTurn } },
                CacheMode = new BitmapCache { EnableClearType = false },
                Visibility = Visibility.Collapsed,
                Children = { _starPath }
            };
            _layer.Children.Add(_bloom);
            _layer.Children.Add(_star);

            // Inserting directly after the logo stacks the glint, then the layer, immediately
            // above it in z-order.
            int idx = host.Children.IndexOf(logo);
            host.Children.Insert(idx + 1, _glint);
            host.Children.Insert(idx + 2, _layer);

            // Matching alignment and stretch, plus the height set on resize, keeps the mask image
            // over the same pixels as the logo.
            _glint.HorizontalAlignment = logo.HorizontalAlignment;
            _glint.VerticalAlignment = logo.VerticalAlignment;
            _glint.Stretch = logo.Stretch;
            // Star and bloom positions are in logo pixels, so they are re-placed whenever the logo
            // is resized.
            logo.SizeChanged += (_, __) => { _glint.Height = logo.ActualHeight; PlaceCrystal(); };

            _twinkle.Tick += (_, __) => Twinkle();
            _cycle.Tick += (_, __) => TriggerSweep();
        }

        public void SetSource(string uri, BitmapSource source, Point? crystal, Color tint)
        {
            // Tint and crystal apply even without art, so the star glow and bloom still take the
            // new color.
            _crystal = crystal;
            _tint = tint;
            _starGlow.Color = tint;
            _bloom.Fill = new RadialGradientBrush(Color.FromArgb(0xB0, tint.R, tint.G, tint.B), Color.FromArgb(0x00, tint.R, tint.G, tint.B));

            // With no art there is no mask, and the empty spark list makes Twinkle and Freeze add
            // nothing.
            if (source is null || uri is null)
            {
                _glint.Source = null;
                _sparkPoints = new List<Point>();
                return;
            }

            // Only the first request for a URI builds the mask; later requests from any instance
            // reuse it, whatever BitmapSource they pass.
            if (!Masks.TryGetValue(uri, out var entry))
            {
                entry = BuildMask(source);
                Masks[uri] = entry;
            }

            _glint.Source = entry.Mask;
            _sparkPoints = entry.Sparks;
            PlaceCrystal();
        }

        /// <summary>
        /// Bright-pixel mask of the emblem: luminance remapped so the bright metallic rim and swirls
        /// land near 1, carrying the art's own alpha so the shape is preserved. Color stays white —
        /// the transparent edges blend toward it rather than toward black, which would tint
        /// the art dirty. The strongest response drives a sparse sprinkle of sparks across
        /// the whole mark, deterministic per emblem.
        /// </summary>
        private static (BitmapSource Mask, List<Point> Sparks) BuildMask(BitmapSource source)
        {
            // Conversion to Bgra32 gives a fixed 4 bytes per pixel in B, G, R, A order, which the
            // indexing below relies on.
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int w = converted.PixelWidth, h = converted.PixelHeight, stride = w * 4;
            var px = new byte[stride * h];
            converted.CopyPixels(px, stride, 0);

            var mask = new byte[stride * h];
            var sparks = new List<Point>();
            var rnd = new Random(7);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * stride + x * 4;
                    double a = px[i + 3] / 255.0;
                    // Because of the B, G, R order, the weights are 0.11 for blue, 0.59 for green
                    // and 0.30 for red.
                    double lum = (0.11 * px[i] + 0.59 * px[i + 1] + 0.30 * px[i + 2]) / 255.0;
                    // Maps luminance 0.50..0.92 linearly onto 0..1 with clamping; for example lum
                    // 0.71 gives t = 0.21 / 0.42 = 0.5.
                    double t = Math.Max(0, Math.Min(1, (lum - 0.50) / 0.42));
                    // Smoothstep of t scaled by alpha: t = 0.5 gives 0.5, so an opaque pixel gets
                    // v = 127 and a half-transparent one about half that.
                    double response = a * t * t * (3 - 2 * t);
                    byte v = (byte)(response * 255);
                    // Equal values in all four Pbgra32 channels mean white premultiplied by alpha
                    // v, so color never exceeds alpha.
                    mask[i] = mask[i + 1] = mask[i + 2] = v;
                    mask[i + 3] = v;

                    // Passing 0.92 needs an opaque pixel with luminance of roughly 0.85 or more;
                    // about 2% of those become sparks, and seed 7 picks the same pixels every time
                    // for the same image.
                    if (response > 0.92 && rnd.NextDouble() < 0.02)
                        sparks.Add(new Point((double)x / w, (double)y / h));
                }
            }

            var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, mask, stride);
            // Freezing makes the cached bitmap immutable so every instance can share it.
            bmp.Freeze();
            return (bmp, sparks);
        }

        private void PlaceCrystal()
        {
            double lw = _logo.ActualWidth, lh = _logo.ActualHeight;
            bool show = _crystal is Point && lw > 0 && lh > 0;
            _bloom.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show)
            {
                _star.Visibility = Visibility.Collapsed;
                return;
            }
            var c = _crystal!.Value;
            // Star size is 22% of logo height with an 18-pixel floor: a 100-pixel logo gives 22, a
            // 60-pixel one gives 18.
            double s = Math.Max(18, lh * 0.22);
            _star.Width = _star.Height = s;
            // Subtracting half the size centers the star on the crystal point.
            Canvas.SetLeft(_star, c.X * lw - s / 2);
            Canvas.SetTop(_star, c.Y * lh - s / 2);

            // Bloom is 42% of logo height, 42 pixels for a 100-pixel logo, centered the same way.
            double b = lh * 0.42;
            _bloom.Width = _bloom.Height = b;
            Canvas.SetLeft(_bloom, c.X * lw - b / 2);
            Canvas.SetTop(_bloom, c.Y * lh - b / 2);
        }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                // Setting the current value again is ignored, so Start and Stop only run on a real
                // change.
                if (value == _enabled) return;
                _enabled = value;
                if (value) Start(); else Stop();
            }
        }

        private void Start()
        {
            // Bloom opacity eases from 0.25 to 0.70 over 2.6 s and back, repeating until Stop
            // clears it.
            var pulse = new DoubleAnimation(0.25, 0.70, new Duration(TimeSpan.FromSeconds(2.6)))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Timeline.SetDesiredFrameRate(pulse, FxFps);
            _bloom.BeginAnimation(UIElement.OpacityProperty, pulse);

            // Sweeping at once means the first pass doesn't wait the six-second cycle.
            TriggerSweep();
            _cycle.Start();
            _twinkle.Interval = TimeSpan.FromMilliseconds(900);
            // Twinkling starts only if sparks exist at this moment; its first tick comes after 900
            // ms.
            if (_sparkPoints.Count > 0) _twinkle.Start();
        }

        /// <summary>
        /// One diagonal pass of the glint band, then the star burst when a crystal is known.
        /// A pass is shorter than the cycle interval, so sweeps don't overlap; the _sweepGen check
        /// guards the tail of a pass canceled mid-flight.
        /// </summary>
        private void TriggerSweep()
        {
            if (!_enabled) return;
            // The captured generation identifies this pass for the completion handlers below.
            int gen = ++_sweepGen;

            if (_glint.Source is not null)
            {
                _glint.Visibility = Visibility.Visible;
                // Offsets run slightly past 1 so the edges leave the frame cleanly both ways.
                SweepOnce(_s0, -0.30, 1.10, null);
                // Every stop travels 1.40 over the same 1.6 s, and from these starts the stops sit
                // 0.12 apart, slightly wider than their rest spacing of 0.10.
                SweepOnce(_s1, -0.18, 1.22, null);
                // Only the last stop carries the cleanup; all three share one duration, so it
                // finishes together with the others.
                SweepOnce(_s2, -0.06, 1.34, () =>
                {
                    if (_sweepGen != gen) return;
                    // A finished animation holds its end value over the local value, so the
                    // animations are cleared before the rest offsets are written.
                    _s0.BeginAnimation(GradientStop.OffsetProperty, null);
                    _s1.BeginAnimation(GradientStop.OffsetProperty, null);
                    _s2.BeginAnimation(GradientStop.OffsetProperty, null);
                    _s0.Offset = -0.30; _s1.Offset = -0.20; _s2.Offset = -0.10;
                    _glint.Visibility = Visibility.Collapsed;
                });
            }

            if (_crystal is not null && _logo.ActualWidth > 0 && _logo.ActualHeight > 0)
            {
                _star.Visibility = Visibility.Visible;
                // 4-point star burst glowing in the emblem's tint: waits, swells past full size,
                // then shrinks away while it spins.
                var sz = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(1.75) };
                // Scale stays 0 until 0.75 s, eases out to 1.15 at 1.05 s, then eases in back to 0
                // at 1.75 s.
                sz.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.75))));
                sz.KeyFrames.Add(new EasingDoubleKeyFrame(1.15, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.05)), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
                sz.KeyFrames.Add(new EasingDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.75)), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
                Timeline.SetDesiredFrameRate(sz, FxFps);
                sz.Completed += (_, __) =>
                {
                    if (_sweepGen != gen) return;
                    _starScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    _starScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    _starTurn.BeginAnimation(RotateTransform.AngleProperty, null);
                    _starScale.ScaleX = _starScale.ScaleY = 0;
                    _star.Visibility = Visibility.Collapsed;
                };
                // One timeline drives both axes so the star scales uniformly.
                _starScale.BeginAnimation(ScaleTransform.ScaleXProperty, sz);
                _starScale.BeginAnimation(ScaleTransform.ScaleYProperty, sz);

                var spin = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(1.75) };
                // Rotation holds 0 while the star is invisible, then turns linearly to 90 degrees
                // by 1.75 s, ending with the scale.
                spin.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.75))));
                spin.KeyFrames.Add(new LinearDoubleKeyFrame(90, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.75))));
                Timeline.SetDesiredFrameRate(spin, FxFps);
                _starTurn.BeginAnimation(RotateTransform.AngleProperty, spin);
            }
        }

        /// <summary>
        /// Moves one gradient stop from 'from' to 'to' in 1.6 s with sine easing, running done when
        /// it completes.
        /// </summary>
        private static void SweepOnce(GradientStop stop, double from, double to, Action done)
        {
            var a = new DoubleAnimation(from, to, new Duration(TimeSpan.FromSeconds(1.6)))
                { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            Timeline.SetDesiredFrameRate(a, FxFps);
            if (done is not null) a.Completed += (_, __) => done();
            stop.BeginAnimation(GradientStop.OffsetProperty, a);
        }

        private void Stop()
        {
            _sweepGen++; // orphans any sweep mid-flight so its Completed handlers are no-ops
            _cycle.Stop();
            // Same reset as the end of a sweep: clear the held animations first so the rest
            // offsets take effect.
            _s0.BeginAnimation(GradientStop.OffsetProperty, null);
            _s1.BeginAnimation(GradientStop.OffsetProperty, null);
            _s2.BeginAnimation(GradientStop.OffsetProperty, null);
            _s0.Offset = -0.30; _s1.Offset = -0.20; _s2.Offset = -0.10;
            _glint.Visibility = Visibility.Collapsed;
            _starScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            _starScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            _starScale.ScaleX = _starScale.ScaleY = 0;
            _starTurn.BeginAnimation(RotateTransform.AngleProperty, null);
            _star.Visibility = Visibility.Collapsed;
            _bloom.BeginAnimation(UIElement.OpacityProperty, null);
            _bloom.Opacity = 0;
            _twinkle.Stop();
            // Removes every child except the star and bloom, covering both twinkling and still
            // sparks; walking backwards keeps RemoveAt from shifting indices not yet visited.
            for (int i = _layer.Children.Count - 1; i >= 0; i--)
            {
                if (!ReferenceEquals(_layer.Children[i], _star) && !ReferenceEquals(_layer.Children[i], _bloom))
                    _layer.Children.RemoveAt(i);
            }
            // If a removed spark still reports completion afterwards, the Math.Max in its handler
            // keeps this count from going below zero.
            _live = 0;
        }

        /// <summary>
        /// Settles each effect at a mid-travel state when motion is disabled: glint over the logo,
        /// burst frozen proud mid-pop, and a restrained bloom.
        /// </summary>
        public void Freeze()
        {
            _glint.Visibility = _glint.Source is not null ? Visibility.Visible : Visibility.Collapsed;
            // These offsets place the white band across the middle of the logo.
            _s0.Offset = 0.30; _s1.Offset = 0.42; _s2.Offset = 0.54;
            // Without a crystal, the star and bloom keep whatever visibility they had.
            if (_crystal is not null)
                _star.Visibility = _bloom.Visibility = Visibility.Visible;
            _starScale.ScaleX = _starScale.ScaleY = 0.9;
            _starTurn.Angle = 20;
            _bloom.Opacity = 0.6;
            // A few sparks parked in view instead of the twinkle cycle.
            for (int i = 0; i < 3 && _sparkPoints.Count > 0; i++)
                Spark(_sparkPoints[(i * 37) % _sparkPoints.Count], 12, still: true);
        }

        private void Twinkle()
        {
            // The next interval is re-randomized to 700–1599 ms before any early return, so ticks
            // stay irregular even when nothing is added.
            _twinkle.Interval = TimeSpan.FromMilliseconds(_rnd.Next(700, 1600));
            if (!_enabled || _live >= 3 || _sparkPoints.Count == 0) return;
            // Size is 9 to 14 pixels, because Random.Next excludes its upper bound.
            Spark(_sparkPoints[_rnd.Next(_sparkPoints.Count)], _rnd.Next(9, 15), still: false);
        }

        private void Spark(Point at, double size, bool still)
        {
            double lw = _logo.ActualWidth, lh = _logo.ActualHeight;
            // A spark can't be placed before the logo is laid out, so nothing is added or counted.
            if (lw <= 0 || lh <= 0) return;

            // Still sparks start at full size; animated ones start at zero and grow.
            var scale = new ScaleTransform(still ? 1 : 0, still ? 1 : 0);
            var turn = new RotateTransform(_rnd.Next(0, 45));
            var path = new Path
            {
                Data = StarShape,
                Stretch = Stretch.Fill,
                Fill = Brushes.White,
                IsHitTestVisible = false,
                Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 0, Opacity = 1.0, Color = _tint }
            };
            var spark = new Grid
            {
                Width = size, Height = size,
                IsHitTestVisible = false,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new TransformGroup { Children = { scale, turn } },
                CacheMode = new BitmapCache { EnableClearType = false },
                Children = { path }
            };
            Canvas.SetLeft(spark, at.X * lw - size / 2);
            Canvas.SetTop(spark, at.Y * lh - size / 2);
            _layer.Children.Add(spark);
            // Still sparks stay on the layer uncounted until Stop clears it.
            if (still) return;

            _live++;

            var inTime = TimeSpan.FromMilliseconds(760);
            var size0 = new DoubleAnimationUsingKeyFrames { Duration = inTime };
            // Scale grows to 1 by 300 ms, then shrinks to 0 at 760 ms.
            size0.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300)), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            size0.KeyFrames.Add(new EasingDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(inTime), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
            Timeline.SetDesiredFrameRate(size0, FxFps);
            size0.Completed += (_, __) =>
            {
                // Removing the finished spark keeps the layer from filling up and frees a slot
                // under the cap of three.
                _layer.Children.Remove(spark);
                _live = Math.Max(0, _live - 1);
            };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, size0);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, size0);

            // The spark turns 60 degrees past its random start angle over the same 760 ms.
            var turnAnim = new DoubleAnimation(turn.Angle + 60, new Duration(inTime));
            Timeline.SetDesiredFrameRate(turnAnim, FxFps);
            turn.BeginAnimation(RotateTransform.AngleProperty, turnAnim);
        }
    }
}
