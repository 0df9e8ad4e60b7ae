using static KBackupBasic.Tests.EngineSandbox;

namespace KBackupBasic.Tests;

/// <summary>The planner's rules and error paths, and the copier's.</summary>
public class EnginePlannerTests
{
    /// <summary>
    /// Gaps of 1.5 seconds either way match and 2.5 don't, so the tolerance lies between them. With
    /// the FAT quirk, a gap of an hour within that tolerance also matches (3601), but half an hour
    /// doesn't.
    /// </summary>
    [Theory]
    [InlineData(1.5, false, true)]
    [InlineData(-1.5, false, true)]
    [InlineData(2.5, false, false)]
    [InlineData(3600, false, false)]
    [InlineData(3601, true, true)]   // FAT's local times, an hour off after a daylight-saving change
    [InlineData(1800, true, false)]
    public void TimesMatchWithinToleranceAndFatsHour(double apart, bool fat, bool upToDate)
    {
        using var s = new EngineSandbox();
        s.Put(s.Original, "a.txt", "same", Old.AddSeconds(apart));
        s.Put(s.Backup, "a.txt", "same", Old);

        var plan = s.Plan(Rules() with { FatTimeQuirk = fat });
        Assert.Equal(upToDate ? 1 : 0, plan.UpToDate);
        // One way, an original older than its backup copy is never copied over it. So a negative
        // gap outside the tolerance plans no copy at all.
        Assert.Equal(upToDate || apart < 0 ? 0 : 1, plan.Copies.Count);
    }

    [Fact]
    public void NewerReceivingCopyIsKept_AndWhatNoRuleSettlesIsAConflict()
    {
        using var s = new EngineSandbox();
        s.Put(s.Original, "newer.txt", "old", Old);
        s.Put(s.Backup, "newer.txt", "edited", New);
        s.Put(s.Original, "tie.txt", "short", Old);
        s.Put(s.Backup, "tie.txt", "longer text", Old);
        // A file on one side where the other side has a folder of the same name is a conflict in
        // every direction.
        s.Put(s.Original, "kind", "a file");
        s.Put(s.Backup, "kind/x.txt");

        var oneWay = s.Plan(Rules());
        Assert.Equal(["newer.txt"], oneWay.KeptNewer);
        // One way, the side copied from settles a tie of times.
        Assert.Equal("tie.txt", Assert.Single(oneWay.Copies).Rel);
        Assert.StartsWith("kind  —  ", Assert.Single(oneWay.Conflicts));
        // A kept newer backup copy isn't counted as synced, even though nothing differs in a way
        // the plan acts on.
        Assert.DoesNotContain("newer.txt", oneWay.Synced);

        // Both ways, the newer backup copy is copied back, and a tie of times with different
        // contents has no winner.
        var both = s.Plan(Rules(SyncDirection.Both));
        Assert.Empty(both.KeptNewer);
        var back = Assert.Single(both.Copies);
        Assert.Equal(("newer.txt", Side.Original), (back.Rel, back.Towards));
        Assert.Equal(["kind", "tie.txt"], both.Conflicts.Select(c => c.Split(' ')[0]).OrderBy(c => c));
    }

    [Fact]
    public void FollowDeletesTouchesOnlyWhatTheManifestKnows()
    {
        using var s = new EngineSandbox();
        s.Put(s.Backup, "synced/a.txt");
        s.Put(s.Backup, "synced/b.txt");
        s.Put(s.Backup, "mixed/known.txt");
        s.Put(s.Backup, "mixed/added.txt");
        s.Put(s.Backup, "never.txt");
        // The manifest lists what earlier syncs wrote. "mixed" is known, but it now holds a file
        // that isn't.
        var manifest = new HashSet<string> { "synced", "synced/a.txt", "synced/b.txt", "mixed", "mixed/known.txt" };

        var plan = s.Plan(Rules(p: MirrorPolicy.FollowDeletes) with { Manifest = manifest });
        // A folder whose every entry is known is removed whole. A known folder holding an unknown
        // file keeps the file, and only its known entries go.
        Assert.Equal(["mixed/known.txt", "synced"], plan.Removals.Select(r => r.Rel).OrderBy(r => r));
        var folder = plan.Removals.Single(r => r.IsDir);
        // Two files, plus the folder's own key, make three keys.
        Assert.Equal((2, 3), (folder.FileCount, folder.Keys.Count));
        Assert.Equal(["mixed/added.txt", "never.txt"], plan.Foreign.Select(f => f.Rel).OrderBy(r => r));
        Assert.False(plan.IsLargeRemoval);

        Assert.Empty(s.Plan(Rules(p: MirrorPolicy.FollowDeletes)).Removals); // no manifest yet: only observes
    }

    [Fact]
    public void ExcludedPathsAreLeftOutOnBothSides()
    {
        using var s = new EngineSandbox();
        s.Put(s.Original, "skip/a.txt");
        s.Put(s.Backup, "extra/keep.txt");
        s.Put(s.Backup, "extra/drop.txt");
        s.Put(s.Backup, "gone.txt");
        // An excluded folder covers everything under it. An excluded backup-only file stays even
        // under Identical.
        var excluded = new HashSet<string> { "skip", "extra/keep.txt", "gone.txt" };

        var plan = s.Plan(Rules(p: MirrorPolicy.Identical) with { Excluded = excluded });
        Assert.Empty(plan.Copies);
        Assert.Equal("extra/drop.txt", Assert.Single(plan.Removals).Rel);
        Assert.Equal(excluded.OrderBy(e => e), plan.CarryPrefixes.OrderBy(e => e));
    }

