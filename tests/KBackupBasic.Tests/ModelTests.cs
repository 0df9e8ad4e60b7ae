using System.Diagnostics;
using System.Text.Json;

namespace KBackupBasic.Tests;

public class ModelTests
{
    /// <summary>
    /// On timeout this gives null instead of throwing. The task keeps running.
    /// </summary>
    private static async Task<SyncRun?> Within(Task<SyncRun> task, int ms = 15000) =>
        await Task.WhenAny(task, Task.Delay(ms)) == task ? task.Result : null;

    private static TaskCompletionSource<SyncRun> NextRun(BackupModel m)
    {
        // Asynchronous continuations keep the awaiting test from running inside the model's
        // RunFinished call.
        var next = new TaskCompletionSource<SyncRun>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is never removed, and later runs call it again, hence TrySetResult.
        m.RunFinished += r => next.TrySetResult(r);
        return next;
    }

    // Sync now and Preview as the program joins them: BackupModel over a platform, into OneDrive.
    [Fact]
    public async Task SyncNowCopiesThenIsUpToDate_AndPreviewCopiesNothing()
    {
        using var pf = new ModelPlatform();
        var od = pf.Folder("OneDrive");
        var docs = pf.Folder("home", "Documents");
        File.WriteAllText(Path.Combine(docs, "letter.txt"), "hello");
        var m = new BackupModel(pf);
        Assert.Null(m.AddPair(docs, Path.Combine(od, "Docs")));

        SyncRun? previewed = null;
        m.PreviewReady += r => previewed = r;
        var idleAgain = false;
        // Records whether the model was idle at its latest Changed.
        m.Changed += () => idleAgain = !m.Busy;
        var preview = await m.Preview();
        Assert.Same(preview, previewed);
        // The window and the tray hear that the model is idle again.
        Assert.True(idleAgain);
        Assert.Contains(preview!.PreviewLines, l => l.StartsWith("Documents/letter.txt"));
        Assert.False(File.Exists(Path.Combine(od, "Docs", "letter.txt")));
        // A preview never enters history.
        Assert.Empty(m.History);

        var first = await m.Sync();
        Assert.Equal("hello", File.ReadAllText(Path.Combine(od, "Docs", "letter.txt")));
        Assert.Equal("letter.txt", Assert.Single(first!.Changes).RelPath);
        Assert.Equal(first.Id, m.SelectedRunId);
        Assert.Equal("1 file copied", m.Config.Pairs[0].LastSummary);

        var second = await m.Sync();
        Assert.Equal("Everything is up to date", second!.Headline);
        // History lists the newest run first.
        Assert.Equal([second.Id, first.Id], m.History.Select(r => r.Id));
    }

    [Fact]
    public async Task SettingsHistoryExtrasAndLogSurviveARestart()
    {
        using var pf = new ModelPlatform();
        var od = pf.Folder("OneDrive");
        var docs = pf.Folder("home", "Documents");
        // Only gone is marked as being in the recycle bin, so a restore of both brings back one,
        // and kept stays listed after the restart.
        var gone = new RecycledItem(Guid.NewGuid(), Path.Combine(docs, "old.txt"), DateTime.UtcNow);
        var kept = gone with { Path = Path.Combine(docs, "older.txt") };
        new Store(pf).SaveExtras(new Extras { Recycled = { gone, kept } });
        pf.InRecycleBin.Add(gone.Path);

        var m = new BackupModel(pf);
        Assert.Null(m.AddPair(docs, Path.Combine(od, "Docs")));
        m.SetSchedule(60);
        Assert.NotNull(await m.Sync());
        Assert.Equal(1, m.Restore([gone, kept]));

        var again = new BackupModel(pf);
        var pair = Assert.Single(again.Config.Pairs);
        Assert.True(pair.IsThisPc);
        Assert.Equal(("Documents", "Docs"), (pair.SourceRelPath, pair.BackupRelPath));
        Assert.Equal(60, again.Config.ScheduleMinutes);
        Assert.Equal(SyncTrigger.Manual, Assert.Single(again.History).Trigger);
        Assert.Equal(kept, Assert.Single(again.Recycled));
        Assert.Contains("Sync started (Manual): Documents", pf.LogText);
        Assert.Contains("Restored from the Recycle Bin: " + gone.Path, pf.LogText);
        Assert.True(File.Exists(Path.Combine(pf.Dir, "local", "extras.json")));
    }

