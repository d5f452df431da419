/*
 * Custom entry point that chooses a mode from the arguments before any WPF application exists: a
 * game relay worker, recovery mode, or a normal launch. A normal launch runs the Velopack startup
 * hook, then lets update recovery take over if it needs to, and only then starts App. An empty
 * marker file and an in-process flag record the first run after install, and ConsumeFirstLaunch
 * reads them once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Velopack;
using PrineTo.Services;

namespace PrineTo
{
    /// <summary>
    /// Точка входа вручную. Порядок: служебные режимы (ретранслятор игры, восстановление),
    /// Velopack (до WPF), восстановление после обновления, потом приложение.
    /// </summary>
    public static class Program
    {
        private static bool _firstRunAfterInstall;

        private static string FirstLaunchMarker =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".velletor-first-launch");

        [STAThread]
        public static void Main(string[] args)
        {
            // The relay and recovery modes need exactly two arguments and return without starting
            // Velopack or WPF.
            if (args.Length == 2 && args[0] == "--velletor-game-relay")
            {
                GameRelay.RunWorker(args[1]);
                return;
            }

            if (args.Length == 2 && args[0] == "--velletor-recover")
            {
                try { UpdateRecovery.Enter(args); }
                catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Восстановление Velletor"); }
                return;
            }

            // Automatic apply is off, so pending updates are not installed at startup; the
            // after-install hook leaves a marker in the app directory, and OnFirstRun sets the
            // in-process flag.
            Velopack.VelopackApp.Build()
                .SetAutoApplyOnStartup(false)
                .OnAfterInstallFastCallback(_ => File.WriteAllText(FirstLaunchMarker, ""))
                .OnFirstRun(_ => _firstRunAfterInstall = true)
                .Run();

            try
            {
                // True means recovery handled this launch, so the app itself does not start.
                if (UpdateRecovery.Enter(args))
                    return;
            }
            catch (Exception ex)
            {
                // Logging here is best-effort; the broken journal is then cleared and a normal
                // launch continues.
                try
                {
                    FileLogger.EnsureInitialized(AppPaths.DataDirectory);
                    FileLogger.Error("UpdateRecovery.Enter failed; clearing broken recovery journal and continuing normal launch", ex);
                }
                catch { }
                UpdateRecovery.AbortBrokenJournal();
            }

            var app = new App();
            app.InitializeComponent();
            app.Run();
        }

        /// <summary>
        /// Returns true when the marker exists and deletes it; if the delete fails, the error is
        /// logged and true is still returned. Without a marker, the result is the flag set by
        /// OnFirstRun.
        /// </summary>
        internal static bool ConsumeFirstLaunch()
        {
            if (!File.Exists(FirstLaunchMarker)) return _firstRunAfterInstall;
            try { File.Delete(FirstLaunchMarker); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { FileLogger.Error("First launch marker", ex); }
            return true;
        }
    }
}
