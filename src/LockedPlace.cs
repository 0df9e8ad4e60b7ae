/*
 * Lists eleven interface places as an enum; nothing here defines what locking them does.
 */
#nullable disable warnings

namespace KBackupBasic
{
    public enum LockedPlace
    {
        SyncBar,
        DirectionPicker,
        PolicyPicker,
        AddFolder,
        FoldersFooter,
        DriveCard,
        SettingsAutomation,
        SettingsFolders,
        SettingsUpdates,
        ActivityTools,
        Menus
    }
}
