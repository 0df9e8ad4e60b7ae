// SKELETON: replaced by the model and platform work (issue 4). Delete once the real types exist.
namespace KBackupBasic
{
    public abstract class BackupPlatform
    {
        public abstract string HomeFolder { get; }
        public abstract StorePaths Paths { get; }
        public abstract string MachineId { get; }
        public abstract string MachineName { get; }
        public abstract IReadOnlyList<string> OneDriveHints();
        public virtual string? Recycle(string path, bool insideOneDrive) => throw new NotImplementedException();
        public virtual bool RestoreFromRecycleBin(string originalPath) => false;
        public abstract string DriveSignature();
        public virtual IReadOnlyList<VolumeInfo> Volumes() => throw new NotImplementedException();
        public virtual FileAttributes ExtraAttributes(string path) => 0;
        public virtual void FolderCreatedOnDrive(string dir) { }
        protected static string HashMachineId(string raw) => raw;
        public virtual long? FreeBytes(string path) => null;
        public virtual string? VolumeRootOf(string path) => null;
    }

    internal sealed partial class WindowsPlatformSkeleton { }

    public static class Locations
    {
        public static IReadOnlyList<string> OneDriveRoots(BackupPlatform platform) => throw new NotImplementedException();
        public static string OneDriveDisplayName(string root) => throw new NotImplementedException();
        public static string ShortPath(string path, BackupPlatform platform) => throw new NotImplementedException();
        public static (VolumeInfo? Volume, string? Path) ResolveOriginal(FolderPair pair, IReadOnlyList<VolumeInfo> volumes, BackupPlatform platform) => throw new NotImplementedException();
        public static VolumeInfo? VolumeContaining(string path, IReadOnlyList<VolumeInfo> volumes, BackupPlatform platform) => throw new NotImplementedException();
        public static string? BackupFolder(FolderPair pair, string? oneDriveRoot) => throw new NotImplementedException();
    }

    public sealed partial class BackupModel
    {
        private bool Ready(FolderPair p, IReadOnlyList<VolumeInfo> volumes) => throw new NotImplementedException();
        private bool IsOnDrive(FolderPair p, VolumeInfo v) => throw new NotImplementedException();
        private PairRow MakeRow(FolderPair p, IReadOnlyList<VolumeInfo> volumes, string? root) => throw new NotImplementedException();
        public int Restore(IReadOnlyList<RecycledItem> items) => throw new NotImplementedException();
    }

    public static class StoreSkeleton
    {
        public static void SaveExtras(this Store store, Extras extras) => throw new NotImplementedException();
    }
}
