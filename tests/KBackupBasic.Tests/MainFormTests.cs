/*
 * Shows the real main window over a BackupModel whose files all live in a temp ModelPlatform
 * folder. The constructor saves one Documents pair, a finished history run with an error and a
 * removal, and the source and OneDrive folders it needs. Open builds a fresh model and form like
 * TrayApp, and Pump runs the message loop so queued UI work lands. Tests find controls by text or
 * accessible name, act on them, then check the model, the Host stub's counters or the saved files.
 * Each test stops its model.
 */
using System.Reflection;
using static KBackupBasic.Tests.DialogsTests;

namespace KBackupBasic.Tests;

/// <summary>The main window as TrayApp makes it, over a model whose folders are all in a temp folder.</summary>
[Collection("Dialogs display")]
public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// Stands in for the tray app. It counts quit requests and hides, and lets a test choose
    /// whether closing counts as quitting.
    /// </summary>
    private sealed class Host : IWindowHost
    {
        public bool IsQuitting { get; set; }
        public int Hidden, Quits;
        public void Quit() => Quits++;
        public void WindowHiddenToTray() => Hidden++;
    }

    private readonly ModelPlatform _platform = new();
    private readonly Host _host = new();
    /// <summary>
    /// Source and backup are both "Documents" relative to This PC and OneDrive, which the
    /// constructor creates under the temp folder.
    /// </summary>
    private readonly FolderPair _pair = new() { VolumeId = VolumeInfo.ThisPcId, VolumeName = "This PC", SourceRelPath = "Documents", BackupRelPath = "Documents" };

    public MainFormTests()
    {
        Directory.CreateDirectory(Path.Combine(_platform.HomeFolder, "Documents", "Old"));
        _platform.Folder("OneDrive", "Documents");
        new Store(_platform).Save(new AppConfig { Pairs = [_pair], HasCompletedFirstRun = true });
        // The removed gone.txt is what the Activity tab lists as "REMOVED  gone.txt".
        new Store(_platform).Save([new SyncRun(DateTime.UtcNow, SyncTrigger.Manual) { PairNames = ["Documents"], Errors = ["Documents/a.txt: it was moved"],
            Changes = [new() { PairName = "Documents", RelPath = "gone.txt", Kind = ChangeKind.Removed }] }]);
    }

    public void Dispose() => _platform.Dispose();

    // TrayApp switches the tab before it first shows the window, as the tray's "Last sync" item does.
    private (BackupModel Model, MainForm Form) Open(MainTab? tab = null)
    {
        var model = new BackupModel(_platform, SynchronizationContext.Current);
        var form = new MainForm(model, _host);
        // The tab is set before Show, so the first paint already has it.
        if (tab is { } t) form.ShowTab(t);
        form.Show();
        Pump();
        return (model, form);
    }

    private static void Pump()
    {
        // Five rounds of DoEvents with 10 ms sleeps let posted callbacks and layout run before
        // assertions.
        for (int i = 0; i < 5; i++) { Application.DoEvents(); Thread.Sleep(10); }
    }

    /// <summary>
    /// First throws if nothing matches, so a missing control fails the test.
    /// </summary>
    private static T Find<T>(Control root, Func<T, bool> match) where T : Control => All(root).OfType<T>().First(match);

    [DialogsDisplayFact]
    public void ClosingHidesToTheTrayUnlessQuitting()
    {
        var (model, form) = Open();
        using (form)
        {
            Find<Button>(form, b => b.Text == "Quit KBackup").PerformClick();
            Assert.Equal(1, _host.Quits);

            // Without IsQuitting, closing only hides: the form stays alive and Hidden goes to 1.
            form.Close();
            Pump();
            Assert.False(form.IsDisposed);
            Assert.False(form.Visible);
            Assert.Equal(1, _host.Hidden);

            form.Show();
            _host.IsQuitting = true;
            // Once quitting, Close disposes the form and doesn't count another hide.
            form.Close();
            Pump();
            Assert.True(form.IsDisposed);
            Assert.Equal(1, _host.Hidden);
        }
        model.Stop();
    }

    [DialogsDisplayFact]
    public void ShowTabAndTheTabsFollowTheModel()
    {
        var (model, form) = Open(MainTab.Activity);
        using (form)
        {
            var tabs = Find<TabControl>(form, _ => true);
            Assert.Equal(MainTab.Activity, model.Tab);
            Assert.Equal("Activity", tabs.SelectedTab.Text);
            Assert.True(form.Visible);
            Assert.Contains(All(form).OfType<Label>(), l => l.Text == "REMOVED  gone.txt");

            // The tab indices follow the MainTab values, so the cast picks the Settings tab.
            tabs.SelectedIndex = (int)MainTab.Settings;
            Assert.Equal(MainTab.Settings, model.Tab);
        }
        model.Stop();
    }

    [DialogsDisplayFact]
    public void SettingsControlsChangeTheSettingsFile()
    {
        var (model, form) = Open();
        using (form)
        {
            form.ShowTab(MainTab.Settings);
            var onSave = Find<CheckBox>(form, c => c.Text.StartsWith("Sync after a save"));
            Assert.False(onSave.Checked);
            onSave.Checked = true;
            // Per the assertion below, index 2 saves a 60-minute schedule.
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

    [DialogsDisplayFact]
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

    // The two choices sit in different rows. The pickers are native dialogs, so their answers are
    // put straight into the form's fields.
    [DialogsDisplayFact]
    public void AddAFolderGoesToOneDriveWhenItIsTickedAfterAnotherFolder()
    {
        var (model, form) = Open();
        using (form)
        using (var add = new AddFolderForm(model))
        {
            add.Show(form);
            foreach (var (field, path) in new[] { ("_source", _platform.Folder("home", "Pictures")), ("_otherRoot", _platform.Folder("Cloud")) })
                typeof(AddFolderForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(add, path);
            Find<TextBox>(add, t => t.AccessibleName == "Folder name in OneDrive").Text = "Pictures";
            var other = Find<RadioButton>(add, r => r.Text == "Another drive or folder");
            other.Checked = true;
            // Choosing OneDrive must clear the other choice even though it sits in another row.
            Find<RadioButton>(add, r => r.Text == "OneDrive").Checked = true;
            Assert.False(other.Checked);
            Find<Button>(add, b => b.Text == "Add folder").PerformClick();
        }
        var pair = model.Config.Pairs.Single(p => p.SourceRelPath == "Pictures");
        // A backup path with no destination path is what the assertion takes as a OneDrive pair
        // named Pictures.
        Assert.Equal(("Pictures", null), (pair.BackupRelPath, pair.DestinationPath));
        model.Stop();
    }

    [DialogsDisplayFact]
    public void AChangeRaisedOffTheUiThreadShowsAndTheBannerDismisses()
    {
        var (model, form) = Open();
        using (form)
        {
            var banner = Find<Banner>(form, _ => true);
            Assert.False(banner.Visible);
            // The banner is set on a thread-pool thread. Pump then lets the form's marshalled
            // update run before the check.
            Task.Run(() => model.Banner = "Added “Documents”.").Wait();
            Pump();
            Assert.True(banner.Visible);
            Assert.Contains(All(banner).OfType<Label>(), l => l.Text == "Added “Documents”.");

            // Dismiss must clear the model's banner, not just hide the control.
            Find<Button>(banner, b => b.AccessibleName == "Dismiss").PerformClick();
            Pump();
            Assert.Null(model.Banner);
            Assert.False(banner.Visible);
        }
        model.Stop();
    }
}
