/*
 * Draws a layer of drifting, glowing particles that ignores the mouse. Configure picks one of
 * three motion styles and two colors, and takes small frozen bitmap sprites at fixed brightness
 * steps from a static cache that every instance shares, baking them on a miss. A
 * background-priority dispatcher timer runs OnFrame about 30 times a second, but only while the
 * element is loaded, visible and not suspended. OnFrame moves, retires and respawns particles,
 * then asks for a repaint. OnRender draws each particle with the nearest pre-baked sprite, so no
 * brush is built per frame.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace PrineTo.UI;

/// <summary>Тип фоновых частиц: магия (Velletor), светлячки (Elvezo), угольки (Арена).</summary>
public enum ParticleKind { Arcane, Motes, Embers }

/// <summary>
/// Плавающие частицы фона заставки.
/// Не элементы раскладки: сами себя рисуют и не перехватывают мышь.
/// </summary>
public sealed class ParticleField : FrameworkElement
{
    /// <summary>
    /// Thirty frames per second gives a timer interval of 1000/30 ≈ 33.3 ms.
    /// </summary>
    private const int Fps = 30;

    private readonly DispatcherTimer _timer;
    private readonly List<Particle> _items = new();
    private readonly Random _rnd = new();

    // Спрайты мягких светящихся точек запекаются один раз на сочетание типа и
    // цветов и переиспользуются всеми фонами.
    private const int AlphaLevels = 20;
    /// <summary>
    /// The ember palette is 12 shades by 10 alphas, or 120 sprites per array. Two arrays are baked,
    /// so an ember configuration holds 240 bitmaps on top of the two 20-sprite circle ramps.
    /// </summary>
    private const int EmberShades = 12;
    private const int EmberAlphas = 10;
    /// <summary>
    /// Keyed by kind and both colors, with null ember arrays for the other kinds. This class never
    /// removes an entry, so each distinct combination stays baked for the life of the process.
    /// </summary>
    private static readonly Dictionary<(ParticleKind, Color, Color), (ImageSource[] Main, ImageSource[] Alt,
        ImageSource[,] Ember, ImageSource[,] EmberSoft)> SpriteCache = new();
    /// <summary>
    /// Empty until Configure runs. OnRender skips circle particles whose ramp is not 20 long, so
    /// nothing circular is drawn before configuration.
    /// </summary>
    private ImageSource[] _mainLevels = Array.Empty<ImageSource>();
    private ImageSource[] _altLevels = Array.Empty<ImageSource>();
    // Арена: вытянутые угли — двумерная палитра (температура × яркость).
    private ImageSource[,]? _ember;
    private ImageSource[,]? _emberSoft;

    /// <summary>
    /// _last is the time of the previous tick and gives the frame delta. _age counts seconds since
    /// the timer last started and limits the initial scattered fill in OnFrame.
    /// </summary>
    private DateTime _last;
    private double _age;
    private bool _suspended;

    public ParticleKind Kind { get; private set; }

    /// <summary>
    /// Hit testing is off, so the layer never takes mouse input. Low-quality bitmap scaling keeps
    /// the stretched sprite draws cheap. Loaded and visibility changes re-check whether the timer
    /// should run, while Unloaded stops it directly.
    /// </summary>
    public ParticleField()
    {
        IsHitTestVisible = false;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.LowQuality);
        // Background priority lets input and layout work run before each tick.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(1000.0 / Fps)
        };
        _timer.Tick += OnFrame;
        Loaded += (_, __) => UpdateRunning();
        Unloaded += (_, __) => _timer.Stop();
        IsVisibleChanged += (_, __) => UpdateRunning();
    }

    /// <summary>Полная остановка заставки (свёрнут в трей/меню): частицы сбрасываются.</summary>
    public bool Suspended
    {
        get => _suspended;
        set
        {
            // Setting the same value again does nothing, so repeated suspend calls neither clear
            // nor restart anything.
            if (_suspended == value) return;
            _suspended = value;
            if (value)
            {
                // Clearing and repainting at once wipes the last drawn frame, and OnRender also
                // returns early while suspended. After a resume the field starts empty and
                // refills.
                _items.Clear();
                InvalidateVisual();
            }
            UpdateRunning();
        }
    }

    /// <summary>Кадры — только пока элемент виден: лаунчер в трее или в фоновом окне
    /// остановлен целиком, без Tick и перерисовок.</summary>
    private void UpdateRunning()
    {
        var run = !_suspended && IsLoaded && IsVisible;
        if (run && !_timer.IsEnabled)
        {
            // Resetting _last keeps the first delta from spanning the whole pause. Zeroing _age
            // turns the scattered initial spawn back on, so the field refills at once after a
            // restart.
            _last = DateTime.UtcNow;
            _age = 0;
            _timer.Start();
        }
        else if (!run && _timer.IsEnabled)
            _timer.Stop();
    }

    /// <summary>Проект задаёт тип частиц и их оттенки.</summary>
    public void Configure(ParticleKind kind, Color main, Color alt)
    {
        // Kind changes first, so the next frame already moves and draws the surviving particles
        // with the new kind's rules. Only their remaining lifetime is capped, at most 0.8 s.
        Kind = kind;
        var cacheKey = (kind, main, alt);
        // A cache hit reuses sprites baked earlier by any field with the same kind and colors, so
        // switching back to a project costs no rendering.
        if (!SpriteCache.TryGetValue(cacheKey, out var baked))
        {
            var core = 0.35; // мягкое ядро светящейся точки (светлячки/искры)
            var mainSprites = BakeCircleRamp(main, core);
            var altSprites = BakeCircleRamp(alt, core);
            ImageSource[,]? arenaEmber = null;
            ImageSource[,]? arenaEmberSoft = null;
            if (kind == ParticleKind.Embers)
            {
                // Арена: 12 температур (почти белый накал → основной цвет →
                // акцент → глубокие угли) × 10 яркостей.
                var hot = Color.FromRgb(0xFF, 0xF4, 0xD0);
                var coal = Color.FromRgb(0x7A, 0x12, 0x08);
                arenaEmber = new ImageSource[EmberShades, EmberAlphas];
                arenaEmberSoft = new ImageSource[EmberShades, EmberAlphas];
                for (int c = 0; c < EmberShades; c++)
                {
                    // k runs from 0 to 1 across the 12 shades and falls into three bands, each
                    // rescaled to a 0–1 weight for TerraTheme.Mix. For c = 3, k ≈ 0.273 is in the
                    // first band, with weight 0.91 toward main. For c = 4, k ≈ 0.364 gives (0.364
                    // − 0.30)/0.35 ≈ 0.18 toward alt. For c = 11, k = 1 gives weight 1 toward
                    // coal.
                    double k = c / (double)(EmberShades - 1);
                    Color shade = k < 0.30 ? TerraTheme.Mix(hot, main, k / 0.30)
                        : k < 0.65 ? TerraTheme.Mix(main, alt, (k - 0.30) / 0.35)
                        : TerraTheme.Mix(alt, coal, (k - 0.65) / 0.35);
                    for (int l = 0; l < EmberAlphas; l++)
                    {
                        // Alpha steps are (l+1)/10, from 0.1 to 1.0 and never zero. The soft
                        // variant puts its middle stop at 0.08 of the radius instead of 0.30, so
                        // brightness falls off close to the center; big embers use it.
                        double alpha = (l + 1) / (double)EmberAlphas;
                        arenaEmber[c, l] = BakeEmberSprite(shade, 0.30, alpha);
                        arenaEmberSoft[c, l] = BakeEmberSprite(shade, 0.08, alpha);
                    }
                }
            }
            baked = (mainSprites, altSprites, arenaEmber, arenaEmberSoft);
            SpriteCache[cacheKey] = baked;
        }
        _mainLevels = baked.Main;
        _altLevels = baked.Alt;
        _ember = baked.Ember;
        _emberSoft = baked.EmberSoft;
        // Прежние частицы не исчезают разом, а плавно доживают.
        foreach (var p in _items)
            p.MaxLife = Math.Min(p.MaxLife, p.Life + 0.8);
    }

    /// <summary>
    /// Uses three radial stops: full alpha at the center, 150/255 of it at the core radius, and
    /// transparent at the rim. With alpha 1 and core 0.35 the stop alphas are 255, 150 and 0; with
    /// alpha 0.5 they are 128, 75 and 0.
    /// </summary>
    private static Brush Glow(Color c, double core, double alpha)
    {
        var brush = new RadialGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color.FromArgb((byte)Math.Round(255 * alpha), c.R, c.G, c.B), 0),
            new GradientStop(Color.FromArgb((byte)Math.Round(150 * alpha), c.R, c.G, c.B), core),
            new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1)
        });
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// 20 уровней яркости мягкой точки.
    /// </summary>
    private static ImageSource[] BakeCircleRamp(Color c, double core)
    {
        // Entry i holds alpha (i+1)/20, so index 0 is 0.05 and index 19 is fully opaque.
        var sprites = new ImageSource[AlphaLevels];
        for (int i = 0; i < AlphaLevels; i++)
            sprites[i] = BakeCircleSprite(c, core, (i + 1) / (double)AlphaLevels);
        return sprites;
    }

    /// <summary>
    /// Renders into a 40×40 bitmap at 96 dpi, so one pixel is one device-independent unit, and
    /// OnRender scales it to each particle's size. Freezing makes it immutable so every field
    /// reusing the cache can share it.
    /// </summary>
    private static ImageSource BakeCircleSprite(Color c, double core, double alpha)
    {
        const int d = 40;
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
            dc.DrawEllipse(Glow(c, core, alpha), null, new Point(d / 2.0, d / 2.0), d / 2.0, d / 2.0);
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(d, d, 96, 96,
            PixelFormats.Pbgra32);
        bmp.Render(dv);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Уголёк-спрайт: вытянутое размытое пятно 3:1, длинная ось горизонтальна.</summary>
    private static ImageSource BakeEmberSprite(Color c, double core, double alpha)
    {
        // 48×16 is the 3:1 ratio that OnRender's target rectangle also uses, so embers scale
        // evenly.
        const int w = 48, h = 16;
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
            dc.DrawEllipse(Glow(c, core, alpha), null, new Point(w / 2.0, h / 2.0), w / 2.0, h / 2.0);
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96,
            PixelFormats.Pbgra32);
        bmp.Render(dv);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// The population OnFrame tops up to each frame; Arcane, and any other value, uses 56.
    /// </summary>
    private int Target => Kind switch
    {
        ParticleKind.Motes => 46,
        ParticleKind.Embers => 70,
        _ => 56
    };

    private void OnFrame(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        // The delta is clamped between 1 ms and 100 ms. After a 2 s stall dt is 0.1, so particles
        // advance a tenth of a second instead of jumping across the screen.
        var dt = Math.Max(0.001, Math.Min(0.1, (now - _last).TotalSeconds));
        _last = now;
        _age += dt;

        double w = ActualWidth, h = ActualHeight;
        // Until layout gives a usable size, nothing moves or spawns. _age still grows, though, so
        // a long wait can use up the 1.5 s initial fill window.
        if (w < 10 || h < 10) return;

        // Walking backwards keeps RemoveAt from shifting items not yet visited. A particle goes
        // when its life ends, or when it is more than 40 units past the top or either side. The
        // bottom is not checked because every kind spawns with upward velocity.
        for (int i = _items.Count - 1; i >= 0; i--)
        {
            var p = _items[i];
            p.Life += dt;
            p.Phase += dt * p.Twinkle;
            if (Kind == ParticleKind.Embers)
                p.Vx += Math.Sin(p.Phase * 0.7) * 6 * dt; // завихрения уголька
            p.X += p.Vx * dt;
            p.Y += p.Vy * dt;
            if (p.Life >= p.MaxLife || p.Y < -40 || p.X < -40 || p.X > w + 40)
                _items.RemoveAt(i);
        }
        // Refills to Target every frame. In the first 1.5 s, new particles are scattered over the
        // whole height while the list is below half of Target (35 for embers), so the screen fills
        // at once instead of streaming up from below.
        while (_items.Count < Target)
            _items.Add(Spawn(w, h, _items.Count < Target / 2 && _age < 1.5));
        InvalidateVisual();
    }

    private Particle Spawn(double w, double h, bool anywhere)
    {
        double R() => _rnd.NextDouble();
        // A random start phase keeps particles from twinkling in step, and about 35% of them use
        // the alternate color.
        var p = new Particle { Phase = R() * Math.PI * 2, Alt = R() < 0.35 };
        switch (Kind)
        {
            case ParticleKind.Motes: // светлячки: дрейф вверх, неспешный свет
                p.X = w * R();
                // Outside the initial fill, motes start between 40% and 105% of the height.
                p.Y = anywhere ? h * R() : h * (0.4 + R() * 0.65);
                p.Vx = 4 + R() * 10;
                p.Vy = -(6 + R() * 14);
                p.Size = 2.5 + R() * 4.5;
                p.MaxLife = 8 + R() * 8;
                p.Twinkle = 0.8 + R() * 1.4;
                break;
            case ParticleKind.Embers: // угли арены: быстрый подъём снизу, изредка крупные
                p.Big = R() < 0.1;
                // Embers start in the right three quarters of the width and, outside the initial
                // fill, 10 units below the bottom edge. The 10% big ones rise 1.5 times faster and
                // measure 5–9 units instead of 1.4–3.6.
                p.X = w * (0.25 + R() * 0.75);
                p.Y = anywhere ? h * R() : h + 10;
                p.Vx = -8 + R() * 16;
                p.Vy = -(40 + R() * 70) * (p.Big ? 1.5 : 1);
                p.Size = p.Big ? 5 + R() * 4 : 1.4 + R() * 2.2;
                p.MaxLife = 4 + R() * 5;
                p.Twinkle = 6 + R() * 8;
                break;
            default: // Velletor: магические блёстки
                // Sparkles start from 15% of the width onward and, normally, between half the
                // height and 5% below the bottom.
                p.X = w * (0.15 + R() * 0.85);
                p.Y = anywhere ? h * R() : h * (0.5 + R() * 0.55);
                p.Vx = -4 + R() * 8;
                p.Vy = -(10 + R() * 22);
                p.Size = 1.4 + R() * 2.8;
                p.MaxLife = 6 + R() * 6;
                p.Twinkle = 2 + R() * 4;
                break;
        }
        return p;
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_suspended) return;
        // Ember drawing needs both arrays; without them, even ember particles take the circle
        // path.
        var ember = Kind == ParticleKind.Embers && _ember != null && _emberSoft != null;
        foreach (var p in _items)
        {
            // Fades in over the first 0.8 s and out over the last 1.2 s. Life 0.4 of MaxLife 10
            // gives min(1, 0.5) × min(1, 9.6/1.2) = 0.5.
            var fade = Math.Min(1, p.Life / 0.8) * Math.Min(1, (p.MaxLife - p.Life) / 1.2);
            // Motes swing between 0.5 and 1.0 and are then scaled by 0.55. The other kinds swing
            // from 0.1 to 1.0 and are scaled by 0.85. Anything below 0.02 is skipped.
            var tw = Kind == ParticleKind.Motes
                ? 0.75 + 0.25 * Math.Sin(p.Phase)
                : 0.55 + 0.45 * Math.Sin(p.Phase);
            var alpha = Math.Max(0, fade * tw) * (Kind == ParticleKind.Motes ? 0.55 : 0.85);
            if (alpha < 0.02) continue;
            if (ember)
            {
                // Жизнь уголька = 12 температур (почти белый накал → базовый цвет →
                // акцент → глубокие угли).
                int ci = (int)Math.Min(EmberShades - 1, Math.Max(0, p.Life / p.MaxLife * EmberShades));
                var bright = p.Big ? alpha * 0.45 : alpha; // крупные тусклее базовых
                // Квантуем яркость до 10 уровней: на каждом уровне своё спрайт-ядро.
                int qi = (int)Math.Min(EmberAlphas - 1, Math.Max(0, bright * EmberAlphas));
                // Спрайт вытянут вдоль направления полёта.
                double rx = p.Size * 1.7, ry = rx * 1.5, dy = rx * 0.5;
                // rx is Size × 1.7 and the rectangle is 3·rx by rx, so Size 2 draws at 10.2 × 3.4.
                // The angle follows velocity in degrees: a straight rise with Vx 0 and Vy below
                // zero gives −90°, turning the long axis vertical around the particle's center.
                double ang = Math.Atan2(p.Vy, p.Vx) * 180 / Math.PI;
                dc.PushTransform(new RotateTransform(ang, p.X, p.Y));
                dc.DrawImage(p.Big ? _emberSoft![ci, qi] : _ember![ci, qi],
                    new Rect(p.X - ry, p.Y - dy, ry * 2, dy * 2));
                dc.Pop();
            }
            else
            {
                var levels = p.Alt ? _altLevels : _mainLevels;
                if (levels.Length != AlphaLevels) continue;
                // Яркость квантуется в 20 готовых спрайт-ядер.
                int bi = (int)Math.Min(AlphaLevels - 1,
                    Math.Max(0, alpha * AlphaLevels));
                // Index bi points to alpha (bi+1)/20, so alpha 0.43 gives 8.6, then bi 8, then the
                // sprite baked at 0.45. The square is 5.2 × Size wide for motes and 4.4 × Size
                // otherwise.
                double r = p.Size * (Kind == ParticleKind.Motes ? 2.6 : 2.2);
                dc.DrawImage(levels[bi], new Rect(p.X - r, p.Y - r, r * 2, r * 2));
            }
        }
    }

    /// <summary>
    /// Holds mutable state for one particle. Position is in units and velocity in units per second.
    /// Life and MaxLife are in seconds. Phase is the twinkle angle, advanced by Twinkle radians per
    /// second. Alt selects the second color and Big marks large embers.
    /// </summary>
    private sealed class Particle
    {
        public double X, Y, Vx, Vy, Size, Life, MaxLife, Phase, Twinkle;
        public bool Alt, Big;
    }
}
