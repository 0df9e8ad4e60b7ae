/*
 * Declares the small value sets for changes, copy and sync stages, mirror policies, sides, skips,
 * directions and sync triggers, plus a text-flow value in another namespace.
 */
#nullable disable warnings

namespace KBackupBasic
{
    public enum ChangeKind { Added, Updated, Removed }

    public enum CopyStage { ReadOriginal, WriteBackup, ReplaceBackup }

    public enum MirrorPolicy { AddOnly, FollowDeletes, Identical }

    public enum Side { Original, Backup }

    public enum SkipKind { Name, Type, CloudOnly }

    public enum SyncDirection { ToBackup, ToOriginal, Both }

    public enum SyncStage { Scanning, Copying }

    public enum SyncTrigger { Manual, DriveConnected, Launch, Scheduled, FileChanged, Eject }
}

namespace Valnovik.Common
{
    public enum TextFlow { Neutral, LeftToRight, RightToLeft }
}
