/*
 * Progress bar with a scrolling plasma gradient, moving diagonal stripes, a soft halo (left out
 * when K.Lite is set) and a glowing head at the fill edge. Setting Value clamps it to 0..1 and
 * resizes every layer; Tick, called each frame with a time in seconds, scrolls the brush
 * transforms and pulses the head. The head shows only while Busy is set and the value lies
 * strictly between 0.002 and 0.999. Busy is read only inside the Value setter, so a change to Busy
 * shows up on the next Value assignment.
 */
namespace PrineTo.UI.ArenaClassic {
using System;
using System.Net;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using PrineTo.Core;
using static PrineTo.Core.Loc;
class PlasmaBar : Canvas {
    readonly Rectangle halo, fill, stripes;
    readonly Ellipse head;
    readonly double w, h;
    double v;
    public bool Busy;
    public double Value {
        get { return v; }
        set {
            v = Math.Max(0, Math.Min(1, value));
            // The fill spans the inner width w - 2 inside the 1-px border; with w = 302 and v =
            // 0.5, fw is 150.
            double fw = Math.Max(0, (w - 2) * v);
            fill.Width = fw; stripes.Width = fw;
            if (halo != null) {
                // The halo is 12 px wider than the fill and starts at -5, so it overhangs both
                // ends; below half a pixel of fill it is hidden.
                halo.Width = fw > 0.5 ? fw + 12 : 0;
                halo.Visibility = fw > 0.5 ? Visibility.Visible : Visibility.Collapsed;
            }
            // The 30-px head is centred on the fill's right edge, at 1 + fw.
            K.At(head, 1 + fw - 15, h / 2 - 15);
            head.Visibility = !Busy || !(v > 0.002) || !(v < 0.999) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
    readonly TranslateTransform plasma = new TranslateTransform(), stripe = new TranslateTransform();
    public PlasmaBar(double w, double h) {
        this.w = w; this.h = h; Width = w; Height = h;
        Children.Add(new Rectangle { Width = w, Height = h, Fill = K.B(0xD9060306), Stroke = K.B(0x4DF0103C), StrokeThickness = 1 });
        // Reflect spread over a 0.55 * w period mirrors the gradient, so scrolling it shows no
        // hard seam.
        var plasmaBrush = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(w * 0.55, 0), SpreadMethod = GradientSpreadMethod.Reflect, Transform = plasma };
        plasmaBrush.GradientStops.Add(new GradientStop(K.C(0xFF8A0A24), 0));
        plasmaBrush.GradientStops.Add(new GradientStop(K.C(0xFFF0103C), 0.45));
        plasmaBrush.GradientStops.Add(new GradientStop(K.C(0xFFFF5A7A), 0.62));
        plasmaBrush.GradientStops.Add(new GradientStop(K.C(0xFF2F86FF), 1));
        if (!K.Lite) {
            // The halo gradient runs top to bottom, clear at both edges and strongest in the
            // middle.
            halo = new Rectangle { Height=h+24,RadiusX=10,RadiusY=10,IsHitTestVisible=false, Fill=K.LG(new System.Windows.Point(0,0),new System.Windows.Point(0,1),0.0,0x00F0103Cu,0.35,0x45F0003Cu,0.5,0x74F0003Cu,0.65,0x45F0003Cu,1.0,0x00F0103Cu)};
            halo = K.At(halo,-5,-12); Children.Add(halo);
        }
        fill = K.At(new Rectangle { Height=h-2, Fill = plasmaBrush }, 1, 1);
        // The short (9, -4) vector with Repeat spread draws slanted bands, each 45% white and the
        // rest clear.
        var stripeBrush = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(9, -4), SpreadMethod = GradientSpreadMethod.Repeat, Transform = stripe };
        stripeBrush.GradientStops.Add(new GradientStop(K.C(0x2EFFFFFF), 0));
        stripeBrush.GradientStops.Add(new GradientStop(K.C(0x2EFFFFFF), 0.45));
        stripeBrush.GradientStops.Add(new GradientStop(Colors.Transparent, 0.46));
        stripeBrush.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        stripes = K.At(new Rectangle { Height=h-2, Fill = stripeBrush }, 1, 1);
        head = new Ellipse { Width = 30, Height = 30, Fill = K.RG(new System.Windows.Point(.5, .5), .5, .5, 0.0, 0xFFFFFFFFu, 0.18, 0xFFFFB3C2u, 0.4, 0x8CF0103Cu, 1.0, 0x00F0103Cu), IsHitTestVisible = false };
        Children.Add(fill); Children.Add(stripes); Children.Add(head);
        // Value is set only after fill, stripes and head exist, because its setter writes to all
        // of them.
        Value = 0;
    }

    public void Tick(double t) {
        // Animation is skipped while the bar is empty.
        if (v <= 0.001) return;
        // The plasma drifts left at half the bar width per second and wraps every 1.1 * w.
        plasma.X = -(t * w * 0.5) % (w * 1.1);
        // The stripes drift right at 25 px per second, wrapping every 18 px.
        stripe.X = (t * 25) % 18;
        // The head pulses between 0.5 and 1.0 opacity.
        if (head.Visibility == Visibility.Visible) head.Opacity = 0.75 + 0.25 * Math.Sin(t * 9);
    }
}
}
