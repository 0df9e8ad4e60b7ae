using static KBackupBasic.Tests.EngineSandbox;

namespace KBackupBasic.Tests;

/// <summary>Each engine job, run through SyncRunner as the model runs it.</summary>
public class EngineRunnerTests
{
    [Fact]
    public void CopiesNewAndChangedFiles_ThenSaysUpToDate()
    {
        using var s = new EngineSandbox();
        s.Put(s.Original, "a.txt", "new text", New);
        s.Put(s.Original, "sub/b.txt", "b", Old);
        s.Put(s.Backup, "a.txt", "old", Old);

        var (run, _) = s.Sync(Rules());
        Assert.True(run.Ok, run.Headline);
        Assert.Equal(2, run.FilesCopied);
        Assert.Equal(1, run.FoldersCreated);
        // Two copies but one created folder: "sub" is new, and a.txt replaces an older copy.
        Assert.Equal([ChangeKind.Updated, ChangeKind.Added], run.Changes.OrderBy(c => c.RelPath).Select(c => c.Kind));
        Assert.Equal("new text", File.ReadAllText(Path.Combine(s.Backup, "a.txt")));
        // The copy carries the original's write time. That is what lets the second run find both
        // files up to date.
        Assert.Equal(New, File.GetLastWriteTimeUtc(Path.Combine(s.Backup, "a.txt")));
        Assert.Empty(Directory.GetFiles(s.Backup, "*.kbtmp", SearchOption.AllDirectories));

        var (again, _) = s.Sync(Rules());
        Assert.Equal(0, again.FilesCopied);
        Assert.Equal(2, again.UpToDate);
        Assert.Equal("Everything is up to date", again.Headline);
    }

    [Fact]
    public void PreviewListsChangesAndCopiesNothing()
    {
        using var s = new EngineSandbox();
        s.Put(s.Original, "sub/b.txt");

        var (run, _) = s.Sync(Rules(), preview: true);
        Assert.True(run.Preview);
        Assert.Equal(2, run.PreviewLines.Count); // the new folder and the new file
        Assert.Contains(run.PreviewLines, l => l.StartsWith("Pair/sub/b.txt  —  new"));
        // The preview writes nothing, not even the folder it lists.
        Assert.Empty(Directory.GetFileSystemEntries(s.Backup));

        // A stopped preview is still a preview, never a sync for the activity list.
        var (stopped, _) = s.Sync(Rules(), preview: true, token: new CancellationToken(true));
        Assert.True(stopped.Preview && stopped.Cancelled);
        Assert.StartsWith("Stopped: ", stopped.Headline);
    }

    [Theory]
    [InlineData(SyncDirection.ToBackup, true, false)]
    [InlineData(SyncDirection.ToOriginal, false, true)]
    [InlineData(SyncDirection.Both, true, true)]
    public void EachDirectionCopiesItsWay(SyncDirection direction, bool toBackup, bool toOriginal)
    {
        using var s = new EngineSandbox();
        s.Put(s.Original, "o.txt");
        s.Put(s.Backup, "b.txt");
        s.Put(s.Original, "both.txt", "older", Old);
        s.Put(s.Backup, "both.txt", "newer", New);

        var (run, _) = s.Sync(Rules(direction));
        Assert.True(run.Ok, run.Headline);
        Assert.Equal(toBackup, s.Has(s.Backup, "o.txt"));
        Assert.Equal(toOriginal, s.Has(s.Original, "b.txt"));
        // The newer file wins both ways; one way towards the backup keeps the newer backup copy.
        Assert.Equal(direction == SyncDirection.ToBackup ? "older" : "newer", File.ReadAllText(Path.Combine(s.Original, "both.txt")));
        // Kept-newer entries are named with the job's name in front, here "Pair".
        Assert.Equal(direction == SyncDirection.ToBackup ? ["Pair/both.txt"] : [], run.KeptNewer);
    }

    [Fact]
    public void FollowDeletesRemovesWhatItWroteOnTheNextSync()
    {
        using var s = new EngineSandbox();
        var gone = s.Put(s.Original, "gone.txt");
        s.Put(s.Original, "kept/k.txt");
        s.Put(s.Backup, "mine.txt");
        var rules = Rules(p: MirrorPolicy.FollowDeletes);

        var (first, runner) = s.Sync(rules);
        Assert.Contains(first.Notes, n => n.Contains("is now active"));
        // The manifest holds only what this sync wrote: the folder key and both files. mine.txt,
        // already in the backup, isn't in it.
        var manifest = runner.NewManifests[Guid.Empty];
        Assert.Equal(["gone.txt", "kept", "kept/k.txt"], manifest.OrderBy(k => k, StringComparer.Ordinal));

        File.Delete(gone);
        var (second, next) = s.Sync(rules with { Manifest = manifest });
        // Only the manifest-known file that vanished from the original is removed. mine.txt is
        // only reported.
        Assert.Equal(1, second.FilesRemoved);
        Assert.False(s.Has(s.Backup, "gone.txt"));
        Assert.True(s.Has(s.Backup, "mine.txt"));
        Assert.Contains(second.Notes, n => n.StartsWith("Pair/mine.txt: only in the backup, never synced"));
        Assert.DoesNotContain("gone.txt", next.NewManifests[Guid.Empty]);
    }

