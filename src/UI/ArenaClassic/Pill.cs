/*
 * Status badge: a glowing coloured dot and a bold monospace label, optionally set on a chamfered
 * panel. Set changes the text and picks the colour from state (0 grey, 1 green, any other value
 * red), then resizes the badge to fit. Tick runs a ping ring that grows out of the dot and fades,
 * repeating every 2 seconds.
 */
namespace PrineTo.UI.ArenaClassic {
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
class Pill : Canvas {
    readonly bool framed;
    public double TextWidth {
        // Padding is 48 px when framed, which includes the 14-px inset before the dot, and 22 px
        // otherwise.
        get { tb.Measure(new Size(1000, 100)); return tb.DesiredSize.Width + (framed ? 48 : 22); }
    }
    readonly Path face;
    readonly Ellipse dot, ping;
    readonly TextBlock tb;
    /// <summary>
    /// The scale centre (4.5, 4.5) is the middle of the 9-px ring, so it grows around the dot.
    /// </summary>
    readonly ScaleTransform ps = new ScaleTransform(1, 1, 4.5, 4.5);
    public Pill(bool framed, double fs) {
        this.framed = framed; Height = 32;
        face = new Path { Fill = K.B(0xB80A060C), Stroke = K.B(0x59F0103C), StrokeThickness = 1 };
        if (framed) Children.Add(face);
        double x = framed ? 14 : 0;
        // the ping ring rides its own ScaleTransform, set by Tick
        ping = K.At(K.Cache(new Ellipse { Width = 9, Height = 9, StrokeThickness = 2, RenderTransform = ps }), x, 11.5);
        dot = new Ellipse { Width = 9, Height = 9 };
        tb = K.At(new TextBlock { FontFamily = K.Mono, FontWeight = FontWeights.Bold, FontSize = fs, Foreground = Brushes.White }, x + 20, 8);
        AutomationProperties.SetAutomationId(tb,"ArenaOnlineStatus");
        Children.Add(ping); Children.Add(K.At(K.WrapCache(dot), x, 11.5)); Children.Add(tb);
        Set("…",0);
    }

    public void Set(string text, int state) {
        tb.Text = text;
        uint c = state == 0 ? K.Ash : state == 1 ? K.Ok : K.BloodHi;
        dot.Fill = K.B(c); dot.Effect = K.Glow(c, 10, 0.9);
        ping.Stroke = K.B(c);
        // Width is set before the frame geometry is built, so the chamfered panel always matches
        // the measured text.
        Width = TextWidth;
        face.Data = K.Cham(Width, 32, 8);
    }

    public void Tick(double t) {
        // k is the phase within each 2-second cycle; at t = 1, k = 0.5, so opacity is 0.45 and
        // scale is 2.2.
        double k = (t % 2.0) / 2.0;
        ping.Opacity = 0.9 * (1 - k); ps.ScaleX = ps.ScaleY = 1 + 2.4 * k;
    }
}
}
