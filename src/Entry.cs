/*
 * Holds one listed file-system item; cloud-only status is derived from its attributes and is
 * always false for directories.
 */
namespace KBackupBasic;

public sealed record Entry(
    string Path,
    string Name,
    bool IsDir,
    long Size,
    DateTime MTimeUtc,
    FileAttributes Attributes,
    bool IsLink)
{
    public bool IsCloudOnly => !IsDir && CloudFiles.IsCloudOnly(Attributes);
}
