/*
 * Runs looping decorative animations on WPF elements, picking the kind by the string set in the
 * attached Loop property. Setting Loop hooks the element's Loaded, Unloaded and IsVisibleChanged
 * events, and a loaded element gets an Entry in a shared dictionary. SyncEntry removes an entry's
 * clocks and starts them again only when Enabled is true, Paused is false and the element is
 * visible. Changing Enabled or Paused re-syncs every tracked entry. Clocks are kept per entry so
 * they can be taken off the animated properties again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;

namespace PrineTo.UI
{
    public static class Ambient
    {
        /// <summary>
        /// Default is null, and every change goes through OnLoopChanged, which rewires the
        /// element's event handlers.
        /// </summary>
        public static readonly DependencyProperty LoopProperty =
            DependencyProperty.RegisterAttached("Loop", typeof(string), typeof(Ambient),
                new PropertyMetadata(null, OnLoopChanged));

        public static string GetLoop(DependencyObject d) => (string)d.GetValue(LoopProperty);
        public static void SetLoop(DependencyObject d, string value) => d.SetValue(LoopProperty, value);

        public static bool Paused
        {
            get => _paused;
            // Setting the current value again does nothing; a real change re-applies the run rule
            // to every tracked element.
            set
            {
                if (_paused == value) return;
                _paused = value;
                foreach (var e in Loaded.Values) SyncEntry(e);
            }
        }
        private static bool _paused;

        /// <summary>Целевой FPS декоративных циклов (снижает нагрузку визуального дерева без потери плавности).</summary>
        private const int DecorativeFps = 30;

        // ----- диспетчер: живут только циклы видимых элементов, а не все -----
        private sealed class Entry
        {
            public FrameworkElement Element;
            public string Kind = "";   // значение LoopProperty, фиксируется на Attach
            public readonly List<AnimationClock> Clocks = new List<AnimationClock>();
        }

        /// <summary>
        /// Holds only elements that are loaded and have a non-empty Loop; entries leave on Unloaded
        /// or when Loop is cleared.
        /// </summary>
        private static readonly Dictionary<FrameworkElement, Entry> Loaded = new Dictionary<FrameworkElement, Entry>();
        private static bool _enabled = true;

        /// <summary>Глобальный включатель: выкл останавливает все циклы.</summary>
        public static bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                foreach (var entry in Loaded.Values) SyncEntry(entry);
            }
        }

        private static void OnLoopChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FrameworkElement fe)) return;
            // Removing the handlers first keeps repeated Loop changes from stacking subscriptions,
            // and Detach drops the old clocks before any new kind is attached.
            fe.Loaded -= Element_Loaded;
            fe.Unloaded -= Element_Unloaded;
            fe.IsVisibleChanged -= Element_VisibleChanged;
            Detach(fe);
            // A null or empty Loop leaves the element unsubscribed and untracked.
            if (e.NewValue is string loop && loop.Length > 0)
            {
                fe.Loaded += Element_Loaded;
                fe.Unloaded += Element_Unloaded;
                fe.IsVisibleChanged += Element_VisibleChanged;
                if (fe.IsLoaded) Attach(fe); // лениво — иначе циклы на скрытой закладке двигали бы рендер невидимки
            }
        }

        /// <summary>
        /// A second Loaded event does no harm, because Attach returns early when the element is
        /// already tracked.
        /// </summary>
        private static void Element_Loaded(object sender, RoutedEventArgs e) => Attach((FrameworkElement)sender);
        private static void Element_Unloaded(object sender, RoutedEventArgs e) => Detach((FrameworkElement)sender);
        private static void Element_VisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Visibility changes before the element is attached are ignored; Attach checks
            // IsVisible itself.
            if (sender is FrameworkElement fe && Loaded.TryGetValue(fe, out var entry))
                SyncEntry(entry);
        }

        /// <summary>Привести состояние циклов к (Enabled && !Paused && IsVisible) — единственное правило.</summary>
        private static void SyncEntry(Entry e)
        {
            // Stopping first keeps a restart from stacking a second clock on the same property.
            StopClocks(e);
            if (_enabled && !_paused && e.Element.IsVisible) StartClocks(e);
        }

        private static void Attach(FrameworkElement fe)
        {
            if (Loaded.ContainsKey(fe)) return;
            var entry = new Entry { Element = fe, Kind = GetLoop(fe) ?? "" };
            Loaded[fe] = entry;
            // The entry is stored even when nothing runs, so a later Enabled, Paused or visibility
            // change can start it.
            if (_enabled && !_paused && fe.IsVisible) StartClocks(entry);
        }

        private static void Detach(FrameworkElement fe)
        {
            if (!Loaded.TryGetValue(fe, out var entry)) return;
            StopClocks(entry);
            Loaded.Remove(fe);
        }

        /// <summary>Отсоединить все циклы элемента.</summary>
        private static void StopClocks(Entry e)
        {
            foreach (var clock in e.Clocks)
            {
                // Each clock is detached separately and its failure swallowed, so one bad clock
                // does not stop the others from being removed.
                try { clock.Controller?.Remove(); } catch { }
            }
            e.Clocks.Clear();
        }

        private static void Run(Entry e, Animatable target, DependencyProperty dp, AnimationTimeline timeline)
        {
            // The frame rate is set on the timeline before CreateClock, so the clock runs at 30
            // FPS.
            Timeline.SetDesiredFrameRate(timeline, DecorativeFps);
            var clock = timeline.CreateClock();
            target.ApplyAnimationClock(dp, clock);
            e.Clocks.Add(clock);
        }

        /// <summary>Как Run, но UIElement-слоты (Opacity/RenderTransform) — явный ApplyAnimationClock.</summary>
        private static void RunOn(Entry e, UIElement target, DependencyProperty dp, AnimationTimeline timeline)
        {
            Timeline.SetDesiredFrameRate(timeline, DecorativeFps);
            var clock = timeline.CreateClock();
            target.ApplyAnimationClock(dp, clock);
            e.Clocks.Add(clock);
        }

        private static Duration Sec(double s) => new Duration(TimeSpan.FromSeconds(s));

        private static void StartClocks(Entry e)
        {
            var fe = e.Element;
            // An unknown kind starts no clocks, but the element stays tracked.
            switch (e.Kind)
            {
                case "Breathe":
                    // Opacity goes 0.40 to 0.80 in 1.6 s and back, so one full cycle takes 3.2 s.
                    RunOn(e, fe, UIElement.OpacityProperty, new DoubleAnimation(0.40, 0.80, Sec(1.6))
                    { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
                    break;

                case "Pulse":
                    RunOn(e, fe, UIElement.OpacityProperty, new DoubleAnimation(1.00, 0.35, Sec(1.1))
                    { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
                    break;

                case "Glow":
                    RunOn(e, fe, UIElement.OpacityProperty, new DoubleAnimation(0.55, 1.00, Sec(1.8))
                    { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
                    break;

                case "Sheen":
                    // Needs a TransformGroup whose second child is a TranslateTransform; any other
                    // layout leaves the element still.
                    if (!(fe.RenderTransform is TransformGroup tg) || tg.Children.Count < 2) break;
                    if (!(tg.Children[1] is TranslateTransform sweep)) break;
                    // A frozen transform cannot take an animation clock, so the group is cloned
                    // with a fresh translate at index 1 and assigned to the element.
                    if (sweep.IsFrozen) // замороженный трансформ: анимируем свою копию группы
                    {
                        sweep = new TranslateTransform(sweep.X, sweep.Y);
                        var cloned = tg.Clone();
                        cloned.Children[1] = sweep;
                        fe.RenderTransform = cloned;
                    }
                    // The translate holds at -160 for 1.2 s, then moves linearly to 420 by 2.3 s
                    // (580 units in 1.1 s), then holds until 3.2 s and jumps back.
                    var kfs = new DoubleAnimationUsingKeyFrames { Duration = Sec(3.2), RepeatBehavior = RepeatBehavior.Forever };
                    kfs.KeyFrames.Add(new DiscreteDoubleKeyFrame(-160, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                    kfs.KeyFrames.Add(new DiscreteDoubleKeyFrame(-160, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.2))));
                    kfs.KeyFrames.Add(new LinearDoubleKeyFrame(420, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.3))));
                    kfs.KeyFrames.Add(new DiscreteDoubleKeyFrame(420, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.2))));
                    Run(e, sweep, TranslateTransform.XProperty, kfs);
                    break;

                case "BarSheen":
                    if (!(fe is Shape bar)) break;
                    var shimmer = new TranslateTransform(-1, 0);
                    // The shape's Fill is replaced by a horizontal gradient whose bright band lies
                    // between offsets 0.38 and 0.62, with a peak alpha of 112 at 0.50.
                    bar.Fill = new LinearGradientBrush(
                        new GradientStopCollection
                        {
                            new GradientStop(Color.FromArgb(0, (byte)255, (byte)255, (byte)255), 0.38),
                            new GradientStop(Color.FromArgb(112, (byte)255, (byte)255, (byte)255), 0.50),
                            new GradientStop(Color.FromArgb(0, (byte)255, (byte)255, (byte)255), 0.62),
                        },
                        new Point(0, 0), new Point(1, 0)) { RelativeTransform = shimmer };
                    // RelativeTransform works in fill-relative units, so shifting X from -0.7 to
                    // 0.7 moves the band centre from -0.2 to 1.2 and carries it fully across the
                    // bar.
                    Run(e, shimmer, TranslateTransform.XProperty,
                        new DoubleAnimation(-0.7, 0.7, Sec(2.2)) { RepeatBehavior = RepeatBehavior.Forever });
                    break;

                case "Ripple": // кольцо расходится и гаснет — только на Opacity и RenderTransform
                    // A fresh centred ScaleTransform replaces any existing RenderTransform on each
                    // start.
                    var rp = new ScaleTransform(1, 1);
                    fe.RenderTransformOrigin = new Point(0.5, 0.5);
                    fe.RenderTransform = rp;
                    var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
                    var grow = new DoubleAnimation(1.00, 1.9, Sec(1.6))
                    { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease };
                    // Each Run creates its own clock from the shared timeline, so X and Y scale
                    // together from 1 to 1.9.
                    Run(e, rp, ScaleTransform.ScaleXProperty, grow);
                    Run(e, rp, ScaleTransform.ScaleYProperty, grow);
                    // Opacity fades from 0.85 to 0 over the same 1.6 s, and without AutoReverse,
                    // scale and opacity snap back together at each repeat.
                    RunOn(e, fe, UIElement.OpacityProperty,
                        new DoubleAnimation(0.85, 0.0, Sec(1.6)) { RepeatBehavior = RepeatBehavior.Forever });
                    break;

                case "Throb": // мягкое дыхание масштаба 1→1.03, центр
                    // An existing unfrozen ScaleTransform is reused as is; otherwise a centred one
                    // is installed.
                    if (!(fe.RenderTransform is ScaleTransform ts) || ts.IsFrozen)
                    {
                        ts = new ScaleTransform(1, 1);
                        fe.RenderTransformOrigin = new Point(0.5, 0.5);
                        fe.RenderTransform = ts;
                    }
                    var throb = new DoubleAnimation(1.0, 1.03, Sec(1.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
                    Run(e, ts, ScaleTransform.ScaleXProperty, throb);
                    Run(e, ts, ScaleTransform.ScaleYProperty, throb);
                    break;

                case "Slide": // сдвиг по горизонтали (на TranslateTransform)
                    // An unfrozen TranslateTransform is reused; otherwise a new one starts at -90,
                    // the animation's start value.
                    if (!(fe.RenderTransform is TranslateTransform tt) || tt.IsFrozen)
                    {
                        tt = new TranslateTransform(-90, 0);
                        fe.RenderTransform = tt;
                    }
                    // X runs from -90 to 240 in 1.4 s and then jumps back to -90.
                    Run(e, tt, TranslateTransform.XProperty,
                        new DoubleAnimation(-90, 240, Sec(1.4)) { RepeatBehavior = RepeatBehavior.Forever });
                    break;
            }
        }
    }
}
