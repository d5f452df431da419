/*
 * Scrollable, clipped list of news cards, each built from one string array by a factory the caller
 * passes in. Set rebuilds the stack and records each card and its own TranslateTransform in Items
 * and Shift, at matching indexes, so other code can move cards one by one. The mouse wheel slides
 * the whole stack with an eased animation.
 */
namespace PrineTo.UI.ArenaClassic {
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PrineTo.Core;
using static PrineTo.Core.Loc;
class NewsList : Canvas {
    readonly Func<string[], FrameworkElement> make;
    double target;
    readonly StackPanel host = new StackPanel();
    readonly TranslateTransform scroll = new TranslateTransform();
    public readonly List<FrameworkElement> Items = new List<FrameworkElement>();
    public readonly List<TranslateTransform> Shift = new List<TranslateTransform>();
    public NewsList(double w, double h, Func<string[], FrameworkElement> make) {
        this.make = make; Width = w; Height = h; ClipToBounds = true; Background = Brushes.Transparent;
        host.Width = w; host.RenderTransform = scroll;
        Children.Add(host);
        MouseWheel += (s, e) => {
            // The stack is measured with unbounded height to get its full content height, because
            // the canvas clips it rather than sizing it.
            host.Measure(new Size(w, double.PositiveInfinity));
            double overflow = Math.Max(0, host.DesiredSize.Height - h);
            // target stays between -overflow and 0; one wheel notch of 120 moves 60 px, and with
            // 500 px of content in a 300-px view the range is -200 to 0.
            target = Math.Max(-overflow, Math.Min(0, target + e.Delta * 0.5));
            scroll.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase() });
        };
    }

    public void Set(List<string[]> news) {
        host.Children.Clear(); Items.Clear(); Shift.Clear();
        foreach (var row in news) {
            var item = make(row);
            var shift = new TranslateTransform();
            item.RenderTransform = shift;
            host.Children.Add(item); Items.Add(item); Shift.Add(shift);
        }
        // The placeholder is added only to the stack, so Items and Shift stay empty.
        if (news.Count == 0) host.Children.Add(K.Txt(En ? "No announcements" : "Нет объявлений", K.Ui, 12.5, K.Ash));
    }

    public static TextBlock Wrap(string s, FontFamily f, double size, uint color, double lineH, int lines) {
        var tb = K.Txt(s, f, size, color);
        tb.TextWrapping = TextWrapping.Wrap;
        tb.TextTrimming = TextTrimming.CharacterEllipsis;
        tb.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        tb.LineHeight = lineH;
        tb.MaxHeight = lineH * lines + 1;
        return tb;
    }
}
}
