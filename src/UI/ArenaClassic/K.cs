/*
 * Shared styling toolkit for the arena screen: palette constants packed as ARGB uints, converters
 * to frozen brushes, pack-URI asset lookup, layout and geometry helpers, and easing math for a
 * time-based reveal. Init must run before Logo, Head, the background images or the sprite ramps
 * are read, because until then they are null. Init also sets Lite from the render tier, and
 * PlasmaBar reads Lite to decide whether to build its halo layer. LadderMode and LadderRow at the
 * end are plain data holders with no behavior.
 */
namespace PrineTo.UI.ArenaClassic {
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using PrineTo.Core;
using static PrineTo.Core.Loc;
static class K {
    /// <summary>
    /// Logo and Head stay null until Init assigns them, so text built with them before Init gets no
    /// font.
    /// </summary>
    public static FontFamily Ui = new FontFamily("Segoe UI"), Logo, Head, Mono = new FontFamily("Consolas");
    /// <summary>Переведённые подписи тем.</summary>
    public static class Loc {
        public static string Brand => T(PrineTo.Services.ProjectRegistry.Arena.Name);
        public static string CapConsole => T("КОНСОЛЬ");
        public static string CapNews => T("НОВОСТИ");
    }
    /// <summary>
    /// Each constant is 0xAARRGGBB: for Blood, FF is alpha, F0 red, 10 green and 3C blue.
    /// </summary>
    public const uint Void = 0xFF07060B, Blood = 0xFFF0103C, BloodHi = 0xFFFF3355, Clot = 0xFF8A0A24, El = 0xFF2F86FF, Deep = 0xFF0C3A8C,
        Text = 0xFFF3F1F7, Ash = 0xFF9C96A8, Shade = 0xFF5B5566, Ok = 0xFF37E08A, Sky = 0xFF8FBAFF;
    /// <summary>
    /// Each shift moves one byte into the low 8 bits and the byte cast drops the rest: for
    /// 0xFFF0103C, &gt;&gt;24 gives FF, &gt;&gt;16 gives F0, &gt;&gt;8 gives 10 and the plain cast
    /// gives 3C.
    /// </summary>
    public static Color C(uint argb) { return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb); }
    /// <summary>
    /// Every call makes a new brush; freezing makes it read-only, so it can be shared between
    /// elements without change tracking.
    /// </summary>
    public static SolidColorBrush B(uint argb) { var b = new SolidColorBrush(C(argb)); b.Freeze(); return b; }
    public static Uri Asset(string name) { return new Uri("pack://application:,,,/Resources/Terra/ArenaClassic/" + name); }
    public static Stream Res(string name) { return Application.GetResourceStream(Asset(name)).Stream; }
    public static bool Lite;             // low render tier: no bloom layer
    /// <summary>
    /// Level i gets alpha scale (i + 1) / 20, so index 0 is 0.05 and index 19 is 1.00.
    /// </summary>
    public const int SpriteLevels = 20;  // 0.05 .. 1.00 ramp steps
    public static ImageSource Ember, Spark;
    public static ImageSource[] EmberLevels, SparkLevels;
    /// <summary>
    /// Builds SpriteLevels copies of one glow in which only the core and mid alphas are scaled and
    /// the edge colour is kept; for a core alpha of 255, level 0 gets round(255 * 0.05) =
    /// round(12.75) = 13.
    /// </summary>
    static ImageSource[] SpriteRamp(Color core, Color mid, Color edge) {
        var levels = new ImageSource[SpriteLevels];
        for (int i = 0; i < SpriteLevels; i++) { double k = (i + 1) / (double)SpriteLevels; levels[i] = Sprite(Color.FromArgb((byte)Math.Round(core.A * k), core.R, core.G, core.B), Color.FromArgb((byte)Math.Round(mid.A * k), mid.R, mid.G, mid.B), edge); }
        return levels; }
    /// <summary>
    /// Renders a radial gradient into a 64x64 bitmap at 96 dpi; the circle at (32, 32) with radius
    /// 32 fills the bitmap, with core at the centre, mid at a quarter of the radius and edge at the
    /// rim.
    /// </summary>
    static ImageSource Sprite(Color core, Color mid, Color edge) {
        const int res = 64; var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen()) { var g = new RadialGradientBrush(); g.GradientStops.Add(new GradientStop(core, 0)); g.GradientStops.Add(new GradientStop(mid, 0.25)); g.GradientStops.Add(new GradientStop(edge, 1)); dc.DrawEllipse(g, null, new System.Windows.Point(32, 32), 32, 32); }
        var bmp = new RenderTargetBitmap(res, res, 96, 96, PixelFormats.Pbgra32); bmp.Render(dv); bmp.Freeze(); return bmp; }
    public static ImageSource Bg, BgBlur, BgDark, BgDuo, Fog, Emblem, EmblemHolo;
    public static void Init() {
        // Bg doubles as the guard, so repeated calls return at once and the fonts, images and
        // ramps are built only once.
        if (Bg != null) return;
        // RenderCapability.Tier keeps the tier in its high word, so shifting by 16 yields 0, 1 or
        // 2; anything below 2 sets Lite.
        Lite = (RenderCapability.Tier >> 16) < 2;
        // if a brand font isn't available we stay on the stock fallback
        Logo = TerraTheme.BrandFont("Rubik Glitch") ?? new FontFamily("Impact");
        Head = TerraTheme.BrandFont("Russo One") ?? new FontFamily("Segoe UI Semibold");
        Bg = ImageCache.Get(Asset("bg.jpg").AbsoluteUri, 0);
        BgBlur = ImageCache.Get(Asset("bg_blur.jpg").AbsoluteUri, 0);
        BgDark = ImageCache.Get(Asset("bg_dark.jpg").AbsoluteUri, 0);
        BgDuo = ImageCache.Get(Asset("bg_duo.jpg").AbsoluteUri, 0);
        Fog = ImageCache.Get(Asset("fog.png").AbsoluteUri, 0);
        Emblem = ImageCache.Get(Asset("emblem.png").AbsoluteUri, 0);
        EmblemHolo = ImageCache.Get(Asset("emblem_holo.png").AbsoluteUri, 0);
        EmberLevels = SpriteRamp(Color.FromRgb(0xFF, 0xF0, 0xDC), Color.FromArgb(0xDC, 0xFF, 0x5A, 0x28), Color.FromArgb(0, 0xF0, 0x10, 0x3C));
        SparkLevels = SpriteRamp(Color.FromRgb(0xDC, 0xEB, 0xFF), Color.FromArgb(0xCD, 0x50, 0x96, 0xFF), Color.FromArgb(0, 0x2F, 0x86, 0xFF));
        // The full-opacity sprites are the last entry of each ramp.
        Ember = EmberLevels[SpriteLevels - 1]; Spark = SparkLevels[SpriteLevels - 1];
    }
    // spaces turn into 3 spaces, letters get a thin gap between them
    public static string Sp(string s, int n) {
        var sb = new StringBuilder();
        // n picks the gap: 2 or more gives a thin space (U+2009), less gives a hair space
        // (U+200A); no gap goes next to a space or after the last character, so "AB C" with n = 2
        // becomes "A", thin space, "B", three spaces, "C".
        string gap = n >= 2 ? "\u2009" : "\u200A";
        for (int i = 0; i < s.Length; i++) { sb.Append(s[i] == ' ' ? "   " : s[i].ToString()); if (i < s.Length - 1 && s[i] != ' ' && s[i + 1] != ' ') sb.Append(gap); }
        return sb.ToString(); }
    /// <summary>
    /// Hit testing is off, so labels never take mouse input from what lies beneath them.
    /// </summary>
    public static TextBlock Txt(string s, FontFamily f, double size, uint color) { return new TextBlock { Text = s, FontFamily = f, FontSize = size, Foreground = B(color), IsHitTestVisible = false }; }
    /// <summary>
    /// Canvas.Left and Canvas.Top only take effect when the parent is a Canvas; returning e lets
    /// calls be nested.
    /// </summary>
    public static T At<T>(T e, double x, double y) where T : UIElement { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); return e; }
    public static Geometry Cham(double w, double h, double c) { return Cham(0, 0, w, h, c); }
    /// <summary>
    /// Traces a rectangle clockwise from (x + c, y) with the top-left and bottom-right corners cut
    /// diagonally by c; Cham(100, 32, 8) gives (8,0), (100,0), (100,24), (92,32), (0,32), (0,8),
    /// then closes back to the start.
    /// </summary>
    public static Geometry Cham(double x, double y, double w, double h, double c) {
        var g = new StreamGeometry(); using (var cx = g.Open()) {
            cx.BeginFigure(new System.Windows.Point(x + c, y), true, true);
            cx.PolyLineTo(new[] { new System.Windows.Point(x + w, y), new System.Windows.Point(x + w, y + h - c), new System.Windows.Point(x + w - c, y + h),
                new System.Windows.Point(x, y + h), new System.Windows.Point(x, y + c) }, true, false); } g.Freeze(); return g; }
    public static T Cache<T>(T e) where T : UIElement { e.CacheMode = new BitmapCache { EnableClearType = false }; return e; }
    /// <summary>
    /// The cache goes on a new wrapper Grid, so an Effect already set on e is rendered into the
    /// cached bitmap; the wrapper copies e's hit-test flag so it does not catch clicks that e would
    /// ignore.
    /// </summary>
    public static Grid WrapCache(UIElement e) { return new Grid { CacheMode = new BitmapCache { EnableClearType = false }, IsHitTestVisible = e.IsHitTestVisible, Children = { e } }; }
    public static DropShadowEffect Glow(uint color, double radius, double opacity = 1) { return new DropShadowEffect { Color = C(color), BlurRadius = radius, ShadowDepth = 0, Opacity = opacity }; }
    public static LinearGradientBrush LG(System.Windows.Point a, System.Windows.Point b, params object[] stops) {
        var g = new LinearGradientBrush { StartPoint = a, EndPoint = b };
        // Stops are flat pairs of offset then colour, and the casts unbox, so offsets must be
        // double literals (0.0, not 0) and colours uint (0x...u), or an InvalidCastException is
        // thrown; an odd count reads past the array end.
        for (int i = 0; i < stops.Length; i += 2) g.GradientStops.Add(new GradientStop(C((uint)stops[i + 1]), (double)stops[i]));
        g.Freeze(); return g; }
    public static RadialGradientBrush RG(System.Windows.Point center, double rx, double ry, params object[] stops) {
        // GradientOrigin equals Center, so the gradient spreads evenly outward with no off-centre
        // highlight.
        var g = new RadialGradientBrush { Center = center, GradientOrigin = center, RadiusX = rx, RadiusY = ry };
        for (int i = 0; i < stops.Length; i += 2) g.GradientStops.Add(new GradientStop(C((uint)stops[i + 1]), (double)stops[i]));
        g.Freeze(); return g; }
    public static Rectangle Rect(double w, double h, Brush fill) { return new Rectangle { Width = w, Height = h, Fill = fill, IsHitTestVisible = false }; }
    // static scanlines
    public static Brush Scan(uint dark) {
        // Absolute mapping with a 3-px repeat paints the first third dark and the rest clear,
        // giving one dark line every 3 px whatever the size of the surface.
        var b = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(0, 3), SpreadMethod = GradientSpreadMethod.Repeat,
            GradientStops = { new GradientStop(C(dark), 0), new GradientStop(C(dark), 0.33), new GradientStop(Colors.Transparent, 0.34), new GradientStop(Colors.Transparent, 1) } };
        b.Freeze(); return b; }

    // ---- reveal timeline ------------------------------------------------
    // t = seconds since show; each phase is (t - start) / dur, clamped.
    public static double Cl(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
    /// <summary>
    /// With start 0.5 and dur 0.7, t = 0.85 gives (0.35 / 0.7) = 0.5; any t before start gives 0
    /// and any t past the end gives 1.
    /// </summary>
    public static double P(double t, double start, double dur) { return Cl((t - start) / dur); }
    /// <summary>
    /// Cubic ease-out: 0 maps to 0 and 1 to 1, and x = 0.5 already gives 0.875.
    /// </summary>
    public static double EOut(double x) { return 1 - Math.Pow(1 - x, 3); }
    /// <summary>
    /// At x = 0 this is 1 - 3.4 + 2.4 = 0 and at x = 1 it is 1; in between it rises above 1, for
    /// example x = 0.8 gives about 1.069, before settling.
    /// </summary>
    public static double EBack(double x) { return 1 + 3.4 * Math.Pow(x - 1, 3) + 2.4 * Math.Pow(x - 1, 2); }  // overshoot ease
    /// <summary>
    /// k is not clamped, so values outside 0..1 extrapolate past a or b.
    /// </summary>
    public static double Lerp(double a, double b, double k) { return a + (b - a) * k; }
}
// a ladder mode and its rows
class LadderMode { public string Key { get; set; } public string Name { get; set; } public readonly List<LadderRow> Rows = new List<LadderRow>(); }
class LadderRow { public string Name { get; set; } public string Race { get; set; } public int Cls { get; set; } public int Rt { get; set; } public int W { get; set; } public int G { get; set; } public bool Bot { get; set; } }
}
