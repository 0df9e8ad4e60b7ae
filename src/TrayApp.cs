using System.ComponentModel;
using System.IO;
using Valnovik.Common;
using Microsoft.Win32;
using static KBackupBasic.UiText;

namespace KBackupBasic;

/// <summary>
/// The KBackup tray icon and its menu, with its timers and its drive watcher.
/// </summary>
internal sealed class TrayApp : ApplicationContext, IWindowHost
{
    private readonly BackupModel _model;
    private readonly NotifyIcon _tray;
    private readonly Icon _normalIcon;
    private readonly Icon _alertIcon;

    private MainForm _window;
    private PreviewWindow? _preview;

    // ---- Timing ------------------------------------------------------------
    // A 5-second drive poll, a 1.5-second debounce behind device broadcasts, and a
    // 0.5-second tick that refreshes the tray once the model has changed.
    private readonly HostWindow _host = new();
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 5_000 };
    private readonly System.Windows.Forms.Timer _debounce = new() { Interval = 1_500 };
    private readonly System.Windows.Forms.Timer _trayTick = new() { Interval = 500 };
    // Raised by model changes; the tray tick refreshes the tray while it is set.
    private volatile bool _trayDirty = true;

    public TrayApp(SingleInstance single, bool loginLaunch)
    {
        // Touch the host's handle now, on the UI thread, so SynchronizationContext.Current
        // is a WindowsFormsSynchronizationContext rather than null.
        _ = _host.Handle;
        var sync = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        var platform = new WindowsPlatform();
        _model = new BackupModel(platform, sync);
        _model.Log.Write($"KBackup 1.4.1 started{(loginLaunch ? " at sign-in" : "")}");

        // ---- The tray icon ------------------------------------------------
        (_normalIcon, _alertIcon) = MakeIcons();
        _tray = new NotifyIcon { Icon = _normalIcon, Text = "KBackup", Visible = true };
        _tray.ContextMenuStrip = new ContextMenuStrip();
        var menu = _tray.ContextMenuStrip;
        menu.Opening += (_, _) => BuildMenu(menu);

        // A left click shows and re-raises the window. A second launch brings the
        // window forward the same way.
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) ShowWindow();
        };
        // Clicking the tip opens the app on Activity, where the run's detail is.
        _tray.BalloonTipClicked += (_, _) => ShowWindow(MainTab.Activity);

        // ---- The model ----------------------------------------------------
        _model.Changed += () => _trayDirty = true;
        _model.AddFolderRequested += () => OnUi(OpenAddFolder);
        _model.RunFinished += Announce;
        // A finished preview opens its window, from the tray or the main window alike; one
        // already open refreshes itself instead.
        _model.PreviewReady += _ => OnUi(() =>
        {
            if (_quitting || _preview is { IsDisposed: false }) return;
            _preview = new PreviewWindow(_model, Ui.Blue);
            _preview.Show(OwnerWindow());
        });

        _trayTick.Tick += (_, _) =>
        {
            // The flag is cleared before the refresh, so a model change raised during UpdateTray
            // sets it again and is picked up on the next tick rather than lost.
            if (_trayDirty) { _trayDirty = false; UpdateTray(); }
        };
        _trayTick.Start();

        _poll.Tick += (_, _) => CheckDrives(force: false);
        _poll.Start();

        // Each device broadcast restarts the debounce, so a burst of arrivals and removals ends in
        // a single forced check 1.5 seconds after the last one, and Stop inside the tick keeps it
        // to one shot.
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            CheckDrives(force: true);
        };
        _host.DevicesChanged += () =>
        {
            _debounce.Stop();
            _debounce.Start();
        };

        // SessionEnding is the one OS heads-up there is at shutdown.
        SystemEvents.SessionEnding += (_, _) =>
        {
            _quitting = true;
            _model.CancelSync();
        };

        single.BringForwardOnRequest(_host, () => ShowWindow(), QuitForInstaller);

        // ---- Start --------------------------------------------------------
        // A first run is signed in by definition, so that has to be recorded before Start.
        bool firstRun = !_model.Config.HasCompletedFirstRun;
        if (firstRun) _model.MarkFirstRunDone();

        // Start at sign-in is switched on once per install, only from the installed
        // copy, and never over a choice the user has made since.
        string? ownPath = Application.ExecutablePath;
        bool installed = ownPath is not null && AppPaths.ForCurrentUser(Identity.Product).IsInstalledCopy(ownPath);
        // MarkSignInDefaultApplied is recorded before the entry is written, so the default is
        // attempted at most once even if setting it fails.
        if (installed && !_model.Config.SignInDefaultApplied)
        {
            _model.MarkSignInDefaultApplied();
            LoginItem.Set(true, true);
        }
        else if (installed && LoginItem.IsEnabled && ownPath is not null &&
                 !SignInStartup.PointsTo(LoginItem.CurrentCommand(), ownPath))
        {
            // A sign-in entry that does not point at this program is re-aimed here.
            LoginItem.Set(true, false);
        }

        // Auto-sync at start is allowed only for a sign-in launch that is not the first run, which
        // is why the first-run check is taken before MarkFirstRunDone.
        _model.Start(loginLaunch && !firstRun);

        UpdateTray();
        // A sign-in launch stays in the tray unless no folder pairs exist yet, in which case the
        // window opens so there is something to set up.
        if (!loginLaunch || _model.Config.Pairs.Count == 0)
            ShowWindow();
    }

    // ---- IWindowHost ------------------------------------------------------
    private bool _quitting;

    public bool IsQuitting => _quitting;

    public void WindowHiddenToTray()
    {
        // Say so once, the first time: the close button does not stop the app.
        if (_model.Config.TrayHintShown) return;
        _model.MarkTrayHintShown();
        _tray.ShowBalloonTip(6000, "KBackup is still running",
            "It stays in the notification area so it can back up when your drive is connected. " +
            "Right-click its icon to open it or to quit.", ToolTipIcon.Info);
    }

    // ---- Quit -------------------------------------------------------------
    public void Quit()
    {
        if (_model.Busy)
        {
            // Quitting during a sync asks first.
            var stopButton = new TaskDialogButton("Stop and quit");
            var keepButton = new TaskDialogButton("Keep syncing");
            var page = new TaskDialogPage
            {
                Caption = "KBackup",
                Heading = "A sync is in progress",
                Text = "If you quit now, the sync stops safely after the current file. " +
                       "Files already copied are kept.",
                Icon = TaskDialogIcon.Information,
            };
            page.Buttons.Add(stopButton);
            page.Buttons.Add(keepButton);
            page.DefaultButton = keepButton;
            page.AllowCancel = true;
            if (ValnovikDialogs.Show(OwnerWindow(), page) != stopButton) return;
            _model.CancelSync();
            // Give the copy loop a moment to notice and finish its current file.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The wait is capped at 4 seconds of 30 ms sleeps; DoEvents keeps messages flowing so
            // completion posted back to the UI thread can clear Busy, and quitting goes ahead even
            // if it never does.
            while (_model.Busy && sw.ElapsedMilliseconds < 4_000)
            {
                Application.DoEvents();
                Thread.Sleep(30);
            }
        }
        FinishQuit();
    }

    /// <summary>
    /// The installer path skips the confirmation and always cancels, then waits the same bounded
    /// time as Quit.
    /// </summary>
    private void QuitForInstaller()
    {
        _model.CancelSync();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (_model.Busy && sw.ElapsedMilliseconds < 4_000)
        {
            Application.DoEvents();
            Thread.Sleep(30);
        }
        FinishQuit();
    }

    private void FinishQuit()
    {
        // The flag is raised first so tray updates, announcements, drive checks and ShowWindow
        // calls that arrive during teardown do nothing.
        _quitting = true;
        _poll.Stop();
        _debounce.Stop();
        _trayTick.Stop();
        _model.Log.Write("KBackup quit");

        // Hiding the icon before disposing it keeps a stale icon from lingering in the
        // notification area.
        _tray.Visible = false;
        _tray.Dispose();
        _model.Stop();
        _window?.Dispose();
        ExitThread();
    }

    // ---- Window -----------------------------------------------------------
    private IWin32Window? OwnerWindow()
    {
        // Dialogs parent on whatever window the user is looking at, else the main
        // window when it is visible, else nothing.
        var active = Form.ActiveForm;
        // The hidden host window and a disposed form are never used as owners.
        if (active is null || active is HostWindow || active.IsDisposed)
        {
            var win = _window;
            return win is not null && win.Visible ? win : null;
        }
        return active;
    }

    public void ShowWindow(MainTab? tab = default)
    {
        // Once quitting has begun, no window is created or raised.
        if (_quitting) return;
        _window ??= CreateWindow();
        // The tab is switched before Show so the window first appears on that tab.
        if (tab is { } t) _window.ShowTab(t);
        if (!_window.Visible) _window.Show();
        if (_window.WindowState == FormWindowState.Minimized)
            _window.WindowState = FormWindowState.Normal;
        _window.Activate();
        _window.BringToFront();
        // Each time the window is shown the model's view of the environment is refreshed.
        _model.RefreshEnvironment();
    }

    private MainForm CreateWindow()
    {
        var win = new MainForm(_model, this);
        win.Icon = AppIcon.ForWindow();
        ValnovikTheme.FollowInTitleBar(win);
        return win;
    }

    /// <summary>
    /// Used to tell ShouldNotify whether the user is already looking at the window.
    /// </summary>
    private bool WindowInFront => _window is { Visible: true } && Form.ActiveForm == _window;

    private void OpenAddFolder()
    {
        ShowWindow(MainTab.Folders);
        using var dialog = new AddFolderForm(_model);
        dialog.Icon = _window?.Icon;
        dialog.ShowDialog(_window);
    }

    // Runs the action on the UI thread.
    private void OnUi(Action action)
    {
        // Requests that arrive after the host window is disposed are dropped.
        if (_host.IsDisposed) return;
        // BeginInvoke posts without waiting, so a model event raised on a worker thread does not
        // block on the UI.
        if (_host.InvokeRequired) _host.BeginInvoke(action);
        else action();
    }

    // ---- Drives -----------------------------------------------------------
    private int _checking;

    private void CheckDrives(bool force)
    {
        // The flag admits one drive check at a time; a poll or debounce tick that lands while one
        // is running is dropped, not queued, and the finally clears it even when the check throws.
        if (_quitting || Interlocked.Exchange(ref _checking, 1) == 1) return;
        _ = Task.Run(() =>
        {
            try { _model.NoticeDriveChanges(force); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                _model.Log.Write("Could not look at the drives: " + e.Message);
            }
            finally { Interlocked.Exchange(ref _checking, 0); }
        });
    }

    // ---- Tray -------------------------------------------------------------
    private static (Icon Normal, Icon Alert) MakeIcons()
    {
        var normal = AppIcon.Get(SystemInformation.SmallIconSize.Width) ?? SystemIcons.Application;

        try
        {
            using var bmp = normal.ToBitmap();
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // A white-ringed warning dot in the bottom-right corner.
                int d = Math.Max(5, bmp.Width * 2 / 5);
                using (var halo = new SolidBrush(Color.White))
                using (var ring = new SolidBrush(Ui.Warn))
                {
                    g.FillEllipse(halo, bmp.Width - d - 1, bmp.Height - d - 1, d + 1, d + 1);
                    g.FillEllipse(ring, bmp.Width - d, bmp.Height - d, d - 1, d - 1);
                }
            }
            // The alert icon is built from a GDI handle taken from the bitmap before the bitmap is
            // disposed.
            return (normal, Icon.FromHandle(bmp.GetHicon()));
        }
        catch (Exception e) when (e is ArgumentException or System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            // The app still runs without the alert icon.
            return (normal, normal);
        }
    }

    private void UpdateTray()
    {
        if (_quitting) return;
        _tray.Text = TrayTip(_model);
        // The alert icon shows only while idle and after a failed last run; a sync in progress
        // always shows the normal icon.
        var icon = !_model.Busy && _model.LastRun is { Ok: false } ? _alertIcon : _normalIcon;
        // Assigning only on change avoids resetting the tray icon every half second.
        if (_tray.Icon != icon) _tray.Icon = icon;
    }

    private void BuildMenu(ContextMenuStrip menu)
    {
        // Items.Clear does not dispose the items it removes.
        foreach (var old in menu.Items.Cast<ToolStripItem>().ToList())
            old.Dispose();
        menu.Items.Clear();
        // The menu is rebuilt on every opening from fresh state, so labels and enabled states
        // reflect the moment it is opened.
        _model.RefreshEnvironment();

        var head = new ToolStripMenuItem(TrayHeader(_model)) { Enabled = false };
        menu.Items.Add(head);

        if (_model.LastRun is { } last)
            menu.Items.Add(new ToolStripMenuItem(Clip("Last sync: " + Fmt.When(last.Finished) + " — " + last.Headline, 80),
                null, (_, _) => ShowWindow(MainTab.Activity)));

        menu.Items.Add(new ToolStripSeparator());

        if (_model.Busy)
            menu.Items.Add(new ToolStripMenuItem("Stop sync", null, (_, _) => _model.CancelSync()));
        else
            menu.Items.Add(new ToolStripMenuItem("Sync now", null, (_, _) => _model.Sync())
            {
                Enabled = _model.CanSync
            });

        menu.Items.Add(new ToolStripMenuItem("Preview changes…", null, (_, _) =>
        {
            // The preview is shown in the window.
            ShowWindow();
            _model.Preview();
        })
        { Enabled = _model.CanSync });

        menu.Items.Add(new ToolStripMenuItem(
            $"Show updates… ({_model.Updates.Count})",
            null, (_, _) =>
            {
                using var window = new UpdatesWindow(_model);
                window.ShowDialog(OwnerWindow());
            }));

        menu.Items.Add(new ToolStripSeparator());

        menu.Items.Add(new ToolStripMenuItem("Open KBackup…", null, (_, _) => ShowWindow()));
        menu.Items.Add(new ToolStripMenuItem("Sync when a drive is connected", null, (_, _) =>
            _model.SetAutoSyncOnConnect(!_model.Config.AutoSyncOnConnect))
        { Checked = _model.Config.AutoSyncOnConnect });

        // Built from what is connected; absent when nothing is.
        if (_model.ConnectedDriveNames.Count > 0)
        {
            menu.Items.Add(new ToolStripSeparator());
            var eject = new ToolStripMenuItem("Eject with safety check");
            // System volumes and the this-pc-home entry are never offered for ejecting.
            foreach (var v in _model.Volumes.Where(v => !v.IsSystem && v.Id != VolumeInfo.ThisPcId))
            {
                eject.DropDownItems.Add(new ToolStripMenuItem(v.DisplayName, null,
                    (_, _) => Ejector.EjectWithCheck(OwnerWindow(), _model, v)));
            }
            menu.Items.Add(eject);
        }
        menu.Items.Add(new ToolStripSeparator());

        menu.Items.Add(new ToolStripMenuItem("Support VALNOVIK ♥", null,
            (_, _) => Browser.OpenSupport(OwnerWindow())));

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Quit KBackup", null, (_, _) => Quit()));
    }

    // ---- Announcing a finished run --------------------------------------
    // A balloon for a finished run, when ShouldNotify allows one.

    private void Announce(SyncRun run)
    {
        // No balloon is shown during quitting, and ShouldNotify decides the rest with the window's
        // focus in mind.
        if (_quitting || !ShouldNotify(_model.Config, run, WindowInFront)) return;
        _tray.ShowBalloonTip(6000, NotificationTitle(run),
            Clip(run.Headline, 200),
            run.Fatal is not null || run.Errors.Count > 0 ? ToolTipIcon.Warning : ToolTipIcon.Info);
    }

    // ---- Disposal ---------------------------------------------------------
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timers and host window are disposed here, apart from FinishQuit, so they are
            // released even when the context is disposed without a quit.
            _poll.Dispose();
            _debounce.Dispose();
            _trayTick.Dispose();
            _host.Dispose();
        }
        base.Dispose(disposing);
    }
}
