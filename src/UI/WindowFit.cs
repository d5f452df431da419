/*
 * Sizes and places a window in physical pixels inside the work area of its nearest monitor through
 * user32 calls. Fit scales a design size by the DPI factor, shrinks it to fit the work area (or
 * stretches it to fill when maximizing) and either centers the window or keeps its position
 * clamped inside the area. OutOfWorkArea tells whether the window is larger than that area or
 * sticks out of it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PrineTo.UI
{
    public static class WindowFit
    {
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        private const int MONITOR_DEFAULTTONEAREST = 2;
        private const int SWP_NOZORDER = 0x0004;
        private const int SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, int flags);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }

        /// <summary>
        /// Gives null when no monitor is found or the call fails, so callers leave the window as it
        /// is.
        /// </summary>
        private static RECT? WorkArea(IntPtr hwnd)
        {
            try
            {
                var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                var info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
                if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info))
                    return info.rcWork;
            }
            catch
            {
            }
            return null;
        }

        public static double Fit(Window window, double designW, double designH, double margin, bool center, bool maximize = false)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
                return 1;

            var area = WorkArea(hwnd);
            if (area == null)
                return 1;

            var dpi = 1.0;
            try
            {
                dpi = System.Windows.Media.VisualTreeHelper.GetDpi(window).DpiScaleX;
            }
            catch
            {
            }
            if (dpi <= 0)
                dpi = 1;

            var workW = area.Value.Right - area.Value.Left;
            var workH = area.Value.Bottom - area.Value.Top;
            // The margin is given in DIPs and is converted to pixels; a maximized window has none.
            var pad = maximize ? 0.0 : margin * dpi;
            // Example at DPI 1: a 1280x720 design in a 1920x1080 work area gives fit 1.5; maximize
            // keeps it and fills 1920x1080, otherwise it is capped at 1, giving 1280x720 centered
            // at offset 320, 180.
            var fit = Math.Min((workW - pad) / (designW * dpi), (workH - pad) / (designH * dpi));
            if (!maximize)
                fit = Math.Min(1.0, fit);
            var pixelW = (int)Math.Floor(designW * dpi * fit);
            var pixelH = (int)Math.Floor(designH * dpi * fit);

            int x, y;
            if (center || maximize)
            {
                x = area.Value.Left + (int)((workW - pixelW) / 2.0);
                y = area.Value.Top + (int)((workH - pixelH) / 2.0);
            }
            else
            {
                GetWindowRect(hwnd, out var rect);
                // The current corner is kept but pulled back so the whole window lies in the work
                // area, with the left and top edges taking priority.
                x = Math.Max(area.Value.Left, Math.Min(rect.Left, area.Value.Right - pixelW));
                y = Math.Max(area.Value.Top, Math.Min(rect.Top, area.Value.Bottom - pixelH));
            }

            SetWindowPos(hwnd, IntPtr.Zero, x, y, pixelW, pixelH, SWP_NOZORDER | SWP_NOACTIVATE);
            return fit;
        }

        public static bool OutOfWorkArea(Window window)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
                return false;
            var area = WorkArea(hwnd);
            if (area == null)
                return false;
            if (!GetWindowRect(hwnd, out var rect))
                return false;
            var a = area.Value;
            // Returns true when the window is wider or taller than the work area, or any edge lies
            // more than 8 pixels outside it.
            return rect.Right - rect.Left > a.Right - a.Left ||
                rect.Bottom - rect.Top > a.Bottom - a.Top ||
                rect.Left < a.Left - 8 || rect.Top < a.Top - 8 ||
                rect.Right > a.Right + 8 || rect.Bottom > a.Bottom + 8;
        }
    }
}
