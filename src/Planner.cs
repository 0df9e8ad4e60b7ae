namespace KBackupBasic;

/// <summary>What one pair's sync will do, worked out before anything is written.</summary>
public sealed class PairPlan
{
    // More files than this going to the Recycle Bin in one pair is held until the person allows it.
    public const int LargeRemovalFiles = 100;

    public List<PlannedCopy> Copies { get; } = [];
    public List<PlannedFolder> Folders { get; } = [];
    public List<PlannedRemoval> Removals { get; } = [];
    // Items only on the receiving side that KBackup never wrote there; they are left alone.
    public List<PlannedRemoval> Foreign { get; } = [];
    public List<string> Conflicts { get; } = [];
    public List<string> KeptNewer { get; } = [];
    public List<string> Problems { get; } = [];
    public List<PlannedSkip> Skipped { get; } = [];
    public int UpToDate { get; set; }
    public List<string> StaleTemps { get; } = [];
    // Relative paths already alike on both sides (and folders about to be made), for the next manifest.
    public HashSet<string> Synced { get; } = new(StringComparer.Ordinal);
    // Relative paths this plan didn't judge; the prior manifest's entries under them are kept.
    public List<string> CarryPrefixes { get; } = [];
    public long TotalBytes => Copies.Sum(c => c.Size);
    public bool IsLargeRemoval => RemovalFileCount > LargeRemovalFiles;
    public int RemovalFileCount => Removals.Sum(r => r.FileCount);
}

/// <summary>
/// Lists both sides of a pair folder by folder and decides, name by name, what to copy, remove,
/// skip or leave alone by the pair's rules.
/// </summary>
public sealed class Planner(SyncRules rules, BackupPlatform platform, CancellationToken token, Action onScanned)
{
    // File types OneDrive won't sync.
    private static readonly HashSet<string> RefusedTypes = new(StringComparer.OrdinalIgnoreCase) { ".pst", ".ost" };

    private readonly PairPlan _plan = new();
    private int _skippedLinks;

    // A listed entry with what lies below it, for items only on the receiving side.
    // Keeps is set when something below is excluded, so the folder can't go as a whole.
    private sealed record Node(Entry Entry, string Rel, List<Node> Children, bool Keeps);

    /// <summary>On cancellation it returns what it has so far; the caller checks the token.</summary>
    public PairPlan Build(string original, string backup)
    {
        bool backupThere = Directory.Exists(backup);
        if (!backupThere && rules.Direction == SyncDirection.ToOriginal)
        {
            // With nothing to copy from, every item in the folder would look deleted.
            _plan.Problems.Add("the backup folder “" + backup + "” isn't there, so nothing was changed");
            _plan.CarryPrefixes.Add("");
            return _plan;
        }
        if (!backupThere) _plan.Folders.Add(new(backup, ""));
        Walk("", original, true, backup, backupThere);
        return _plan;
    }

    private static string Join(string rel, string name) => rel.Length == 0 ? name : rel + "/" + name;

    private List<Entry>? List(string rel, string dir, bool isBackup)
    {
        try
        {
            var entries = Lister.List(dir, isBackup, platform, ref _skippedLinks, _plan.StaleTemps);
            foreach (var _ in entries) onScanned();
            return entries;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _plan.Problems.Add($"{(rel.Length == 0 ? "the folder" : rel)}{(isBackup ? " in the backup" : "")} couldn't be read, so it was left as it is ({ex.Message})");
            _plan.CarryPrefixes.Add(rel);
            return null;
        }
    }

