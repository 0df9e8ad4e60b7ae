using System.Text.Json.Serialization;

namespace KBackupBasic;

/// <summary>One sync or preview and everything it did; kept in history.json.</summary>
public sealed class SyncRun
{
    [JsonConstructor]
    public SyncRun(DateTime started, SyncTrigger trigger)
    {
        Started = started;
        Trigger = trigger;
    }

    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime Started { get; set; }
    public DateTime Finished { get; set; }
    public SyncTrigger Trigger { get; set; }
    public List<string> PairNames { get; set; } = [];
    public bool Preview { get; set; }
    public List<string> PreviewLines { get; set; } = [];

    /// <summary>Why the whole run stopped, when it did.</summary>
    public string? Fatal { get; set; }
    public bool Cancelled { get; set; }
    public List<string> Errors { get; set; } = [];
    public List<string> Notes { get; set; } = [];
    public List<string> Conflicts { get; set; } = [];
    public List<string> KeptNewer { get; set; } = [];
    public List<SkippedItem> Skipped { get; set; } = [];
    public List<ChangeRecord> Changes { get; set; } = [];
    public int ChangesOmitted { get; set; }
    public List<PairResult> PairResults { get; set; } = [];
    public int UpToDate { get; set; }
    public int FilesCopied { get; set; }
    public long BytesCopied { get; set; }
    public int FilesRemoved { get; set; }
    public int FoldersCreated { get; set; }
    public int HeldRemovals { get; set; }

    /// <summary>Finished everything without a problem.</summary>
    [JsonIgnore]
    public bool Ok => Fatal is null && Errors.Count == 0 && !Cancelled;

    /// <summary>The run in one line, for the tray, the balloon, the activity list and the log.</summary>
    [JsonIgnore]
    public string Headline
    {
        get
        {
            if (Fatal is not null) return Fatal;
            var problems = Errors.Count == 0 ? "" : ", " + Fmt.Count(Errors.Count, "problem");
            if (Preview)
                return (Cancelled ? "Stopped: " : "") + (PreviewLines.Count == 0 ? "Nothing to change"
                    : Fmt.Count(PreviewLines.Count, "change") + " to make") + problems;
            var parts = new List<string>();
            if (FilesCopied > 0) parts.Add($"{Fmt.Count(FilesCopied, "file")} copied ({Fmt.Bytes(BytesCopied)})");
            if (FilesRemoved > 0) parts.Add($"{Fmt.Count(FilesRemoved, "file")} moved to the Recycle Bin");
            if (HeldRemovals > 0) parts.Add($"{Fmt.Count(HeldRemovals, "removal")} held");
            var done = parts.Count == 0 ? (Errors.Count == 0 ? "Everything is up to date" : "Nothing copied") : string.Join(", ", parts);
            return (Cancelled ? "Stopped: " : "") + done + problems;
        }
    }
}

public sealed class PairResult
{
    public Guid PairId { get; init; }
    public string Name { get; init; } = "";
    public int Copied { get; init; }
    public long Bytes { get; init; }
    public int Errors { get; init; }

    /// <summary>Why the pair stopped, when it did.</summary>
    public string? Note { get; init; }
}

/// <summary>An item a sync left out, and why.</summary>
public sealed class SkippedItem
{
    public Guid PairId { get; init; }
    public string PairName { get; init; } = "";
    public string RelPath { get; init; } = "";
    public string Path { get; init; } = "";
    public SkipKind Kind { get; init; }
    public string Detail { get; init; } = "";
}

/// <summary>A file a sync copied or removed.</summary>
public sealed class ChangeRecord
{
    public Guid? PairId { get; init; }
    public string PairName { get; init; } = "";
    public string RelPath { get; init; } = "";
    public ChangeKind Kind { get; init; }
    public string Path { get; init; } = "";
    public long Size { get; init; }
    public string? FromPath { get; init; }
}

/// <summary>One pair to sync, with its folders resolved.</summary>
public sealed record SyncJob(Guid PairId, string Name, string Original, string Backup, SyncRules Rules)
{
    /// <summary>One way and more than add-only: the run keeps a manifest of what it wrote.</summary>
    public bool Mirrors => Rules.ExactCopy;
}

/// <summary>How far a running sync is; replaced, never changed.</summary>
public sealed record SyncProgress
{
    public string PairName { get; init; } = "";
    public SyncStage Stage { get; init; }
    public int Scanned { get; init; }
    public int FilesDone { get; init; }
    public int FilesTotal { get; init; }
    public long BytesDone { get; init; }
    public long BytesTotal { get; init; }
    public string CurrentFile { get; init; } = "";

    /// <summary>From 0 to 1: by bytes, or by files when there are no bytes to copy.</summary>
    public double Fraction => BytesTotal > 0 ? Math.Min(1, (double)BytesDone / BytesTotal)
        : FilesTotal > 0 ? Math.Min(1, (double)FilesDone / FilesTotal) : 0;
}

/// <summary>Names for what started a sync.</summary>
public static class TriggerText
{
    public static string Title(SyncTrigger trigger) => trigger switch
    {
        SyncTrigger.DriveConnected => "Drive connected",
        SyncTrigger.Launch => "At sign-in",
        SyncTrigger.Scheduled => "Scheduled",
        SyncTrigger.FileChanged => "After a save",
        SyncTrigger.Eject => "Before ejecting",
        _ => "Manual",
    };
}