    [Fact]
    public void IdenticalRemovesExtrasFromTheBackup()
    {
        using var s = new EngineSandbox();
        s.Put(s.Original, "a.txt");
        s.Put(s.Backup, "extra.txt");
        s.Put(s.Backup, "extras/one.txt");
        s.Put(s.Backup, "extras/two.txt");

        var (run, _) = s.Sync(Rules(p: MirrorPolicy.Identical));
        Assert.True(run.Ok, run.Headline);
        // Files inside a removed folder count one by one: extra.txt plus two.
        Assert.Equal(3, run.FilesRemoved);
        Assert.Equal(["a.txt"], Directory.GetFileSystemEntries(s.Backup).Select(Path.GetFileName));
    }

    [Fact]
    public void LargeRemovalIsHeldUntilAllowed()
    {
        using var s = new EngineSandbox();
        // "<=" puts LargeRemovalFiles + 1 files in place, one past the threshold.
        for (int i = 0; i <= PairPlan.LargeRemovalFiles; i++) s.Put(s.Backup, $"old/{i}.txt");
        var rules = Rules(p: MirrorPolicy.Identical);

        var (held, runner) = s.Sync(rules);
        Assert.Equal(PairPlan.LargeRemovalFiles + 1, held.HeldRemovals);
        Assert.Contains(held.Notes, n => n.Contains("Sync and allow removals"));
        Assert.True(s.Has(s.Backup, "old/0.txt"));
        // Held entries stay in the manifest, so they are still known when removals are allowed.
        Assert.Contains("old/0.txt", runner.NewManifests[Guid.Empty]);

        var (allowed, _) = s.Sync(rules, allowRemovals: true);
        Assert.Equal(PairPlan.LargeRemovalFiles + 1, allowed.FilesRemoved);
        Assert.False(s.Has(s.Backup, "old"));
    }

    [Fact]
    public void NamesTypesAndCloudOnlyFilesOneDriveCantTakeAreSkippedWithNotes()
    {
        using var s = new EngineSandbox();
        s.Put(s.Original, "a:b.txt");
        s.Put(s.Original, "mail.pst");
        s.Put(s.Original, "cloud.txt");
        s.Put(s.Original, "fine.txt");

        var (run, _) = s.Sync(Rules() with { OneDriveNames = true });
        Assert.Equal(1, run.FilesCopied);
        Assert.Equal(["fine.txt"], Directory.GetFileSystemEntries(s.Backup).Select(Path.GetFileName));
        var name = Assert.Single(run.Skipped, k => k.Kind == SkipKind.Name);
        Assert.Equal("a_b.txt", name.Detail);
        Assert.Equal(".pst", Assert.Single(run.Skipped, k => k.Kind == SkipKind.Type).Detail);
        Assert.Equal("cloud.txt", Assert.Single(run.Skipped, k => k.Kind == SkipKind.CloudOnly).RelPath);
        // One note for each kind of skip: name, type and online-only.
        Assert.Equal(3, run.Notes.Count);
        Assert.Contains(run.Notes, n => n.StartsWith("Pair: 1 item was skipped because OneDrive can't store its name"));
    }

    [Fact]
    public void NotEnoughSpaceStopsBeforeWritingAnything()
    {
        using var s = new EngineSandbox();
        s.Put(s.Original, "a.txt");
        var temp = s.Put(s.Backup, "a.txt.kbtmp");
        // Free space of exactly the margin leaves no room for even a small file.
        s.Platform.Free = SyncRunner.SpaceMargin;

        var (run, _) = s.Sync(Rules());
        Assert.StartsWith("Not enough free space on", run.Fatal);
        Assert.False(run.Ok);
        Assert.False(s.Has(s.Backup, "a.txt"));
        // The space check comes before temp cleanup too, so the stale temp survives.
        Assert.True(File.Exists(temp));

        // What a two-way pair brings back to your folder needs room on that folder's drive.
        using var both = new EngineSandbox();
        both.Put(both.Backup, "b.txt");
        // Only the original folder's drive is short here. The backup drive's free space stays
        // unset.
        both.Platform.OriginalFree = SyncRunner.SpaceMargin;
        var (back, _) = both.Sync(Rules(SyncDirection.Both));
        Assert.StartsWith("Not enough free space on", back.Fatal);
        Assert.False(both.Has(both.Original, "b.txt"));
    }

    [Fact]
    public void StopSyncStopsAfterTheCurrentFile()
    {
        using var s = new EngineSandbox();
        s.Put(s.Original, "1.txt");
        s.Put(s.Original, "2.txt");
        using var cts = new CancellationTokenSource();

        // The callback cancels after the first copy, and the run finishes that file before
        // stopping.
        var (run, _) = s.Sync(Rules(), token: cts.Token, afterEachCopy: _ => cts.Cancel());
        Assert.True(run.Cancelled);
        Assert.Equal(1, run.FilesCopied);
        Assert.StartsWith("Stopped: ", run.Headline);

        // The token is already cancelled, so the run stops before copying anything.
        var (early, _) = s.Sync(Rules(), token: cts.Token);
        Assert.True(early.Cancelled);
        Assert.Equal(0, early.FilesCopied);
    }
}
