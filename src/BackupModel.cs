using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valnovik.Common;

namespace KBackupBasic;

/// <summary>Keeps the folder pairs, watches drives and folders, and runs the syncs.</summary>
public sealed partial class BackupModel
{
    public const int MaxPairs = int.MaxValue;
    public const int HistoryLimit = 60;

    public const string NotOneDriveMessage =
        "Choose a folder inside OneDrive (not OneDrive's top folder), or a folder on another drive.";

    public const string OverlapMessage =
        "The backup folder can't be inside the original folder (or the other way round).";

    public const string LimitMessage = "";

    private readonly BackupPlatform _platform;
    private readonly SynchronizationContext? _ui;
    private readonly object _gate = new();

    private AppConfig _config;
    private List<SyncRun> _history;
    private IReadOnlyList<VolumeInfo> _volumes = Array.Empty<VolumeInfo>();
    private IReadOnlyList<string> _roots = Array.Empty<string>();
    private CancellationTokenSource? _cts;
    private (List<Guid>? Ids, SyncTrigger Why)? _pendingAuto;
    private bool _stopped;
    private string? _banner, _message;
    private System.Threading.Timer? _clock;

    // When each drive last started an automatic sync, so reconnecting it doesn't start
    // one every time.
    private readonly Dictionary<string, DateTime> _lastAutoSync = new(StringComparer.Ordinal);

    // Nothing else may write the backup profiles until Start has looked at every drive.
    private bool _holdProfileWrites = true;

    // Profile writes happen off the UI thread. Chaining them keeps the final write the
    // one that's wanted.
    private Task _profileChain = Task.CompletedTask;

    // The drives that were connected when KBackup last looked.
    private HashSet<string> _knownVolumes = new(StringComparer.Ordinal);

    // The last drive signature seen; an unchanged one means nothing to look at.
    private string _driveSignature = "";

