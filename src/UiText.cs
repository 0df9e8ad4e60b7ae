namespace KBackupBasic;

// The app's own wording, kept out of the form.
public static class UiText
{
    /// <summary>Card title for the main window and the tray status item.</summary>
    public static string CardTitle(BackupModel m)
    {
        if (m.Busy)
        {
            var p = m.Progress;
            // Any stage other than Scanning is shown as syncing the current pair.
            return p.Stage != SyncStage.Scanning ? $"Syncing “{p.PairName}”…" : "Checking for changes…";
        }
        if (m.SyncBlocker is { } blocker) return blocker;
        int ready = m.ReadyPairs.Count;
        return $"Ready to sync {ready} folder{(ready == 1 ? "" : "s")}";
    }

    /// <summary>Second card line: live progress while working, else the last outcome/guidance.</summary>
    public static string CardSubtitle(BackupModel m)
    {
        if (m.Busy)
        {
            var p = m.Progress;
            // Formatted with the user's culture, e.g. 12345 becomes "12,345" in English.
            if (p.Stage == SyncStage.Scanning)
                return $"{p.Scanned.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)} files compared" +
                       (p.PairName.Length == 0 ? "" : " · " + p.PairName);
            // Shows the file in progress as one past those done, capped at the total so the last
            // file reads "n of n".
            var line = $"{Math.Min(p.FilesDone + 1, p.FilesTotal)} of {p.FilesTotal} files · {Fmt.Bytes(p.BytesDone)} of {Fmt.Bytes(p.BytesTotal)}";
            return p.CurrentFile.Length == 0 ? line : line + "\n" + p.CurrentFile;
        }
        if (m.Message is { } message) return message;
        if (m.LastRun is { } run) return "Last sync: " + Fmt.When(run.Finished) + " · " + run.Headline;
        if (!m.Config.AutoSyncOnConnect) return "Automatic sync is off; use Sync now.";
        return "KBackup will also sync automatically whenever the drive is connected.";
    }

    public static bool CardSubtitleIsWarning(BackupModel m)
        => !m.Busy && (m.Message is not null || m.LastRun is { Ok: false });

    /// <summary>The "drive · pc" top chip.</summary>
    public static (bool Ok, string Text) DriveChip(BackupModel m)
    {
        // With no drive but "This PC" pairs, the chip still reads as OK.
        if (m.ConnectedDriveNames.Count == 0)
            return (m.HasThisPcPairs, m.HasThisPcPairs ? "This PC" : "No drive connected");
        return (true, string.Join(", ", m.ConnectedDriveNames));
    }

    public static (bool Ok, string Text) OneDriveChip(BackupModel m)
        => m.OneDriveRoot is { } root
            ? (true, Locations.OneDriveDisplayName(root))
            : (false, "OneDrive not found");

    public static string TrayHeader(BackupModel m)
    {
        if (m.Busy)
        {
            var p = m.Progress;
            // Unlike the card title, any non-copying stage reads as checking.
            return p.Stage != SyncStage.Copying
                ? "Checking for changes…"
                : $"Syncing “{p.PairName}” — {(int)(p.Fraction * 100)}%";
        }
        if (m.SyncBlocker is { } blocker) return blocker;
        int ready = m.ReadyPairs.Count;
        return $"Ready: {ready} folder{(ready == 1 ? "" : "s")} selected";
    }

    public static string TrayTip(BackupModel m)
    {
        var text = m.Busy
            ? (m.Progress is { Stage: SyncStage.Copying } p ? $"KBackup is syncing — {(int)(p.Fraction * 100)}%" : "KBackup is syncing")
            : (m.LastRun is { } run ? $"KBackup — last sync {Fmt.When(run.Finished)}: {run.Headline}" : "KBackup");
        // 63 is the tray tooltip limit the clip keeps to.
        return Clip(text, 63);
    }

    public static string Clip(string text, int max)
    {
        // NotifyIcon.Text must be one line and stay within its length limit.
        var s = text.Replace('\r', ' ').Replace('\n', ' ');
        // Keeps max - 1 characters plus the ellipsis, so the result is exactly max long; e.g. 200
        // characters at 63 becomes 62 and "…".
        return s.Length > max ? s[..(max - 1)] + "…" : s;
    }

    /// <summary>
    /// Errors win over cancellation: a cancelled run with errors still reports problems.
    /// </summary>
    public static string NotificationTitle(SyncRun run)
        => run.Fatal is null && run.Errors.Count == 0
            ? (run.Cancelled ? "KBackup sync stopped" : "KBackup sync complete")
            : "KBackup finished with problems";

    /// <summary>
    /// Notifications must be on; a manual sync started while the window is in front gets no balloon.
    /// </summary>
    public static bool ShouldNotify(AppConfig config, SyncRun run, bool windowInFront)
        => config.Notifications && !(run.Trigger == SyncTrigger.Manual && windowInFront);

    /// <summary>"When · Manual · took 42s · Documents"</summary>
    public static string RunSubtitle(SyncRun run)
    {
        var parts = new List<string> { Fmt.When(run.Started), TriggerText.Title(run.Trigger), "took " + Fmt.Duration(run.Finished - run.Started) };
        if (run.PairNames.Count > 0) parts.Add(string.Join(", ", run.PairNames));
        return string.Join(" · ", parts);
    }

    public static string ChangeBadge(ChangeKind kind) => kind == ChangeKind.Added ? "NEW" : kind == ChangeKind.Removed ? "REMOVED" : "UPDATED";

    public static string LeafOf(string rel) => PathText.LastPart(rel);

    public static string FolderOf(string pairName, string rel)
    {
        string parent = PathText.ParentRel(rel);
        // A file at the pair's root shows just the pair name as its folder.
        return parent.Length == 0 ? pairName : pairName + "/" + parent;
    }
}