    [Fact]
    public void OneDrivesTopFolderIsRefusedAndChangingTheBackupFolderMovesAPairIntoOneDrive()
    {
        using var pf = new ModelPlatform();
        var od = pf.Folder("OneDrive");
        var docs = pf.Folder("home", "Documents");
        var m = new BackupModel(pf);
        // OneDrive's top folder is refused with this message, and no pair is added.
        Assert.Equal(BackupModel.NotOneDriveMessage, m.AddPair(docs, od));
        Assert.Empty(m.Config.Pairs);
        Assert.Null(m.AddPair(docs, Path.Combine(pf.Folder("Cloud"), "Docs")));
        var id = Assert.Single(m.Config.Pairs).Id;
        // Moving the backup of a pair kept outside OneDrive into OneDrive is accepted.
        Assert.Null(m.SetBackup(id, pf.Folder("OneDrive", "Docs")));
        Assert.Equal(Path.Combine(od, "Docs"), m.BackupFolderOf(m.Pair(id)!));
    }

    [Fact]
    public void OneDriveIsFoundFromTheEnvironmentAndAChosenFolderWinsWhileItExists()
    {
        using var pf = new ModelPlatform();
        var od = pf.Folder("OneDrive - Contoso");
        var chosen = pf.Folder("Cloud");
        // The real hints are used so that the "OneDrive" environment variable is what finds the
        // root.
        pf.Hints = new WindowsPlatform().OneDriveHints;
        // Environment variables are process-wide, so the old value is put back in finally.
        var was = Environment.GetEnvironmentVariable("OneDrive");
        try
        {
            Environment.SetEnvironmentVariable("OneDrive", od);
            var m = new BackupModel(pf);
            Assert.Equal(od, m.OneDriveRoot);
            Assert.Equal((true, "OneDrive - Contoso"), UiText.OneDriveChip(m));
            // The chosen folder is saved, since a new model reads it, and wins only while it
            // exists.
            m.SetOneDriveRootPath(chosen);
            Assert.Equal(chosen, new BackupModel(pf).OneDriveRoot);
            Assert.Equal("OneDrive (Cloud)", UiText.OneDriveChip(m).Text);
            Directory.Delete(chosen);
            Assert.Equal(od, m.OneDriveRoot);
        }
        finally { Environment.SetEnvironmentVariable("OneDrive", was); }
    }

