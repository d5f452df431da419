/*
 * Allows one running copy per user session through a named mutex, then hooks two global error
 * handlers, installs the theme resources and shows the main window. The instance that creates the
 * mutex holds it until OnExit, which releases it only if the field is still set. The error
 * handlers log the exception and save a crash report before showing a message box. On the UI
 * thread the exception is then marked handled so the app keeps running. An exception from any
 * other thread is reported the same way, but the handler does not stop the process from ending.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using PrineTo.Core;
using PrineTo.Services;
using PrineTo.UI;

namespace PrineTo
{
    public partial class App : Application
    {
        private Mutex _single;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // With initiallyOwned true, the creating instance owns the mutex at once. The Local\
            // prefix scopes the name to the current session. first comes back false when another
            // process in that session already created the name, so a second launch in another
            // session is not blocked.
            _single = new Mutex(true, @"Local\PrineTo.ZalraZo", out bool first);
            if (!first)
            {
                MessageBox.Show(Loc.T("PrineTo уже запущен."), "PrineTo", MessageBoxButton.OK, MessageBoxImage.Information);
                _single.Dispose();
                // Clearing the field makes OnExit skip ReleaseMutex, which would throw for a mutex
                // this instance never owned.
                _single = null;
                Shutdown();
                return;
            }
            DispatcherUnhandledException += OnDispatcherError;
            AppDomain.CurrentDomain.UnhandledException += OnFatalError;

            // The theme's brushes and fonts, read by the dialogs; ProjectChanged re-dyes them.
            TerraTheme.Install(Resources, ProjectVisuals.Home);
            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_single != null) { _single.ReleaseMutex(); _single.Dispose(); }
            base.OnExit(e);
        }

        /// <summary>Ошибка в UI-потоке: пишем, сохраняем отчёт к следующему запуску и продолжаем.</summary>
        private void OnDispatcherError(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            FileLogger.Error("Необработанная ошибка UI", e.Exception);
            ErrorReporter.SavePendingCrash(e.Exception, "dispatcher");
            // Setting Handled before the message box stops the dispatcher from ending the
            // application for this exception.
            e.Handled = true;
            MessageBox.Show(Loc.F("Ошибка: {0}", e.Exception.Message) + "\n\n" + Loc.T("Подробности сохранены в лог."),
                Loc.T("Ошибка PrineTo"), MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>Ошибка вне UI-потока: процесс завершится, сохраняем и сообщаем.</summary>
        private void OnFatalError(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so ex can be null here; the message
            // therefore reads ex?.Message.
            var ex = e.ExceptionObject as Exception;
            FileLogger.Error("Критическая ошибка", ex);
            ErrorReporter.SavePendingCrash(ex, "appdomain");
            try
            {
                MessageBox.Show(Loc.F("Критическая ошибка: {0}", ex?.Message) + "\n\n" + Loc.T("Подробности сохранены в файл лога.") + "\n"
                    + Loc.T("Пришлите его в поддержку: support@launcher.example"),
                    Loc.T("Ошибка PrineTo"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
        }
    }
}
