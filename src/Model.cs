using System.Text.Json;
using Valnovik.Common;

namespace KBackupBasic;

/// <summary>One folder pair; paths are relative to the two volume roots.</summary>
public sealed record ProfilePair(string SourceRelPath, string BackupRelPath,
                                 bool Enabled, SyncDirection Direction = SyncDirection.ToBackup,
                                 MirrorPolicy Policy = MirrorPolicy.AddOnly, string? DestinationPath = null);

/// <summary>Sidecar state, kept in a fixed file beside history. Tolerant both ways for the same reason
/// history is - an empty box or a file from a newer version costs a section, never the list.</summary>
public sealed class Extras
{
    /// <summary>Paths this mirror wrote, per pair id - enough to recognise it as ours later and not enough
    /// to ever delete anything we did not write.</summary>
    public Dictionary<Guid, List<string>> Manifests { get; set; } = new();

    /// <summary>What syncs sent to the Recycle Bin, for Restore.</summary>
    public List<RecycledItem> Recycled { get; set; } = new();

    /// <summary>The updates inbox: what syncs copied in.</summary>
    public List<UpdatedItem> Updates { get; set; } = new();
}

/// <summary>One item a sync sent to the user's Recycle Bin.</summary>
public sealed record RecycledItem(Guid PairId, string Path, DateTime WhenUtc);

/// <summary>One file a sync copied in, for the updates inbox.</summary>
public sealed record UpdatedItem(Guid PairId, string PairName, string Path, string RelPath, DateTime WhenUtc);

/// <summary>
/// Settings and history bound to the current platform - a thin layer of paths over Valnovik.Common.SettingsStore.
/// </summary>
public sealed class Store
{
    readonly BackupPlatform _platform;
    readonly SettingsStore<AppConfig> _settings;
    readonly SettingsStore<List<SyncRun>> _history;

    public Store(BackupPlatform platform)
    {
        _platform = platform;
        _settings = new SettingsStore<AppConfig>(platform.Paths.SettingsFile);
        _history = new SettingsStore<List<SyncRun>>(platform.Paths.HistoryFile);
        Log = new Log(platform.Paths.LogFile);
    }

    public Log Log { get; }

    /// <summary>Where the settings file lives.</summary>
    public string SettingsFile => _settings.FilePath;

    public AppConfig LoadConfig() => _settings.Load();

    public void Save(AppConfig config)
    {
        // Only I/O and access failures are swallowed and logged; any other exception still reaches
        // the caller.
        try { _settings.Save(config); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write($"Could not save settings: {e.Message}");
        }
    }

    public List<SyncRun> LoadHistory() => _history.Load();

    /// <summary>The sidecar file - next to history.</summary>
    string ExtrasFile => Path.Join(Path.GetDirectoryName(_platform.Paths.HistoryFile)!, "extras.json");

    /// <summary>Tolerant exactly as history is - an empty box or a future file's unknown fields cost this
    /// feature, never the program.</summary>
    public Extras LoadExtras()
    {
        try
        {
            // A missing file is the normal first-run case and yields an empty Extras; a literal
            // null in the file also falls back to empty.
            return !File.Exists(ExtrasFile) ? new Extras()
                : JsonSerializer.Deserialize<Extras>(File.ReadAllText(ExtrasFile)) ?? new Extras();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return new Extras();
        }
    }

    /// <summary>As tolerant as LoadExtras: a box that can't be written costs the sidecar, never the sync.</summary>
    public void SaveExtras(Extras extras)
    {
        try { new SettingsStore<Extras>(ExtrasFile).Save(extras); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            Log.Write($"Could not save {Path.GetFileName(ExtrasFile)}: {e.Message}");
        }
    }

    /// <summary>Failure is survivable - lost history is a shorter list, not a lost sync.</summary>
    public void Save(List<SyncRun> history)
    {
        try { _history.Save(history); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write($"Could not save the activity list: {e.Message}");
        }
    }

    // --- the drive's own memory of the folder choices -----------------------
    // the profile travels on the drive with the photos.
    // Saved after it was last changed, never on every launch - a program that rewrites a file every time
    // it starts is one more machine's name on the drive where nobody chose it.

    public static string ProfilePath(string volumeRoot) => Path.Join(volumeRoot, ".KBackup", "profile-windows.json");

    public static readonly JsonSerializerOptions ProfileJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>The drive's remembered choices, or null if it has none or the file cannot be read.
    /// Never throws.</summary>
    public DriveProfile? ReadProfile(string volumeRoot)
    {
        try
        {
            var path = ProfilePath(volumeRoot);
            // Uses ProfileJson so camelCase names and enum strings written by WriteProfile read
            // back; PropertyNameCaseInsensitive also accepts other casings.
            return File.Exists(path) ? JsonSerializer.Deserialize<DriveProfile>(File.ReadAllText(path), ProfileJson) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Save only when the choices changed since the file was written. Never throws - a drive
    /// that cannot be written is a disconnected one, and the sync has its own report for that.</summary>
    public void WriteProfile(IReadOnlyList<ProfilePair> pairs, string volumeRoot)
    {
        // A missing root means the drive is not connected; returning here keeps CreateDirectory
        // from building the folder on whatever path is left.
        if (!Directory.Exists(volumeRoot)) return;

        var existing = ReadProfile(volumeRoot);
        if (existing != null)
        {
            // A profile whose Machine differs is left untouched even when its pairs differ, so two
            // machines sharing a drive each keep reading the first one's choices.
            if (existing.Machine != _platform.MachineId) return;            // never overwrite another machine's choices
            // Record equality compares every field of each pair in order, so a reorder or a
            // changed Enabled flag counts as a change and triggers a rewrite.
            if (existing.Pairs.SequenceEqual(pairs)) return;
        }
        else if (File.Exists(ProfilePath(volumeRoot))) return;              // on the drive but unreadable - leave it

        var profile = new DriveProfile
        {
            Machine = _platform.MachineId,
            SavedBy = _platform.MachineName,
            SavedAt = DateTime.UtcNow,
            Pairs = pairs.ToList(),
        };
        var dest = ProfilePath(volumeRoot);
        var dir = Path.GetDirectoryName(dest)!;
        // The slice keeps ".profile-basic." plus eight hex digits of the Guid, so every temp name
        // has the same length and shape.
        var tmp = Path.Join(dir, $".profile-basic.{Guid.NewGuid():N}"[..23] + ".kbtmp");  // fixed width, never changes
        try
        {
            // Checked before CreateDirectory, which succeeds silently on an existing folder and
            // would hide whether this run made it.
            var created = !Directory.Exists(dir);
            Directory.CreateDirectory(dir);
            if (created) _platform.FolderCreatedOnDrive(dir);   // an interrupted run must find this
            File.WriteAllText(tmp, JsonSerializer.Serialize(profile, ProfileJson), new System.Text.UTF8Encoding(false));
            // Writing to a temp file and then moving it means the profile on the drive is either
            // the old one or the complete new one, never half-written.
            File.Move(tmp, dest, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write($"Could not save the folder choices on the drive: {e.Message}");
        }
        finally
        {
            // Runs after every path: once the move succeeds tmp is gone and this does nothing, and
            // on failure it removes the partial temp so nothing is left on the drive.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
