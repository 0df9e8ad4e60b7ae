/*
 * A modal dialog that collects a source folder, a destination and a mirror policy, then registers
 * the pair with the model. The destination is a typed name under the OneDrive root, an existing
 * OneDrive folder picked with "Choose existing…", or a typed name under another root picked by the
 * user. Every picker, radio change and keystroke ends in UpdateState, which recomputes the target
 * through Destination and enables Add only when both a source and a destination exist. The
 * handlers share _source, _chosen and _otherRoot; _chosen is cleared whenever another root is in
 * use. Add checks the name, calls AddPair, applies any policy other than AddOnly, sets a banner
 * and closes with OK.
 */
using Valnovik.Common;

namespace KBackupBasic;

/// <summary>Adds one pair: a folder from anywhere (your user folder or a connected drive) and a name for its mirror folder inside OneDrive or another chosen folder.</summary>
internal sealed class AddFolderForm : Form
{
    private readonly BackupModel _model;
    /// <summary>
    /// _source is the folder to back up. _chosen is an existing OneDrive folder picked with "Choose
    /// existing…"; while it is set, Destination returns it in place of the typed name.
    /// </summary>
    private string? _source, _chosen;
    private readonly Label _sourceLabel = Ui.Text("No folder chosen", color: SystemColors.GrayText);
    private readonly Button _chooseSource = new() { Text = "Choose…", AutoSize = true, UseVisualStyleBackColor = true };
    private readonly TextBox _name = new() { Width = 100 };
    private readonly Button _chooseExisting = new() { Text = "Choose existing…", AutoSize = true, UseVisualStyleBackColor = true };
    /// <summary>
    /// Hidden until ChooseExisting shows it. Clicking it drops _chosen and brings the name row
    /// back.
    /// </summary>
    private readonly Button _useNew = new() { Text = "Use a new folder instead", AutoSize = true, UseVisualStyleBackColor = true, Visible = false };
    private readonly Label _chosenLabel = Ui.Text("");
    private readonly Label _summary = Ui.Text("Choose a folder to back up and a name for its folder in OneDrive.", scale: 0.95f, color: SystemColors.GrayText);
    private readonly Label _error = Ui.Text("", color: Ui.Warn);
    private readonly Button _add = new() { Text = "Add folder", AutoSize = true, MinimumSize = new Size(0, 30), Enabled = false };
    /// <summary>
    /// Holds the prefix, the name box and "Choose existing…". It is hidden while an existing folder
    /// is chosen and shown again when that choice is dropped.
    /// </summary>
    private readonly FlowLayoutPanel _newRow = new() { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0) };
    /// <summary>
    /// Holds the enum's default until the policy rows report a change through the callback in
    /// BuildPolicy.
    /// </summary>
    private MirrorPolicy _policy;
    /// <summary>
    /// Assigned in the constructor before BuildPolicy first runs, because BuildPolicy reads it.
    /// </summary>
    private TableLayoutPanel _policyHost = null!;
    private string? _otherRoot;            // a folder chosen instead of OneDrive (Google Drive, Dropbox, a disk…)
    private readonly RadioButton _toOneDrive = new() { Text = "OneDrive", AutoSize = true, Checked = true };
    private readonly RadioButton _toOther = new() { Text = "Another drive or folder", AutoSize = true };
    private readonly Label _otherLabel = Ui.Text("", color: SystemColors.GrayText);
    /// <summary>
    /// UpdateState replaces this text with the other root's folder name while another root is in
    /// use.
    /// </summary>
    private readonly Label _prefix = new() { Text = "OneDrive ›", AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 6, 6, 0) };

    public AddFolderForm(BackupModel model)
    {
        _model = model;
        Text = "Add a folder to back up";
        // Automatic scaling is off; sizes below are computed with Ui.Em from this form's font
        // instead.
        AutoScaleMode = AutoScaleMode.None;
        // Falls back to the inherited font when MessageBoxFont is null.
        Font = SystemFonts.MessageBoxFont ?? Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Ui.Em(this, 46), Ui.Em(this, 44));

        var scroll = new ScrollPanel { Dock = DockStyle.Fill };
        var page = Ui.VStack(new Padding(Ui.Em(this, 1.2), Ui.Em(this, 0.8), Ui.Em(this, 1.2), Ui.Em(this, 0.5)));
        var gap = new Padding(0, 0, 0, Ui.Em(this, 0.4)); var sect = new Padding(0, Ui.Em(this, 0.7), 0, Ui.Em(this, 0.3));

        Ui.Add(page, Ui.Text("Add a folder to back up", FontStyle.Bold, 1.4f), gap);

        Ui.Add(page, Ui.Text("1  Folder to back up", FontStyle.Bold, 1.1f), sect);
        var row = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The row height is fixed at font height plus 14, and the label fills it with ellipsis on,
        // so a long source path is cut short instead of wrapping or pushing the button away.
        row.RowStyles.Add(new RowStyle(SizeType.Absolute, _sourceLabel.Font.Height + 14));
        _sourceLabel.AutoSize = false;
        _sourceLabel.AutoEllipsis = true;
        _sourceLabel.Dock = DockStyle.Fill;
        _sourceLabel.Height = _sourceLabel.Font.Height + 8;
        _sourceLabel.TextAlign = ContentAlignment.MiddleLeft;
        row.Controls.Add(_sourceLabel, 0, 0);
        row.Controls.Add(_chooseSource, 1, 0);
        Ui.Add(page, row, gap);
        Ui.Add(page, Ui.Text("Any folder in your user folder or on a connected drive.", scale: 0.95f, color: SystemColors.GrayText), gap);

        var ext = new CheckBox { Text = "Add folders ending in “-EXT” automatically (paired with the OneDrive folder of the same name)", AutoSize = true, Checked = _model.Config.AutoExt };
        // This writes to the model as soon as the box is toggled, so the setting sticks even if
        // the dialog is then cancelled.
        ext.CheckedChanged += (_, _) => _model.SetAutoExt(ext.Checked);
        Ui.Add(page, ext, gap);

        Ui.Add(page, Ui.Text("2  Back up to", FontStyle.Bold, 1.1f), sect);
        // Without a OneDrive root a warning replaces the name, but the OneDrive radio stays.
        // Destination then returns null unless another root is picked, so Add stays disabled.
        var odLabel = _model.OneDriveRoot != null
            ? Ui.Text("☁  " + Locations.OneDriveDisplayName(_model.OneDriveRoot))
            : Ui.Text("OneDrive wasn't found on this PC", color: Ui.Warn);
        var odRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        odRow.Controls.Add(_toOneDrive); odRow.Controls.Add(odLabel);
        Ui.Add(page, odRow, gap);
        var otherRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        var pickOther = new Button { Text = "Choose…", AutoSize = true, UseVisualStyleBackColor = true };
        otherRow.Controls.Add(_toOther); otherRow.Controls.Add(pickOther); otherRow.Controls.Add(_otherLabel);
        Ui.Add(page, otherRow, gap);
        Ui.Add(page, Ui.Text("Google Drive, iCloud Drive, Dropbox, Box, a disk or a network drive.", scale: 0.95f, color: SystemColors.GrayText), gap);
        pickOther.Click += (_, _) => PickOther();
        // Ticking "another drive" with no folder yet opens the picker at once; cancelling it ticks
        // OneDrive again, so the radio never rests on an empty choice. The two sit in different
        // rows, so each unticks the other.
        _toOther.CheckedChanged += (_, _) => { if (_toOther.Checked) _toOneDrive.Checked = false; if (_toOther.Checked && _otherRoot == null) PickOther(); UpdateState(); };
        _toOneDrive.CheckedChanged += (_, _) => { if (_toOneDrive.Checked) _toOther.Checked = false; UpdateState(); };

        Ui.Add(page, Ui.Text("3  Folder for the backup", FontStyle.Bold, 1.1f), sect);
        _newRow.Controls.Add(_prefix);
        _name.Width = Ui.Em(this, 16);
        _name.AccessibleName = "Folder name in OneDrive";
        RtlText.Follow(_name);
        _newRow.Controls.Add(_name);
        _chooseExisting.Margin = new Padding(8, 0, 0, 0);
        _newRow.Controls.Add(_chooseExisting);
        Ui.Add(page, _newRow, gap);
        // Starts hidden and is shown by ChooseExisting in place of _newRow; the lambdas below
        // capture it to toggle it back.
        var chosenRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0), Visible = false };
        chosenRow.Controls.Add(_chosenLabel);
        _useNew.Margin = new Padding(12, 0, 0, 0);
        chosenRow.Controls.Add(_useNew);
        Ui.Add(page, chosenRow, gap);
        Ui.WrapIn(_summary, page);
        Ui.Add(page, _summary, gap);

        Ui.Add(page, Ui.Text("4  Policy", FontStyle.Bold, 1.1f), sect);
        _policyHost = Ui.VStack();
        Ui.Add(page, _policyHost, gap);
        // Must follow the assignment of _policyHost above.
        BuildPolicy();

        Ui.WrapIn(_error, page);
        Ui.Add(page, _error, gap);

        scroll.Controls.Add(page);
        var foot = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(Ui.Em(this, 1), Ui.Em(this, 0.6), Ui.Em(this, 1), Ui.Em(this, 0.8)) };
        var cancel = new Button { Text = "Cancel", AutoSize = true, MinimumSize = new Size(Ui.Em(this, 6), Ui.Em(this, 1.9)), DialogResult = DialogResult.Cancel, UseVisualStyleBackColor = true };
        ValnovikTheme.StyleAccentButton(_add);
        _add.MinimumSize = new Size(Ui.Em(this, 8), Ui.Em(this, 1.9));
        foot.Controls.Add(cancel); foot.Controls.Add(_add);
        Controls.Add(scroll); Controls.Add(foot);
        // Escape triggers this button, and its DialogResult closes the dialog as Cancel.
        CancelButton = cancel;

        _chooseSource.Click += (_, _) => ChooseSource();
        _chooseExisting.Click += (_, _) => ChooseExisting(chosenRow);
        _useNew.Click += (_, _) => { _chosen = null; chosenRow.Visible = false; _newRow.Visible = true; UpdateState(); };
        _name.TextChanged += (_, _) => UpdateState();
        _add.Click += (_, _) => Add();

        // "Choose existing" only works with a OneDrive root; ChooseExisting also returns early
        // without one.
        _chooseExisting.Enabled = _model.OneDriveRoot != null;
        // The first run sets the prompt text and leaves Add disabled, since no source is chosen
        // yet.
        UpdateState();
    }

    private void BuildPolicy()
    {
        // Rebuilds the rows from scratch. The callback stores the new policy and calls BuildPolicy
        // again so the rows show it. The children are copied with ToList first because disposing a
        // child also removes it from the collection being walked.
        foreach (var child in _policyHost.Controls.Cast<Control>().ToList()) child.Dispose();
        _policyHost.Controls.Clear();
        PolicyRows.AddTo(_policyHost, Ui.Blue, _policy, m => { _policy = m; BuildPolicy(); });
    }

    /// <summary>Ask for the backup's home when it isn't OneDrive. Sticks, so adding a few folders to one Google Drive doesn't ask each time.</summary>
    private void PickOther()
    {
        using var dialog = new FolderBrowserDialog();
        dialog.Description = "Choose where the backup goes: a folder in Google Drive, Dropbox, iCloud Drive, on a disk or a network drive.";
        dialog.UseDescriptionForTitle = true;
        dialog.ShowNewFolderButton = true;
        // If a root was already picked, cancelling keeps it and leaves the radios as they are.
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            if (_otherRoot == null) _toOneDrive.Checked = true;
            return;
        }
        _otherRoot = dialog.SelectedPath;
        _otherLabel.Text = Locations.ShortPath(_otherRoot, _model.Platform);
        // _otherRoot is set before this line, so the CheckedChanged handler sees a root and
        // doesn't reopen the picker.
        _toOther.Checked = true;
        _chosen = null;            // another home can't use an "existing" folder picked under OneDrive
        UpdateState();
    }

    /// <summary>Where the backup folder goes: the picked OneDrive folder, or the picked folder instead.</summary>
    private string? Destination()
    {
        // With another root, _chosen is ignored and only the typed name counts. For example, root
        // D:\Backups and name " Photos " trim to D:\Backups\Photos. A blank name, or one holding /
        // or \, yields null, so the folder is always a single level under the root.
        if (_toOther.Checked && _otherRoot != null)
        {
            var name = _name.Text.Trim();
            return name.Length == 0 || name.IndexOfAny(['/', '\\']) >= 0 ? null : Path.Combine(_otherRoot, name);
        }
        // An existing folder is returned as picked, with no name check here or in Add.
        if (_chosen != null) return _chosen;
        var oneDrive = _model.OneDriveRoot;
        if (oneDrive == null) return null;
        var typed = _name.Text.Trim();
        // Same rule as for another root: e.g. "Docs" gives the OneDrive root plus Docs, while
        // "a/b" gives null.
        if (typed.Length == 0 || typed.IndexOfAny(['/', '\\']) >= 0) return null;
        return Path.Combine(oneDrive, typed);
    }

    private void UpdateState()
    {
        _prefix.Text = _toOther.Checked && _otherRoot != null ? $"{PathText.NameOf(_otherRoot)} ›" : "OneDrive ›";
        // "Choose existing" only applies to OneDrive, so it is hidden for another root, and a folder
        // picked with it gives way to the name row.
        _chooseExisting.Visible = !_toOther.Checked;
        // _chosenLabel's parent is the chosen row, so this hides the existing-folder choice and
        // shows the name row again.
        if (_toOther.Checked && _chosen != null) { _chosen = null; _chosenLabel.Parent!.Visible = false; _newRow.Visible = true; }
        var dest = Destination();
        _add.Enabled = _source != null && dest != null;
        if (_source == null || dest == null)
        {
            _summary.Text = "Choose a folder to back up and a name for its folder in OneDrive.";
            return;
        }
        var odRoot = _model.OneDriveRoot;
        // When the destination has a non-empty path relative to the OneDrive root, the summary
        // shows a breadcrumb that starts with "OneDrive" and is built from PathText.Parts. A null
        // or empty result, such as under another root, falls back to the short path.
        var rel = odRoot == null ? null : PathText.Relative(dest, odRoot);
        var target = rel is { Length: > 0 } ? string.Join(" › ", new[] { "OneDrive" }.Concat(PathText.Parts(rel))) : Locations.ShortPath(dest, _model.Platform);
        // Directory.Exists decides whether the summary warns that the folder will be created.
        _summary.Text = $"“{PathText.NameOf(_source)}” will be backed up to {target}" + (Directory.Exists(dest) ? "." : " (the folder will be created).");
    }

    private void ChooseSource()
    {
        // Start where a previous source is (so adding two folders from the same place is quick), else the user folder.
        var start = _source is null ? null : Directory.GetParent(_source)?.FullName;
        var initial = start ?? _model.Platform.HomeFolder;
        // A start folder that no longer exists becomes an empty InitialDirectory, leaving the
        // start to the dialog.
        using var dialog = new FolderBrowserDialog { Description = "Choose a folder in your user folder or on a connected drive.", UseDescriptionForTitle = true, ShowNewFolderButton = false, InitialDirectory = Directory.Exists(initial) ? initial : "" };
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath)) return;
        _source = dialog.SelectedPath;
        _sourceLabel.Text = Locations.ShortPath(_source, _model.Platform);
        // Switches the label from the grey placeholder colour to the form's text colour.
        _sourceLabel.ForeColor = ForeColor;
        _error.Text = "";
        // When no existing folder is chosen, the name box is always reset to DefaultBackupName of
        // the new source, replacing any typed name. With an existing folder chosen, a non-empty
        // name is kept.
        if (_name.Text.Length == 0 || _chosen == null) _name.Text = BackupModel.DefaultBackupName(_source);
        UpdateState();
    }

    private void ChooseExisting(Control chosenRow)
    {
        var oneDrive = _model.OneDriveRoot;
        if (oneDrive == null) return;
        using var dialog = new FolderBrowserDialog { Description = "Choose the folder inside OneDrive where this backup should go.", UseDescriptionForTitle = true, ShowNewFolderButton = true, InitialDirectory = oneDrive };
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath)) return;
        // Replaces the typed-name route: the name row is hidden and Destination returns this path
        // until "Use a new folder instead" is clicked.
        _chosen = dialog.SelectedPath;
        _chosenLabel.Text = Locations.ShortPath(_chosen, _model.Platform);
        _newRow.Visible = false;
        chosenRow.Visible = true;
        _useNew.Visible = true;
        _error.Text = "";
        UpdateState();
    }

    private void Add()
    {
        // The destination is derived again here rather than taken from UpdateState. With no source
        // or destination the click does nothing, though Add is disabled in that state anyway.
        if (_source is null || Destination() is not { } dest) return;
        // The OneDrive name check applies only to a typed name under OneDrive. Existing folders
        // and other roots skip it, and GetFileName takes the typed name back out of the combined
        // path.
        if (_chosen == null && !_toOther.Checked && !OneDriveNames.IsSafe(Path.GetFileName(dest)))
        {
            _error.Text = "OneDrive can't store that folder name (it can't hold \" * : < > ? \\ | or end with a space or a dot, or be a name Windows reserves). Choose another name.";
            return;
        }
        // AddPair returns a message on failure, which is shown while the dialog stays open, and
        // null on success.
        var problem = _model.AddPair(_source, dest);
        if (problem is not null)
        {
            _error.Text = problem;
            return;
        }
        // AddOnly needs no call; any other policy is applied to every pair with the same source
        // path (case-insensitive) on the same volume.
        if (_policy != MirrorPolicy.AddOnly && _model.LocateSource(_source) is (var vol, var rel) && vol is not null && rel is not null)
            foreach (var pair in _model.Config.Pairs.Where(p => string.Equals(p.SourceRelPath, rel, StringComparison.OrdinalIgnoreCase) && p.VolumeName == vol.Name))
                _model.SetPolicy(pair.Id, _policy);
        _model.Banner = $"Added “{PathText.NameOf(_source)}”. Press Sync now to back it up.";
        // The caller sees OK only on this path; every failure above returns without closing.
        DialogResult = DialogResult.OK;
        Close();
    }
}
