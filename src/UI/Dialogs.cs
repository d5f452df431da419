/*
 * Shows styled modal message boxes in place of the system MessageBox and returns the chosen button
 * as a MessageBoxResult. Show moves the call onto the UI thread, picks an owner window with
 * FindOwner and shows a DialogWindow. If there is no Application, or building or showing the
 * dialog throws, it falls back to the system MessageBox. Buttons turns a MessageBoxButton set into
 * an ordered list of caption and result pairs, and DialogWindow binds Enter to the first pair and
 * Esc to the last. BuildPreview builds the same visual tree without showing a window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrineTo.Core;
using PrineTo.Services;

namespace PrineTo.UI
{
    public static class Dialogs
    {
        /// <summary>
        /// The labels argument replaces button captions by position, and blank entries keep the
        /// localized default caption.
        /// </summary>
        public static MessageBoxResult Show(string text, string caption,
                MessageBoxButton buttons = MessageBoxButton.OK,
                MessageBoxImage icon = MessageBoxImage.None, params string[] labels)
        {
            var app = Application.Current;
            // Without a WPF Application there are no application resources for DialogWindow to
            // look up, so the system box is used.
            if (app == null)
                return MessageBox.Show(text, caption, buttons, icon);
            // A call from another thread is re-run synchronously on the dispatcher, because WPF
            // windows must be created on their dispatcher thread. The calling thread blocks until
            // the dialog closes and gets the same result.
            if (!app.Dispatcher.CheckAccess())
                return app.Dispatcher.Invoke(() => Show(text, caption, buttons, icon, labels));

            try
            {
                // A null owner makes DialogWindow open as a standalone, centered, topmost window
                // instead of covering the launcher.
                var owner = FindOwner();
                var dlg = new DialogWindow(text, caption, buttons, icon, labels, owner);
                dlg.ShowDialog();
                // Result starts as the escape choice, so a window closed without a button or key,
                // for example by Alt+F4, returns the last button's result.
                return dlg.Result;
            }
            catch (Exception ex)
            {
                // Any failure in the styled dialog is logged, and the message is still shown by
                // the system MessageBox. That box gets the main window as its owner only while the
                // main window is visible.
                FileLogger.Error("Окно сообщения Velletor", ex);
                var fallback = app.MainWindow;
                return fallback != null && fallback.IsVisible
                    ? MessageBox.Show(fallback, text, caption, buttons, icon)
                    : MessageBox.Show(text, caption, buttons, icon);
            }
        }

        // рамка лаунчера поверх содержимого
        internal static FrameworkElement Framed(FrameworkElement content)
        {
            // The frame is added after the content, so it draws on top. IsHitTestVisible false
            // lets clicks pass through to the content, and the margin of -3 pushes the frame 3
            // units past each edge of the content.
            return new Grid { Children =
            {
                content,
                new TerraFrame { Ornament = 40, Crest = true,
                    IsHitTestVisible = false, Background = null,
                    BorderBrush = null, BorderThickness = new Thickness(0), Margin = new Thickness(-3) }
            }};
        }

        // просмотр внешнего вида (кнопка «Предпросмотр окна» в настройках)
        public static FrameworkElement BuildPreview(string text, string caption,
                MessageBoxButton buttons, MessageBoxImage icon, params string[] labels)
        {
            // Setting preview to true makes the constructor return before window placement, the
            // entrance animation and key handling, so the card is fully opaque. The root is
            // detached by clearing Content because a WPF element can have only one parent, and the
            // caller must be able to place it elsewhere. The window itself is never shown.
            var win = new DialogWindow(text, caption, buttons, icon, labels, null, preview: true);
            var root = (FrameworkElement)win.Content;
            win.Content = null;
            return root;
        }

        /// <summary>
        /// The main window is used only when it is visible, not minimized and loaded, because
        /// DialogWindow copies its Left, Top and actual size to cover it exactly.
        /// </summary>
        private static Window FindOwner()
        {
            var app = Application.Current;
            var main = app?.MainWindow;
            if (main != null && main.IsVisible && main.WindowState != WindowState.Minimized && main.IsLoaded)
                return main;
            // The fallback is the first active, visible window that is not itself a DialogWindow,
            // so a dialog opened from another dialog is not sized over that dialog.
            foreach (Window w in app.Windows)
                if (w.IsActive && w.IsVisible && !(w is DialogWindow))
                    return w;
            return null;
        }

        // В порядке: подтверждающая (первая, Enter) ... отказ (последняя, Esc).
        internal static System.Collections.Generic.List<(string Label, MessageBoxResult Result)> Buttons(
            MessageBoxButton buttons, string[] labels)
        {
            // Each branch adds at least one pair, so the list is never empty, and the constructor
            // may index its first and last entries. The OK value and any value without a case get
            // a single OK button, so Enter and Esc both return OK.
            var list = new System.Collections.Generic.List<(string Label, MessageBoxResult Result)>();
            switch (buttons)
            {
                case MessageBoxButton.OKCancel:
                    list.Add((Loc.T("ОК"), MessageBoxResult.OK));
                    list.Add((Loc.T("Отмена"), MessageBoxResult.Cancel));
                    break;
                case MessageBoxButton.YesNo:
                    list.Add((Loc.T("Да"), MessageBoxResult.Yes));
                    list.Add((Loc.T("Нет"), MessageBoxResult.No));
                    break;
                case MessageBoxButton.YesNoCancel:
                    list.Add((Loc.T("Да"), MessageBoxResult.Yes));
                    list.Add((Loc.T("Нет"), MessageBoxResult.No));
                    list.Add((Loc.T("Отмена"), MessageBoxResult.Cancel));
                    break;
                default:
                    list.Add((Loc.T("ОК"), MessageBoxResult.OK));
                    break;
            }
            // Custom labels change only captions, never results, and extra labels beyond the
            // button count are ignored. For example, YesNoCancel with labels {"Save", null} gives
            // Save→Yes, then the localized No and Cancel captions.
            if (labels != null)
                for (int i = 0; i < list.Count && i < labels.Length; i++)
                    if (!string.IsNullOrWhiteSpace(labels[i]))
                        list[i] = (labels[i], list[i].Result);
            return list;
        }
    }

    /// <summary>
    /// Borderless, transparent window that draws a rounded card over an optional dim layer and
    /// records which button closed it.
    /// </summary>
    internal sealed class DialogWindow : Window
    {
        public MessageBoxResult Result { get; private set; }

        private readonly MessageBoxResult _escape;
        private readonly MessageBoxResult _enter;
        private readonly string _copyText;
        /// <summary>
        /// Set by Close so that a second click or key press during closing does nothing.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// The brush is frozen, so it cannot be changed and can be shared across threads.
        /// ConvertFromString throws on a malformed string.
        /// </summary>
        private static Brush Hex(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }

        internal DialogWindow(string text, string caption,
                              MessageBoxButton buttons, MessageBoxImage icon, string[] labels, Window owner, bool preview = false)
        {
            var btns = Dialogs.Buttons(buttons, labels);
            // For YesNo, Enter gives Yes and Esc gives No, and Result starts as No until a button,
            // Enter or Esc closes the window through Close.
            _enter = btns[0].Result;                   // подтверждение → Enter
            _escape = btns[btns.Count - 1].Result;     // отказ → Esc
            Result = _escape;

            // Ctrl+C copies this text: the caption, a blank line, then the message.
            _copyText = caption + "\n\n" + text;
            Title = caption;
            // WPF allows AllowsTransparency only with WindowStyle.None, and the transparent
            // background lets the rounded card and the dim layer define the visible shape.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true; Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowActivated = true;
            UseLayoutRounding = true;
            // FindResource throws if FontUi is not found. Show catches that exception and falls
            // back to the system box.
            FontFamily = (FontFamily)FindResource("FontUi");
            Foreground = Brushes.White;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

            var vis = TerraTheme.Current;   // задник — из выбранного оформления

            // задник — справа, как в лаунчере, под затемняющим градиентом
            var back = new Border { Background = new ImageBrush(ImageCache.Get(vis.Background, 900))
                { Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Right, Opacity = 0.26 } };
            // The shade runs left to right from alpha 240 to alpha 168 at 60% and alpha 80 at the
            // right edge. The text on the left stays readable while the background image shows
            // through on the right.
            var shade = new System.Windows.Shapes.Rectangle { Fill = new LinearGradientBrush(
                new GradientStopCollection { new GradientStop(Color.FromArgb(240, 0, 0, 0), 0), new GradientStop(Color.FromArgb(168, 0, 0, 0), 0.60), new GradientStop(Color.FromArgb(80, 0, 0, 0), 1) },
                new System.Windows.Point(0, 0), new System.Windows.Point(1, 0)) };

            // заголовок: крупный эмблемный шрифт, без логотипа
            var titleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            // IconBadge returns null for None and any other value without a glyph, and then the
            // title row holds only the caption.
            var badge = IconBadge(icon);
            if (badge != null) { DockPanel.SetDock(badge, Dock.Left); titleRow.Children.Add(badge); }
            var head = new TextBlock { Text = caption, FontSize = 22, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White };
            // Resource references, unlike fixed values, pick up theme changes while the dialog is
            // open.
            head.SetResourceReference(TextBlock.FontFamilyProperty, "TFontHead");
            head.SetResourceReference(TextBlock.FontWeightProperty, "TFontHeadWeight");
            titleRow.Children.Add(head);

            var body = new TextBlock { Text = text, FontSize = 15, LineHeight = 22,
                TextWrapping = TextWrapping.Wrap, Foreground = Hex("#ECE8F6") };
            // Messages taller than 360 units scroll inside the card instead of growing the window.
            // The scroller is kept out of keyboard focus.
            var scroll = new ScrollViewer { Content = body, MaxHeight = 360,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };

            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 22, 0, 0) };
            for (int i = 0; i < btns.Count; i++)
            {
                // label and result are declared inside the loop, so each button's click handler
                // captures its own result rather than the last one.
                var (label, result) = btns[i];
                // Only the first button, the one Enter triggers, gets the primary look.
                var b = MakeButton(label, primary: i == 0);
                if (i > 0) b.Margin = new Thickness(10, 0, 0, 0);
                b.Click += (_, __) => Close(result);
                btnPanel.Children.Add(b);
            }

            var formPanel = new StackPanel { Margin = new Thickness(28, 24, 28, 22) };
            formPanel.Children.Add(titleRow);
            formPanel.Children.Add(scroll);
            formPanel.Children.Add(btnPanel);

            var inner = new Grid();
            inner.Children.Add(back); inner.Children.Add(shade); inner.Children.Add(formPanel);
            // The clip is rebuilt on every size change with radius 13, just inside the card's
            // corner radius of 14 and its 1-unit border. This keeps the background image and shade
            // from spilling past the rounded corners.
            inner.SizeChanged += (_, e) => inner.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 13, 13);

            // The card width is fixed at 540 units. The height follows the content, and the
            // scroller caps the message part.
            var card = new Border {
                Width = 540, CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 40, ShadowDepth = 0, Opacity = 0.7, Color = Colors.Black },
                Child = Dialogs.Framed(inner),
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5)
            };
            card.SetResourceReference(Border.BackgroundProperty, "TDeep");
            card.SetResourceReference(Border.BorderBrushProperty, "TAccentSoft");

            // затемнение за окном — плавно проступает при показе
            var dim = new Border { CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromArgb(166, 0, 0, 0)) };

            // The dim layer comes first, so the card is drawn above it. In a window that covers
            // the owner, the dim layer darkens the whole launcher area.
            var root = new Grid();
            root.Children.Add(dim); root.Children.Add(card);
            Content = root;

            // предпросмотр — без размещения и анимации окна
            if (preview)
                return;

            // The owner's position and actual size are copied, and Manual startup location makes
            // WPF honor Left and Top, so the dim layer lies exactly over the launcher. The dialog
            // then stays out of the taskbar as part of its owner.
            if (owner != null)
            {
                // окно лаунчера: диалог ровно поверх него
                Owner = owner;
                ShowInTaskbar = false;
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = owner.Left; Top = owner.Top;
                Width = owner.ActualWidth; Height = owner.ActualHeight;
            }
            else
            {
                // без окна лаунчера: тот же диалог отдельным окном по центру
                dim.Visibility = Visibility.Collapsed;
                card.Margin = new Thickness(30);
                SizeToContent = SizeToContent.WidthAndHeight;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                ShowInTaskbar = true;
                Topmost = true;
                // If the icon resource cannot be loaded, the window keeps its default icon.
                try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/icon.ico")); } catch { }
            }

            // появление: лёгкое увеличение + проступание затемнения
            var scale = new System.Windows.Media.ScaleTransform(0.97, 0.97);
            // The card starts at 97% scale and, with dim, at zero opacity. The Loaded handler
            // animates both to 1 over 170 ms, and the transform origin at (0.5, 0.5) makes the
            // card grow from its center.
            card.RenderTransform = scale;
            card.Opacity = 0; dim.Opacity = 0;
            Loaded += (_, __) =>
            {
                var dur = new Duration(TimeSpan.FromMilliseconds(170));
                var ease = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
                dim.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, dur));
                card.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, dur));
                scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(1, dur) { EasingFunction = ease });
                scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(1, dur) { EasingFunction = ease });
                // The window is activated and focused so that Enter, Esc and Ctrl+C reach OnKey at
                // once.
                Activate(); Focus();
            };

            // PreviewKeyDown is a tunneling event, so the window sees these keys before any child
            // element can handle them.
            PreviewKeyDown += OnKey;
        }

        private void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Each handled key is marked Handled so that no other element acts on it.
            if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; Close(_escape); return; }
            if (e.Key == System.Windows.Input.Key.Return) { e.Handled = true; Close(_enter); return; }
            if (e.Key == System.Windows.Input.Key.C &&
                (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0)
            {
                // Clipboard errors are ignored. The dialog stays open, and the key press still
                // counts as handled.
                try { Clipboard.SetText(_copyText); } catch { }
                e.Handled = true;
            }
        }

        private void Close(MessageBoxResult result)
        {
            // The flag is set before anything else so that repeated calls while the window is
            // closing are ignored.
            if (_closing) return;
            _closing = true;
            Result = result;
            // With ShowDialog, setting DialogResult closes the window: true for any result other
            // than the escape result, false for the escape result. Show reads Result, not
            // DialogResult. If the window was not opened with ShowDialog, setting DialogResult
            // throws InvalidOperationException, and an ordinary close is done instead.
            try { DialogResult = result != _escape; }
            catch (InvalidOperationException) { base.Close(); }
        }

        // круглая эмблема типа сообщения, а не пиктограмма
        private static FrameworkElement IconBadge(MessageBoxImage image)
        {
            // Question and Asterisk get the theme's TButtonFill background, while Exclamation and
            // Hand get fixed fills.
            string glyph; Brush fill = null;
            switch (image)
            {
                case MessageBoxImage.Question:    glyph = "?"; break;
                case MessageBoxImage.Exclamation: glyph = "!"; fill = Hex("#E8B35A"); break;
                case MessageBoxImage.Hand:        glyph = "×"; fill = Hex("#E8465A"); break;
                case MessageBoxImage.Asterisk:    glyph = "i"; break;
                default: return null;
            }
            // A width and height of 42 with a corner radius of 21 make the border a circle, and
            // its gradient runs diagonally from the top left to the bottom right.
            var b = new Border { Width = 42, Height = 42, CornerRadius = new CornerRadius(21), BorderThickness = new Thickness(1.5), Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center,
                BorderBrush = new LinearGradientBrush(new GradientStopCollection { new GradientStop((Color)ColorConverter.ConvertFromString("#E9C77A"), 0), new GradientStop((Color)ColorConverter.ConvertFromString("#8A6423"), 0.55), new GradientStop((Color)ColorConverter.ConvertFromString("#3A2A0C"), 1) }, new System.Windows.Point(0, 0), new System.Windows.Point(1, 1)) };
            if (fill != null) b.Background = fill; else b.SetResourceReference(Border.BackgroundProperty, "TButtonFill");
            // The Exclamation glyph uses a dark foreground against its fill, and every other glyph
            // is white.
            var t = new TextBlock { Text = glyph, FontSize = 24, FontWeight = FontWeights.Bold,
                Foreground = image == MessageBoxImage.Exclamation ? Hex("#2A1A00") : Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -2, 0, 0) };
            t.SetResourceReference(TextBlock.FontFamilyProperty, "FontHead");
            b.Child = t;
            return b;
        }

        // кнопка в стиле лаунчера: подтверждающая — с золотой каймой, прочие — тёмные
        private static Button MakeButton(string label, bool primary)
        {
            // The template is built in code, and naming the Border Bd lets the hover and press
            // triggers set properties on it.
            var bd = new FrameworkElementFactory(typeof(Border), "Bd");
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            bd.SetValue(Border.PaddingProperty, new Thickness(20, 0, 20, 0));
            bd.SetValue(Border.BorderThicknessProperty, new Thickness(primary ? 1.5 : 1));
            if (primary)
            {
                // The primary button gets the theme's TButtonFill and a vertical gradient border.
                // Other buttons use fixed translucent fill and border brushes.
                bd.SetResourceReference(Border.BackgroundProperty, "TButtonFill");
                bd.SetValue(Border.BorderBrushProperty, new LinearGradientBrush(new GradientStopCollection {
                    new GradientStop((Color)ColorConverter.ConvertFromString("#E9C77A"), 0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#8A6423"), 0.55),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#3A2A0C"), 1) },
                    new System.Windows.Point(0, 0), new System.Windows.Point(0, 1)));
            }
            else
            {
                bd.SetValue(Border.BackgroundProperty, Hex("#1FFFFFFF"));
                bd.SetValue(Border.BorderBrushProperty, Hex("#40FFFFFF"));
            }
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, false); // «_» в подписях — дословно
            bd.AppendChild(content);
            var templ = new ControlTemplate(typeof(Button)) { VisualTree = bd };
            // On hover, the primary border turns white. Other buttons take the TAccent brush as a
            // dynamic resource, so it follows theme changes.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            if (primary) hover.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.White, "Bd"));
            else hover.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("TAccent"), "Bd"));
            templ.Triggers.Add(hover);
            var press = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            // While a button is pressed, the border and everything inside it drop to 85% opacity.
            press.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85, "Bd"));
            templ.Triggers.Add(press);

            var text = new TextBlock { Text = label, FontSize = primary ? 16 : 14.5,
                FontWeight = primary ? FontWeights.Bold : FontWeights.SemiBold, Foreground = Brushes.White };
            if (primary)
            {
                text.SetResourceReference(TextBlock.FontFamilyProperty, "TFontHead");
                text.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Opacity = 0.5, Color = Colors.Black };
            }

            // The buttons cannot take focus, so Enter and Esc reach the window's handler and map
            // to the first and last button, wherever the mouse last clicked.
            return new Button {
                Template = templ, Content = text,
                Height = primary ? 44 : 40, MinWidth = primary ? 150 : 110,
                Cursor = System.Windows.Input.Cursors.Hand, Focusable = false,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
    }
}