    private void Walk(string rel, string originalDir, bool originalThere, string backupDir, bool backupThere)
    {
        if (token.IsCancellationRequested) return;
        var originals = originalThere ? List(rel, originalDir, false) : [];
        var backups = backupThere ? List(rel, backupDir, true) : [];
        // A side that can't be read says nothing about what was deleted, so nothing below is judged.
        if (originals is null || backups is null) return;

        var inBackup = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        foreach (var b in backups) inBackup[b.Name] = b;
        var names = originals.Select(o => o.Name).Concat(backups.Select(b => b.Name))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
        var inOriginal = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in originals) inOriginal[o.Name] = o;
        foreach (string name in names)
        {
            if (token.IsCancellationRequested) return;
            Decide(Join(rel, name), inOriginal.TryGetValue(name, out var o) ? o : null,
                inBackup.TryGetValue(name, out var b) ? b : null, Path.Join(originalDir, name), Path.Join(backupDir, name));
        }
    }

    private void Decide(string rel, Entry? o, Entry? b, string originalPath, string backupPath)
    {
        if (rules.Excluded.Contains(rel)) { _plan.CarryPrefixes.Add(rel); return; }

        // Only what goes into OneDrive has to suit it.
        if (o is not null && rules.OneDriveNames && rules.Direction != SyncDirection.ToOriginal)
        {
            if (!OneDriveNames.IsSafe(o.Name)) { Skip(rel, o, SkipKind.Name, OneDriveNames.Safe(o.Name)); return; }
            if (!o.IsDir && RefusedTypes.Contains(Path.GetExtension(o.Name))) { Skip(rel, o, SkipKind.Type, Path.GetExtension(o.Name).ToLowerInvariant()); return; }
        }

        if (o is not null && b is not null)
        {
            if (o.IsDir && b.IsDir && !b.IsLink)
            {
                _plan.Synced.Add(rel);
                Walk(rel, o.Path, true, b.Path, true);
            }
            else if (o.IsDir || b.IsDir || b.IsLink) Conflict(rel, "a file on one side and a folder or link on the other");
            else Compare(rel, o, b);
        }
        else if (o is not null)
        {
            if (rules.Direction == SyncDirection.ToOriginal) Unmatched(o, rel, Side.Original);
            else Add(rel, o, backupPath, Side.Backup);
        }
        else if (b is not null)
        {
            if (rules.Direction == SyncDirection.ToBackup) Unmatched(b, rel, Side.Backup);
            // The original side isn't listed with its hidden items, so one may be there already.
            else if (!File.Exists(originalPath) && !Directory.Exists(originalPath)) Add(rel, b, originalPath, Side.Original);
        }
    }

    private void Skip(string rel, Entry e, SkipKind kind, string detail)
    {
        _plan.Skipped.Add(new(rel, e.Path, kind, detail));
        _plan.CarryPrefixes.Add(rel);
    }

    private void Conflict(string rel, string why)
    {
        _plan.Conflicts.Add(rel + "  —  " + why);
        _plan.CarryPrefixes.Add(rel);
    }

    private void Add(string rel, Entry from, string to, Side towards)
    {
        if (!from.IsDir) { Copy(rel, from, to, ChangeKind.Added, towards); return; }
        _plan.Folders.Add(new(to, rel, towards));
        _plan.Synced.Add(rel);
        if (towards == Side.Backup) Walk(rel, from.Path, true, to, false);
        else Walk(rel, to, false, from.Path, true);
    }

    private void Copy(string rel, Entry from, string to, ChangeKind kind, Side towards)
    {
        // The copier would refuse it too; planning it as a skip keeps it out of the totals.
        if (from.IsCloudOnly) { Skip(rel, from, SkipKind.CloudOnly, ""); return; }
        _plan.Copies.Add(new(from.Path, to, from.Size, from.MTimeUtc, kind, rel, towards, rel));
    }

    private bool SameTime(DateTime a, DateTime b)
    {
        // FAT keeps times to 2 s and in local time, so a daylight-saving change shifts them an hour.
        double tolerance = rules.FatTimeQuirk ? Math.Max(rules.ToleranceSeconds, 2) : rules.ToleranceSeconds;
        double apart = Math.Abs((a - b).TotalSeconds);
        return apart <= tolerance || rules.FatTimeQuirk && Math.Abs(apart - 3600) <= tolerance;
    }

    private void Compare(string rel, Entry o, Entry b)
    {
        bool same = SameTime(o.MTimeUtc, b.MTimeUtc);
        if (same && o.Size == b.Size) { _plan.UpToDate++; _plan.Synced.Add(rel); return; }
        bool originalNewer = o.MTimeUtc > b.MTimeUtc;
        switch (rules.Direction)
        {
            // One way, the side copied from settles a tie; a newer copy on the receiving side stays.
            case SyncDirection.ToBackup when same || originalNewer:
                Copy(rel, o, b.Path, ChangeKind.Updated, Side.Backup); break;
            case SyncDirection.ToOriginal when same || !originalNewer:
                Copy(rel, b, o.Path, ChangeKind.Updated, Side.Original); break;
            case SyncDirection.ToBackup or SyncDirection.ToOriginal:
                _plan.KeptNewer.Add(rel); break;
            case SyncDirection.Both when same:
                Conflict(rel, "changed on both sides at the same time; sizes differ"); break;
            default:
                if (originalNewer) Copy(rel, o, b.Path, ChangeKind.Updated, Side.Backup);
                else Copy(rel, b, o.Path, ChangeKind.Updated, Side.Original);
                break;
        }
    }

    /// <summary>An item only on the receiving side of a one-way pair.</summary>
    private void Unmatched(Entry e, string rel, Side from)
    {
        if (rules.Policy == MirrorPolicy.AddOnly) return;
        // Follow deletes touches only what an earlier sync wrote there.
        if (!rules.StrictMirror && !Known(rel)) { Foreign(e, rel, from); return; }
        if (Tree(e, rel, from == Side.Backup) is not { } node) return;
        RemoveOrSplit(node, from);
    }

    private void RemoveOrSplit(Node node, Side from)
    {
        var all = Flatten(node).ToList();
        // A folder goes whole when everything in it was synced; otherwise only the synced parts go.
        if (!node.Keeps && (rules.StrictMirror || all.All(n => Known(n.Rel))))
        {
            var files = all.Where(n => !n.Entry.IsDir || n.Entry.IsLink).ToList();
            _plan.Removals.Add(new(node.Entry.Path, from, node.Rel, node.Entry.IsDir, files.Sum(n => n.Entry.Size), files.Count, [.. all.Select(n => n.Rel)]));
            return;
        }
        foreach (var child in node.Children)
            if (rules.StrictMirror || Known(child.Rel)) RemoveOrSplit(child, from);
            else Foreign(child.Entry, child.Rel, from);
    }

    private bool Known(string rel) => rules.Manifest?.Contains(rel) == true;

    private void Foreign(Entry e, string rel, Side from) =>
        _plan.Foreign.Add(new(e.Path, from, rel, e.IsDir, e.IsDir ? 0 : e.Size, e.IsDir ? 0 : 1, [rel]));

    private static IEnumerable<Node> Flatten(Node node) => node.Children.SelectMany(Flatten).Prepend(node);

    // Lists what lies below an unmatched folder; links aren't followed. Null when part of it
    // can't be read, so nothing there is removed.
    private Node? Tree(Entry e, string rel, bool isBackup)
    {
        if (!e.IsDir || e.IsLink) return new(e, rel, [], false);
        if (token.IsCancellationRequested || List(rel, e.Path, isBackup) is not { } entries) return null;
        var children = new List<Node>();
        bool keeps = false;
        foreach (var child in entries)
        {
            string childRel = Join(rel, child.Name);
            if (rules.Excluded.Contains(childRel)) { _plan.CarryPrefixes.Add(childRel); keeps = true; continue; }
            if (Tree(child, childRel, isBackup) is not { } sub) return null;
            children.Add(sub);
            keeps |= sub.Keeps;
        }
        return new(e, rel, children, keeps);
    }
}
