using System.Runtime.InteropServices;
using Valnovik.Common;

namespace KBackupBasic;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // ValnovikApp.Initialize is called before the exception mode is set, so any throw from it
        // is not routed to Report.
        ValnovikApp.Initialize();
        // Turn an unhandled GUI-thread exception into a message instead of a dead app.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Report(e.Exception);

        // The sign-in autostart launches the app straight to the tray; an ordinary launch
        // goes through the self-install step first.
        bool loginLaunch = SignInStartup.IsLoginLaunch(args);

        if (loginLaunch)
        {
            SelfInstall.SetAppUserModelId(Identity.Product);
        }
        else if (!SelfInstall.Run(Identity.Product, args))
        {
            // After the uninstall pass, the sign-in entry goes with the app.
            if (args.Any(a => string.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase)))
                RemoveSignInEntryIfUninstalled();

            return 0;   // handed off to an update, or already running
        }

        // The claim is held until Main returns, so it covers the whole message loop. Null means
        // another copy holds it.
        using var instance = SingleInstance.Claim(Identity.Product);
        if (instance == null)
            return 0;   // another copy is already running

        TrayApp app;
        // A constructor failure is logged and reported, then the process exits with 1 rather than
        // 0.
        try { app = new TrayApp(instance, loginLaunch); }
        catch (Exception ex)
        {
            Report(ex);
            return 1;
        }

        using (app)
            Application.Run(app);
        return 0;
    }

    /// <summary>
    /// Removes the sign-in entry once this app's uninstall registration is gone.
    /// A failed read merely keeps the sign-in entry.
    /// </summary>
    private static void RemoveSignInEntryIfUninstalled()
    {
        try
        {
            var paths = AppPaths.ForCurrentUser(Identity.Product);
            // A missing uninstall key opens as null, and that is the only case that removes the
            // sign-in entry.
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(paths.UninstallKey);
            if (k == null) LoginItem.Remove();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                     or UnauthorizedAccessException
                                     or IOException)
        {
            // Leave the entry as it is.
        }
    }

    /// <summary>
    /// Report can run again while its modal dialog is pumping messages. This flag stops a second
    /// dialog from stacking, and the finally block clears it once the dialog closes.
    /// </summary>
    private static bool _reporting;

    private static void Report(Exception ex)
    {
        var shown = false;
        try
        {
            var paths = AppPaths.ForCurrentUser(Identity.Product);
            new Log(Path.Combine(paths.LocalDataDir, $"{Identity.Product}.log"))
                .Write($"Unexpected problem: {ex}");
            // One question at a time; a burst of exceptions must not stack dialogs.
            if (_reporting || DateTime.UtcNow - _lastReport < TimeSpan.FromMinutes(1))
                return;
            _reporting = shown = true;
            _lastReport = DateTime.UtcNow;
            ValnovikDialogs.Note(null, Identity.Product, "Something went wrong",
                $"{Identity.Product} hit an unexpected problem, but your files are safe " +
                $"(it never changes your own folder and never deletes anything from " +
                $"OneDrive). If it keeps happening, quit {Identity.Product} from the " +
                $"notification area and open it again.\n\n{ex.Message}",
                TaskDialogIcon.Warning);
        }
        catch (Exception)
        {
            // The reporter must never itself be the crash.
        }
        finally
        {
            if (shown) _reporting = false;
        }
    }

    /// <summary>
    /// Starting at MinValue lets the first report always show a dialog.
    /// </summary>
    private static DateTime _lastReport = DateTime.MinValue;
}
