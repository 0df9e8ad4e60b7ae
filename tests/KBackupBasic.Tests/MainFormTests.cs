namespace KBackupBasic.Tests;

/// <summary>A fact that needs a display; skipped where there is none (CI runs these under Xvfb).</summary>
public sealed class MainFormFactAttribute : FactAttribute
{
    public MainFormFactAttribute()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            Skip = "Needs a display (run under Xvfb).";
    }
}

/// <summary>The main window as TrayApp makes it, over a model whose folders are all in a temp folder.</summary>
[Collection("Forms")]
public sealed class MainFormTests : IDisposable
{
    private sealed class Platform(string root) : BackupPlatform
    {
        public override string HomeFolder => Path.Combine(root, "home");
        public override StorePaths Paths => new(Path.Combine(root, "settings.json"), Path.Combine(root, "history.json"),
            Path.Combine(root, "kbackup.log"), Path.Combine(root, "temp"));
        public override string MachineId => "test-machine";
        public override string MachineName => "TEST";
        public override IReadOnlyList<string> OneDriveHints() => [Path.Combine(root, "OneDrive")];
        public override string DriveSignature() => "";
        public override IReadOnlyList<VolumeInfo> Volumes() => [new(VolumeInfo.ThisPcId, "This PC", HomeFolder)];
    }

    private sealed class Host : IWindowHost
    {
        public bool IsQuitting { get; set; }
        public int Hidden, Quits;
        public void Quit() => Quits++;
        public void WindowHiddenToTray() => Hidden++;
    }

    private readonly string _root = Path.Combine(Path.GetTempPath(), "kb-mainform-" + Guid.NewGuid().ToString("N"));
    private readonly Platform _platform;
    private readonly Host _host = new();
    private readonly FolderPair _pair = new() { VolumeId = VolumeInfo.ThisPcId, VolumeName = "This PC", SourceRelPath = "Documents", BackupRelPath = "Documents" };

    public MainFormTests()
    {
        _platform = new Platform(_root);
        Directory.CreateDirectory(Path.Combine(_root, "home", "Documents", "Old"));
        Directory.CreateDirectory(Path.Combine(_root, "OneDrive", "Documents"));
        new Store(_platform).Save(new AppConfig { Pairs = [_pair], HasCompletedFirstRun = true });
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    private (BackupModel Model, MainForm Form) Open()
    {
        var model = new BackupModel(_platform, SynchronizationContext.Current);
        var form = new MainForm(model, _host);
        form.Show();
        Pump();
        return (model, form);
    }

    private static void Pump()
    {
        for (int i = 0; i < 5; i++) { Application.DoEvents(); Thread.Sleep(10); }
    }

    private static IEnumerable<Control> All(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private static T Find<T>(Control root, Func<T, bool> match) where T : Control => All(root).OfType<T>().First(match);

    [MainFormFact]
    public void ClosingHidesToTheTrayUnlessQuitting()
    {
        var (model, form) = Open();
        using (form)
        {
            Find<Button>(form, b => b.Text == "Quit KBackup").PerformClick();
            Assert.Equal(1, _host.Quits);

            form.Close();
            Pump();
            Assert.False(form.IsDisposed);
            Assert.False(form.Visible);
            Assert.Equal(1, _host.Hidden);

            form.Show();
            _host.IsQuitting = true;
            form.Close();
            Pump();
            Assert.True(form.IsDisposed);
            Assert.Equal(1, _host.Hidden);
        }
        model.Stop();
    }

    [MainFormFact]
    public void ShowTabAndTheTabsFollowTheModel()
    {
        var (model, form) = Open();
        using (form)
        {
            var tabs = Find<TabControl>(form, _ => true);
            form.ShowTab(MainTab.Activity);
            Assert.Equal(MainTab.Activity, model.Tab);
            Assert.Equal("Activity", tabs.SelectedTab.Text);

            tabs.SelectedIndex = (int)MainTab.Settings;
            Assert.Equal(MainTab.Settings, model.Tab);
        }
        model.Stop();
    }

    [MainFormFact]
    public void SettingsControlsChangeTheSettingsFile()
    {
        var (model, form) = Open();
        using (form)
        {
            form.ShowTab(MainTab.Settings);
            var onSave = Find<CheckBox>(form, c => c.Text.StartsWith("Sync after a save"));
            Assert.False(onSave.Checked);
            onSave.Checked = true;
            Find<ComboBox>(form, c => c.AccessibleName == "Sync on a schedule").SelectedIndex = 2;
            Find<CheckBox>(form, c => c.Text.StartsWith("Show a notification")).Checked = false;
            Pump();
        }
        model.Stop();

        // What a restart would read.
        var config = new Store(_platform).LoadConfig();
        Assert.True(config.SyncOnSave);
        Assert.Equal(60, config.ScheduleMinutes);
        Assert.False(config.Notifications);
    }

    [MainFormFact]
    public void APairRowsTickSetsItsFolderOnAndOff()
    {
        var (model, form) = Open();
        using (form)
        {
            var tick = Find<CheckBox>(form, c => c.AccessibleName == "Back up “Documents”");
            Assert.True(tick.Checked);
            tick.Checked = false;
            Pump();
            Assert.False(model.Pair(_pair.Id)!.Enabled);
            Assert.Equal(0, model.SelectedCount);
            // The rows were rebuilt from the model, and the new tick says the same.
            Assert.False(Find<CheckBox>(form, c => c.AccessibleName == "Back up “Documents”").Checked);
            Assert.Contains(All(form).OfType<Label>(), l => l.Text == "0 of 1 folder selected");
        }
        model.Stop();
    }

    [MainFormFact]
    public void AChangeRaisedOffTheUiThreadShowsAndTheBannerDismisses()
    {
        var (model, form) = Open();
        using (form)
        {
            var banner = Find<Banner>(form, _ => true);
            Assert.False(banner.Visible);
            Task.Run(() => model.Banner = "Added “Documents”.").Wait();
            Pump();
            Assert.True(banner.Visible);
            Assert.Contains(All(banner).OfType<Label>(), l => l.Text == "Added “Documents”.");

            Find<Button>(banner, b => b.AccessibleName == "Dismiss").PerformClick();
            Pump();
            Assert.Null(model.Banner);
            Assert.False(banner.Visible);
        }
        model.Stop();
    }
}
