/*
 * Immutable records that each describe one planned action: a file copy, a skip, a removal, or a
 * folder to create; copies and folders target the backup side unless another side is given.
 */
namespace KBackupBasic;

public sealed record PlannedCopy(
    string From, string To, long Size, DateTime MTimeUtc,
    ChangeKind Kind, string Rel, Side Towards = Side.Backup,
    string? DestKey = null);

public sealed record PlannedSkip(string Rel, string Path, SkipKind Kind, string Detail);

public sealed record PlannedRemoval(
    string Path, Side From, string Rel, bool IsDir, long Size, int FileCount,
    IReadOnlyList<string> Keys);

public sealed record PlannedFolder(string Path, string Rel, Side Towards = Side.Backup);
