namespace KBackupBasic;

/// <summary>What the model and the sync need from the machine they run on: its folders and drives,
/// where OneDrive is, and the Recycle Bin.</summary>
public abstract class BackupPlatform
{
    public abstract string HomeFolder { get; }
    public abstract StorePaths Paths { get; }

    /// <summary>Names this computer in the profiles it saves on drives.</summary>
    public abstract string MachineId { get; }
    public abstract string MachineName { get; }

    /// <summary>Folders OneDrive may be in, most likely first; they need not exist.</summary>
    public abstract IReadOnlyList<string> OneDriveHints();

    /// <summary>Changes whenever a drive comes or goes.</summary>
    public abstract string DriveSignature();

    /// <summary>The home folder first, then each connected drive.</summary>
    public abstract IReadOnlyList<VolumeInfo> Volumes();

    /// <summary>
    /// Inside OneDrive a removed item goes to OneDrive's own recycle bin, which keeps it for weeks,
    /// so here it is simply deleted. Anywhere else it needs the computer's Recycle Bin, and a
    /// platform without one refuses rather than delete what must stay recoverable.
    /// </summary>
    public virtual string? Recycle(string path, bool insideOneDrive)
    {
        if (!insideOneDrive) throw new PlatformNotSupportedException("There is no Recycle Bin here.");
        // As on the Recycle Bin path, a missing item surfaces as an error rather than being skipped.
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        else if (File.Exists(path)) File.Delete(path);
        else throw new FileNotFoundException($"“{PathText.NameOf(path)}” isn't there any more.", path);
        return null;
    }

    /// <summary>Puts an item back from the Recycle Bin; false when it can't be found there.</summary>
    public virtual bool RestoreFromRecycleBin(string originalPath) => false;

    /// <summary>Attributes the file system doesn't report by itself, merged into the listing's.</summary>
    public virtual FileAttributes ExtraAttributes(string path) => 0;

    /// <summary>A folder KBackup made on a drive for itself: hidden, so it doesn't sit among the
    /// person's own folders.</summary>
    public virtual void FolderCreatedOnDrive(string dir)
    {
        try { File.SetAttributes(dir, File.GetAttributes(dir) | FileAttributes.Hidden); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Free space on the drive holding the path; null when it can't be told.</summary>
    public virtual long? FreeBytes(string path)
    {
        try { return VolumeRootOf(path) is { } root ? new DriveInfo(root).AvailableFreeSpace : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>The root of the innermost drive holding the path, or null.</summary>
    public virtual string? VolumeRootOf(string path)
    {
        try
        {
            return DriveInfo.GetDrives().Select(d => d.Name)
                .Where(root => PathText.IsInsideOrSame(path, root))
                .OrderByDescending(root => PathText.Full(root).Length).FirstOrDefault();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
