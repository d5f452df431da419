using System.Windows;
using System.Windows.Media;

namespace PrineTo.UI.ArenaClassic
{
    // Attach-once animation transform: the group is fixed at construction, so the per-frame
    // write of 5 values never rebuilds the visual chain or triggers relayout.
    internal class Xf
    {
        public readonly ScaleTransform S = new ScaleTransform(1, 1);
        public readonly RotateTransform R = new RotateTransform(0);
        public readonly TranslateTransform T = new TranslateTransform(0, 0);
        public Xf(UIElement e, double ox, double oy)
        {
            // Children apply in order: scale, then rotate, then translate, so T moves the element
            // in parent units regardless of S and R. This replaces any RenderTransform the element
            // already had.
            e.RenderTransform = new TransformGroup { Children = { S, R, T } };
            // ox and oy are fractions of the element's size; 0.5, 0.5 scales and rotates about its
            // centre.
            e.RenderTransformOrigin = new Point(ox, oy);
        }
        public void Set(double sx, double sy, double rot, double x, double y)
        {
            S.ScaleX = sx; S.ScaleY = sy; R.Angle = rot; T.X = x; T.Y = y;
        }
    }
}
