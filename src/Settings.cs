using Valnovik.Common;

namespace KBackupBasic;

/// <summary>The program's settings, kept in the settings file.</summary>
public sealed class AppConfig
{
    public List<FolderPair> Pairs { get; set; } = [];
    public bool AutoSyncOnConnect { get; set; } = true;
    public bool Notifications { get; set; } = true;
    public bool SyncOnSave { get; set; }

    /// <summary>0 is off; otherwise 30, 60, 120 or 240.</summary>
    public int ScheduleMinutes { get; set; }

    /// <summary>Keeps the updates inbox: what a sync copied in, until it is looked at.</summary>
    public bool UpdatedMarks { get; set; } = true;

    /// <summary>Adds a drive's top folders ending in "-EXT" by themselves.</summary>
    public bool AutoExt { get; set; }

    /// <summary>Takes over the folder choices another computer saved on a drive.</summary>
    public bool ShareProfiles { get; set; }

    /// <summary>A OneDrive folder chosen by hand; null follows the one found.</summary>
    public string? OneDriveRootPath { get; set; }

    public bool HasCompletedFirstRun { get; set; }
    public bool TrayHintShown { get; set; }
    public bool SignInDefaultApplied { get; set; }

    public AppConfig Clone()
    {
        var copy = (AppConfig)MemberwiseClone();
        copy.Pairs = Pairs.Select(p => p.Clone()).ToList();
        return copy;
    }
}

/// <summary>
/// One folder and its backup: the original is a path relative to its volume, the backup a path
/// relative to the OneDrive folder, or DestinationPath when it is somewhere else.
/// </summary>
public sealed class FolderPair
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public bool Enabled { get; set; } = true;

    /// <summary>The volume's id; null when the drive gave none, and then the name decides.</summary>
    public string? VolumeId { get; set; }
    public string VolumeName { get; set; } = "";
    public string SourceRelPath { get; set; } = "";
    public string BackupRelPath { get; set; } = "";
    public string? DestinationPath { get; set; }
    public SyncDirection Direction { get; set; }
    public MirrorPolicy Policy { get; set; }

    /// <summary>Paths relative to the original that are left out.</summary>
    public List<string>? Excluded { get; set; }

    public DateTime? LastSync { get; set; }
    public bool? LastOk { get; set; }
    public string? LastSummary { get; set; }

    /// <summary>The folder's own name; a whole drive goes by the drive's name.</summary>
    public string Name => SourceRelPath.Length == 0 ? VolumeName : PathText.NameOf(SourceRelPath);

    public string VolumeKey => VolumeId ?? "name:" + VolumeName;

    public bool IsThisPc => VolumeId == VolumeInfo.ThisPcId;

    /// <summary>What the drive's profile keeps of the pair; a change here rewrites it.</summary>
    public string Signature => string.Join("|", VolumeKey, SourceRelPath, BackupRelPath, Enabled,
        Direction, Policy, DestinationPath);

    public FolderPair Clone()
    {
        var copy = (FolderPair)MemberwiseClone();
        copy.Excluded = Excluded?.ToList();
        return copy;
    }
}

/// <summary>A place folders can come from: the home folder, or a connected drive.</summary>
public sealed record VolumeInfo(string? Id, string Name, string Root, bool IsSystem = false, bool IsFat = false)
{
    /// <summary>The id of the home folder's entry.</summary>
    public const string ThisPcId = "this-pc-home";

    /// <summary>Matches FolderPair.VolumeKey.</summary>
    public string Key => Id ?? "name:" + Name;

    public string DisplayName => Id == ThisPcId ? Name : $"{Name} ({Root.TrimEnd('\\')})";
}

/// <summary>The folder choices a computer saved on a drive.</summary>
public sealed class DriveProfile
{
    public string Machine { get; set; } = "";
    public string SavedBy { get; set; } = "";
    public DateTime SavedAt { get; set; }
    public List<ProfilePair> Pairs { get; set; } = [];
}

/// <summary>Where the program keeps its files.</summary>
public sealed record StorePaths(string SettingsFile, string HistoryFile, string LogFile, string TempDir);

/// <summary>Who this program is, for its files, its window and the maker's shared code.</summary>
internal static class Identity
{
    public static ProductInfo Product { get; } = new("KBackup", "VALNOVIK", "VALNOVIK.KBackup");
}
