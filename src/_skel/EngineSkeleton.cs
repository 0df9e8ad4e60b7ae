// SKELETON: replaced by the engine work (issue 3). Delete once the real types exist.
namespace KBackupBasic;

public static class CloudFiles
{
    public static bool IsCloudOnly(FileAttributes a) => throw new NotImplementedException();
    public static bool IsCloudPlaceholder(FileAttributes a) => throw new NotImplementedException();
}

public static class IgnoreRules
{
    public static bool IsOwnTemp(string name) => throw new NotImplementedException();
    public static bool IsIgnored(string name) => throw new NotImplementedException();
    public static bool IsHiddenOrSystem(FileAttributes a) => throw new NotImplementedException();
}

public static class OneDriveNames
{
    public static bool IsSafe(string name) => throw new NotImplementedException();
    public static string Safe(string name) => throw new NotImplementedException();
    public static string Visible(string name) => throw new NotImplementedException();
}

public static class IoProblems
{
    public static bool IsDiskFull(Exception ex) => throw new NotImplementedException();
}

public sealed class CopyFailure(string message) : IOException(message);

public sealed class CloudOnlyFile(string path) : IOException(path);

public static class Copier
{
    public static void CopyFile(string from, string to, DateTime mtimeUtc, BackupPlatform platform,
        CancellationToken token, Action<long> progress) => throw new NotImplementedException();
}

public sealed class PairPlan
{
    public List<PlannedCopy> Copies { get; } = [];
    public List<PlannedFolder> Folders { get; } = [];
    public List<PlannedRemoval> Removals { get; } = [];
    public List<PlannedRemoval> Foreign { get; } = [];
    public List<string> Conflicts { get; } = [];
    public List<string> KeptNewer { get; } = [];
    public List<string> Problems { get; } = [];
    public List<PlannedSkip> Skipped { get; } = [];
    public int UpToDate { get; set; }
    public List<string> StaleTemps { get; } = [];
    public HashSet<string> Synced { get; } = [];
    public List<string> CarryPrefixes { get; } = [];
    public long TotalBytes => Copies.Sum(c => c.Size);
    public bool IsLargeRemoval => throw new NotImplementedException();
    public int RemovalFileCount => Removals.Sum(r => r.FileCount);
}

public sealed class Planner(SyncRules rules, BackupPlatform platform, CancellationToken token, Action onScanned)
{
    public PairPlan Build(string original, string backup) => throw new NotImplementedException();
}
