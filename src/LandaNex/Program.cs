using System;
using System.Threading;
using System.Windows.Forms;

namespace LandaNex;

/// <summary>
/// Single-instance + tray mode: after the single-instance guard the process runs as a tray icon,
/// and everything else runs from the tray.
/// </summary>
internal static class Program
{
    private const string MutexName = "Local\\LandaNex.SingleInstance";

    [STAThread]
    private static void Main()
    {
        // The Local\ prefix scopes the guard to the current logon session, so another user's
        // session runs its own instance. The using releases the mutex when Main returns.
        using var mutex = new Mutex(initiallyOwned: true, name: MutexName, out bool createdNew);
        if (!createdNew)
        {
            // Already running — exit silently; the existing instance's tray icon is the signal.
            return;
        }

        // CatchException sends UI-thread exceptions to ThreadException instead of the default
        // dialog. It has to be set before any control is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            AppLogger.LogError("Unhandled UI thread exception", e.Exception);
            MessageBox.Show(
                UiStrings.CrashDialogBody,
                UiStrings.CrashDialogCaption,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            Application.Exit();
        };
        // Exceptions on other threads cannot be recovered here. The handler only logs them before
        // the runtime ends the process.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            AppLogger.LogError("Fatal unhandled exception", (Exception)e.ExceptionObject);
        };

        ApplicationConfiguration.Initialize();
        Application.Run(new TrayApp());

        // On a clean exit, remove the toast registration from Windows.
        try { Microsoft.Toolkit.Uwp.Notifications.ToastNotificationManagerCompat.Uninstall(); }
        catch { /* no registration to remove — nothing to clean up */ }
    }
}
