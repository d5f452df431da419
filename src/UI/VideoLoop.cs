/*
 * Plays a muted background video in a loop on two media elements, switching files and looping with
 * crossfades. Play points one element at the file and marks it as showing; OnOpened then makes it
 * active, fades it in and fades out the element that was there before. A 200 ms timer runs Watch,
 * which compares the position with the clip length, preloads the partner element and calls Loop.
 * Loop restarts the partner from zero and crossfades to it, so the two elements take turns.
 * Suspend unloads both elements and keeps the path for Resume. Files that fail are remembered and
 * later treated as no video.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PrineTo.Services;

namespace PrineTo.UI
{
    // Фоновое видео на двух MediaElement: перед концом прогона второй
    // элемент запускается с начала и плавно перекрывает первый.
    public sealed class VideoLoop
    {
        /// <summary>
        /// The lead time before the end at which a loop starts is Overlap plus StartLead, but only
        /// for clips longer than three Overlaps (4.5 s); shorter clips use LoopFade instead.
        /// </summary>
        private static readonly TimeSpan Overlap = TimeSpan.FromSeconds(1.5);
        private static readonly TimeSpan StartLead = TimeSpan.FromMilliseconds(100);
        private static readonly TimeSpan LoopFade = TimeSpan.FromMilliseconds(1000);
        private static readonly TimeSpan SwitchFade = TimeSpan.FromMilliseconds(600);
        /// <summary>
        /// Static, so clip lengths are shared by all instances and read once per path; a null
        /// result is stored too, so a file whose header could not be read is not scanned again.
        /// </summary>
        private static readonly Dictionary<string, TimeSpan?> Lengths =
            new Dictionary<string, TimeSpan?>(StringComparer.OrdinalIgnoreCase);

        private readonly MediaElement _a;
        private readonly MediaElement _b;
        private readonly DispatcherTimer _watch;
        private readonly Action<bool> _onOpaqueChanged;
        private bool _opaque;
        /// <summary>
        /// _active is the element playing and watched by the timer; _showing is the element opening
        /// and waiting for MediaOpened; _pendingOld is the element to fade out once _showing opens.
        /// </summary>
        private MediaElement _active;
        private MediaElement _showing;
        private MediaElement _pendingOld;
        private string _path;
        private string _resumePath;
        /// <summary>
        /// True during a loop crossfade; it blocks Watch and stops OnEnded from restarting the
        /// element that is fading in.
        /// </summary>
        private bool _swapping;
        /// <summary>
        /// Set when the non-active element fails to load during a preload; it stops further
        /// preloads until Play is given a different path.
        /// </summary>
        private bool _preloadFailed;
        /// <summary>
        /// Raised before each use so the element brought in last is drawn above the other one.
        /// </summary>
        private int _z = 1;
        private readonly HashSet<string> _logged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _failedVideos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public VideoLoop(MediaElement a, MediaElement b, Action<bool> onOpaqueChanged = null)
        {
            _a = a;
            _b = b;
            _onOpaqueChanged = onOpaqueChanged;
            foreach (var element in new[] { a, b })
            {
                // Manual behaviors leave Play, Pause and Stop to this class instead of to loading
                // and unloading of the element.
                element.LoadedBehavior = MediaState.Manual;
                element.UnloadedBehavior = MediaState.Manual;
                element.IsMuted = true;
                element.Volume = 0;
                element.Opacity = 0;
                element.Visibility = Visibility.Collapsed;
                element.ScrubbingEnabled = false;
                element.MediaOpened += OnOpened;
                element.MediaEnded += OnEnded;
                element.MediaFailed += OnFailed;
            }
            _watch = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(200) };
            _watch.Tick += (_, __) => Watch();
        }

        private MediaElement Other(MediaElement element)
        {
            // Any element other than _a maps to _a; only _a maps to _b.
            return element != _a ? _a : _b;
        }

        private void SetOpaque(bool value)
        {
            if (_opaque == value)
                return;
            _opaque = value;
            _onOpaqueChanged?.Invoke(value);
        }

        private static bool Busy(MediaElement element, MediaElement x, MediaElement y)
        {
            return element == x || element == y;
        }

        public void Play(string path)
        {
            // A file that failed before is turned into null, so the call stops the video instead
            // of trying that file again.
            if (path != null && _failedVideos.Contains(new Uri(path, UriKind.Absolute).AbsoluteUri))
                path = null;

            // The same path while an element is playing or opening is a no-op, so repeated calls
            // do not restart the clip.
            if (path != null && string.Equals(path, _path, StringComparison.OrdinalIgnoreCase) &&
                (_active != null || _showing != null))
                return;

            if (!string.Equals(path, _path, StringComparison.OrdinalIgnoreCase))
                _preloadFailed = false;

            _path = path;
            _swapping = false;
            // If a switch is underway, the element that was still visible before it is the one to
            // fade out.
            var old = _active ?? _pendingOld;
            _active = null;

            if (path == null)
            {
                SetOpaque(false);
                _watch.Stop();
                var showing = _showing;
                _showing = null;
                _pendingOld = null;
                FadeOut(old, true);
                FadeOut(showing, true);
                return;
            }

            // With a previous element, its partner is used; otherwise an element still opening is
            // reused, or _a.
            var next = old != null ? Other(old) : _showing ?? _a;
            _showing = next;
            _pendingOld = old;
            // Clearing the animation first lets the local Opacity of 0 take effect; a running
            // animation would otherwise keep setting the value.
            next.BeginAnimation(UIElement.OpacityProperty, null);
            next.Opacity = 0;
            next.Visibility = Visibility.Visible;
            Panel.SetZIndex(next, ++_z);

            var uri = new Uri(path, UriKind.Absolute);
            if (next.Source == null || next.Source != uri)
            {
                next.Source = uri;
                next.Play();
                return;
            }

            // Тот же файл уже открыт — MediaOpened не придёт, вызываем сами.
            next.Position = TimeSpan.Zero;
            next.Play();
            // Deferred so OnOpened runs after this call returns, as it would for a real
            // MediaOpened event.
            next.Dispatcher.BeginInvoke(new Action(() => OnOpened(next, null)), DispatcherPriority.Background);
        }

        public void Suspend()
        {
            SetOpaque(false);
            // Read before Play(null) clears _path; after an earlier Suspend _path is null, so the
            // older resume path is kept.
            var resume = _path ?? _resumePath;
            Play(null);
            foreach (var element in new[] { _a, _b })
            {
                element.BeginAnimation(UIElement.OpacityProperty, null);
                element.Opacity = 0;
                element.Visibility = Visibility.Collapsed;
                element.Stop();
                element.Source = null;
            }
            _resumePath = resume;
        }

        public void Resume()
        {
            var resume = _resumePath;
            _resumePath = null;
            if (resume != null)
                Play(resume);
        }

        private void OnOpened(object sender, RoutedEventArgs e)
        {
            var element = (MediaElement)sender;
            // Ignores elements that are not being shown, such as the partner whose Source Watch
            // sets for a preload.
            if (element != _showing)
                return;

            _showing = null;
            _active = element;
            var old = _pendingOld;
            _pendingOld = null;
            FadeIn(element, SwitchFade, () =>
            {
                if (_active == element && _path != null)
                    SetOpaque(true);
                // The old element is released only when it holds a different file; with the same
                // file it stays loaded and paused at zero, so Loop can restart it at once.
                FadeOut(old, old?.Source == null || old.Source != element.Source);
            });
            _watch.Start();
        }

        private static void FadeIn(MediaElement element, TimeSpan time, Action done)
        {
            var animation = new DoubleAnimation(1, new Duration(time)) { EasingFunction = new QuadraticEase() };
            animation.Completed += (_, __) => done();
            element.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        private void FadeOut(MediaElement element, bool release)
        {
            // Never hides an element that is now playing or opening.
            if (element == null || Busy(element, _active, _showing))
                return;

            Action finish = () =>
            {
                // Checked again because Play or Loop may have taken this element over while the
                // fade ran.
                if (Busy(element, _active, _showing))
                    return;
                element.Visibility = Visibility.Collapsed;
                if (release || _path == null)
                {
                    element.Stop();
                    element.Source = null;
                    return;
                }
                // Keeps the file open and rewound, ready for the next loop.
                element.Pause();
                element.Position = TimeSpan.Zero;
            };

            if (element.Visibility == Visibility.Collapsed && element.Opacity <= 0)
            {
                finish();
                return;
            }

            // A released element fades over 500 ms; one kept for looping is hidden after 1 ms,
            // since the element fading in already covers it.
            var animation = new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(release ? 500 : 1)));
            animation.Completed += (_, __) => finish();
            element.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        private void Watch()
        {
            var current = _active;
            if (current == null || _swapping || _path == null)
                return;
            if (!current.NaturalDuration.HasTimeSpan)
                return;

            // The length from the file header is preferred and the player's duration is only the
            // fallback.
            var length = LengthOf(_path, current.NaturalDuration.TimeSpan);
            var left = length - current.Position;
            var lead = length > Overlap + Overlap + Overlap ? Overlap + StartLead : LoopFade;
            // Example: a 10 s clip gives a lead of 1.6 s, so the partner is preloaded once 4.6 s
            // or less remain (position 5.4 s) and the loop starts at 8.4 s.
            var next = Other(current);

            // Второй элемент открывается заранее, чтобы к стыку файл был готов.
            if (left <= lead + TimeSpan.FromSeconds(3) && next.Source == null && !_preloadFailed &&
                !Busy(next, _showing, _pendingOld))
            {
                // The preload is skipped when the partner is in use for a file switch.
                next.Visibility = Visibility.Collapsed;
                next.Source = new Uri(_path, UriKind.Absolute);
                next.Pause();
            }

            if (left > lead)
                return;

            Loop(current, next);
        }

        private void Loop(MediaElement current, MediaElement next)
        {
            next.BeginAnimation(UIElement.OpacityProperty, null);
            next.Opacity = 0;
            next.Visibility = Visibility.Visible;
            Panel.SetZIndex(next, ++_z);

            var uri = new Uri(_path, UriKind.Absolute);
            if (next.Source == null || next.Source != uri)
            {
                // The partner does not hold this file yet, so the loop falls back to the switch
                // path: OnOpened finishes it with SwitchFade.
                _active = null;
                _showing = next;
                _pendingOld = current;
                next.Source = uri;
                next.Play();
                return;
            }

            _swapping = true;
            _active = next;
            // Logs only the first loop of each path.
            if (_logged.Add(_path) && current.NaturalDuration.HasTimeSpan)
            {
                FileLogger.Info(string.Format("Видео фона: петля {0} на {1:0.00} из {2:0.00} с",
                        Path.GetFileName(_path),
                        current.Position.TotalSeconds,
                        LengthOf(_path, current.NaturalDuration.TimeSpan).TotalSeconds) +
                    string.Format(" (проигрыватель считает {0:0.00} с)", current.NaturalDuration.TimeSpan.TotalSeconds));
            }

            next.Position = TimeSpan.Zero;
            next.Play();
            FadeIn(next, LoopFade, () =>
            {
                // The old element fades out with release false, so it keeps the file and becomes
                // the ready partner for the next loop.
                _swapping = false;
                FadeOut(current, false);
            });
        }

        private static TimeSpan LengthOf(string path, TimeSpan fallback)
        {
            if (path == null)
                return fallback;

            if (!Lengths.TryGetValue(path, out var length))
            {
                length = ReadMp4Length(path);
                Lengths[path] = length;
                if (!length.HasValue)
                    FileLogger.Info("Видео фона: длина " + Path.GetFileName(path) + " не прочитана из файла — по проигрывателю");
            }
            return length.GetValueOrDefault(fallback);
        }

        // Длительность из атома mvhd: ищется в начале и в конце файла.
        internal static TimeSpan? ReadMp4Length(string path)
        {
            // 4 MiB are scanned at the start of the file and 4 MiB at its end.
            const long Chunk = 4194304;
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // For a file of 4 MiB or less both offsets are 0; the break at the end of the
                    // loop keeps it from being scanned twice.
                    foreach (var offset in new[] { 0L, Math.Max(0L, stream.Length - Chunk) })
                    {
                        stream.Position = offset;
                        var buffer = new byte[(int)Math.Min(Chunk, stream.Length - offset)];
                        var read = 0;
                        int count;
                        while (read < buffer.Length && (count = stream.Read(buffer, read, buffer.Length - read)) > 0)
                            read += count;

                        // Starts at 4 because a 4-byte box size comes before the type tag; the
                        // bound keeps the version 0 fields inside the bytes read.
                        for (var at = 4; at + 32 <= read; at++)
                        {
                            if (buffer[at] != 'm' || buffer[at + 1] != 'v' || buffer[at + 2] != 'h' || buffer[at + 3] != 'd')
                                continue;

                            var box = at + 4;
                            ulong scale, duration;
                            // Version 1 has 8-byte creation and modification times, placing the
                            // timescale at +20 and a 64-bit duration at +24; version 0 places them
                            // at +12 and +16, each 4 bytes.
                            if (buffer[box] == 1)
                            {
                                if (box + 32 > read)
                                    break;
                                scale = BigEndian(buffer, box + 20, 4);
                                duration = BigEndian(buffer, box + 24, 8);
                            }
                            else
                            {
                                scale = BigEndian(buffer, box + 12, 4);
                                duration = BigEndian(buffer, box + 16, 4);
                            }

                            // Only the first mvhd found is used; a zero scale, a zero duration or
                            // a duration of uint.MaxValue gives null.
                            if (scale == 0 || duration == 0 || duration == uint.MaxValue)
                                return null;
                            return TimeSpan.FromSeconds((double)duration / scale);
                        }

                        if (offset == 0 && stream.Length <= Chunk)
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Info("Видео фона: заголовок не прочитан (" + ex.GetType().Name + ")");
            }
            return null;
        }

        private static ulong BigEndian(byte[] buffer, int at, int count)
        {
            // Reads the bytes most significant first; with count 4 the bytes 00 00 03 E8 give
            // 1000.
            ulong value = 0;
            for (var i = 0; i < count; i++)
                value = value << 8 | buffer[at + i];
            return value;
        }

        private void OnEnded(object sender, RoutedEventArgs e)
        {
            var element = (MediaElement)sender;
            // Restarts the clip when it reaches its end without a loop, for example when its
            // duration is not known and Watch does nothing.
            if (element == _active && !_swapping)
            {
                element.Position = TimeSpan.Zero;
                element.Play();
            }
        }

        private void OnFailed(object sender, ExceptionRoutedEventArgs e)
        {
            var element = (MediaElement)sender;
            // Stored as AbsoluteUri, the form Play checks against.
            if (element.Source != null && element.Source.IsAbsoluteUri)
                _failedVideos.Add(element.Source.AbsoluteUri);

            FileLogger.Info("Видео фона не воспроизводится: " + e.ErrorException?.Message);
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 0;
            element.Visibility = Visibility.Collapsed;

            if (element == _active)
            {
                _active = null;
                _watch.Stop();
                SetOpaque(false);
            }

            if (element == _showing)
            {
                _showing = null;
                var old = _pendingOld;
                _pendingOld = null;
                FadeOut(old, true);
            }
            else if (_active != null)
                _preloadFailed = true;

            if (_active == null && _showing == null)
            {
                // With nothing playing or opening, the path is cleared so a later Play of any path
                // starts fresh.
                _path = null;
                SetOpaque(false);
            }

            try
            {
                element.Source = null;
            }
            catch
            {
            }
        }
    }
}