    [Fact]
    public void LeftoverTempsOnTheBackupSideAreCollected()
    {
        using var s = new EngineSandbox();
        // A temp name on the original side is neither copied nor collected as stale.
        s.Put(s.Original, "mine.kbtmp");
        var stale = s.Put(s.Backup, "sub/a.txt.kbtmp");

        var plan = s.Plan(Rules(p: MirrorPolicy.Identical));
        Assert.Equal([stale], plan.StaleTemps);
        Assert.Empty(plan.Copies);
        // The folder holding the stale temp has no original, so Identical still plans it as one
        // removal.
        Assert.Equal("sub", Assert.Single(plan.Removals).Rel);
    }

    [Fact]
    public void NamesThatDifferOnlyInCaseDontStopThePlan()
    {
        using var s = new EngineSandbox();
        s.Put(s.Original, "a.txt");
        // These two names can sit side by side only where names are case-sensitive.
        s.Put(s.Original, "A.txt");

        var plan = s.Plan(Rules());
        Assert.Empty(plan.Problems);
        Assert.Single(plan.Copies);
    }

    [Fact]
    public void AnUnreadableFolderIsAProblemAndNothingUnderItIsRemoved()
    {
        using var s = new EngineSandbox();
        s.Put(s.Original, "fakedir");        // a file the platform calls a folder, so listing it fails
        s.Put(s.Backup, "fakedir/old.txt");
        var manifest = new HashSet<string> { "fakedir", "fakedir/old.txt" };

        // The manifest knows the backup file, so without the read failure Identical would remove
        // it.
        var plan = s.Plan(Rules(p: MirrorPolicy.Identical) with { Manifest = manifest });
        Assert.StartsWith("fakedir couldn't be read", Assert.Single(plan.Problems));
        Assert.Empty(plan.Removals);
        Assert.Equal(["fakedir"], plan.CarryPrefixes);
    }

    [Fact]
    public void ToOriginalWithNoBackupFolderChangesNothing()
    {
        using var s = new EngineSandbox();
        s.Put(s.Original, "a.txt");
        // With the backup folder gone, Identical towards the original could take every original
        // file for an extra.
        Directory.Delete(s.Backup);

        var plan = s.Plan(Rules(SyncDirection.ToOriginal, MirrorPolicy.Identical));
        Assert.Empty(plan.Removals);
        Assert.Single(plan.Problems);
    }

    [Theory]
    [InlineData("ok name.txt", "ok name.txt")]
    [InlineData("a:b?.txt", "a_b_.txt")]
    [InlineData("notes. ", "notes")]
    [InlineData("con.txt", "con_.txt")]
    [InlineData("in\u200Bvisible", "invisible")]
    public void OneDriveNamesSaysWhatOneDriveWouldMake(string name, string safe)
    {
        Assert.Equal(safe, OneDriveNames.Safe(name));
        Assert.Equal(name == safe, OneDriveNames.IsSafe(name));
    }

    [Fact]
    public void CopierStopsOnTheTokenWithoutLeavingATemp_AndRefusesOnlineOnlyFiles()
    {
        using var s = new EngineSandbox();
        var from = s.Put(s.Original, "big.bin");
        // 3 << 20 = 3,145,728 bytes. The progress callback cancels on its first call, and no temp
        // may be left behind.
        File.WriteAllBytes(from, new byte[3 << 20]);
        var to = Path.Combine(s.Backup, "big.bin");
        using var cts = new CancellationTokenSource();

        Assert.Throws<OperationCanceledException>(() => Copier.CopyFile(from, to, Old, s.Platform, cts.Token, _ => cts.Cancel()));
        Assert.Empty(Directory.GetFileSystemEntries(s.Backup));

        var cloud = s.Put(s.Original, "cloud.txt");
        // The test platform gives names starting "cloud" the attribute the copier treats as
        // online-only.
        Assert.Throws<CloudOnlyFile>(() => Copier.CopyFile(cloud, to, Old, s.Platform, default, _ => { }));
        // The destination's folder doesn't exist, so the failure is reported as one of writing,
        // not reading.
        var missing = Assert.Throws<CopyFailure>(() => Copier.CopyFile(from, Path.Combine(s.Backup, "no/such/dir.bin"), Old, s.Platform, default, _ => { }));
        Assert.StartsWith("Its copy couldn't be written", missing.Message);
    }

    [Theory]
    [InlineData(unchecked((int)0x80070070), true)]   // ERROR_DISK_FULL
    [InlineData(unchecked((int)0x80070027), true)]   // ERROR_HANDLE_DISK_FULL, also Mono's ENOSPC
    [InlineData(unchecked((int)0x80070020), false)]  // a sharing violation
    public void DiskFullIsRecognised(int hresult, bool full) =>
        Assert.Equal(full, IoProblems.IsDiskFull(new IOException("x", hresult)));
}
