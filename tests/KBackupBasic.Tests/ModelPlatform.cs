namespace KBackupBasic.Tests;

/// <summary>A platform over a temp folder: its own home, settings, log and OneDrive folder (once a
/// test makes it), and the drives a test connects - or, with Live set, the machine's own drives as
/// WindowsPlatform sees them.</summary>
internal class ModelPlatform : BackupPlatform, IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "kb-model-" + Guid.NewGuid().ToString("N").Substring(0, 8));

    public ModelPlatform()
    {
        Directory.CreateDirectory(HomeFolder);
        Paths = new(Path.Combine(Dir, "roaming", "settings.json"), Path.Combine(Dir, "local", "history.json"),
            Path.Combine(Dir, "local", "KBackup.log"), Path.Combine(Dir, "local", "Temp"));
        Hints = () => [Path.Combine(Dir, "OneDrive")];
    }

    public override string HomeFolder => Path.Combine(Dir, "home");
    public override StorePaths Paths { get; }
    public string Machine { get; set; } = "machine-a";
    public override string MachineId => Machine;
    public override string MachineName => "TEST-PC";
    public Func<IReadOnlyList<string>> Hints { get; set; }
    public override IReadOnlyList<string> OneDriveHints() => Hints();

    public List<VolumeInfo> Drives { get; } = [];
    public WindowsPlatform? Live { get; init; }
    public HashSet<string> InRecycleBin { get; } = [];

    public override IReadOnlyList<VolumeInfo> Volumes() =>
        [new(VolumeInfo.ThisPcId, "This PC", HomeFolder, IsSystem: true), .. Live?.Volumes().Skip(1) ?? Drives];

    public override string DriveSignature() => Live?.DriveSignature() ?? string.Join("|", Drives.Select(d => d.Root));
    public override bool RestoreFromRecycleBin(string originalPath) => InRecycleBin.Remove(originalPath);

    // Called as a sync looks at each file, so a test can hold a run part-way.
    public Action? Looking { get; set; }
    public override FileAttributes ExtraAttributes(string path) { Looking?.Invoke(); return 0; }

    public string Folder(params string[] parts)
    {
        var path = Path.Combine(new[] { Dir }.Concat(parts).ToArray());
        Directory.CreateDirectory(path);
        return path;
    }

    public string LogText => File.Exists(Paths.LogFile) ? File.ReadAllText(Paths.LogFile) : "";

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); }
        catch (IOException) { }
    }
}