    /// <summary>How long before a save in a known folder becomes a backup.</summary>
    public TimeSpan SaveDelay { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>Gives Windows a moment to mount the drive before scanning it.</summary>
    public TimeSpan DriveConnectDelay { get; set; } = TimeSpan.FromSeconds(6);

    /// <summary>So KBackup isn't competing with everything else starting at once.</summary>
    public TimeSpan LaunchDelay { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>The least time between two automatic syncs started by the same drive
    /// connecting.</summary>
    public TimeSpan AutoSyncThrottle { get; set; } = TimeSpan.FromMinutes(5);

    public TimeSpan PendingDelay { get; set; } = TimeSpan.FromSeconds(2);

    private SyncProgress _progress = new();

    // Manifests, recycled items and update marks, kept apart from the settings.
    private Extras _extras = new();

    // When the schedule last ran.
    private DateTime _lastScheduled = DateTime.UtcNow;

    // One watcher set per pair, rebuilt only when that pair's folders change.
    private readonly Dictionary<Guid, FileSystemWatcher[]> _watchers = [];

    // The last time a change was seen, for SyncOnSave.
    private readonly Dictionary<Guid, DateTime> _changedAt = [];

    public BackupModel(BackupPlatform platform, SynchronizationContext? ui = null)
    {
        _platform = platform;
        _ui = ui;
        Store = new(platform);
        var config = Store.LoadConfig();
        // Pairs past MaxPairs are dropped in memory; the settings file loses them at the next
        // save.
        if (config.Pairs.Count > MaxPairs)
        {
            Log.Write($"The settings list {config.Pairs.Count} folders; KBackup uses the first {MaxPairs}.");
            config.Pairs = config.Pairs.Take(MaxPairs).ToList();
        }
        _config = config;
        _history = Store.LoadHistory();
        _extras = Store.LoadExtras();
        RefreshEnvironment();
    }

    /// <summary>The last dry run, so it can be shown again without running it again.</summary>
    public SyncRun? LastPreview { get; private set; }

    /// <summary>Dry runs don't fire <see cref="RunFinished"/>; this event reports them.</summary>
    public event Action<SyncRun>? PreviewReady;
    private void RaisePreview(SyncRun run) => Post(() => { RaiseChanged(); PreviewReady?.Invoke(run); });

    private void Tick()
    {
        if (_stopped) return;
        var config = Config;

        RefreshWatchers(config);
        var now = DateTime.UtcNow;
        List<Guid> due;
        lock (_gate)
        {
            // Each change resets a pair's time, so a burst of saves gives one sync SaveDelay after
            // the last one (15 s by default). Due pairs are removed under the lock, so each burst
            // is handed over only once.
            due = _changedAt.Where(kv => now - kv.Value >= SaveDelay).Select(kv => kv.Key).ToList();
            foreach (var id in due) _changedAt.Remove(id);
        }
        // While another sync runs, Sync keeps these for when it finishes.
        if (due.Count > 0) Sync(due, SyncTrigger.FileChanged);
        // _lastScheduled moves on even when the sync is skipped because nothing is ready or a run
        // is going, so a missed slot waits a whole interval. ScheduleMinutes 0 means no schedule.
        if (config.ScheduleMinutes > 0 && now - _lastScheduled >= TimeSpan.FromMinutes(config.ScheduleMinutes))
        {
            _lastScheduled = now;
            if (ReadyPairs.Count > 0 && !Busy) Sync(trigger: SyncTrigger.Scheduled);
        }
    }

    /// <summary>
    /// Watchers follow the pairs still enabled with their folders present, and are rebuilt
    /// only when a pair's folders change. A folder that can't be watched is skipped.
    /// </summary>
    private void RefreshWatchers(AppConfig c)
    {
        var wanted = new Dictionary<Guid, string[]>();
        if (c.SyncOnSave)
        {
            foreach (var p in c.Pairs.Where(p => p.Enabled))
            {
                if (OriginalFolder(p) is not { } original || !Directory.Exists(original)) continue;
                var folders = new List<string> { original };
                // The backup folder is watched only when changes there can flow back to the
                // original.
                if (p.Direction != SyncDirection.ToBackup && BackupFolderOf(p) is { } backup &&
                    Directory.Exists(backup))
                    folders.Add(backup);
                wanted[p.Id] = folders.ToArray();
            }
        }
        lock (_gate)
        {
            // The keys are copied first because the dictionary is changed inside the loop.
            foreach (var id in _watchers.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
            {
                foreach (var w in _watchers[id]) w.Dispose();
                _watchers.Remove(id);
            }
            foreach (var (id, folders) in wanted)
            {
                // Paths are compared in order and case-insensitively; a pair whose folders are
                // unchanged keeps its watchers.
                if (_watchers.TryGetValue(id, out var have) &&
                    have.Select(w => w.Path).SequenceEqual(folders, StringComparer.OrdinalIgnoreCase)) continue;
                if (have is not null) foreach (var w in have) w.Dispose();
                var made = new List<FileSystemWatcher>();
                foreach (var folder in folders)
                {
                    try
                    {
                        var watcher = new FileSystemWatcher(folder)
                        {
                            IncludeSubdirectories = true,
                            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size |
                                           NotifyFilters.LastWrite,
                        };
                        var pid = id;
                        FileSystemEventHandler handler = (_, e) => Noticed(pid, e.Name);
                        watcher.Changed += handler;
                        watcher.Created += handler;
                        watcher.Deleted += handler;
                        watcher.Renamed += (_, e) => Noticed(pid, e.Name);
                        watcher.EnableRaisingEvents = true;
                        made.Add(watcher);
                    }
                    catch (Exception ex) when
                        (ex is IOException or ArgumentException or UnauthorizedAccessException
                            or PlatformNotSupportedException) { }
                }
                _watchers[id] = made.ToArray();
            }
        }
    }

    private void Noticed(Guid pairId, string? name)
    {
        // Scratch and lock files aren't the user's edits, and changes during a sync are
        // KBackup's own.
        var leaf = Path.GetFileName(name ?? "");
        // An empty name is never checked against the ignore rules, so it counts as a change.
        if (leaf.Length > 0 && IgnoreRules.IsIgnored(leaf)) return;
        lock (_gate)
        {
            // Changes seen during a run are dropped, together with the user's own edits from that
            // time.
            if (Busy) return;
            _changedAt[pairId] = DateTime.UtcNow;
        }
    }

    public Store Store { get; }
    public Log Log => Store.Log;

    /// <summary>The platform the model works through.</summary>
    public BackupPlatform Platform => _platform;

    /// <summary>State changed; refresh.</summary>
    public event Action? Changed;

    public event Action<LockedFeature>? LockedRequested;

    /// <summary>Asks the shell to show the window for adding a folder.</summary>
    public event Action? AddFolderRequested;

    /// <summary>A run (not a dry run) finished.</summary>
    public event Action<SyncRun>? RunFinished;

    /// <summary>Called after each file is copied, from the syncing thread.</summary>
    public Action<string>? AfterEachCopy { get; set; }

    /// <summary>A copy of the settings, safe to read off the UI thread.</summary>
    public AppConfig Config
    {
        get
        {
            lock (_gate) return _config.Clone();
        }
    }

    public IReadOnlyList<VolumeInfo> Volumes
    {
        get
        {
            lock (_gate) return _volumes;
        }
    }

    public IReadOnlyList<string> OneDriveRoots
    {
        get
        {
            lock (_gate) return _roots;
        }
    }

    public IReadOnlyList<SyncRun> History
    {
        get
        {
            lock (_gate) return _history.ToArray();
        }
    }

    public SyncRun? LastRun
    {
        get
        {
            lock (_gate) return _history.FirstOrDefault();
        }
    }

    public bool Busy { get; private set; }

    public SyncProgress Progress
    {
        get
        {
            lock (_gate) return _progress;
        }
    }

    /// <summary>Which tab of the main window is showing.</summary>
    public MainTab Tab { get; set; }

    /// <summary>The run whose details are shown; set to the newest run when one finishes.</summary>
    public Guid? SelectedRunId { get; set; }

    /// <summary>What's worth saying after a sync, which the number of copies doesn't.</summary>
    public string? Banner
    {
        get
        {
            lock (_gate) return _banner;
        }
        set
        {
            lock (_gate) _banner = value;
            RaiseChanged();
        }
    }

    public string? Message
    {
        get
        {
            lock (_gate) return _message;
        }
        set
        {
            lock (_gate) _message = value;
            RaiseChanged();
        }
    }

    // ---- environment -------------------------------------------------------

    /// <summary>The OneDrive folder: the one chosen in the settings if it exists, otherwise
    /// the first one found.</summary>
    public string? OneDriveRoot
    {
        get
        {
            lock (_gate)
            {
                var chosen = _config.OneDriveRootPath;
                // The chosen folder is used only while it exists; otherwise the first root found
                // is used, or null if there is none.
                if (chosen is not null && Directory.Exists(chosen)) return chosen;
                return _roots.FirstOrDefault();
            }
        }
    }

    public void Stop()
    {
        // Set first, so Tick, Sync and the delayed actions do nothing from here on.
        _stopped = true;
        _clock?.Dispose();
        lock (_gate)
        {
            foreach (var ws in _watchers.Values)
                foreach (var w in ws) w.Dispose();
            _watchers.Clear();
        }
        CancelSync();
    }

    /// <summary>Reads the drives and OneDrive folders again.</summary>
    public void RefreshEnvironment()
    {
        var volumes = _platform.Volumes();
        var roots = Locations.OneDriveRoots(_platform);
        lock (_gate)
        {
            _volumes = volumes;
            _roots = roots;
        }
        RaiseChanged();
    }

    /// <summary>Looks at what's connected, starts the timer, and syncs if asked to.</summary>
    public void Start(bool syncIfConnected)
    {
        RefreshEnvironment();
        lock (_gate)
        {
            _knownVolumes = Volumes.Select(v => v.Key).ToHashSet(StringComparer.Ordinal);
            _driveSignature = _platform.DriveSignature();
        }
        // Importing calls UpdateConfig, which would write profiles. Holding writes until every
        // drive has been read keeps one drive's import from overwriting another drive's profile
        // before it is read. Profiles are then written once, for all drives.
        _holdProfileWrites = true;
        foreach (var v in Volumes) ImportProfileIfNeeded(v);
        _holdProfileWrites = false;
        WriteProfiles();

        foreach (var v in Volumes) AddExtFolders(v);
        // ??= keeps a second Start from making a second timer. Every 5 seconds Tick is posted to
        // the UI context.
        _clock ??= new System.Threading.Timer(_ => Post(Tick), null,
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));

        // A drive that was already there might be holding changes the watcher missed.
        if (syncIfConnected && Config.AutoSyncOnConnect && ReadyPairs.Count > 0)
            Later(LaunchDelay, () =>
            {
                if (!Busy && ReadyPairs.Count > 0) Sync(trigger: SyncTrigger.Launch);
            });
    }

    // ---- settings ----------------------------------------------------------

    private void UpdateConfig(Action<AppConfig> change)
    {
        bool rootMoved;
        lock (_gate)
        {
            // The signature is taken before the change, so profiles are rewritten only when the
            // pairs themselves changed.
            var sig = PairsSignature();
            var oldRoot = _config.OneDriveRootPath;
            // The change runs while _gate is held, along with the save.
            change(_config);
            Store.Save(_config);
            if (PairsSignature() != sig) WriteProfiles();
            rootMoved = !string.Equals(oldRoot, _config.OneDriveRootPath, StringComparison.Ordinal);
        }
        // RefreshEnvironment raises Changed itself, so Changed is raised once either way.
        if (rootMoved) RefreshEnvironment();
        else RaiseChanged();
    }

    private string PairsSignature()
    {
        return string.Join("\n", _config.Pairs.Select(p => p.Signature));
    }

    public void SetAutoSyncOnConnect(bool on)
    {
        UpdateConfig(c => c.AutoSyncOnConnect = on);
    }

    public void SetNotifications(bool on)
    {
        UpdateConfig(c => c.Notifications = on);
    }

    /// <summary>Null clears the choice; the scan takes over again.</summary>
    public void SetOneDriveRootPath(string? path)
    {
        UpdateConfig(c => c.OneDriveRootPath = path);
    }

    public void MarkFirstRunDone()
    {
        UpdateConfig(c => c.HasCompletedFirstRun = true);
    }

    /// <summary>Records that the "window was hidden, not closed" notice has been shown.</summary>
    public void MarkTrayHintShown()
    {
        UpdateConfig(c => c.TrayHintShown = true);
    }

    public void MarkSignInDefaultApplied()
    {
        UpdateConfig(c => c.SignInDefaultApplied = true);
    }

    // ---- the list ----------------------------------------------------------

    /// <summary>What the list shows: every pair with its volume located.</summary>
    public IReadOnlyList<PairRow> Rows
    {
        get
        {
            var root = OneDriveRoot;
            List<FolderPair> pairs;
            IReadOnlyList<VolumeInfo> vols;
            lock (_gate)
            {
                // Clones, so the rows never share objects with the settings.
                pairs = _config.Pairs.Select(p => p.Clone()).ToList();
                vols = _volumes;
            }
            return pairs.Select(p => MakeRow(p, vols, root)).ToList();
        }
    }

    public FolderPair? Pair(Guid id)
    {
        lock (_gate) return _config.Pairs.FirstOrDefault(p => p.Id == id)?.Clone();
    }

    public bool CanAddFolder
    {
        get
        {
            lock (_gate) return _config.Pairs.Count < MaxPairs;
        }
    }

    /// <summary>Adding more folders can be a locked feature; the entitlement is enforced
    /// here.</summary>
    public void RequestAddFolder()
    {
        if (!CanAddFolder)
        {
            LockedRequested?.Invoke(Locked.UnlimitedFolders);
            return;
        }
        AddFolderRequested?.Invoke();
    }

    public void SetEnabled(Guid id, bool on)
    {
        UpdateConfig(c =>
        {
            var p = c.Pairs.FirstOrDefault(p => p.Id == id);
            if (p is not null) p.Enabled = on;
        });
    }

    public void Remove(Guid id)
    {
        UpdateConfig(c => c.Pairs.RemoveAll(p => p.Id == id));
    }

    public string? SetBackup(Guid id, string folder)
    {
        var pair = Pair(id);
        if (pair is null) return "That folder isn't in the list any more.";
        // The overlap is checked only while the original's drive is connected.
        if (OriginalFolder(pair) is { } opened && PathText.Overlaps(opened, folder))
            return OverlapMessage;
        var rel = OneDriveRelativePath(folder);
        if (rel is null) return NotOneDriveMessage;
        if (BackupFolderProblem(folder) is { } problem) return problem;
        UpdateConfig(c =>
        {
            var p = c.Pairs.FirstOrDefault(p => p.Id == id);
            if (p is null) return;
            p.BackupRelPath = rel;
            // BackupFolderOf prefers DestinationPath, so it has to be cleared for the new OneDrive
            // place to be used.
            p.DestinationPath = null;
            p.Enabled = true;
        });
        return null;
    }

    /// <summary>Where a folder sits under the OneDrive root, or null if it isn't below it.</summary>
    public string? OneDriveRelativePath(string folder)
    {
        if (OneDriveRoot is not { } root) return null;
        var rel = PathText.Relative(folder, root);
        // The root itself gives an empty relative path and is refused like a folder outside
        // OneDrive.
        return string.IsNullOrEmpty(rel) ? null : rel;
    }

    /// <summary>Where a pair's original currently is, if its drive is connected.</summary>
    public string? OriginalFolder(FolderPair pair)
    {
        return Locations.ResolveOriginal(pair, Volumes, _platform) is var (_, path) ? path : null;
    }

    /// <summary>Which drive a pair's original is on, if connected.</summary>
    public VolumeInfo? VolumeOf(FolderPair pair)
    {
        return Locations.ResolveOriginal(pair, Volumes, _platform) is var (v, _) ? v : null;
    }

    /// <summary>Which connected drive a folder belongs to, and its path there. The top of
    /// the home folder or of the system drive isn't accepted.</summary>
    public (VolumeInfo Volume, string Relative)? LocateSource(string original)
    {
        if (Locations.VolumeContaining(original, Volumes, _platform) is not { } v) return null;
        if (PathText.Relative(original, v.Root) is not { } rel) return null;
        // An empty relative path is the top of the volume, refused only for the home folder and
        // the system drive.
        if (rel.Length == 0 && (v.Id == VolumeInfo.ThisPcId || v.IsSystem)) return null;
        return (v, rel);
    }

    /// <summary>Null if the backup folder is usable: it exists, or its parent does.</summary>
    public static string? BackupFolderProblem(string backup)
    {
        if (Directory.Exists(backup)) return null;
        var parent = Path.GetDirectoryName(PathText.Full(backup));
        // Only one missing level is accepted: the backup folder can be created only inside a
        // folder that exists.
        if (parent is null || !Directory.Exists(parent))
            return $"The place for the backup (“{(parent is null ? backup : PathText.NameOf(parent))}”) isn't available. " +
                   "Open OneDrive and make sure it is signed in.";
        return null;
    }

    /// <summary>Adds a pair, or points an existing one at a new backup folder.</summary>
    public string? AddPair(string original, string backup)
    {
        // Refreshed first so a drive connected a moment ago can be found.
        RefreshEnvironment();
        var located = LocateSource(original);
        var vol = located?.Volume;
        var rel = located?.Relative;
        if (vol is null || rel is null)
            return $"“{PathText.NameOf(original)}” can't be backed up from there. " +
                   "Pick a folder in your user folder (such as Documents) or on a drive.";
        if (OneDriveRoot is null) return "OneDrive wasn't found on this PC. Install and sign in to OneDrive, or choose its folder in Settings.";
        // The OneDrive top folder itself is refused as a backup.
        if (PathText.Same(backup, OneDriveRoot)) return NotOneDriveMessage;
        var backupRel = OneDriveRelativePath(backup);
        // A backup outside OneDrive is kept as a full path; one inside keeps only its place under
        // the root.
        var destination = backupRel is null ? PathText.Full(backup) : null; // anywhere else is a plain folder
        if (PathText.Overlaps(original, backup)) return OverlapMessage;
        if (BackupFolderProblem(backup) is { } problem) return problem;

        // An original already in the list (same drive key, same path ignoring case) is repointed
        // rather than added twice.
        if (Config.Pairs.Any(p => p.VolumeKey == vol.Key &&
                                  string.Equals(p.SourceRelPath, rel, StringComparison.OrdinalIgnoreCase)))
        {
            UpdateConfig(c =>
            {
                var p = c.Pairs.First(p => p.VolumeKey == vol.Key &&
                                           string.Equals(p.SourceRelPath, rel, StringComparison.OrdinalIgnoreCase));
                p.BackupRelPath = backupRel ?? "";
                p.DestinationPath = destination;
                p.Enabled = true;
            });
            return null;
        }
        if (!CanAddFolder)
        {
            // Repointing an existing pair stays free; the entitlement is on how many
            // folders are backed up.
            LockedRequested?.Invoke(Locked.UnlimitedFolders);
            // An empty string, not null, so it doesn't count as added (AddExtFolders counts only
            // null). LockedRequested has already been raised.
            return "";
        }
        UpdateConfig(c => c.Pairs.Add(new FolderPair
        {
            VolumeId = vol.Id, VolumeName = vol.Name, SourceRelPath = rel,
            BackupRelPath = backupRel ?? "", DestinationPath = destination,
        }));
        return null;
    }

    public void SetDirection(Guid id, SyncDirection d)
    {
        UpdateConfig(c =>
        {
            var p = c.Pairs.FirstOrDefault(p => p.Id == id);
            if (p is not null) p.Direction = d;
        });
    }

    public void SetPolicy(Guid id, MirrorPolicy m)
    {
        UpdateConfig(c =>
        {
            var p = c.Pairs.FirstOrDefault(p => p.Id == id);
            if (p is null || p.Policy == m) return;
            p.Policy = m;
            // A new policy starts from a fresh baseline.
            _extras.Manifests.Remove(id);
            Store.SaveExtras(_extras);
        });
    }

    public void Exclude(Guid id, string rel)
    {
        UpdateConfig(c =>
        {
            var p = c.Pairs.FirstOrDefault(p => p.Id == id);
            // The list is created on first use; a path already excluded (compared exactly) isn't
            // added again.
            if (p is not null && !(p.Excluded ??= []).Contains(rel)) p.Excluded.Add(rel);
        });
    }

    public void SetSyncOnSave(bool on)
    {
        UpdateConfig(c => c.SyncOnSave = on);
    }

    /// <summary>Rounded to the options the interface offers.</summary>
    public void SetSchedule(int minutes)
    {
        // Any other value turns the schedule off: 45 becomes 0.
        UpdateConfig(c => c.ScheduleMinutes = minutes is 30 or 60 or 120 or 240 ? minutes : 0);
    }

    public void SetUpdatedMarks(bool on)
    {
        UpdateConfig(c => c.UpdatedMarks = on);
    }

    /// <summary>
    /// On, the "-EXT" folders of every connected drive are added straight away.
    /// </summary>
    public void SetAutoExt(bool on)
    {
        UpdateConfig(c => c.AutoExt = on);
        if (on)
            foreach (var v in Volumes) AddExtFolders(v);
    }

    /// <summary>
    /// Whether folder choices saved on a drive by another computer are taken over.
    /// </summary>
    public void SetShareProfiles(bool on)
    {
        UpdateConfig(c => c.ShareProfiles = on);
    }

    public string? BackupFolderOf(FolderPair p)
    {
        return p.DestinationPath ?? Locations.BackupFolder(p, OneDriveRoot);
    }

    public IReadOnlyList<UpdatedItem> Updates
    {
        get
        {
            lock (_gate) return _extras.Updates.ToList();
        }
    }

    public void ClearUpdate(string path)
    {
        lock (_gate) { _extras.Updates.RemoveAll(u => PathText.Same(u.Path, path)); Store.SaveExtras(_extras); }
        RaiseChanged();
    }

    public void ClearUpdates()
    {
        lock (_gate) { _extras.Updates.Clear(); Store.SaveExtras(_extras); }
        RaiseChanged();
    }

    /// <summary>Recycled items, newest first.</summary>
    public IReadOnlyList<RecycledItem> Recycled
    {
        get
        {
            lock (_gate) return _extras.Recycled.OrderByDescending(r => r.WhenUtc).ToList();
        }
    }

    /// <summary>Renames a file or folder so OneDrive accepts its name. Returns the new path,
    /// or an error.</summary>
    public (string? NewPath, string? Error) FixName(string path)
    {
        // Separators at the end are trimmed, so a folder path ending in one still gives its name.
        var name = Path.GetFileName(path.TrimEnd('\\', '/'));
        var safe = OneDriveNames.Safe(name);
        // A name that needs no change is returned as it is, with no rename.
        if (safe == name) return (path, null);
        var parent = Path.GetDirectoryName(path);
        if (parent is null) return (null, "That item can't be renamed.");
        var target = Path.Join(parent, safe);
        // A name already taken gets a number: with "report.txt" taken, "report (2).txt" is tried,
        // then "report (3).txt".
        for (var n = 2; File.Exists(target) || Directory.Exists(target); n++)
            target = Path.Join(parent, Path.GetFileNameWithoutExtension(safe) + $" ({n})" + Path.GetExtension(safe));
        try
        {
            if (Directory.Exists(path)) Directory.Move(path, target);
            else File.Move(path, target);
            Log.Write("Renamed for OneDrive: " + path + " -> " + target);
            return (target, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, ex.Message);
        }
    }

    /// <summary>Adds a pair for each top-level folder on the drive whose name ends in "EXT",
    /// backed up under the same name in OneDrive.</summary>
    public int AddExtFolders(VolumeInfo v)
    {
        if (!Config.AutoExt || OneDriveRoot is not { } root || !ProfileAllowed(v)) return 0;
        var added = 0;
        List<string> folders;
        try
        {
            folders = Directory.EnumerateDirectories(v.Root).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
        foreach (var folder in folders)
        {
            var name = PathText.NameOf(folder);
            // A folder named just "EXT" doesn't count. Names already paired on this drive are
            // skipped, and only a successful AddPair is counted.
            if (name.EndsWith("EXT", StringComparison.OrdinalIgnoreCase) && name.Length > 3 &&
                !PairsOn(v).Any(p => string.Equals(p.SourceRelPath, name, StringComparison.OrdinalIgnoreCase)) &&
                AddPair(folder, Path.Join(root, name)) == null)
                added++;
        }
        if (added > 0)
        {
            Banner = $"Added {added} “-EXT” folder{(added == 1 ? "" : "s")} from “{v.Name}”.";
            Log.Write($"Auto-EXT: {added} folder(s) on {v.DisplayName}");
        }
        return added;
    }

    private void KeepExtras(SyncRunner runner, SyncRun run)
    {
        var stamps = Config.UpdatedMarks;
        lock (_gate)
        {
            foreach (var (id, set) in runner.NewManifests) _extras.Manifests[id] = set.ToList();
            foreach (var (pairId, rel) in runner.Recycled) _extras.Recycled.Add(new(pairId, rel, DateTime.UtcNow));
            // Items are appended in time order, so removing from the front keeps the newest 2000.
            if (_extras.Recycled.Count > 2000) _extras.Recycled.RemoveRange(0, _extras.Recycled.Count - 2000);
            if (stamps)
            {
                // One pass over the inbox for the whole run; a pass for each changed file held the lock for minutes.
                var changed = new HashSet<string>(run.Changes.Where(c => c.Kind != ChangeKind.Removed).Select(c => PathText.Full(c.Path)), StringComparer.OrdinalIgnoreCase);
                // Older marks for a path changed again are removed first, so each path has one
                // mark, at the end of the list.
                _extras.Updates.RemoveAll(u => changed.Contains(PathText.Full(u.Path)));
                foreach (var c in run.Changes.Where(c => c.Kind != ChangeKind.Removed))
                {
                    // Guid.Empty stands for a change with no pair id.
                    _extras.Updates.Add(new(c.PairId ?? Guid.Empty, c.PairName, c.Path, c.RelPath, DateTime.UtcNow));
                }
            }
            // Keeps the newest 5000 marks, the same way.
            if (_extras.Updates.Count > 5000) _extras.Updates.RemoveRange(0, _extras.Updates.Count - 5000);
        }
        lock (_gate) Store.SaveExtras(_extras);
    }

    // ---- syncing -----------------------------------------------------------

    public void CancelSync()
    {
        CancellationTokenSource? cts;
        lock (_gate) cts = _cts;
        // _cts is copied under the lock but cancelled outside it, so Finish may dispose it in
        // between; a disposed source just means there is no run left to cancel.
        try { cts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private void Finish(SyncRun run)
    {
        Log.Write("Sync finished: " + run.Headline);
        foreach (var e in run.Errors.Take(50)) Log.Write("  problem: " + e);
        foreach (var s in run.Skipped.Take(50)) Log.Write($"  skipped ({s.Kind}): {s.PairName}/{s.RelPath}");

        (List<Guid>? Ids, SyncTrigger Why)? pending;
        lock (_gate)
        {
            Busy = false;
            // Disposed here; CancelSync allows for that.
            _cts?.Dispose();
            _cts = null;
            // A dry run goes neither into the history nor into the pairs' last-sync fields.
            if (run.Preview)
            {
                LastPreview = run;
                RaisePreview(run);
                // An automatic sync asked for during the dry run goes ahead now.
                if (_pendingAuto is { } waiting) Later(PendingDelay, () => Sync(waiting.Ids, waiting.Why));
                _pendingAuto = null;
                return;
            }
            _history.Insert(0, run);
            // Runs are inserted at the front, so removing from index HistoryLimit drops the
            // oldest: the 61st run pushes out the first.
            if (_history.Count > HistoryLimit) _history.RemoveRange(HistoryLimit, _history.Count - HistoryLimit);
            Store.Save(_history);
            SelectedRunId = run.Id;
            foreach (var r in run.PairResults)
            {
                var p = _config.Pairs.FirstOrDefault(p => p.Id == r.PairId);
                if (p is null) continue;
                p.LastSync = run.Finished;
                // A pair counts as OK only with no errors and no note.
                p.LastOk = r.Errors == 0 && r.Note is null;
                p.LastSummary = r.Note ?? (r.Copied == 0 ? "Up to date" : Fmt.Count(r.Copied, "file") + " copied");
            }
            Store.Save(_config);
            // Taken and cleared under the lock so the waiting request runs once. It starts
            // PendingDelay after the events have been raised.
            pending = _pendingAuto;
            _pendingAuto = null;
        }
        RaiseChanged();
        RunFinished?.Invoke(run);

        if (pending is not null)
        {
            var p = pending.Value;
            Later(PendingDelay, () => Sync(p.Ids, p.Why));
        }
    }

    // ---- volumes -----------------------------------------------------------

    /// <summary>A volume appeared: brings in its folder choices and syncs it if that's
    /// switched on.</summary>
    public void VolumeMounted(string root)
    {
        RefreshEnvironment();
        if (Volumes.FirstOrDefault(x => PathText.Same(x.Root, root)) is not { } v) return;
        // Marked as known here, so NoticeDriveChanges doesn't take this drive for a new one and
        // handle it twice.
        lock (_gate) _knownVolumes.Add(v.Key);
        NoticeVolume(v);
    }

    /// <summary>Looks for drives that came or went. Does nothing while the drive signature
    /// is unchanged, unless forced.</summary>
    public void NoticeDriveChanges(bool force = false)
    {
        var signature = _platform.DriveSignature();
        List<VolumeInfo> cameBack;
        lock (_gate)
        {
            // The signature is compared and stored under the lock, so of two concurrent calls with
            // the same new signature only one goes on.
            if (!force && signature == _driveSignature) return;
            _driveSignature = signature;
        }
        RefreshEnvironment();
        lock (_gate)
        {
            var now = Volumes.Select(v => v.Key).ToHashSet(StringComparer.Ordinal);
            // Drives present now but missing from the last look; the known set is then replaced by
            // what is present now.
            cameBack = Volumes.Where(v => !_knownVolumes.Contains(v.Key)).ToList();
            foreach (var gone in _knownVolumes.Where(k => !now.Contains(k)))
                Log.Write("Drive disconnected: " + gone);
            _knownVolumes = now;
        }
        foreach (var v in cameBack) NoticeVolume(v);
    }

    private void NoticeVolume(VolumeInfo v)
    {
        Log.Write("Drive connected: " + v.DisplayName);

        // Before anything tries to sync to it, so the drive's saved pairs are known.
        ImportProfileIfNeeded(v);
        AddExtFolders(v);
        var c = Config;
        if (!c.AutoSyncOnConnect) return;

        // Only pairs this drive holds.
        var ids = c.Pairs
            .Where(p => p.Enabled && IsOnDrive(p, v))
            .Select(p => p.Id)
            .ToList();
        if (ids.Count == 0) return;

        lock (_gate)
        {
            // The time is recorded before the delayed sync, so reconnecting the same drive within
            // AutoSyncThrottle (5 minutes by default) starts no second sync, even if the first one
            // is later dropped.
            if (_lastAutoSync.TryGetValue(v.Key, out var last) && DateTime.UtcNow - last < AutoSyncThrottle) return;
            _lastAutoSync[v.Key] = DateTime.UtcNow;
        }
        Later(DriveConnectDelay, () => Sync(ids, SyncTrigger.DriveConnected));
    }

    public static string DefaultBackupName(string original)
    {
        return PathText.NameOf(original);
    }

    // ---- the window's own readings ----------------------------------------

    private List<FolderPair> EnabledPairs
    {
        get
        {
            lock (_gate) return _config.Pairs.Where(p => p.Enabled).Select(p => p.Clone()).ToList();
        }
    }

    /// <summary>Enabled pairs whose drive is connected and whose backup folder can be used.</summary>
    public IReadOnlyList<FolderPair> ReadyPairs
    {
        get
        {
            var volumes = Volumes;
            return EnabledPairs.Where(p => Ready(p, volumes)).ToList();
        }
    }

    /// <summary>Enabled pairs — the list shows these as ticked, whatever can be synced.</summary>
    public int SelectedCount => EnabledPairs.Count;

    public bool CanSync => !Busy && ReadyPairs.Count > 0 && OneDriveRoot is not null;

    /// <summary>Why a sync can't go ahead — the button's explanation.</summary>
    public string? SyncBlocker
    {
        get
        {
            if (Config.Pairs.Count == 0) return "Add a folder to back it up to OneDrive.";
            var selected = EnabledPairs;
            if (selected.Count == 0) return "Tick a folder to back it up.";
            if (OneDriveRoot is null) return "OneDrive wasn't found on this PC. Open Settings to choose your OneDrive folder.";
            if (ReadyPairs.Count == 0)
            {
                // Each drive is named once, sorted by name.
                var drives = string.Join(", ", selected.Select(p => p.VolumeName).Distinct().OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase));
                return "Connect “" + drives + "” to sync.";
            }
            return null;
        }
    }

    /// <summary>Names of the connected drives other than the system one.</summary>
    public IReadOnlyList<string> ConnectedDriveNames
    {
        get { return Volumes.Where(v => !v.IsSystem).Select(v => v.DisplayName).ToList(); }
    }

    public bool HasThisPcPairs
    {
        get { lock (_gate) return _config.Pairs.Any(p => p.IsThisPc); }
    }

    /// <summary>Looks without copying anything.</summary>
    public Task<SyncRun?> Preview(IReadOnlyList<Guid>? pairIds = null)
        => Sync(pairIds, SyncTrigger.Manual, preview: true);

    /// <param name="trigger">What started the run. An automatic run asked for while
    /// another is going is run once that one finishes.</param>
    /// <param name="preview">Works out what the run would do without copying, moving or
    /// deleting anything.</param>
    /// <param name="allowLargeRemovals">Lets the run go ahead with large removals.</param>
    public Task<SyncRun?> Sync(IReadOnlyList<Guid>? pairIds = null, SyncTrigger trigger = SyncTrigger.Manual,
                               bool preview = false, bool allowLargeRemovals = false)
    {
        if (_stopped) return Task.FromResult<SyncRun?>(null);
        List<FolderPair> pairs;
        IReadOnlyList<VolumeInfo> volumes;
        lock (_gate)
        {
            if (Busy)
            {
                // An automatic sync waits for this one to finish, joined with any that is waiting
                // already (null meaning every pair); a manual one is dropped.
                if (trigger != SyncTrigger.Manual)
                    _pendingAuto = (_pendingAuto is not { } waiting ? pairIds?.ToList()
                        : waiting.Ids is null || pairIds is null ? null : waiting.Ids.Union(pairIds).ToList(), trigger);
                return Task.FromResult<SyncRun?>(null);
            }
        }

        RefreshEnvironment();
        pairs = EnabledPairs;
        // Ids that aren't enabled, or aren't in the list at all, are dropped without a note.
        if (pairIds is not null) pairs = pairs.Where(p => pairIds.Contains(p.Id)).ToList();
        var jobs = new List<SyncJob>();
        var notes = new List<string>();
        volumes = Volumes;
        var root = OneDriveRoot;
        foreach (var p in pairs)
        {
            var resolved = Locations.ResolveOriginal(p, volumes, _platform);
            // Both the volume and the original path have to resolve; a pair on a missing drive
            // becomes a note instead of a job.
            if (resolved is not ({ } volume, { } original))
            {
                notes.Add($"“{p.Name}” was skipped: the drive “{p.VolumeName}” isn't connected.");
                continue;
            }
            if (BackupFolderOf(p) is not { } backup)
            {
                notes.Add($"“{p.Name}” was skipped: OneDrive wasn't found. Choose your OneDrive folder in Settings.");
                continue;
            }
            if (PathText.Overlaps(original, backup))
            {
                notes.Add($"“{p.Name}” was skipped: its backup folder is inside the original.");
                continue;
            }
            // FAT on either side keeps coarse times; for the backup, the innermost volume
            // holding it decides.
            var backupIsFat = volumes.Where(v => PathText.IsInsideOrSame(backup, v.Root))
                .OrderByDescending(v => v.Root.Length).FirstOrDefault()?.IsFat ?? false;
            HashSet<string>? manifests;
            lock (_gate)
                manifests = _extras.Manifests.TryGetValue(p.Id, out var have) ? new(have, StringComparer.Ordinal) : null;
            jobs.Add(new(p.Id, p.Name, original, backup,
                new SyncRules(volume.IsFat || backupIsFat) { Direction = p.Direction, Policy = p.Policy, OneDriveNames = root is not null && PathText.IsInsideOrSame(backup, root), Excluded = new HashSet<string>(p.Excluded ?? [], StringComparer.Ordinal), Manifest = manifests }));
        }
        if (jobs.Count == 0)
        {
            // A skip note comes first, then the general blocker, then a plain fallback.
            Message = notes.FirstOrDefault() ?? SyncBlocker ?? "There is nothing to sync right now.";
            return Task.FromResult<SyncRun?>(null);
        }

        var cts = new CancellationTokenSource();
        lock (_gate)
        {
            // The lock was let go while the environment was refreshed and the jobs were built, so
            // another Sync may have started meanwhile; that call keeps the run and this one
            // returns null.
            if (Busy) return Task.FromResult<SyncRun?>(null); // caller raced
            _cts = cts;
            Busy = true;
            _progress = new();
            _message = null;
        }
        RaiseChanged();
        Log.Write($"Sync started ({trigger}): {string.Join(", ", jobs.Select(j => j.Name))}");

        // With this option, code awaiting the task doesn't run inline inside TrySetResult, and so
        // not in the middle of the posted Finish callback.
        var done = new TaskCompletionSource<SyncRun?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var hook = AfterEachCopy;
        Task.Run(() =>
        {
            var runner = new SyncRunner(jobs, _platform, cts.Token, trigger, progress =>
            {
                Post(() =>
                {
                    // Progress reports are posted and can arrive after Finish has cleared Busy;
                    // they are dropped then, so a late report never replaces the fresh progress of
                    // the next run.
                    lock (_gate) { if (!Busy) return; _progress = progress; }
                    RaiseChanged();
                });
            }) { AfterEachCopy = hook, PreviewOnly = preview, AllowLargeRemovals = allowLargeRemovals, OneDriveRoot = root };
            var run = runner.Run();
            // The notes on skipped pairs go with the run, so they show beside its results.
            run.Notes.AddRange(notes);
            // A dry run records no manifests, recycled items or update marks, so it can't shift
            // the baseline of the next real run.
            if (!preview) KeepExtras(runner, run);
            Post(() =>
            {
                // The task completes even if Finish throws, so no caller waits forever.
                try { Finish(run); } finally { done.TrySetResult(run); }
            });
        });
        return done.Task;
    }

    // ---- drive profiles ----------------------------------------------------

    private static bool ProfileAllowed(VolumeInfo v)
    {
        return !v.IsSystem && v.Id != VolumeInfo.ThisPcId;
    }

    /// <summary>The pairs whose original is on the drive: matched by id, or by name where
    /// either has no id.</summary>
    private List<FolderPair> PairsOn(VolumeInfo v)
    {
        lock (_gate)
            return _config.Pairs
                .Where(p => !p.IsThisPc && (p.VolumeId is null || v.Id is null
                    ? string.Equals(p.VolumeName, v.Name, StringComparison.OrdinalIgnoreCase)
                    : p.VolumeId == v.Id))
                .Select(p => p.Clone())
                .ToList();
    }

    /// <summary>Writes each connected drive's pairs to its profile, in the background. A
    /// drive with no pairs and no profile gets none.</summary>
    private void WriteProfiles()
    {
        if (_holdProfileWrites || _stopped) return;
        // The snapshot is taken now on the calling thread, so the queued write doesn't read
        // settings that later edits have changed.
        var snapshot = Volumes.Where(ProfileAllowed)
            .Select(v => (Root: v.Root, Pairs: PairsOn(v)
                .Select(p => new ProfilePair(p.SourceRelPath, p.BackupRelPath, p.Enabled, p.Direction, p.Policy, p.DestinationPath))
                .ToList()))
            .ToList();
        lock (_gate)
        {
            // Each write is queued after the previous one, so profiles land in the order they were
            // asked for. With TaskContinuationOptions.None a write runs even when the one before
            // it failed.
            _profileChain = _profileChain.ContinueWith(_ =>
            {
                foreach (var (root, pairs) in snapshot)
                {
                    // A drive that once had a profile gets it rewritten even when its pairs are
                    // all gone, so removed pairs don't come back from the drive.
                    if (pairs.Count != 0 || File.Exists(Store.ProfilePath(root)))
                        Store.WriteProfile(pairs, root);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Blocks the caller until every write queued so far has run.
    /// </summary>
    public void FinishProfileWrites() { Task chain; lock (_gate) chain = _profileChain; chain.Wait(); }

    /// <summary>Brings in the folder choices saved on a drive that has no pairs yet.</summary>
    public void ImportProfileIfNeeded(VolumeInfo v)
    {
        if (_stopped || !ProfileAllowed(v)) return;
        // Only a drive with no pairs yet is imported, so pairs edited here are never replaced from
        // the drive.
        if (PairsOn(v).Count > 0) return;
        var profile = Store.ReadProfile(v.Root);
        if (profile is null || profile.Pairs.Count == 0) return;
        // Another computer's choices are taken only when sharing is on.
        if (profile.Machine != _platform.MachineId && !Config.ShareProfiles)
        { Log.Write("Ignored the folder choices saved on “" + v.DisplayName + "” by another computer (sharing with a second PC is switched off in Settings)."); return; }
        var added = 0;
        UpdateConfig(c =>
        {
            foreach (var p in profile.Pairs)
            {
                // return leaves the whole change, so no pair past MaxPairs is added; the pairs
                // already added stay.
                if (c.Pairs.Count >= MaxPairs) return;
                c.Pairs.Add(new()
                {
                    Enabled = p.Enabled, VolumeId = v.Id, VolumeName = v.Name,
                    SourceRelPath = p.SourceRelPath, BackupRelPath = p.BackupRelPath,
                    Direction = p.Direction, Policy = p.Policy, DestinationPath = p.DestinationPath,
                });
                added++;
            }
        });
        if (added == 0) return;
        Banner = "Brought back your folder choices for “" + v.Name + "”. Check them below.";
        Log.Write($"Restored {added} folder pair(s) from this PC's own profile on {v.DisplayName}");
    }

    // ---- plumbing ----------------------------------------------------------

    private void RaiseChanged()
    {
        Changed?.Invoke();
    }

    /// <summary>Runs the action on the UI context when there is one.</summary>
    private void Post(Action action)
    {
        // With no UI context, the action runs at once on the calling thread.
        if (_ui is null)
        {
            action();
            return;
        }
        _ui.Post(_ => action(), null);
    }

    private void Later(TimeSpan delay, Action action)
    {
        // _stopped is checked when the delay ends, so Stop also stops actions that are still
        // waiting.
        Task.Delay(delay).ContinueWith(_ => Post(() => { if (!_stopped) action(); }), TaskScheduler.Default);
    }
}
