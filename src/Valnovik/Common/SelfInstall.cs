using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Valnovik.Common;

/// <summary>
/// The per-user install: a copy launched from anywhere else puts itself in the product's install
/// folder, registers its uninstall entry and hands over to the installed copy.
/// </summary>
public static class SelfInstall
{
    private const string UninstallSwitch = "--uninstall";
    private static readonly TimeSpan QuitWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The runtime a program here is started through, or null where it starts by itself. Under
    /// Mono the process is the runtime, so Environment.ProcessPath names it, not the program.
    /// </summary>
    public static string? Runtime => Type.GetType("Mono.Runtime") is null ? null : Environment.ProcessPath;

    /// <summary>A command that starts the program at exe with these arguments.</summary>
    public static string CommandLine(string exe, string arguments) =>
        (Runtime is { } runtime ? Quote(runtime) + " " : "") + Quote(exe) + " " + arguments;

    /// <summary>True when this copy should run; false once it has handed over or uninstalled.</summary>
    public static bool Run(ProductInfo product, string[] args)
    {
        var paths = AppPaths.ForCurrentUser(product);
        // The program's own file; Environment.ProcessPath would be the runtime under Mono.
        var exe = Application.ExecutablePath;
        bool uninstall = args.Contains(UninstallSwitch, StringComparer.OrdinalIgnoreCase);
        try
        {
            if (uninstall)
            {
                Uninstall(product, paths, exe);
                return false;
            }
            if (paths.IsInstalledCopy(exe))
            {
                SetAppUserModelId(product);
                return true;
            }
            Install(product, paths, exe);
            Start(Path.Combine(paths.InstallDir, Path.GetFileName(exe)), args);
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException or System.ComponentModel.Win32Exception)
        {
            new Log(Path.Combine(paths.LocalDataDir, $"{product}.log")).Write($"Install step failed: {e.Message}");
            // A copy that can't install still runs from where it is; a failed uninstall stops.
            return !uninstall;
        }
    }

    public static void SetAppUserModelId(ProductInfo product)
    {
        ValnovikNative.SetCurrentProcessExplicitAppUserModelID(product.AppUserModelId);
    }

    private static void Install(ProductInfo product, AppPaths paths, string exe)
    {
        // A running copy holds its files open, so it goes first. Under Mono named mutexes are per
        // process, so no running copy is seen here and this answers at once.
        SingleInstance.AskToQuit(product, QuitWait);
        Directory.CreateDirectory(paths.InstallDir);
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(exe)!))
            File.Copy(file, Path.Combine(paths.InstallDir, Path.GetFileName(file)), true);

        using var key = Registry.CurrentUser.CreateSubKey(paths.UninstallKey);
        key.SetValue("DisplayName", product.Name);
        key.SetValue("Publisher", product.Company);
        key.SetValue("DisplayVersion", typeof(SelfInstall).Assembly.GetName().Version!.ToString(3));
        key.SetValue("InstallLocation", paths.InstallDir);
        key.SetValue("UninstallString", CommandLine(Path.Combine(paths.InstallDir, Path.GetFileName(exe)), UninstallSwitch));
    }

    private static void Uninstall(ProductInfo product, AppPaths paths, string exe)
    {
        SingleInstance.AskToQuit(product, QuitWait);
        if (Directory.Exists(paths.InstallDir))
        {
            try { Directory.Delete(paths.InstallDir, true); }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && paths.IsInstalledCopy(exe)
                                      && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Windows keeps a running program's own file locked, so the folder is removed by
                // a shell once this process has gone.
                Process.Start(new ProcessStartInfo("cmd.exe",
                    $"/c ping -n 4 127.0.0.1 >nul & rmdir /s /q {Quote(paths.InstallDir)}")
                    { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
            }
        }
        Registry.CurrentUser.DeleteSubKeyTree(paths.UninstallKey, false);
    }

    private static void Start(string exe, string[] args)
    {
        var arguments = string.Join(" ", args.Select(Quote));
        var start = Runtime is { } runtime
            ? new ProcessStartInfo(runtime, (Quote(exe) + " " + arguments).TrimEnd())
            : new ProcessStartInfo(exe, arguments);
        start.UseShellExecute = false;
        start.WorkingDirectory = Path.GetDirectoryName(exe);
        Process.Start(start)?.Dispose();
    }

    private static string Quote(string s) => "\"" + s + "\"";
}
