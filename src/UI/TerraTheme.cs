/*
 * Drives a WPF shell's colour and font theme from the selected ProjectVisual and draws its
 * ornamental page frames. TerraTheme keeps one set of static brushes, gradient stops and
 * registered glow effects. Install puts them into a host resource dictionary once; each later
 * Apply recolours those same objects in place, optionally gliding over 700 ms, so anything using
 * them follows without a new lookup. Each Apply also writes frozen copies of the solid,
 * accent-gradient and button brushes into the application resources, and raises FrameChanged when
 * the frame id differs. TerraFrame listens to that event while loaded and redraws its border art
 * for the current frame, scaled to its size.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace PrineTo.UI
{
    /// <summary>
    /// The shade is per-lineage: each frame carries its own LeftStops/BottomStops/BackdropMax as
    /// data, and Apply() glides the structural opacities.
    /// </summary>
    public sealed class ShadeProfile
    {
        /// <summary>The default painting: the frame's own Deep thresholds.</summary>
        public static readonly ShadeProfile Default = new ShadeProfile();

        /// <summary>
        /// Lighter painting: the left shade is fully transparent from 0.66 of the width on, instead
        /// of ending at alpha 16 at 1.00. The bottom shade starts lower, at 0.62, and peaks at 192
        /// rather than 235.
        /// </summary>
        public static readonly ShadeProfile Light = new ShadeProfile
        {
            Left = new[] { ((byte)245, 0.00), ((byte)208, 0.30), ((byte)112, 0.48), ((byte)0, 0.66) },
            BottomFrom = 0.62,
            BottomMax = 192,
        };

        /// <summary>
        /// Alpha/offset pairs for the four left-shade stops, read by index in Apply. Apply reads
        /// exactly the first four entries, so a profile needs at least four. Each alpha is applied
        /// to the project's Deep colour.
        /// </summary>
        public (byte Alpha, double At)[] Left { get; set; } =
        {
            (245, 0.00), (208, 0.33), (96, 0.58), (16, 1.00),
        };

        /// <summary>
        /// Offset where the bottom shade is still fully transparent. From there it ramps to Deep at
        /// BottomMax alpha at the bottom edge (offset 1.0).
        /// </summary>
        public double BottomFrom { get; set; } = 0.42;
        public byte BottomMax { get; set; } = 235;
    }

    public static class TerraTheme
    {
        /// <summary>The project whose colours the shell is wearing right now. Never null.</summary>
        public static ProjectVisual Current { get; private set; } = ProjectVisuals.Home;

        /// <summary>
        /// Shared brush objects that are recoloured in place, never replaced. Install publishes
        /// these exact instances, so anything holding one sees every later Apply.
        /// </summary>
        private static readonly SolidColorBrush Accent = new SolidColorBrush();
        private static readonly SolidColorBrush Strong = new SolidColorBrush();
        private static readonly SolidColorBrush Light = new SolidColorBrush();
        private static readonly SolidColorBrush Soft = new SolidColorBrush();
        private static readonly SolidColorBrush Gold = new SolidColorBrush();
        private static readonly SolidColorBrush Deep = new SolidColorBrush();
        private static readonly SolidColorBrush Glass = new SolidColorBrush();
        private static readonly SolidColorBrush TipBg = new SolidColorBrush();
        private static readonly SolidColorBrush TipBorder = new SolidColorBrush();
        private static readonly SolidColorBrush Rim = new SolidColorBrush();
        /// <summary>
        /// Stops of TAccentGradient (diagonal) and TButtonFill (vertical). GradB and BtnBottom sit
        /// at offset 1; the other two keep the default 0.
        /// </summary>
        private static readonly GradientStop GradA = new GradientStop();
        private static readonly GradientStop GradB = new GradientStop { Offset = 1 };
        private static readonly GradientStop BtnTop = new GradientStop();
        private static readonly GradientStop BtnBottom = new GradientStop { Offset = 1 };
        /// <summary>
        /// Four stops for TShadeLeft. Apply sets both the colour and the offset of each from the
        /// ShadeProfile, so their initial zero offsets are overwritten during Install.
        /// </summary>
        private static readonly GradientStop[] LeftStops =
        {
            new GradientStop(), new GradientStop(), new GradientStop(), new GradientStop(),
        };
        /// <summary>
        /// Two stops for TShadeBottom: Deep at alpha 0 at BottomFrom, and Deep at BottomMax alpha
        /// at 1.0.
        /// </summary>
        private static readonly GradientStop[] BottomStops = { new GradientStop(), new GradientStop() };
        /// <summary>
        /// Every effect handed out by Glow, recoloured on each Apply. Entries stay until
        /// ForgetGlows clears the list, so the list keeps those effects referenced.
        /// </summary>
        private static readonly List<DropShadowEffect> Glows = new List<DropShadowEffect>();

        /// <summary>
        /// Duration and easing shared by every colour and offset glide.
        /// </summary>
        private static readonly Duration Time = new Duration(TimeSpan.FromMilliseconds(700));

        private static readonly IEasingFunction Ease = new QuadraticEase
        {
            EasingMode = EasingMode.EaseInOut,
        };

        /// <summary>
        /// Installs the mechanism: the shared brushes go into the resource dictionary, then the
        /// given project's colours and fonts are applied without animation.
        /// </summary>
        public static void Install(ResourceDictionary host, ProjectVisual v)
        {
            // Only the first Install into a given dictionary pins and publishes the brushes. A
            // repeat call with the same host goes straight to re-applying colours and fonts. A
            // different host receives the same shared instances under the same keys.
            if (!ReferenceEquals(_host, host))
            {
                _host = host;
                foreach (var brush in new[] { Accent, Strong, Light, Soft, Gold, Deep, Glass, TipBg, TipBorder, Rim })
                {
                    Pin(brush);
                }

                host["TAccent"] = Accent;
                host["TAccentStrong"] = Strong;
                host["TAccentLight"] = Light;
                host["TAccentSoft"] = Soft;
                host["TGold"] = Gold;
                host["TDeep"] = Deep;
                host["TGlassBg"] = Glass;
                host["TTipBg"] = TipBg;
                host["TTipBorder"] = TipBorder;
                host["TRimAccent"] = Rim;
                // The gradient brushes wrap the shared stops, so recolouring a stop changes the
                // brush without replacing it.
                host["TAccentGradient"] = Pin(new LinearGradientBrush(
                    new GradientStopCollection { GradA, GradB }, new Point(0, 0), new Point(1, 1)));
                host["TButtonFill"] = Pin(new LinearGradientBrush(
                    new GradientStopCollection { BtnTop, BtnBottom }, new Point(0, 0), new Point(0, 1)));
                host["TShadeLeft"] = Pin(new LinearGradientBrush(
                    new GradientStopCollection(LeftStops), new Point(0, 0), new Point(1, 0)));
                host["TShadeBottom"] = Pin(new LinearGradientBrush(
                    new GradientStopCollection(BottomStops), new Point(0, 0), new Point(0, 1)));
            }

            // Applied without animation so the first paint already shows the final colours. Fonts
            // are applied separately because Apply does not touch them.
            Apply(v, animate: false);
            ApplyFonts(v);
        }

        /// <summary>Fires when Apply() switches to a project with a different frame.</summary>
        public static event Action FrameChanged;

        /// <summary>
        /// A DropShadowEffect whose Color glides with the dye.
        /// </summary>
        public static DropShadowEffect Glow(double blur, double opacity)
        {
            // Starts from the current accent, so a glow created between two Applies matches the
            // shell at once.
            var effect = new DropShadowEffect
            {
                BlurRadius = blur,
                ShadowDepth = 0,
                Opacity = opacity,
                Color = Current.Accent,
            };
            Glows.Add(effect);
            return effect;
        }

        /// <summary>Drops every registered glow.</summary>
        public static void ForgetGlows() => Glows.Clear();

        /// <summary>
        /// Glides every dye-owned brush to <paramref name="v"/>'s colours and makes it Current.
        /// </summary>
        public static void Apply(ProjectVisual v, bool animate)
        {
            // Frame ids compare without regard to case, so a change only in letter case raises no
            // event.
            var frameChanged = !string.Equals(Current.FrameId, v.FrameId, StringComparison.OrdinalIgnoreCase);
            Current = v;
            if (frameChanged)
            {
                FrameChanged?.Invoke();
            }

            Set(Accent, v.Accent, animate);
            Set(Strong, v.AccentStrong, animate);
            Set(Light, v.AccentLight, animate);
            // Soft, TipBorder and Rim keep the project colour's RGB and only swap in a fixed alpha
            // byte.
            Set(Soft, Alpha(v.Accent, 89), animate);
            Set(Gold, v.Gold, animate);
            Set(Deep, v.Deep, animate);
            Set(Glass, GlassOf(v), animate);
            Set(TipBg, TipOf(v), animate);
            Set(TipBorder, Alpha(v.Accent, 128), animate);
            Set(Rim, Alpha(v.AccentLight, 102), animate);

            Set(GradA, v.AccentStrong, animate);
            Set(GradB, v.Accent, animate);
            Set(BtnTop, ButtonTopOf(v), animate);
            Set(BtnBottom, ButtonBottomOf(v), animate);

            // A project without its own Shade uses the Default thresholds.
            var profile = v.Shade ?? ShadeProfile.Default;
            for (var i = 0; i < LeftStops.Length; i++)
            {
                // Each left stop is Deep at the profile's alpha. Its offset glides alongside, so
                // switching between Default and Light moves the fade edge smoothly.
                Set(LeftStops[i], Alpha(v.Deep, profile.Left[i].Alpha), animate);
                SetOffset(LeftStops[i], profile.Left[i].At, animate);
            }

            // With Default, the bottom shade runs from alpha 0 at offset 0.42 up to 235 at 1.0.
            Set(BottomStops[0], Alpha(v.Deep, 0), animate);
            SetOffset(BottomStops[0], profile.BottomFrom, animate);
            Set(BottomStops[1], Alpha(v.Deep, profile.BottomMax), animate);
            SetOffset(BottomStops[1], 1.0, animate);

            foreach (var glow in Glows)
            {
                Set(glow, v.Accent, animate);
            }

            // The snapshot always takes the target colours, never the intermediate glide values.
            PublishSnapshot(v);
        }

        private static Color Alpha(Color c, byte alpha) => Color.FromArgb(alpha, c.R, c.G, c.B);

        /// <summary>
        /// Blends each channel linearly, alpha included, truncating through the byte cast; t is
        /// expected in 0..1. Example: a red channel of 40 mixed toward black at 0.35 gives 40 + (0
        /// − 40) × 0.35 = 26.
        /// </summary>
        public static Color Mix(Color a, Color b, double t) => Color.FromArgb(
            (byte)(a.A + ((b.A - a.A) * t)),
            (byte)(a.R + ((b.R - a.R) * t)),
            (byte)(a.G + ((b.G - a.G) * t)),
            (byte)(a.B + ((b.B - a.B) * t)));

        /// <summary>
        /// Glass is Deep darkened 35% toward black, with alpha 196.
        /// </summary>
        private static Color GlassOf(ProjectVisual v) => Alpha(Mix(v.Deep, Colors.Black, 0.35), 196);

        /// <summary>
        /// The tooltip background is Deep darkened 25% toward black, nearly opaque at alpha 247.
        /// </summary>
        private static Color TipOf(ProjectVisual v) => Alpha(Mix(v.Deep, Colors.Black, 0.25), 247);

        /// <summary>
        /// An explicit ButtonTop or ButtonBottom wins. Otherwise the top lies 35% of the way from
        /// Accent to AccentStrong, and the bottom is AccentStrong darkened 25% toward black.
        /// </summary>
        private static Color ButtonTopOf(ProjectVisual v) => v.ButtonTop ?? Mix(v.Accent, v.AccentStrong, 0.35);

        private static Color ButtonBottomOf(ProjectVisual v) => v.ButtonBottom ?? Mix(v.AccentStrong, Colors.Black, 0.25);

        /// <summary>
        /// Gives the brush's Opacity a OneWay binding to the constant 1.0 and returns the same
        /// brush, so it can be used inline.
        /// </summary>
        private static T Pin<T>(T brush) where T : Brush
        {
            // Binds Opacity to a fixed 1.0.
            BindingOperations.SetBinding(
                brush, Brush.OpacityProperty, new Binding { Source = 1.0, Mode = BindingMode.OneWay });
            return brush;
        }

        /// <summary>
        /// Does nothing when Application.Current is null. Otherwise it replaces the
        /// application-level entries with new frozen brushes on every Apply. These never animate,
        /// and only lookups that resolve the key again pick up the new instance. The shade brushes
        /// are not mirrored here.
        /// </summary>
        private static void PublishSnapshot(ProjectVisual v)
        {
            var app = Application.Current?.Resources;
            if (app == null)
            {
                return;
            }

            // Frozen snapshot brushes for the application resources.
            app["TAccent"] = Frozen(new SolidColorBrush(v.Accent));
            app["TAccentStrong"] = Frozen(new SolidColorBrush(v.AccentStrong));
            app["TAccentLight"] = Frozen(new SolidColorBrush(v.AccentLight));
            app["TAccentSoft"] = Frozen(new SolidColorBrush(Alpha(v.Accent, 89)));
            app["TGold"] = Frozen(new SolidColorBrush(v.Gold));
            app["TDeep"] = Frozen(new SolidColorBrush(v.Deep));
            app["TGlassBg"] = Frozen(new SolidColorBrush(GlassOf(v)));
            app["TTipBg"] = Frozen(new SolidColorBrush(TipOf(v)));
            app["TTipBorder"] = Frozen(new SolidColorBrush(Alpha(v.Accent, 128)));
            app["TRimAccent"] = Frozen(new SolidColorBrush(Alpha(v.AccentLight, 102)));

            // The two-colour constructor puts AccentStrong at offset 0 and Accent at 1. This
            // matches the target colours of the live TAccentGradient stops.
            app["TAccentGradient"] = Frozen(new LinearGradientBrush(
                v.AccentStrong, v.Accent, new Point(0, 0), new Point(1, 1)));
            app["TButtonFill"] = Frozen(new LinearGradientBrush(
                ButtonTopOf(v), ButtonBottomOf(v), new Point(0, 0), new Point(0, 1)));
        }

        /// <summary>
        /// Freezes in place and returns the same object. A frozen brush is read-only and can be
        /// shared across threads.
        /// </summary>
        private static T Frozen<T>(T freezable) where T : Freezable
        {
            freezable.Freeze();
            return freezable;
        }

        /// <summary>
        /// Publishes the font tokens: the heading face (the project's own face, else FontHead), the
        /// heading weight, and the body face.
        /// </summary>
        /// <param name="v">The project whose faces to publish.</param>
        public static void ApplyFonts(ProjectVisual v)
        {
            var app = Application.Current?.Resources;
            if (app == null)
            {
                return;
            }

            // When HeadFont names a bundled face, headings use it at Normal weight and body text
            // uses FontUi. When HeadFont is null, headings fall back to FontHead in Bold and body
            // text also uses FontHead.
            var head = BrandFont(v.HeadFont);
            object headFamilyValue = head ?? app["FontHead"];
            object headWeightValue = head != null ? FontWeights.Normal : FontWeights.Bold;
            var bodyValue = v.HeadFont != null ? app["FontUi"] : app["FontHead"];
            // Writes to the installed host, which is skipped while Install has not run and _host
            // is null, and to the application resources.
            foreach (var dict in new[] { _host, app })
            {
                if (dict != null)
                {
                    dict["TFontHead"] = headFamilyValue;
                    dict["TFontHeadWeight"] = headWeightValue;
                    dict["TFontText"] = bodyValue;
                }
            }
        }

        /// <summary>
        /// The FontFamily for a bundled Resources/Fonts face. Null for an empty name.
        /// </summary>
        public static FontFamily BrandFont(string family)
        {
            if (string.IsNullOrEmpty(family))
            {
                return null;
            }

            // The pack URI points at the application's own root. The part after '#' selects the
            // family name within the Resources/Fonts folder.
            return new FontFamily(new Uri("pack://application:,,,/"), "./Resources/Fonts/#" + family);
        }

        /// <summary>
        /// GetValue returns the effective value, so if an earlier glide is still running, the new
        /// one starts from the colour currently shown. The base value is set to the target first.
        /// With FillBehavior.Stop, the property falls back to that base value when the animation
        /// ends, and that value is already the target.
        /// </summary>
        private static void Set(Animatable target, DependencyProperty property, Color to, bool animate)
        {
            var from = (Color)target.GetValue(property);
            target.SetValue(property, to);
            if (animate && from != to)
            {
                target.BeginAnimation(
                    property,
                    new ColorAnimation(from, to, Time) { EasingFunction = Ease, FillBehavior = FillBehavior.Stop });
            }
            else
            {
                // Removing any running animation makes the new base value show at once; otherwise
                // an older glide would keep overriding it.
                target.BeginAnimation(property, null);
            }
        }

        /// <summary>
        /// These overloads pick the Color property that matches each target type.
        /// </summary>
        private static void Set(SolidColorBrush b, Color c, bool a) =>
            Set(b, SolidColorBrush.ColorProperty, c, a);

        private static void Set(GradientStop s, Color c, bool a) =>
            Set(s, GradientStop.ColorProperty, c, a);

        private static void Set(DropShadowEffect g, Color c, bool a) =>
            Set(g, DropShadowEffect.ColorProperty, c, a);

        /// <summary>
        /// Uses the same scheme for a stop's Offset. A change of 0.001 or less snaps instead of
        /// animating.
        /// </summary>
        private static void SetOffset(GradientStop stop, double at, bool animate)
        {
            var from = stop.Offset;
            stop.Offset = at;
            if (animate && Math.Abs(from - at) > 0.001)
            {
                stop.BeginAnimation(
                    GradientStop.OffsetProperty,
                    new DoubleAnimation(from, at, Time) { EasingFunction = Ease, FillBehavior = FillBehavior.Stop });
            }
            else
            {
                stop.BeginAnimation(GradientStop.OffsetProperty, null);
            }
        }

        /// <summary>The host the brushes were installed into, so Install() can be called again safely.</summary>
        private static ResourceDictionary _host;
    }

    /// <summary>
    /// Draws a shell page's ornamental border from the selected project's own frame art, scaled so
    /// it fits at any size. The Crest protrudes above the top edge and is drawn last.
    /// </summary>
    public class TerraFrame : Border
    {
        /// <summary>
        /// Defaults to 40; AffectsRender makes any change redraw the frame.
        /// </summary>
        public static readonly DependencyProperty OrnamentProperty = DependencyProperty.Register(
            nameof(Ornament), typeof(double), typeof(TerraFrame),
            new FrameworkPropertyMetadata(40.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty CrestProperty = DependencyProperty.Register(
            nameof(Crest), typeof(bool), typeof(TerraFrame),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The frame art to draw from; when null, Current.FrameId is used.
        /// </summary>
        public static readonly DependencyProperty ArtIdProperty = DependencyProperty.Register(
            nameof(ArtId), typeof(string), typeof(TerraFrame),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// How far the corner ornament reaches in, in dp (min'd to half the short side).
        /// </summary>
        public double Ornament
        {
            get => (double)GetValue(OrnamentProperty);
            set => SetValue(OrnamentProperty, value);
        }

        public bool Crest
        {
            get => (bool)GetValue(CrestProperty);
            set => SetValue(CrestProperty, value);
        }

        public string ArtId
        {
            get => (string)GetValue(ArtIdProperty);
            set => SetValue(ArtIdProperty, value);
        }

        public TerraFrame()
        {
            // HighQuality scaling because the art images are always drawn at a computed scale.
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

            // The handler is attached to the static event only while the frame is loaded. Each
            // Loaded adds one handler and each Unloaded removes one, so an unloaded frame is not
            // kept referenced by TerraTheme.
            Loaded += (_, __) => TerraTheme.FrameChanged += OnFrameChanged;
            Unloaded += (_, __) => TerraTheme.FrameChanged -= OnFrameChanged;
        }

        private void OnFrameChanged()
        {
            // A frame fixed to an explicit ArtId ignores project switches.
            if (ArtId == null)
            {
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            var w = ActualWidth;
            var h = ActualHeight;
            // No frame art or a box too small: the plain Border is the whole look.
            FrameArt art = Ornament > 0 ? FrameArt.For(ArtId ?? TerraTheme.Current.FrameId) : null;
            // An Ornament of zero or less, no art for the id, or a box under 8 dp in either
            // direction falls back to ordinary Border rendering.
            if (art == null || w < 8 || h < 8)
            {
                base.OnRender(dc);
                return;
            }

            // The reach is Ornament capped at half the shorter side, divided by the art's native
            // ornament size. Example: Ornament 40 on a 300×60 frame is capped at 30; with an
            // art.Ornament of 60 the scale is 0.5.
            var scale = Math.Min(Ornament, Math.Min(w, h) * 0.5) / art.Ornament;
            var crnExt = art.CornerSize * scale;
            // The edge bars straddle a line inset by half the scaled edge width. A bar is 45% of
            // that scaled width thick, but never thinner than 2 dp.
            var inset = art.Edge * scale / 2;
            var barExt = Math.Max(2, art.Edge * scale * 0.45);
            // Only the top-left CornerRadius is used, shrunk by the inset and clamped at 0, for
            // both the background and the rail.
            var outerS = Math.Max(0, CornerRadius.TopLeft - inset);
            var box = new Rect(inset, inset, Math.Max(0, w - 2 * inset), Math.Max(0, h - 2 * inset));

            // base.OnRender is not called on this path, so this drawing fully replaces Border's
            // own background and border.
            if (Background != null)
            {
                dc.DrawRoundedRectangle(Background, null, box, outerS, outerS);
            }

            if (BorderBrush != null)
            {
                // A 1-pixel rail sits just inside the bars: half a bar past the inset plus a 2.5
                // dp gap, with corner radii 2 dp tighter.
                var railB = inset + barExt / 2 + 2.5;
                var rail = new Rect(railB, railB, Math.Max(0, w - 2 * railB), Math.Max(0, h - 2 * railB));
                dc.DrawRoundedRectangle(null, new Pen(BorderBrush, 1), rail, Math.Max(0, outerS - 2), Math.Max(0, outerS - 2));
            }

            // The top and left bars are centred on the inset line.
            var top = new Rect(inset, inset - barExt / 2, Math.Max(0, w - 2 * inset), barExt);
            var left = new Rect(inset - barExt / 2, inset, barExt, Math.Max(0, h - 2 * inset));

            dc.DrawImage(art.Top, top);
            // Flipping in y turns the top bar into the bottom bar, and flipping in x turns the
            // left bar into the right bar.
            Mirror(dc, false, true, w, h, () => dc.DrawImage(art.Top, top));
            dc.DrawImage(art.Left, left);
            Mirror(dc, true, false, w, h, () => dc.DrawImage(art.Left, left));

            // The corner art is drawn unflipped at the top-left, then mirrored into the other
            // three corners. Because the corners come after the bars, they cover the bar ends.
            var cr = new Rect(0, 0, crnExt, crnExt);
            dc.DrawImage(art.Corner, cr);
            Mirror(dc, true, false, w, h, () => dc.DrawImage(art.Corner, cr));
            Mirror(dc, false, true, w, h, () => dc.DrawImage(art.Corner, cr));
            Mirror(dc, true, true, w, h, () => dc.DrawImage(art.Corner, cr));

            // Drawn last so it lies over the bars and corners. Its top sits CrestAbove × scale
            // above y = 0, outside the element's bounds.
            if (Crest)
            {
                // The crest is centred and lifted above the top edge.
                var cw = art.CrestWidth * scale;
                var ch = art.CrestHeight * scale;
                dc.DrawImage(art.Crest, new Rect((w - cw) / 2, -art.CrestAbove * scale, cw, ch));
            }
        }

        /// <summary>
        /// The matrix maps x to w − x and/or y to h − y, reflecting the drawing across the
        /// element's vertical or horizontal centre line. The transform is popped after the
        /// callback, so later drawing is unaffected.
        /// </summary>
        private static void Mirror(DrawingContext dc, bool x, bool y, double w, double h, Action draw)
        {
            dc.PushTransform(new MatrixTransform(
                x ? -1 : 1, 0,
                0, y ? -1 : 1,
                x ? w : 0, y ? h : 0));
            draw();
            dc.Pop();
        }
    }
}
