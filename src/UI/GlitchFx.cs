/*
 * Produces a periodic text-glitch effect on a WPF label. The constructor clones the label into
 * red, cyan and white overlay copies. Red and cyan are inserted just before the label in the host
 * panel, so they draw behind it; the white slice is appended, so it draws on top. Sync must be
 * called after the label's text or font changes so the copies stay aligned. Setting Enabled runs
 * one DispatcherTimer that alternates between idle waits and bursts of 55 ms frames, and Reset
 * restores everything between bursts.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace PrineTo.UI;

public sealed class GlitchFx
{
    private readonly TextBlock _base;
    private readonly TextBlock _red;
    private readonly TextBlock _cyan;
    private readonly TextBlock _slice;
    private readonly FrameworkElement? _emblem;
    private readonly DropShadowEffect? _emblemGlow;
    private readonly TranslateTransform _baseShift = new();
    private readonly TranslateTransform _emblemShift = new();
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Background);
    private readonly Random _rnd = new();
    /// <summary>
    /// Emblem glow radius captured when each burst starts, so frames add to it and Reset can
    /// restore it.
    /// </summary>
    private double _glowBlur;
    /// <summary>
    /// Zero means the next Tick begins a new burst rather than continuing one.
    /// </summary>
    private int _framesLeft;
    private bool _enabled;

    public GlitchFx(Panel host, TextBlock baseText, FrameworkElement? emblem, DropShadowEffect? emblemGlow)
    {
        _base = baseText;
        _base.RenderTransform = _baseShift;

        _red = Copy(Color.FromRgb(255, 30, 60));
        _cyan = Copy(Color.FromRgb(0, 229, 255));
        _slice = Copy(Colors.White);
        int baseIndex = host.Children.IndexOf(baseText);
        // Inserting cyan and then red at the same index leaves the order red, cyan, base.
        host.Children.Insert(baseIndex, _cyan);
        host.Children.Insert(baseIndex, _red);
        host.Children.Add(_slice);

        _emblem = emblem;
        if (_emblem is not null) _emblem.RenderTransform = _emblemShift;
        _emblemGlow = emblemGlow;

        _timer.Tick += (_, __) => Tick();
    }

    /// <summary>
    /// Each copy gets its own TranslateTransform because Shift casts RenderTransform to that type.
    /// </summary>
    private static TextBlock Copy(Color color) => new()
    {
        Foreground = new SolidColorBrush(color),
        Opacity = 0,
        Visibility = Visibility.Collapsed,
        IsHitTestVisible = false,
        RenderTransform = new TranslateTransform()
    };

    // Mirror the source label's geometry exactly so the layers stay aligned.
    public void Sync()
    {
        foreach (var copy in new TextBlock[] { _red, _cyan, _slice })
        {
            copy.Text = _base.Text;
            copy.FontFamily = _base.FontFamily;
            copy.FontSize = _base.FontSize;
            copy.FontWeight = _base.FontWeight;
            copy.LineHeight = _base.LineHeight;
            copy.LineStackingStrategy = _base.LineStackingStrategy;
            copy.Margin = _base.Margin;
            copy.VerticalAlignment = _base.VerticalAlignment;
            copy.HorizontalAlignment = _base.HorizontalAlignment;
        }
        _slice.Foreground = _base.Foreground;
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Ignoring repeated values keeps the timer from being restarted mid-burst.
            if (value == _enabled) return;
            _enabled = value;
            if (value) Idle();
            else { _timer.Stop(); Reset(); }
        }
    }

    // Next idle gap is short so the first burst shows soon after launch, after
    // which the timer returns to the normal 2.2–5.2 s cadence.
    public bool QuickStart { get; set; }

    // Quiet period before the next burst.
    private void Idle()
    {
        _framesLeft = 0;
        // Next's upper bound is exclusive, so the wait is 2200–5199 ms; QuickStart is used once
        // and then cleared.
        _timer.Interval = TimeSpan.FromMilliseconds(QuickStart ? 600 : _rnd.Next(2200, 5200));
        QuickStart = false;
        _timer.Start();
    }

    private void Tick()
    {
        // Handles a tick that is already queued when Enabled is turned off.
        if (!_enabled) { _timer.Stop(); Reset(); return; }

        // Starting a new burst: roll how many frames, remember the emblem glow,
        // and switch the timer to the ~18 fps burst rate.
        if (_framesLeft == 0)
        {
            // The roll gives 3–7, and the decrement comes before drawing. With a roll of 3, two
            // frames are drawn and the third tick resets, so a burst shows 2–6 frames.
            _framesLeft = _rnd.Next(3, 8);
            _timer.Interval = TimeSpan.FromMilliseconds(55);
            if (_emblemGlow is not null) _glowBlur = _emblemGlow.BlurRadius;
        }

        if (--_framesLeft <= 0)
        {
            Reset();
            // ~25% of the time the glitch chains straight into another burst.
            if (_rnd.NextDouble() < 0.25)
            {
                // Zero forces the next tick, 140–319 ms later, to roll a fresh burst.
                _framesLeft = 0;
                _timer.Interval = TimeSpan.FromMilliseconds(_rnd.Next(140, 320));
            }
            else
            {
                Idle();
            }
            return;
        }
        Frame();
    }

    // Render one glitch frame.
    public void Frame()
    {
        double w = _base.ActualWidth, h = _base.ActualHeight;
        // Skips frames before layout has measured the label, or when it is too small to band.
        if (w < 4 || h < 4) return;

        // Channel split: red drifts one way, cyan the other.
        Shift(_red, -R(1.5, 5.5), R(-1.2, 1.2), 0.85);
        Shift(_cyan, R(1.5, 5.5), R(-1.2, 1.2), 0.75);
        _red.Clip = _rnd.NextDouble() < 0.5 ? Band(w, h, out _) : null;
        _cyan.Clip = _rnd.NextDouble() < 0.5 ? Band(w, h, out _) : null;

        // Horizontal slice tear: one strip of the label slides sideways.
        if (_rnd.NextDouble() < 0.7)
        {
            var band = Band(w, h, out _);
            // An oversized rectangle minus the band hides one strip of the base. The 40 px
            // overhang keeps shifted edges from being cut off.
            _base.Clip = new CombinedGeometry(
                GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(-40, -20, w + 80, h + 40)),
                band);
            // The slice copy shows only that same strip, moved sideways 4–12 px in a random
            // direction.
            _slice.Clip = band;
            Shift(_slice, (_rnd.Next(2) == 0 ? -1 : 1) * R(4, 12), 0, 1);
        }
        else
        {
            _base.Clip = null;
            _slice.Opacity = 0;
            _slice.Visibility = Visibility.Collapsed;
        }

        _baseShift.X = R(-1.5, 1.5);

        // The emblem mark and its glow flicker along with the text.
        if (_emblem is not null) _emblemShift.X = _rnd.NextDouble() < 0.5 ? R(-2.5, 2.5) : 0;
        // The glow rises 8–18 above the captured radius, not above its current value, so it
        // doesn't accumulate across frames.
        if (_emblemGlow is not null) _emblemGlow.BlurRadius = _glowBlur + R(8, 18);
    }

    private Geometry Band(double w, double h, out Rect rect)
    {
        // The band height ranges from 4 up to 22% of the label height, with a floor of 6. For
        // example, h=40 allows 4–8.8, and h=20 allows 4–6.
        double bandH = R(4, Math.Max(6, h * 0.22));
        // Keeps the band inside the label; Math.Max keeps the range positive when the band is
        // taller than h minus 1.
        double top = R(0, Math.Max(1, h - bandH));
        rect = new Rect(-40, top, w + 80, bandH);
        return new RectangleGeometry(rect);
    }

    private static void Shift(TextBlock t, double x, double y, double opacity)
    {
        var tr = (TranslateTransform)t.RenderTransform;
        tr.X = x; tr.Y = y;
        t.Opacity = opacity;
        // Copies with zero opacity are also collapsed, so they do no rendering work.
        t.Visibility = opacity > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Uniform value in [a, b); when a &gt; b it also works, giving a value in (b, a].
    /// </summary>
    private double R(double a, double b) => a + _rnd.NextDouble() * (b - a);

    private void Reset()
    {
        foreach (var copy in new TextBlock[] { _red, _cyan, _slice })
        {
            copy.Opacity = 0;
            copy.Clip = null;
            copy.Visibility = Visibility.Collapsed;
        }
        _base.Clip = null;
        _baseShift.X = 0;
        _emblemShift.X = 0;
        // Only restores a captured radius; before any burst, _glowBlur is still zero.
        if (_emblemGlow is not null && _glowBlur > 0) _emblemGlow.BlurRadius = _glowBlur;
    }
}
