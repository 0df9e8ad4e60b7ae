using System.Linq;
using System.Windows.Forms;
using Valnovik.Common;

namespace KBackupBasic;

// Safe-to-unplug handling. The enabled pairs that live on the drive are synced first; if that sync reports a problem the drive is left alone.
// Otherwise Windows is asked to release the drive, which fails while a program still has a file open on it.

internal static class Ejector
{
    public static async void EjectWithCheck(IWin32Window owner, BackupModel model, VolumeInfo drive)
    {
        // Only enabled pairs whose volume key matches this drive are synced; if none match, the
        // sync is skipped and the drive is ejected straight away.
        var involved = model.Config.Pairs.Where(p => p.Enabled && model.VolumeOf(p)?.Key == drive.Key).Select(p => p.Id).ToList();
        if (involved.Count > 0)
        {
            var run = await model.Sync(involved, SyncTrigger.Eject, preview: false, allowLargeRemovals: false);
            // A null run counts as no problem and lets the eject go ahead; only a run that reports
            // not Ok stops it.
            if (run is not null && !run.Ok)
            {
                ValnovikDialogs.Note(owner, "KBackup", "The last sync had a problem",
                    "The drive wasn't ejected. See Activity, then try again.", icon: TaskDialogIcon.Warning);
                return;
            }
        }

        if (!WindowsPlatform.Eject(drive.Root))
        {
            ValnovikDialogs.Note(owner, "KBackup", "“" + drive.Name + "” couldn't be ejected",
                "A program may still be using it. Close it and try again, or use Safely Remove Hardware.", icon: TaskDialogIcon.Warning);
            return;
        }

        // Set only after a sync without problems and a successful eject.
        model.Banner = "“" + drive.Name + "” is backed up and safe to unplug.";
    }
}
