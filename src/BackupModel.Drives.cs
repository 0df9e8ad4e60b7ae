namespace KBackupBasic;

public sealed partial class BackupModel
{
    /// <summary>The pair's drive is connected and its backup folder can be used.</summary>
    private bool Ready(FolderPair p, IReadOnlyList<VolumeInfo> volumes)
    {
        return Locations.ResolveOriginal(p, volumes, _platform).Volume is not null &&
               BackupFolderOf(p) is { } backup && BackupFolderProblem(backup) is null;
    }

    /// <summary>Matched by id, or by name where either has no id, as the pair's original is found.</summary>
    private bool IsOnDrive(FolderPair p, VolumeInfo v) => Locations.ResolveOriginal(p, [v], _platform).Volume == v;

    private PairRow MakeRow(FolderPair p, IReadOnlyList<VolumeInfo> volumes, string? root)
    {
        int number;
        lock (_gate) number = _config.Pairs.FindIndex(x => x.Id == p.Id) + 1;
        var backup = Locations.BackupFolder(p, root);
        return new PairRow(p, number, Locations.ResolveOriginal(p, volumes, _platform).Volume is not null,
            backup ?? "", backup is not null && Directory.Exists(backup));
    }

    /// <summary>Asks the platform to put back each item; returns how many came back.</summary>
    public int Restore(IReadOnlyList<RecycledItem> items)
    {
        var back = 0;
        foreach (var item in items)
        {
            if (!_platform.RestoreFromRecycleBin(item.Path)) continue;
            back++;
            lock (_gate) _extras.Recycled.Remove(item);
            Log.Write("Restored from the Recycle Bin: " + item.Path);
        }
        lock (_gate) Store.SaveExtras(_extras);
        RaiseChanged();
        return back;
    }
}
