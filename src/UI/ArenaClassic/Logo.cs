/*
 * Draws a three-layer title, with blue and red copies offset behind a glowing white one, and
 * animates it from Tick, which the owner calls each frame with the seconds since show and a shared
 * Random. When RevealStart is set to a time, Tick first plays a stepped wipe-in, then clears
 * RevealStart. After that, Tick starts a 0.32-second glitch burst whenever t passes Next, and at
 * the end of each burst schedules the next one 4 to 9 seconds later. GlitchNow moves Next to the
 * given time, so a burst starts on the next Tick.
 */
namespace PrineTo.UI.ArenaClassic {
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
class Logo : Grid {
    readonly TextBlock white;
    readonly Grid whiteHost;
    readonly TextBlock blue, red;
    readonly double width;
    int lastGlitchStep = -1;
    /// <summary>
    /// tb and tr start at the resting offsets that Tick restores after each burst.
    /// </summary>
    readonly TranslateTransform tw = new TranslateTransform(), tb = new TranslateTransform(-3, 1), tr = new TranslateTransform(3, -1);
    static readonly double[] GlitchTop = { 0, 0.4, 0.7, 0.1 }, GlitchHeight = { 0.4, 0.4, 0.3, 0.35 };
    public double Next = 2.6;
    public double Until = -1;
    public double RevealStart = -1;
    public double RevealDur = 0.7;
    public Logo(double size, double width, TextAlignment align, uint glowColor) {
        this.width = width; Width = width; IsHitTestVisible = false;
        blue = Make(size, align, 0xD92F86FF, tb);
        red = Make(size, align, 0xE6F0103C, tr);
        white = Make(size, align, 0xFFFFFFFF, null);
        white.Effect = K.Glow(glowColor, 18, 0.6);
        whiteHost = K.WrapCache(white);
        whiteHost.RenderTransform = tw;
        Children.Add(blue); Children.Add(red); Children.Add(whiteHost);
    }

    TextBlock Make(double size, TextAlignment align, uint c, TranslateTransform t) {
        var text = K.Txt("ARENA COPIUM", K.Logo, size, c);
        text.TextAlignment = align;
        text.Width = width;
        if (t != null) text.RenderTransform = t;
        return text;
    }

    public void Tick(double t, Random r) {
        if (RevealStart >= 0) {
            double p = K.P(t, RevealStart, RevealDur);
            if (t < RevealStart) { Opacity = 0; return; }
            if (p < 1) {
                Opacity = 1;
                // The clip widens in 7 discrete steps rather than smoothly: p = 0.5 gives
                // floor(3.5) + 1 = 4, so 4/7 of the width is shown.
                double shown = Math.Min(1, (Math.Floor(p * 7) + 1) / 7);
                Clip = new RectangleGeometry(new Rect(-20, -20, (width + 40) * shown, 200));
                tw.X = (r.NextDouble() * 2 - 1) * 8 * (1 - p);
                return;
            }
            Opacity = 1; Clip = null; tw.X = 0; RevealStart = -1;
            return;
        }
        // A negative Until means no burst is running.
        if (t >= Next && Until < 0) Until = t + 0.32;
        if (Until < 0) return;
        if (t < Until) {
            // step counts the 0.08-second slices left in the burst, falling from 4 to 0; the
            // modulo wraps step 4 onto band 0, and the clip is rebuilt only when step changes, not
            // on every frame.
            int step = (int)((Until - t) / 0.08);
            if (step != lastGlitchStep) {
                lastGlitchStep = step;
                double top = GlitchTop[step % 4], band = GlitchHeight[step % 4];
                // The band fractions are scaled by 70 px and widened by 30 px on each side, so the
                // strip covers the full text width.
                white.Clip = new RectangleGeometry(new Rect(-30, top * 70, width + 60, band * 70 + 4));
            }
            tw.X = (r.NextDouble() * 2 - 1) * 9;
            tb.X = -3 + (r.NextDouble() * 2 - 1) * 12;
            tb.Y = 1 + (r.NextDouble() * 2 - 1) * 2;
            tr.X = 3 + (r.NextDouble() * 2 - 1) * 12;
            tr.Y = -1 + (r.NextDouble() * 2 - 1) * 2;
            return;
        }
        lastGlitchStep = -1;
        white.Clip = null;
        tw.X = 0; tb.X = -3; tb.Y = 1; tr.X = 3; tr.Y = -1;
        Until = -1;
        Next = t + 4 + r.NextDouble() * 5;
    }

    public void GlitchNow(double t) { Next = t; }
}
}