    [Fact]
    public void TheMachinesOwnDrivesAreNamedThroughTheVolumeCall()
    {
        // Runs against the real machine. The first volume is always This PC, and the ids must stay
        // the same across calls and instances.
        var w = new WindowsPlatform();
        var volumes = w.Volumes();
        Assert.Equal(VolumeInfo.ThisPcId, volumes[0].Id);
        var system = Assert.Single(volumes.Skip(1), v => v.IsSystem);
        Assert.Equal(Path.GetPathRoot(w.HomeFolder), system.Root);
        Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}$", system.Id);
        Assert.Equal(system.Id, w.Volumes().Skip(1).Single(v => v.IsSystem).Id);
        Assert.Equal(system.Root, w.VolumeRootOf(Path.Combine(w.HomeFolder, "x")));
        Assert.True(w.FreeBytes(w.HomeFolder) > 0);
        Assert.Matches("^[0-9a-f]{32}$", w.MachineId);
        Assert.Equal(w.MachineId, new WindowsPlatform().MachineId);
    }

    // As root, a folder bind-mounted under /media is this machine's way of plugging in a drive.
    [Fact]
    public async Task APluggedInDriveIsNoticedItsChoicesComeBackItSyncsAndItsGoingIsLogged()
    {
        // mount --bind needs root.
        Assert.True(Environment.UserName == "root", "Plugging in a drive here takes root, for mount --bind.");
        // Live makes the real volume lookup see the bind-mounted folder as a drive.
        using var pf = new ModelPlatform { Live = new WindowsPlatform() };
        var od = pf.Folder("OneDrive");
        var stick = pf.Folder("stick");
        pf.Folder("stick", "Photos");
        pf.Folder("stick", "Music-EXT");
        Directory.CreateDirectory(Path.GetDirectoryName(Store.ProfilePath(stick))!);
        // The profile on the stick names only Photos and is marked as saved by this machine.
        File.WriteAllText(Store.ProfilePath(stick), JsonSerializer.Serialize(
            new DriveProfile { Machine = pf.MachineId, Pairs = [new("Photos", "Photos", true)] }, Store.ProfileJson));
        // A random name keeps leftover /media entries from earlier runs from clashing.
        var name = "KBTEST" + Guid.NewGuid().ToString("N").Substring(0, 6);
        var media = "/media/" + name;

        var m = new BackupModel(pf) { DriveConnectDelay = TimeSpan.FromMilliseconds(50) };
        // With this on, the stick's Music-EXT also becomes a pair, alongside the profile's Photos.
        m.SetAutoExt(true);
        // Only the drive's arrival starts a sync.
        m.Start(syncIfConnected: false);
        // Listen before mounting so the run can't be missed.
        var synced = NextRun(m);
        Directory.CreateDirectory(media);
        try
        {
            Assert.True(Run("mount", $"--bind \"{stick}\" \"{media}\"") == 0, "mount --bind failed.");
            m.NoticeDriveChanges();
            var drive = Assert.Single(m.Volumes, v => v.Root == media);
            Assert.Equal(name, drive.Name);
            Assert.NotNull(drive.Id);
            Assert.False(drive.IsSystem || drive.IsFat);
            // The chip names the drives plugged in, never the home folder.
            Assert.Equal((true, string.Join(", ", m.ConnectedDriveNames)), UiText.DriveChip(m));
            Assert.Contains(drive.DisplayName, m.ConnectedDriveNames);
            Assert.DoesNotContain("This PC", m.ConnectedDriveNames);
            var pairs = m.Config.Pairs.Where(p => p.VolumeId == drive.Id).ToList();
            Assert.Equal(["Photos", "Music-EXT"], pairs.Select(p => p.SourceRelPath));
            Assert.Equal(SyncTrigger.DriveConnected, (await Within(synced.Task))?.Trigger);
            Assert.All(m.Rows, r => Assert.True(r.Connected));
            // Waits for the profile write, which now holds both pairs.
            m.FinishProfileWrites();
            Assert.Equal(2, new Store(pf).ReadProfile(stick)?.Pairs.Count);
        }
        finally
        {
            // Unmounts even when an assert fails, so the mount doesn't outlive the test.
            Run("umount", $"\"{media}\"");
            Directory.Delete(media);
        }
        m.NoticeDriveChanges();
        m.Stop();
        Assert.Contains("Drive disconnected", pf.LogText);
        Assert.All(m.Rows, r => Assert.False(r.Connected));
    }

    private static int Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })!;
        p.WaitForExit();
        return p.ExitCode;
    }

    [Fact]
    public async Task ReconnectingADriveSyncsItAtMostOncePerThrottle()
    {
        using var pf = new ModelPlatform();
        var od = pf.Folder("OneDrive");
        var stick = pf.Folder("stick");
        var drive = new VolumeInfo("AB12-CD34", "STICK", stick);
        var m = new BackupModel(pf) { DriveConnectDelay = TimeSpan.FromMilliseconds(10) };
        m.Start(syncIfConnected: false);
        // The drive is known before AddPair so the source resolves onto it.
        pf.Drives.Add(drive);
        m.NoticeDriveChanges();
        Assert.Null(m.AddPair(pf.Folder("stick", "Photos"), Path.Combine(od, "Photos")));

        var runs = 0;
        m.RunFinished += _ => Interlocked.Increment(ref runs);
        // A sync that should come is waited for in full; one that shouldn't, for a while.
        async Task Reconnect(bool syncs)
        {
            var next = NextRun(m);
            pf.Drives.Clear();
            m.NoticeDriveChanges();
            pf.Drives.Add(drive);
            m.NoticeDriveChanges();
            // No sync is expected, so a short wait is enough and its null result is ignored.
            await Within(next.Task, syncs ? 15000 : 500);
        }
        await Reconnect(syncs: true);
        Assert.Equal(1, runs);
        // Still within the throttle since the last sync, so no run.
        await Reconnect(syncs: false);
        Assert.Equal(1, runs);
        // With no throttle, a reconnect syncs again.
        m.AutoSyncThrottle = TimeSpan.Zero;
        await Reconnect(syncs: true);
        Assert.Equal(2, runs);
        m.SetAutoSyncOnConnect(false);
        await Reconnect(syncs: false);
        Assert.Equal(2, runs);
        Assert.Contains("Drive disconnected: AB12-CD34", pf.LogText);
        m.Stop();
    }

    // A save that comes due and drives plugged in while a preview runs are all synced once it ends.
    [Fact]
    public async Task AutomaticSyncsAskedForDuringAPreviewAllRunOnceItEnds()
    {
        using var pf = new ModelPlatform();
        var od = pf.Folder("OneDrive");
        var docs = pf.Folder("home", "Documents");
        VolumeInfo[] sticks = [new("AB12-CD34", "ONE", pf.Folder("one")), new("EF56-7890", "TWO", pf.Folder("two"))];
        // All delays are zero, so the timer ticks alone set the timing.
        var m = new BackupModel(pf) { DriveConnectDelay = TimeSpan.Zero, PendingDelay = TimeSpan.Zero, SaveDelay = TimeSpan.Zero };
        m.SetSyncOnSave(true);
        m.Start(syncIfConnected: false);
        var started = Stopwatch.StartNew();
        pf.Drives.AddRange(sticks);
        m.NoticeDriveChanges();
        Assert.Null(m.AddPair(docs, Path.Combine(od, "Docs")));
        foreach (var stick in sticks)
        {
            var photos = Directory.CreateDirectory(Path.Combine(stick.Root, "Photos")).FullName;
            File.WriteAllText(Path.Combine(photos, "p.txt"), stick.Name);
            Assert.Null(m.AddPair(photos, Path.Combine(od, stick.Name)));
        }
        // The drives are removed so that only their return during the preview can sync them.
        pf.Drives.Clear();
        m.NoticeDriveChanges();

        // The first tick, at five seconds, starts watching; the next, at ten, finds the save due.
        await Task.Delay(TimeSpan.FromSeconds(7) - started.Elapsed);
        File.WriteAllText(Path.Combine(docs, "letter.txt"), "saved");
        // Gives the save time to be seen before the preview starts.
        await Task.Delay(500);
        using var hold = new ManualResetEventSlim();
        // Holds the preview open until hold is set.
        pf.Looking = () => hold.Wait();
        var preview = m.Preview();
        pf.Drives.AddRange(sticks);
        m.NoticeDriveChanges();
        // Past the ten-second tick, so the save comes due while the preview is still held.
        await Task.Delay(TimeSpan.FromSeconds(12.5) - started.Elapsed);
        // Listen before release so the run after the preview is caught.
        var synced = NextRun(m);
        hold.Set();
        Assert.NotNull(await preview);

        Assert.NotNull(await Within(synced.Task));
        // One run after the preview copies the save and both drives.
        string[] copies = [Path.Combine(od, "Docs", "letter.txt"), Path.Combine(od, "ONE", "p.txt"), Path.Combine(od, "TWO", "p.txt")];
        Assert.All(copies, c => Assert.True(File.Exists(c), c));
        m.Stop();
    }

    [Theory]
    [InlineData("AB12-CD34", "STICK", "AB12-CD34", "Other", true)]
    [InlineData("AB12-CD34", "STICK", "9999-0000", "STICK", false)]
    [InlineData("AB12-CD34", "STICK", null, "stick", true)]
    [InlineData(null, "STICK", null, "PHOTOS", false)]
    public void PairsFindTheirDriveByIdOrByNameWhereEitherHasNone(string? pairId, string pairName, string? driveId, string driveName, bool found)
    {
        using var pf = new ModelPlatform();
        var root = pf.Folder("drive");
        var pair = new FolderPair { VolumeId = pairId, VolumeName = pairName, SourceRelPath = "Photos/2024" };
        var (volume, path) = Locations.ResolveOriginal(pair, [new(driveId, driveName, root)], pf);
        Assert.Equal(found, volume is not null);
        Assert.Equal(found ? Path.Combine(root, "Photos", "2024") : null, path);
        // A this-PC pair always finds the home folder, and a folder there belongs to it, not to the
        // drive the home folder is on.
        var home = new FolderPair { VolumeId = VolumeInfo.ThisPcId, SourceRelPath = "Documents" };
        Assert.Equal(Path.Combine(pf.HomeFolder, "Documents"), Locations.ResolveOriginal(home, [], pf).Path);
        // This volume contains the home folder, yet home paths still resolve to This PC.
        var outer = new VolumeInfo("1111-2222", "Disk", pf.Dir, IsSystem: true);
        Assert.Equal(VolumeInfo.ThisPcId, Locations.VolumeContaining(Path.Combine(pf.HomeFolder, "x"), [outer], pf)?.Id);
        Assert.Equal(outer, Locations.VolumeContaining(root, [outer], pf));
    }

    [Theory]
    [InlineData("machine-a", false, false, false, 1)]
    [InlineData("machine-b", false, false, false, 0)]
    [InlineData("machine-b", true, false, false, 1)]
    [InlineData("machine-a", false, true, false, 1)]
    [InlineData("machine-a", false, false, true, 0)]
    public void ADrivesSavedChoicesComeBackOnlyWhereAllowed(string savedBy, bool share, bool hasPairs, bool system, int pairsAfter)
    {
        using var pf = new ModelPlatform();
        var od = pf.Folder("OneDrive");
        var stick = pf.Folder("stick", "Photos");
        // The drive root is the folder above Photos.
        stick = Path.GetDirectoryName(stick)!;
        var drive = new VolumeInfo("AB12-CD34", "STICK", stick, IsSystem: system);
        pf.Drives.Add(drive);
        Directory.CreateDirectory(Path.GetDirectoryName(Store.ProfilePath(stick))!);
        File.WriteAllText(Store.ProfilePath(stick), JsonSerializer.Serialize(
            new DriveProfile { Machine = savedBy, Pairs = [new("Photos", "Photos", true)] }, Store.ProfileJson));
        var m = new BackupModel(pf);
        m.SetShareProfiles(share);
        if (hasPairs) Assert.Null(m.AddPair(Path.Combine(stick, "Photos"), Path.Combine(od, "Photos")));

        m.ImportProfileIfNeeded(drive);
        Assert.Equal(pairsAfter, m.Config.Pairs.Count);
        Assert.Equal(savedBy != pf.MachineId && !share, pf.LogText.Contains("by another computer"));
    }

    [Fact]
    public void DamagedSettingsAndExtrasFilesGiveFreshOnes()
    {
        using var pf = new ModelPlatform();
        var store = new Store(pf);
        File.WriteAllText(Path.Combine(pf.Folder("roaming"), "settings.json"), "{ not json");
        Assert.Empty(store.LoadConfig().Pairs);
        // "[]" is valid JSON of the wrong shape, and like the broken settings it yields a fresh
        // file.
        File.WriteAllText(Path.Combine(pf.Folder("local"), "extras.json"), "[]");
        Assert.Empty(store.LoadExtras().Recycled);
    }

    [Fact]
    public void InsideOneDriveARemovedItemIsDeletedAndElsewhereNeedsARecycleBin()
    {
        using var pf = new ModelPlatform();
        var folder = pf.Folder("OneDrive", "Old");
        File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
        Assert.Null(pf.Recycle(folder, insideOneDrive: true));
        Assert.False(Directory.Exists(folder));
        // A second delete of the now missing folder throws.
        Assert.Throws<FileNotFoundException>(() => pf.Recycle(folder, insideOneDrive: true));
        var outside = pf.Folder("stick", "Old");
        // Outside OneDrive the test platform has no recycle bin, so it throws and leaves the
        // folder in place.
        Assert.Throws<PlatformNotSupportedException>(() => pf.Recycle(outside, insideOneDrive: false));
        Assert.True(Directory.Exists(outside));
    }
}
