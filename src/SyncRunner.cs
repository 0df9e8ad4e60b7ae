/*
 * Runs one sync over a list of folder pairs, in three phases. First it plans every pair and checks
 * that both sides are reachable. If PreviewOnly is set, it only describes the plans. Otherwise it
 * checks free space, clears leftover temp files, and then runs each pair's folders, copies,
 * removals and manifest update. All outcomes go into a single SyncRun. The shared _progress record
 * is replaced with `with` at each step and reported through the throttled Emit. The caller reads
 * NewManifests and Recycled after Run returns.
 */
using System.Diagnostics;

namespace KBackupBasic;

/// <summary>
/// The primary-constructor parameters are captured for the whole run. token is checked between
/// steps rather than stopping work at once, and report receives every emitted progress snapshot.
/// </summary>
public sealed class SyncRunner(IReadOnlyList<SyncJob> jobs, BackupPlatform platform, CancellationToken token,
                               SyncTrigger trigger, Action<SyncProgress> report)
{
    // How many per-file entries of each kind a SyncRun keeps. Totals stay exact; only the
    // kept lists are capped, so a sync with thousands of changes can't hold them all.
    public const int MaxRecordedChanges = 2000;

    // Headroom required beyond a sync's planned bytes before writing is admitted.
    public const long SpaceMargin = 300L * 1024 * 1024;

    /// <summary>
    /// Starts counting at construction, so an unforced Emit in the first EmitInterval after
    /// creation is dropped.
    /// </summary>
    private readonly Stopwatch _sinceEmit = Stopwatch.StartNew();
    /// <summary>
    /// Holds the latest progress snapshot. Each update replaces the whole record, and report always
    /// gets the current value.
    /// </summary>
    private SyncProgress _progress = new();

    /// <summary>
    /// Minimum gap between unforced progress reports. Forced reports ignore it.
    /// </summary>
    public TimeSpan EmitInterval { get; set; } = TimeSpan.FromMilliseconds(120);

    // Called after each planned copy has been handled, so the caller can mark it accounted-for.
    public Action<string>? AfterEachCopy { get; set; }

    /// <summary>
    /// When set, Perform stops after planning and only fills PreviewLines, Notes and the summary
    /// lists. Nothing is written.
    /// </summary>
    public bool PreviewOnly { get; init; }

    /// <summary>
    /// Lets a plan flagged IsLargeRemoval actually send its items to the Recycle Bin instead of
    /// holding them.
    /// </summary>
    public bool AllowLargeRemovals { get; init; }

    /// <summary>
    /// Removals under this path are passed to Recycle as inside OneDrive and are left out of
    /// Recycled.
    /// </summary>
    public string? OneDriveRoot { get; init; }

    // Pair id -> manifest to merge into the pair's record if this run succeeds.
    public Dictionary<Guid, HashSet<string>> NewManifests { get; } = [];

    // Items this run moved to the Recycle Bin, by pair.
    public List<(Guid PairId, string Path)> Recycled { get; } = [];

    /// <summary>
    /// Throttles reports. For example, with a 120 ms interval, unforced calls at 50 ms and 100 ms
    /// after the last report are dropped, and one at 130 ms reports and restarts the clock.
    /// </summary>
    private void Emit(bool force = false)
    {
        if (!force && _sinceEmit.Elapsed < EmitInterval) return;
        _sinceEmit.Restart();
        report(_progress);
    }

    /// <summary>
    /// Creates the SyncRun, runs every phase, and always stamps Finished. Any exception other than
    /// OutOfMemoryException ends the run and becomes its Fatal text instead of propagating.
    /// </summary>
    public SyncRun Run()
    {
        var run = new SyncRun(DateTime.UtcNow, trigger)
        {
            PairNames = [.. jobs.Select(j => j.Name)],
            Preview = PreviewOnly,
        };
        try { Perform(run); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { run.Fatal = "The sync stopped because of an unexpected problem: " + ex.Message; }
        run.Finished = DateTime.UtcNow;
        return run;
    }

    /// <summary>
    /// Planning covers every pair before anything is written. This way the space check and the
    /// progress totals see all the work, and a disconnect found while planning stops the run before
    /// any copy.
    /// </summary>
    private void Perform(SyncRun run)
    {
        var plans = new List<(SyncJob Job, PairPlan Plan)>();
        foreach (SyncJob job in jobs)
        {
            // Stops planning further pairs. The check after the loop then marks the run Cancelled.
            if (token.IsCancellationRequested) break;
            _progress = _progress with { PairName = job.Name };
            Emit(true);

            // A missing source folder only fails this pair. The other pairs are still planned.
            if (!Directory.Exists(job.Original))
            {
                run.Errors.Add(job.Name + ": the folder is missing on the drive (" + job.Original + ")");
                run.PairResults.Add(new PairResult { PairId = job.PairId, Name = job.Name, Errors = 1, Note = "Folder not found on the drive" });
                continue;
            }
            string? backupParent = Path.GetDirectoryName(PathText.Full(job.Backup));
            // A backup folder that doesn't exist yet is accepted if its parent exists, because
            // Execute creates it. The pair is rejected only when both are missing.
            if (!Directory.Exists(job.Backup) && (backupParent is null || !Directory.Exists(backupParent)))
            {
                run.Errors.Add(job.Name + ": the backup folder isn't available (" + job.Backup + ")");
                run.PairResults.Add(new PairResult { PairId = job.PairId, Name = job.Name, Errors = 1, Note = "Backup folder not available" });
                continue;
            }

            // The planner calls this once per scanned item. It bumps Scanned and reports at most
            // once per EmitInterval.
            var planner = new Planner(job.Rules, platform, token, () =>
            {
                _progress = _progress with { Scanned = _progress.Scanned + 1 };
                Emit();
            });
            PairPlan plan = planner.Build(job.Original, job.Backup);

            // The source vanishing during the scan means the drive went away. The whole run ends
            // here, so no pair is copied.
            if (!Directory.Exists(job.Original))
            {
                run.Fatal = Disconnected(job);
                run.PairResults.Add(new PairResult { PairId = job.PairId, Name = job.Name, Errors = 1, Note = "Drive disconnected" });
                return;
            }
            plans.Add((job, plan));
        }

        // Cancellation during planning ends the run before any writes or preview.
        if (token.IsCancellationRequested) { run.Cancelled = true; return; }

        if (PreviewOnly)
        {
            run.Preview = true;
            // Preview only describes the planned pairs and returns before the space check, so
            // nothing is touched.
            foreach (var (job, plan) in plans) Describe(run, job, plan);
            return;
        }

        // Refuses the whole run up front if any destination drive lacks room. No pair is partly
        // written.
        string? spaceProblem = SpaceProblem(plans);
        if (spaceProblem is not null) { run.Fatal = spaceProblem; return; }
        PurgeOwnTemps();
        // Deletes temp files the planner found next to destinations. Files that are locked or not
        // allowed are left and ignored.
        foreach (var (_, plan) in plans)
            foreach (string t in plan.StaleTemps)
                try { File.Delete(t); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Totals cover every planned pair, so the progress fraction spans the whole run, not one
        // pair.
        _progress = _progress with
        {
            Stage = SyncStage.Copying,
            FilesTotal = plans.Sum(p => p.Plan.Copies.Count),
            BytesTotal = plans.Sum(p => p.Plan.TotalBytes),
        };
        Emit(true);

        foreach (var (job, plan) in plans)
        {
            if (token.IsCancellationRequested) break;
            // A Fatal set by a pair, such as disk full or disconnect, stops the pairs after it.
            if (run.Fatal is not null) break;
            Execute(job, plan, run);
        }

        run.Cancelled = token.IsCancellationRequested;
        // Clears the file name so the last report doesn't show a finished file as still in
        // progress.
        _progress = _progress with { CurrentFile = "" };
        Emit(true);
    }

    // ----- preview -----

    private static void Describe(SyncRun run, SyncJob job, PairPlan plan)
    {
        // The empty Rel is the pair's root folder, which isn't listed as a new folder.
        foreach (PlannedFolder f in plan.Folders.Where(f => f.Rel.Length > 0))
            run.PreviewLines.Add($"{job.Name}/{f.Rel}  —  new folder {(f.Towards == Side.Backup ? "in the backup" : "in your folder")}");

        foreach (PlannedCopy c in plan.Copies)
            run.PreviewLines.Add($"{job.Name}/{c.Rel}  —  {(c.Kind == ChangeKind.Added ? "new" : "updated")}, {Fmt.Bytes(c.Size)}, {(c.Towards == Side.Backup ? "→ backup" : "← to your folder")}");

        foreach (PlannedRemoval r in plan.Removals)
            run.PreviewLines.Add($"{job.Name}/{r.Rel}  —  to the Recycle Bin ({(r.From == Side.Backup ? "from the backup" : "from your folder")}{(r.IsDir ? ", " + Fmt.Count(r.FileCount, "file") : "")})");

        foreach (PlannedRemoval f in plan.Foreign)
            run.Notes.Add($"{job.Name}/{f.Rel}: only in the {(f.From == Side.Backup ? "backup" : "folder")}, never synced by KBackup, so it's left alone");

        // Adds the same summary lists that Execute adds at its start, so a preview's counts match
        // a real run.
        run.Conflicts.AddRange(plan.Conflicts.Select(k => job.Name + "/" + k));
        run.KeptNewer.AddRange(plan.KeptNewer.Select(k => job.Name + "/" + k));
        run.Errors.AddRange(plan.Problems.Select(p => job.Name + ": " + p));
        AddSkipped(run, job, plan);
        run.UpToDate += plan.UpToDate;

        // Only a note: preview never applies the large-removal hold, it just warns that a normal
        // sync would keep these items.
        if (plan.IsLargeRemoval)
            run.Notes.Add($"{job.Name}: {plan.RemovalFileCount} files would go to the Recycle Bin. That's a lot, so a normal sync keeps them; \"Sync and allow removals\" goes ahead.");
    }

    private static string Disconnected(SyncJob job) =>
        "The drive was disconnected while syncing “" + job.Name + "”. Nothing was damaged; reconnect it to finish.";

    // ----- execution -----

    private void PurgeOwnTemps()
    {
        try
        {
            // A missing temp folder means nothing to purge. Errors while listing or deleting are
            // swallowed.
            if (!Directory.Exists(platform.Paths.TempDir)) return;
            foreach (string f in Directory.EnumerateFiles(platform.Paths.TempDir, "*.kbtmp"))
                try { File.Delete(f); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Copies every skipped item into the run. It then writes at most one note per skip kind, with
    /// singular or plural wording chosen from the count.
    /// </summary>
    private static void AddSkipped(SyncRun run, SyncJob job, PairPlan plan)
    {
        if (plan.Skipped.Count == 0) return;
        run.Skipped.AddRange(plan.Skipped.Select(s => new SkippedItem
        { PairId = job.PairId, PairName = job.Name, RelPath = s.Rel, Path = s.Path, Kind = s.Kind, Detail = s.Detail }));

        int names = plan.Skipped.Count(s => s.Kind == SkipKind.Name);
        var types = plan.Skipped.Where(s => s.Kind == SkipKind.Type).ToList();
        int cloudOnly = plan.Skipped.Count(s => s.Kind == SkipKind.CloudOnly);

        if (names > 0)
        {
            bool one = names == 1;
            run.Notes.Add($"{job.Name}: {names} item{(one ? " was" : "s were")} skipped because OneDrive can't store {(one ? "its name" : "their names")} " +
                          $"(invisible characters, a space or a dot at the end, a name Windows reserves such as CON, or \" * : < > ? \\ |). " +
                          $"Rename {(one ? "it" : "them")} on your drive to back {(one ? "it" : "them")} up.");
        }
        if (types.Count > 0)
        {
            bool one = types.Count == 1;
            // Lists each distinct type once, in ordinal order. For example, details "x", "a", "x"
            // become "a, x".
            string what = string.Join(", ", types.Select(t => t.Detail).Distinct().OrderBy(x => x, StringComparer.Ordinal));
            run.Notes.Add($"{job.Name}: {types.Count} file{(one ? " was" : "s were")} skipped because OneDrive doesn't accept {(one ? "that type" : "those types")} ({what}).");
        }
        if (cloudOnly > 0)
        {
            bool one = cloudOnly == 1;
            run.Notes.Add($"{job.Name}: {cloudOnly} file{(one ? " was" : "s were")} skipped because {(one ? "it is" : "they are")} only in the cloud (online-only), " +
                          $"and KBackup doesn't download files to back them up. To include {(one ? "it" : "them")}, right-click {(one ? "it" : "them")} in File Explorer and choose “Always keep on this device”.");
        }
    }

    /// <summary>
    /// Runs one pair in order: folders, then copies, then removals, then the manifest. failed
    /// starts at the planner's problem count, so any rise above it means something failed in this
    /// pass.
    /// </summary>
    private void Execute(SyncJob job, PairPlan plan, SyncRun run)
    {
        var manifest = new HashSet<string>(StringComparer.Ordinal);
        int copied = 0, failed = plan.Problems.Count;
        long bytes = 0;
        string? aborted = null;

        run.UpToDate += plan.UpToDate;
        run.KeptNewer.AddRange(plan.KeptNewer.Select(k => job.Name + "/" + k));
        run.Conflicts.AddRange(plan.Conflicts.Select(k => job.Name + "/" + k));
        run.Errors.AddRange(plan.Problems.Select(p => job.Name + ": " + p));
        AddSkipped(run, job, plan);
        _progress = _progress with { PairName = job.Name };

        // Folders are created before copies so empty planned folders exist too. Each failure
        // raises failed, which later holds every removal.
        foreach (PlannedFolder folder in plan.Folders)
        {
            if (token.IsCancellationRequested) break;
            if (!Directory.Exists(folder.Path))
                try { Directory.CreateDirectory(folder.Path); run.FoldersCreated++; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { failed++; run.Errors.Add($"{job.Name}/{folder.Rel}: couldn't create the folder ({ex.Message})"); }
        }

        foreach (PlannedCopy c in plan.Copies)
        {
            if (token.IsCancellationRequested) break;
            _progress = _progress with { CurrentFile = c.Rel };
            Emit();
            // Remembers where this file's bytes start. The copy callback reports base plus bytes
            // written so far.
            long baseBytes = _progress.BytesDone;
            try
            {
                // Makes sure the destination's parent exists even if its planned folder failed or
                // wasn't planned.
                Directory.CreateDirectory(Path.GetDirectoryName(c.To)!);
                Copier.CopyFile(c.From, c.To, c.MTimeUtc, platform, token,
                    n => { _progress = _progress with { BytesDone = baseBytes + n }; Emit(); });
                copied++;
                bytes += c.Size;
                run.FilesCopied++;
                run.BytesCopied += c.Size;
                // Only copies that succeeded add their key, so a failed file isn't recorded as
                // synced.
                if (c.DestKey is not null) manifest.Add(c.DestKey);
                Record(run, job, c);
            }
            catch (OperationCanceledException) { break; }
            catch (CloudOnlyFile)
            {
                // A cloud-only source is recorded as skipped, not as a failure, so it doesn't hold
                // removals.
                run.Skipped.Add(new() { PairId = job.PairId, PairName = job.Name, RelPath = c.Rel, Path = c.From, Kind = SkipKind.CloudOnly });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed++;
                // Running out of space makes the error fatal and stops this pair. The Fatal also
                // stops later pairs and skips removals and the manifest.
                if (IoProblems.IsDiskFull(ex) || ex.InnerException is not null && IoProblems.IsDiskFull(ex.InnerException))
                { run.Fatal = "The disk ran out of space while copying “" + c.Rel + "”. Free up some space and sync again."; aborted = "Out of space"; break; }
                // After a failure, a missing side means the drive or folder went away. That is
                // treated as fatal rather than as a per-file error.
                if (!Directory.Exists(job.Original))
                { run.Fatal = Disconnected(job); aborted = "Drive disconnected"; break; }
                if (!Directory.Exists(job.Backup))
                { run.Fatal = "The backup folder for “" + job.Name + "” disappeared during the sync."; aborted = "Backup folder disappeared"; break; }
                // Turns the exception into a user-facing reason. A CopyFailure keeps its own
                // message.
                string reason = ex is CopyFailure ? ex.Message
                    : ex is FileNotFoundException or DirectoryNotFoundException ? "It was moved or deleted before it could be copied."
                    : ex is UnauthorizedAccessException ? "Windows didn't allow KBackup to read it or to write its copy."
                    : ex.Message;
                run.Errors.Add($"{job.Name}/{c.Rel}: {reason}");
            }
            // The file counts as done and the bytes jump to its full size even after a failure or
            // skip, so progress still reaches the totals.
            _progress = _progress with { FilesDone = _progress.FilesDone + 1, BytesDone = baseBytes + c.Size };
            AfterEachCopy?.Invoke(c.Rel);
        }

        // Keys of removals that weren't carried out. They go back into the manifest so the next
        // sync can try them again.
        var held = new HashSet<string>(StringComparer.Ordinal);
        // Removals happen only after copies, and only when nothing cancelled or went fatal.
        if (plan.Removals.Count > 0 && !token.IsCancellationRequested && run.Fatal is null)
        {
            // Any copy or folder failure in this pass holds every removal; their keys go to
            // held so the manifest still remembers them for the next sync.
            if (failed > plan.Problems.Count)
            {
                // Any new failure holds every removal, not just the related ones.
                foreach (PlannedRemoval r in plan.Removals) held.UnionWith(r.Keys);
                run.Notes.Add(job.Name + ": nothing was moved to the Recycle Bin because some files couldn't be copied. It will be done on the next successful sync.");
            }
            else if (plan.IsLargeRemoval && !AllowLargeRemovals)
            {
                foreach (PlannedRemoval r in plan.Removals) held.UnionWith(r.Keys);
                // Counts held files rather than removal entries. A folder removal adds its
                // FileCount.
                run.HeldRemovals += plan.RemovalFileCount;
                // The side named in the note comes from the first removal.
                run.Notes.Add($"{job.Name}: {plan.RemovalFileCount} files are no longer in {(plan.Removals[0].From == Side.Backup ? "your folder" : "the backup")} and were kept for now because that's a lot. Open Preview to check them, then choose \"Sync and allow removals\".");
            }
            else
            {
                foreach (PlannedRemoval removal in plan.Removals)
                {
                    if (token.IsCancellationRequested) break;
                    _progress = _progress with { CurrentFile = removal.Rel };
                    Emit();
                    try
                    {
                        // Items under the OneDrive root are passed as insideOneDrive and aren't
                        // added to Recycled.
                        bool insideOneDrive = OneDriveRoot is not null && PathText.IsInsideOrSame(removal.Path, OneDriveRoot);
                        // The path is recycled as one item. For a folder, its file count goes into
                        // FilesRemoved.
                        platform.Recycle(removal.Path, insideOneDrive);
                        run.FilesRemoved += removal.FileCount;
                        if (!insideOneDrive) Recycled.Add((job.PairId, removal.Path));
                        // Removals share the MaxRecordedChanges cap with copies. Once the cap is
                        // reached, only ChangesOmitted grows.
                        if (run.Changes.Count < MaxRecordedChanges)
                            run.Changes.Add(new() { PairName = job.Name, PairId = job.PairId, RelPath = removal.Rel, Kind = ChangeKind.Removed, Path = removal.Path, Size = removal.Size });
                        else run.ChangesOmitted++;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException
                        or InvalidOperationException)
                    {
                        // A failed removal holds only its own keys. The other removals still
                        // proceed.
                        failed++;
                        held.UnionWith(removal.Keys);
                        run.Errors.Add($"{job.Name}/{removal.Rel}: couldn't move it to the Recycle Bin ({ex.Message})");
                    }
                }
            }
        }

        // Only the first 20 foreign items get a note here, whereas preview notes all of them.
        foreach (PlannedRemoval f in plan.Foreign.Take(20))
            run.Notes.Add($"{job.Name}/{f.Rel}: only in the {(f.From == Side.Backup ? "backup" : "folder")}, never synced by KBackup, so it was left alone");

        // The manifest is replaced only for mirroring pairs that finished uncancelled and
        // non-fatal. Otherwise the pair's previous record stays.
        if (job.Mirrors && !token.IsCancellationRequested && run.Fatal is null)
        {
            // Only what is actually there after this pass may become "synced".
            var nextManifest = new HashSet<string>(plan.Synced, StringComparer.Ordinal);
            // Adds this pass's successful copies and the held removals.
            nextManifest.UnionWith(manifest);
            nextManifest.UnionWith(held);
            // Carries forward entries of the prior manifest under each carry prefix. An empty
            // prefix carries everything. For example, "Photos" carries "Photos" and "Photos/a.jpg"
            // but not "Photos2/b.jpg".
            if (job.Rules.Manifest is { } prior)
                foreach (string prefix in plan.CarryPrefixes)
                    nextManifest.UnionWith(prior.Where(k => prefix.Length == 0 || k == prefix || k.StartsWith(prefix + "/", StringComparison.Ordinal)));
            // Stored for the caller to merge only if the run succeeds.
            NewManifests[job.PairId] = nextManifest;

            // With no prior manifest and no strict mirror, this pass had nothing to compare
            // against, so deletions couldn't be followed yet.
            if (job.Rules.Manifest is null && !job.Rules.StrictMirror)
            {
                // First time "follow deletes" can act: no manifest existed yet, so this pass only observed.
                run.Notes.Add(job.Name + ": \"follow deletes and renames\" is now active. " +
                    "From the next sync on, files you delete or rename are removed from the other side too (to the Recycle Bin).");
            }
        }

        // A cancelled pair is labelled as such, overriding no other abort reason, since aborts
        // break before cancel could set one.
        if (token.IsCancellationRequested) aborted = "Cancelled";
        // Errors counts planner problems plus every copy, folder and removal failure in this pass.
        run.PairResults.Add(new PairResult { PairId = job.PairId, Name = job.Name, Copied = copied, Bytes = bytes, Errors = failed, Note = aborted });
    }

    /// <summary>
    /// Adds a copy to Changes until MaxRecordedChanges entries exist, then only counts it as
    /// omitted.
    /// </summary>
    private static void Record(SyncRun run, SyncJob job, PlannedCopy c)
    {
        if (run.Changes.Count < MaxRecordedChanges)
            run.Changes.Add(new ChangeRecord
            {
                PairName = job.Name,
                RelPath = c.Rel,
                Kind = c.Kind,
                Path = c.To,
                Size = c.Size,
                FromPath = c.From,
                PairId = job.PairId,
            });
        else run.ChangesOmitted++;
    }

    // ----- space -----

    private string? SpaceProblem(List<(SyncJob Job, PairPlan Plan)> plans)
    {
        // Needs, grouped by the drive holding each destination side.
        var need = new Dictionary<string, (string Root, long Bytes)>(StringComparer.OrdinalIgnoreCase);
        // Sums needs per destination drive and per direction. Added files count in full, and the
        // largest copy of the group is added once on top. For example, additions of 100 MB and 50
        // MB plus a 400 MB update need 550 MB, and with the margin 850 MB must be free.
        foreach (var (job, plan) in plans)
        foreach (var copies in plan.Copies.GroupBy(c => c.Towards))
        {
            long additions = copies.Where(c => c.Kind == ChangeKind.Added).Sum(c => c.Size);
            long largest = copies.Max(c => c.Size);
            // Copies towards the backup land on the backup folder's drive, and the others land on
            // the original folder's drive.
            string side = copies.Key == Side.Backup ? job.Backup : job.Original;
            string? drive = platform.VolumeRootOf(side);
            // A path whose drive can't be found adds no need and so is never blocked.
            if (drive is not null)
                need[drive] = need.TryGetValue(drive, out var n) ? (n.Root, n.Bytes + additions + largest) : (side, additions + largest);
        }
        // Each drive is checked once against its accumulated need. Its Root is the first
        // destination seen on it.
        foreach (var (drive, (root, bytes)) in need)
        {
            // A destination that doesn't exist yet is measured against its nearest existing ancestor.
            string probe = root;
            while (!Directory.Exists(probe) && Path.GetDirectoryName(probe) is { } up && up != probe) probe = up;
            // An unknown free-space value doesn't block the sync.
            long? free = platform.FreeBytes(probe);
            if (free is not null && bytes + SpaceMargin > free.Value)
            {
                // Uses the volume's display name when one matches the drive, else the drive root
                // itself.
                string name = platform.Volumes().FirstOrDefault(v => PathText.Same(v.Root, drive))?.DisplayName ?? drive;
                return $"Not enough free space on “{name}”: this sync needs about {Fmt.Bytes(bytes)} but only {Fmt.Bytes(free.Value)} is free.";
            }
        }
        // null means every drive has room. The first short drive found ends the check with its
        // message.
        return null;
    }
}
