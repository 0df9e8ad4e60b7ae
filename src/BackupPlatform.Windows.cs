using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace KBackupBasic;

/// <summary>The Windows half of <see cref="BackupPlatform"/>: where the settings and the log live, the registry reads, and Recycle Bin and eject through COM.</summary>
internal sealed class WindowsPlatform : BackupPlatform
{
    private readonly string _machineRaw;

    public WindowsPlatform()
    {
        var p = Valnovik.Common.AppPaths.ForCurrentUser(Identity.Product);
        Paths = new StorePaths(p.SettingsFile, Path.Combine(p.LocalDataDir, "history.json"), Path.Combine(p.LocalDataDir, "KBackup.log"), Path.Combine(p.LocalDataDir, "Temp"));
        // When the registry gives no MachineGuid, machine name and user name joined by "|" stand
        // in, so the id still stays the same from run to run on one machine and account.
        _machineRaw = ReadMachineGuid() ?? Environment.MachineName + "|" + Environment.UserName;
    }

    public override string HomeFolder => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public override StorePaths Paths { get; }

    /// <summary>
    /// Hashed on every read, so the raw GUID or name pair is never handed out directly.
    /// </summary>
    public override string MachineId => HashMachineId(_machineRaw);
    public override string MachineName => Environment.MachineName;

    // ---- where OneDrive keeps its folders ----------------------------------
    // Windows keeps every OneDrive account's folder in the registry, and the environment variables when
    // the process was started after sign-in. Both are read: the registry first, the variables cover
    // a machine whose registry won't say. A folder seen twice is listed once.
    public override IReadOnlyList<string> OneDriveHints()
    {
        var found = new List<string>();

        try
        {
            using var accounts = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts");
            if (accounts != null)
            {
                // The sort keeps the order the same on every run.
                foreach (var name in accounts.GetSubKeyNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                    using (var account = accounts.OpenSubKey(name)) Add(account?.GetValue("UserFolder") as string);
            }
            using var one = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive");
            Add(one?.GetValue("UserFolder") as string);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }

        Add(Environment.GetEnvironmentVariable("OneDriveCommercial"));
        Add(Environment.GetEnvironmentVariable("OneDriveConsumer"));
        Add(Environment.GetEnvironmentVariable("OneDrive"));

        return found;

        void Add(string? path) { if (!string.IsNullOrWhiteSpace(path) && !found.Contains(path, StringComparer.OrdinalIgnoreCase)) found.Add(path); }
    }

    // ---- sending a folder to the Recycle Bin and getting it back -----------
    //
    // VisualBasic.FileIO puts it in the Recycle Bin - the OS-supplied, tested way.
    public override string? Recycle(string path, bool insideOneDrive)
    {
        // Inside OneDrive the base class decides what happens; only other paths go straight to the
        // Recycle Bin here.
        if (insideOneDrive) return base.Recycle(path, true);

        // Anything that is not an existing directory goes to DeleteFile, so a missing path
        // surfaces as that call's exception rather than being skipped.
        if (Directory.Exists(path)) FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        else FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        return null;
    }

    // Windows' Recycle Bin is a virtual folder, and a folder inside a virtual folder has no path - so this
    // asks Explorer's own Shell.Application: it owns that folder, knows each entry's "Original Location"
    // (System.Recycle.DeletedFrom) and can send one back.
    public override bool RestoreFromRecycleBin(string originalPath)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType == null) return false;

            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic bin = shell.NameSpace(10);      // CSIDL 10 = CSIDL_BITBUCKET, the Recycle Bin.

