namespace KBackupBasic;

/// <summary>Where things are: the OneDrive folders, a pair's two folders, and how a path is shown.</summary>
public static class Locations
{
    /// <summary>The OneDrive folders that exist, each listed once, in the platform's order.</summary>
    public static IReadOnlyList<string> OneDriveRoots(BackupPlatform platform)
    {
        var roots = new List<string>();
        foreach (var hint in platform.OneDriveHints())
        {
            try
            {
                if (Directory.Exists(hint) && !roots.Any(r => PathText.Same(r, hint))) roots.Add(PathText.Full(hint));
            }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or IOException) { }
        }
        return roots;
    }

    /// <summary>OneDrive's folder goes by its own name ("OneDrive", "OneDrive - Contoso"); a folder
    /// chosen by hand is shown as OneDrive's too.</summary>
    public static string OneDriveDisplayName(string root)
    {
        var name = PathText.NameOf(root);
        return name.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase) ? name : $"OneDrive ({name})";
    }

    /// <summary>A folder in the home folder reads "Documents › Letters"; anything else is its full path.</summary>
    public static string ShortPath(string path, BackupPlatform platform)
    {
        var rel = PathText.Relative(path, platform.HomeFolder);
        if (rel is null) return PathText.Full(path);
        return rel.Length == 0 ? PathText.NameOf(PathText.Full(platform.HomeFolder)) : string.Join(" › ", PathText.Parts(rel));
    }

    /// <summary>The connected volume a pair's original is on and the original's path there; both
    /// null when its drive isn't connected.</summary>
    public static (VolumeInfo? Volume, string? Path) ResolveOriginal(FolderPair pair, IReadOnlyList<VolumeInfo> volumes, BackupPlatform platform)
    {
        // By id, or by name where either side has no id.
        var volume = WithHome(volumes, platform).FirstOrDefault(v => pair.VolumeId is null || v.Id is null
            ? !pair.IsThisPc && string.Equals(pair.VolumeName, v.Name, StringComparison.OrdinalIgnoreCase)
            : pair.VolumeId == v.Id);
        if (volume is null) return (null, null);
        return (volume, Path.Combine(new[] { volume.Root }.Concat(PathText.Parts(pair.SourceRelPath)).ToArray()));
    }

    /// <summary>The innermost volume holding the path, so a folder in the home folder belongs to
    /// the home folder's entry rather than to the drive it is on.</summary>
    public static VolumeInfo? VolumeContaining(string path, IReadOnlyList<VolumeInfo> volumes, BackupPlatform platform)
    {
        return WithHome(volumes, platform).Where(v => PathText.IsInsideOrSame(path, v.Root))
            .OrderByDescending(v => PathText.Full(v.Root).Length).FirstOrDefault();
    }

    /// <summary>Where a pair's backup is; null when it goes into OneDrive and OneDrive isn't found.</summary>
    public static string? BackupFolder(FolderPair pair, string? oneDriveRoot)
    {
        if (pair.DestinationPath is { } destination) return destination;
        if (oneDriveRoot is null || PathText.Parts(pair.BackupRelPath).Length == 0) return null;
        return Path.Combine(new[] { oneDriveRoot }.Concat(PathText.Parts(pair.BackupRelPath)).ToArray());
    }

    // The home folder is always there, even when a list of volumes was taken without it.
    private static IEnumerable<VolumeInfo> WithHome(IReadOnlyList<VolumeInfo> volumes, BackupPlatform platform)
    {
        return volumes.Any(v => v.Id == VolumeInfo.ThisPcId)
            ? volumes
            : volumes.Append(new VolumeInfo(VolumeInfo.ThisPcId, "This PC", platform.HomeFolder, IsSystem: true));
    }
}
