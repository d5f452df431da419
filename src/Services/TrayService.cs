/*
 * Puts the application icon in the Windows notification area with a dark-themed context menu and
 * turns clicks into three events: open, play and exit. Left-clicking the icon or clicking its
 * balloon tip also raises OpenRequested. Two disabled items show online and world-boss text set
 * from outside, and the Play item can be relabelled or hidden. Relabel reapplies the fixed labels
 * and keeps any custom Play label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PrineTo.Core;

namespace PrineTo.Services
{
    /// <summary>Иконка и меню в области уведомлений: открыть, играть, выход.</summary>
    public sealed class TrayService : IDisposable
    {
        private readonly NotifyIcon _icon;
        private readonly ToolStripMenuItem _bossItem, _onlineItem, _open, _play, _exit;
        private string _playLabel;

        /// <summary>
        /// Colour table for the professional renderer. Selection, margin and separator colours
        /// reuse the dark background, so the menu draws without the default light gradients.
        /// </summary>
        private sealed class DarkColors : ProfessionalColorTable
        {
            private static readonly Color Bg = Color.FromArgb(14, 11, 31);
            private static readonly Color Hi = Color.FromArgb(42, 33, 80);
            private static readonly Color Rim = Color.FromArgb(75, 68, 112);
            public override Color ToolStripDropDownBackground => Bg;
            public override Color MenuBorder => Rim;
            public override Color MenuItemBorder => Color.FromArgb(155, 123, 255);
            public override Color MenuItemSelected => Hi;
            public override Color MenuItemSelectedGradientBegin => Hi;
            public override Color MenuItemSelectedGradientEnd => Hi;
            public override Color ImageMarginGradientBegin => Bg;
            public override Color ImageMarginGradientMiddle => Bg;
            public override Color ImageMarginGradientEnd => Bg;
            public override Color SeparatorDark => Color.FromArgb(42, 36, 68);
            public override Color SeparatorLight => Bg;
        }

        public event System.Action OpenRequested, PlayRequested, ExitRequested;

        public TrayService()
        {
            _icon = new NotifyIcon { Text = "ZalraZo", Icon = LoadIcon(), Visible = true };
            var menu = new ContextMenuStrip
            {
                Renderer = new ToolStripProfessionalRenderer(new DarkColors()),
                ShowImageMargin = false,
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(237, 233, 255),
                BackColor = Color.FromArgb(14, 11, 31),
            };
            _open = new ToolStripMenuItem(Loc.T("Открыть лаунчер")) { Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            _open.Click += (_, _) => OpenRequested?.Invoke();
            _play = new ToolStripMenuItem(Loc.T("Играть"));
            _play.Click += (_, _) => PlayRequested?.Invoke();
            // The online and boss items are disabled and act only as display lines, updated
            // through SetOnline and SetBoss.
            _onlineItem = new ToolStripMenuItem(Loc.T("Онлайн: …")) { Enabled = false };
            _bossItem = new ToolStripMenuItem(Loc.T("Мировой босс: …")) { Enabled = false };
            _exit = new ToolStripMenuItem(Loc.T("Выход"));
            _exit.Click += (_, _) => ExitRequested?.Invoke();
            menu.Items.Add(_open);
            menu.Items.Add(_play);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_onlineItem);
            menu.Items.Add(_bossItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_exit);
            _icon.ContextMenuStrip = menu;
            // Only the left button opens the launcher; the right button is left to show the
            // context menu.
            _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) OpenRequested?.Invoke(); };
            _icon.BalloonTipClicked += (_, _) => OpenRequested?.Invoke();
        }

        /// <summary>Ярлыки пунктов — вслед за языком интерфейса.</summary>
        public void Relabel()
        {
            _open.Text = Loc.T("Открыть лаунчер");
            // A label set through SetPlayLabel survives relabelling, and the default text returns
            // only when no custom label is set.
            _play.Text = _playLabel ?? Loc.T("Играть");
            _exit.Text = Loc.T("Выход");
        }

        public void SetTooltip(string text)
        {
            // Windows NotifyIcon.Text не длиннее 63 символов; обрезаем здесь, иначе NotifyIcon кидает исключение.
            if (string.IsNullOrEmpty(text))
                text = "ZalraZo";
            // Cuts the text to 62 characters plus an ellipsis, 63 in total. For example, an
            // 80-character string becomes its first 62 characters followed by "…".
            if (text.Length > 63)
                text = text.Substring(0, 62) + "…";
            // Assigns the text only when it changes, and swallows any exception from the icon so
            // that a tooltip update never breaks the caller.
            try { if (_icon.Text != text) _icon.Text = text; } catch { }
        }
        /// <summary>
        /// Passing null restores the default text and hides the Play item; any non-null text shows
        /// the item.
        /// </summary>
        public void SetPlayLabel(string text) { _playLabel = text; _play.Text = text ?? Loc.T("Играть"); _play.Visible = text != null; }
        public void SetOnline(string text) { _onlineItem.Text = text; }
        public void SetBoss(string text) { _bossItem.Text = text; }
        public void Notify(string title, string text)
        {
            // Requests the balloon for 10000 ms and logs a failure instead of propagating it.
            try { _icon.ShowBalloonTip(10000, title, text, ToolTipIcon.Info); }
            catch (System.Exception ex) { FileLogger.Error("Tray notify", ex); }
        }

        /// <summary>
        /// Loads icon.ico from the WPF application resources at the small system icon size. Falls
        /// back to the stock application icon if the resource is missing or loading throws.
        /// </summary>
        private static Icon LoadIcon()
        {
            try
            {
                var res = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/icon.ico"));
                if (res != null) return new Icon(res.Stream, SystemInformation.SmallIconSize);
            }
            catch { }
            return SystemIcons.Application;
        }

        public void Dispose()
        {
            // Hides the icon before disposing it so that it leaves the notification area.
            try { _icon.Visible = false; _icon.Dispose(); } catch { }
        }
    }
}
