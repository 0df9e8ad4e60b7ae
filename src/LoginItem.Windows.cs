using System;
using System.IO;
using Microsoft.Win32;

namespace KBackupBasic;

/// <summary>
/// The sign-in launch entry, under this user's own key.
///
/// It writes HKCU\Software\Microsoft\Windows\CurrentVersion\Run - the per-user twin of the machine-wide
/// Run key, which an unelevated program may touch.
///
/// Turning a launch on may also clear the user's own switch in StartupApproved, so the entry is not
/// left switched off; turning it off leaves that switch alone.
/// </summary>
internal static class LoginItem
{
    /// <summary>
    /// The same name is used in both Run and StartupApproved\Run; changing it orphans entries
    /// already written.
    /// </summary>
    private static string ValueName => "VALNOVIK.KBackup";

    public static string? CurrentCommand()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            // A missing key, a non-string value or a denied read all come back as null, which
            // IsEnabled reads as off.
            return run?.GetValue(ValueName) as string;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    /// <summary>In the Run list with a command.</summary>
    public static bool IsEnabled => !string.IsNullOrWhiteSpace(CurrentCommand());

    /// <summary>
    /// Windows' own switch, kept beside the value in StartupApproved: an entry the user turned off
    /// there reads as switched off.
    /// </summary>
    public static bool IsSwitchedOffByUser
    {
        get
        {
            try
            {
                using var approved = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run");
                // Only a binary value counts; no value at all, or one of another type, means the
                // user has not switched it off.
                return approved?.GetValue(ValueName) is byte[] v && !SignInStartup.IsApproved(v);
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return false; }
        }
    }

    /// <summary>Gone from the Run list and from Windows' switch - no choice is kept.</summary>
    public static void Remove()
    {
        try
        {
            // The Run key is closed before StartupApproved is opened; DeleteValue with false does
            // nothing when the value is absent.
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) run?.DeleteValue(ValueName, false);
            using var approved = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", true);
            approved?.DeleteValue(ValueName, false);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException or ArgumentException) { }
    }

    /// <summary>Null once done; an error sentence when Windows said no.</summary>
    public static string? Set(bool on, bool clearUserSwitch = true)
    {
        try
        {
            if (on)
            {
                string? exe = Application.ExecutablePath;
                // Checked before any registry write, so a failure here leaves both keys as they
                // were.
                if (exe == null) return "Windows didn't say where KBackup is, so it can't be added to the sign-in list.";
                // CreateSubKey makes the Run key if it is missing, so the write does not depend on
                // it already existing.
                using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    run.SetValue(ValueName, SignInStartup.Command(exe), RegistryValueKind.String);
                // Deleting the StartupApproved value drops the user's "off" switch, so a freshly
                // enabled entry is not left disabled.
                if (clearUserSwitch)
                {
                    using var approved = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", true);
                    approved?.DeleteValue(ValueName, false);
                }
            }
            else
            {
                // Only the Run value goes; a StartupApproved switch stays for the next time the
                // entry is turned on.
                using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                run?.DeleteValue(ValueName, false);
            }
            return null;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException or ArgumentException)
        { return "Windows didn't allow the change (" + e.Message + ")."; }
    }
}