            // Normalised first, so relative input and the Recycle Bin's own full paths can be
            // compared.
            string original = Path.GetFullPath(originalPath);
            foreach (dynamic item in bin.Items())
            {
                // Details column 1 is read as the folder the entry was deleted from.
                string? dir = bin.GetDetailsOf(item, 1) as string;
                string? name = item.Name as string;
                if (dir == null || name == null) continue;
                // Two matches are tried: the entry's own display name, and the same name without
                // its extension, which Explorer hides for known file types.
                if (!string.Equals(Path.Join(dir, name), original, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(Path.Join(dir, name), Path.Join(Path.GetDirectoryName(original), Path.GetFileNameWithoutExtension(original)), StringComparison.OrdinalIgnoreCase))
                    continue;

                // Explorer's own Restore entry where its name matches; otherwise the verb by its canonical name.
                foreach (dynamic? verb in item.Verbs())
                {
                    // Menu names carry "&" accelerator marks, e.g. "&Restore", which are stripped
                    // before comparing.
                    string verbName = ((string)verb.Name).Replace("&", "");
                    if (verbName.Equals("Restore", StringComparison.OrdinalIgnoreCase) || verbName.Equals("Undelete", StringComparison.OrdinalIgnoreCase))
                    { verb.DoIt(); return true; }
                }
                // Returns true once a verb has been invoked; whether the item actually came back
                // is not checked.
                item.InvokeVerb("undelete");
                return true;
            }
        }
        catch (Exception e) when (e is COMException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or ArgumentException) { }
        // No match, no shell, or any COM or binding failure all read as false.
        return false;
    }

    /// <summary>Explorer's Eject verb on the drive; true once the drive is gone.</summary>
    public static bool Eject(string root)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType == null) return false;
            dynamic shell = Activator.CreateInstance(shellType)!;
            // ParseName wants a drive root ending in one backslash, so "E:", "E:\" and "E:\\" all
            // become "E:\".
            dynamic folder = shell.NameSpace(17).ParseName(root.TrimEnd('\\') + "\\");   // CSIDL 17 = CSIDL_DRIVES, "My Computer".
            if (folder == null) return false;
            folder.InvokeVerb("Eject");
            // Waits at most 20 × 150 ms = 3 s for the drive to disappear before giving up.
            for (int i = 0; i < 20 && Directory.Exists(root); i++) Thread.Sleep(150);
            return !Directory.Exists(root);
        }
        catch (Exception e) when (e is COMException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Concatenated drive roots, e.g. "C:\D:\"; any change in mounted drives changes the string,
    /// and a failed read gives "".
    /// </summary>
    public override string DriveSignature()
    { try { return string.Join("", Environment.GetLogicalDrives()); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; } }

    /// <summary>
    /// The home folder as "This PC", then each ready drive, named and identified by what Windows
    /// says of it. A drive inside the home folder is already part of it, and one that is no real
    /// disk (a RAM or unknown drive, such as a system's own pseudo file systems) is left out.
    /// </summary>
    public override IReadOnlyList<VolumeInfo> Volumes()
    {
        var list = new List<VolumeInfo> { new(VolumeInfo.ThisPcId, "This PC", HomeFolder, IsSystem: true) };
        // Mono gives no system folder; there the drive holding the home folder is the system's.
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory is { Length: > 0 } system ? system : HomeFolder);
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return list; }
        foreach (var d in drives)
        {
            try
            {
                if (d.DriveType is DriveType.Ram or DriveType.Unknown or DriveType.NoRootDirectory || !d.IsReady) continue;
                if (PathText.IsInsideOrSame(d.Name, HomeFolder)) continue;
                // Without the volume call a drive is still listed, by its kind and with no id.
                (string? Label, string? Serial, string? FileSystem) details = default;
                try { details = Native.VolumeDetails(d.Name); }
                catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
                var (label, serial, fileSystem) = details;
                var name = !string.IsNullOrWhiteSpace(label) ? label!
                    : d.DriveType == DriveType.Removable ? "USB Drive" : "Local Disk";
                list.Add(new(serial, name, d.Name, systemRoot is not null && PathText.Same(d.Name, systemRoot),
                    fileSystem?.ToUpperInvariant() is "FAT" or "FAT32" or "EXFAT"));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return list;
    }

    // A salted SHA-256: the same for the same machine on every run, and nothing of the GUID or the
    // names can be read back from what is written on a drive.
    private static string HashMachineId(string raw)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("KBackup machine|" + raw));
        return string.Concat(hash.Take(16).Select(b => b.ToString("x2")));
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view is forced so a 32-bit process still reads the real MachineGuid
            // rather than a redirected copy.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    private static class Native
    {
        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformationW(string root, StringBuilder volumeName, int volumeNameSize, out uint serial, out uint maxComponentLength, out uint flags, StringBuilder fileSystemName, int fileSystemNameSize);

        /// <summary>The volume's label, its serial as XXXX-XXXX and its file system; all null when Windows can't read it.</summary>
        public static (string? Label, string? Serial, string? FileSystem) VolumeDetails(string root)
        {
            // 261 = MAX_PATH + 1, large enough for any label or file-system name plus its
            // terminator.
            var label = new StringBuilder(261);
            var fileSystem = new StringBuilder(261);
            if (!GetVolumeInformationW(root, label, label.Capacity, out uint serial, out _, out _, fileSystem, fileSystem.Capacity))
                return (null, null, null);
            // The 32-bit serial is split into its high and low 16 bits, e.g. 0x1A2B3C4D prints as
            // "1A2B-3C4D".
            return (label.ToString(), $"{serial >> 16:X4}-{serial & 0xFFFFu:X4}", fileSystem.ToString());
        }
    }
}
