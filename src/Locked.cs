using Valnovik.Common;

namespace KBackupBasic;

/// <summary>The features this edition doesn't include. Nothing here or elsewhere turns them on:
/// each one only opens the locked box that says what it does.</summary>
internal static class Locked
{
    public static LockedFeature UnlimitedFolders { get; } = new("unlimited-folders", "Unlimited folders",
        "Back up as many folders as you like. Pointing a folder you already back up at a new backup folder stays free.");

    public static LockedFeature RepairTools { get; } = new("repair-tools", "Repair tools",
        "Work through the problems a sync ran into, right from Activity, and put them right so the files are backed up.");

    public static LockedFeature FixNames { get; } = new("fix-names", "Fix names for OneDrive",
        "Rename files and folders whose names OneDrive can't store (a space or a dot at the end, a name Windows " +
        "reserves, or a character such as : or ?) in one go, so the next sync backs them up.");

    public static LockedCatalog Catalog { get; } = new(Identity.Product, [UnlimitedFolders, RepairTools, FixNames]);
}
