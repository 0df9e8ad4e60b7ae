namespace KBackupBasic;

/// <summary>
/// How a comparison is allowed to judge "the same", separated from the I/O so the conclusions are
/// testable without two drives.
///
/// The ±2 s tolerance is deliberately symmetric: software camera clocks
/// drift by seconds and still pair up, while being wrong by more than two seconds is a real problem
/// worth hearing about either way.
/// </summary>
public sealed record SyncRules(bool FatTimeQuirk)
{
    /// <summary>
    /// Applied on both sides: with 2.0, times 1.5 s apart match while times 2.5 s apart do not,
    /// whichever side is newer.
    /// </summary>
    public double ToleranceSeconds { get; init; } = 2.0;
    public SyncDirection Direction { get; init; }
    public MirrorPolicy Policy { get; init; }
    public bool OneDriveNames { get; init; } = true;
    public IReadOnlySet<string> Excluded { get; init; } = new HashSet<string>();
    public IReadOnlySet<string>? Manifest { get; init; }

    /// <summary>One way and more than add-only: the sync follows deletes, by a manifest of what it wrote.</summary>
    public bool ExactCopy => Policy != MirrorPolicy.AddOnly && Direction != SyncDirection.Both;

    /// <summary>An identical copy, one way: anything on the receiving side that the other side lacks goes, whoever wrote it.</summary>
    public bool StrictMirror => Policy == MirrorPolicy.Identical && Direction != SyncDirection.Both;
}
