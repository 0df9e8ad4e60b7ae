/*
 * Gives engine tests a throwaway original and backup folder over a test platform, and shortcuts to
 * plan or run one sync between them. EngineSandbox puts both folders under the platform's Dir, so
 * disposing the platform removes everything a test wrote. EngineTestPlatform reports free space
 * and volume roots from settable values, deletes outright where a real platform would recycle, and
 * picks attributes by file-name prefix so a test can fake special files without making them.
 */
namespace KBackupBasic.Tests;

/// <summary>The model's test platform for engine tests: one folder tree, a settable free space, and a
/// Recycle Bin that deletes. Files named "cloud*" look online-only, "fakedir*" look like folders.</summary>
internal sealed class EngineTestPlatform : ModelPlatform
{
    public long? Free { get; set; }
    // Set, the sandbox's original folder is a drive of its own with this much free space.
    public long? OriginalFree { get; set; }
    /// <summary>
    /// Only when OriginalFree is set does a path under Dir/orig count as its own drive. For
    /// example, with OriginalFree = 100, "Dir/orig/a.txt" reports 100 free bytes and root Dir/orig,
    /// while "Dir/backup/b.txt" reports Free and root Dir.
    /// </summary>
    private bool OnOriginalDrive(string path) => OriginalFree is not null && PathText.IsInsideOrSame(path, Path.Combine(Dir, "orig"));
    public override long? FreeBytes(string path) => OnOriginalDrive(path) ? OriginalFree : Free;
    public override string? VolumeRootOf(string path) => OnOriginalDrive(path) ? Path.Combine(Dir, "orig") : Dir;

    public override string? Recycle(string path, bool insideOneDrive)
    {
        // Folders are deleted with their contents. Nothing is kept, so a test that removes
        // something cannot get it back.
        if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
        return null;
    }

    public override FileAttributes ExtraAttributes(string path)
    {
        string name = Path.GetFileName(path);
        // The prefix test is case-sensitive, so "Cloud.txt" gets no extra attributes.
        return name.StartsWith("cloud") ? (FileAttributes)0x400000 : name.StartsWith("fakedir") ? FileAttributes.Directory : 0;
    }
}

/// <summary>A temporary original and backup folder, removed afterwards.</summary>
internal sealed class EngineSandbox : IDisposable
{
    public static readonly DateTime Old = new(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// New is five hours after Old, and Put stamps files with Old by default. A file given New is
    /// therefore strictly newer than an untouched one.
    /// </summary>
    public static readonly DateTime New = Old.AddHours(5);

    public EngineTestPlatform Platform { get; } = new();
    public string Original => Path.Combine(Platform.Dir, "orig");
    public string Backup => Path.Combine(Platform.Dir, "backup");

    public EngineSandbox()
    {
        Directory.CreateDirectory(Original);
        Directory.CreateDirectory(Backup);
    }

    /// <summary>
    /// The argument false and the forced OneDriveNames = false are fixed here, so tests vary only
    /// direction and policy.
    /// </summary>
    public static SyncRules Rules(SyncDirection d = SyncDirection.ToBackup, MirrorPolicy p = MirrorPolicy.AddOnly) =>
        new(false) { Direction = d, Policy = p, OneDriveNames = false };

    public string Put(string dir, string rel, string text = "data", DateTime? mtime = null)
    {
        string path = Path.Combine(dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, mtime ?? Old);
        return path;
    }

    public bool Has(string dir, string rel) => File.Exists(Path.Combine(dir, rel)) || Directory.Exists(Path.Combine(dir, rel));

    public PairPlan Plan(SyncRules rules) => new Planner(rules, Platform, CancellationToken.None, () => { }).Build(Original, Backup);

    public (SyncRun Run, SyncRunner Runner) Sync(SyncRules rules, bool preview = false, bool allowRemovals = false,
        CancellationToken token = default, Action<string>? afterEachCopy = null)
    {
        var job = new SyncJob(Guid.Empty, "Pair", Original, Backup, rules);
        // The pair runs as the only job, with an empty id and a no-op callback. The runner is
        // returned alongside the run so a test can inspect it after Run.
        var runner = new SyncRunner([job], Platform, token, SyncTrigger.Manual, _ => { })
        { PreviewOnly = preview, AllowLargeRemovals = allowRemovals, AfterEachCopy = afterEachCopy };
        return (runner.Run(), runner);
    }

    public void Dispose() => Platform.Dispose();
}
