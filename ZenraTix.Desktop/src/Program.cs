/*
 * Starts the WPF application, adding TLS 1.2 and 1.3 to whatever protocols are already enabled. It
 * then hooks two crash handlers that append to one log file under local application data, and
 * opens either the main window or the sign-in window depending on whether a saved session
 * restores. The chosen window is also MainWindow, so closing it ends the app.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;

namespace ZenraTix.Desktop;

internal static class Program
{
    private static System.Windows.Threading.DispatcherUnhandledExceptionEventHandler? _dispatcherHandler;
    private static UnhandledExceptionEventHandler? _fatalExceptionHandler;

    [STAThread]
    private static void Main()
    {
        ServicePointManager.SecurityProtocol |=
            SecurityProtocolType.Tls12 |
            SecurityProtocolType.Tls13;

        var app = new Application
        {
            ShutdownMode = ShutdownMode.OnMainWindowClose
        };

        _dispatcherHandler = (s, e) =>
        {
            try
            {
                var logPath = CrashLogPath();
                File.AppendAllText(
                    logPath,
                    $"[{DateTime.Now}] DispatcherException: {e.Exception}{Environment.NewLine}");

                MessageBox.Show(
                    $"An unexpected error occurred:\n\n{e.Exception.Message}\n\nDetails saved to {logPath}",
                    "ZenraTix Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
                // Fallback if MessageBox fails.
            }

            // This is set even when logging or the message box throws, so a UI-thread exception
            // never propagates and the app keeps running.
            e.Handled = true;
        };

        _fatalExceptionHandler = (s, e) =>
        {
            try
            {
                var logPath = CrashLogPath();
                // An AppDomain-level exception cannot be marked handled, so this handler only
                // tries to log, and it swallows its own failures so nothing new is thrown on the
                // crash path.
                File.AppendAllText(
                    logPath,
                    $"[{DateTime.Now}] DomainException: {e.ExceptionObject}{Environment.NewLine}");
            }
            catch
            {
                // Ignore logging failures.
            }
        };

        app.DispatcherUnhandledException += _dispatcherHandler;
        AppDomain.CurrentDomain.UnhandledException += _fatalExceptionHandler;

        Window startupWindow;
        if (EntitlementManager.TryRestoreSession())
        {
            var mainWindow = new MainWindow();
            app.MainWindow = mainWindow;
            startupWindow = mainWindow;
        }
        else
        {
            var authWindow = new AuthWindow();
            app.MainWindow = authWindow;
            startupWindow = authWindow;
        }

        app.Run(startupWindow);
    }

    private static string CrashLogPath()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var logDir = Path.Combine(localAppData, "ZenraTix", "Logs");
        // CreateDirectory does nothing when the folder already exists, so running it before every
        // append needs no separate existence check.
        Directory.CreateDirectory(logDir);
        return Path.Combine(logDir, "crash.log");
    }
}
