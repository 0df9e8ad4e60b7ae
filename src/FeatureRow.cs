/*
 * Builds the WinForms rows and dialog used to choose backup options. FeatureRow lays out a badge,
 * a title with a detail line and a trailing tag in a three-column table. It wires clicks and Enter
 * or Space either to a pick callback or, for a locked row, to the locked-feature dialog.
 * PolicyRows and DirectionForm stack these rows. In DirectionForm each pick is saved through
 * BackupModel, then Build discards and recreates the whole content so the selection marks and the
 * level section match the new state. StatTile is a separate card that shows one value over its
 * label and can colour the value as a warning.
 */
using System.Drawing.Drawing2D;
using Valnovik.Common;

namespace KBackupBasic;

/// <summary>
/// One entry in a list: a coloured badge with a symbol, a title with a detail line,
/// a "✓" when it is the current choice, or the lock tag for a pro-only entry. Clicking
/// a pro one opens its locked-feature box; clicking any other one picks it.
/// </summary>
sealed class FeatureRow : Card
{
    /// <summary>
    /// Null for an ordinary row; a non-null value marks a pro-only row, and Open and OnPaint both
    /// test it after construction.
    /// </summary>
    private readonly LockedFeature? _locked;
    public FeatureRow(string symbol, string title, string detail, Color color, LockedFeature? locked, bool selected = false,
        Action? onPick = null)
    {
        _locked = locked;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(8, 6, 8, 6);
        Margin = new Padding(0, 2, 0, 2);
        // Column 0 and column 2 size to their content, and the middle column takes all remaining
        // width, so long titles and details grow down rather than pushing the tag off.
        TableLayoutPanel table = new()
        {
            ColumnCount = 3,
            RowCount = 1,
            AutoSize = true,
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // The badge is a square whose side follows the row's font (1.9 em), so it scales with the
        // text beside it.
        int badgeSize = Ui.Em(this, 1.9);
        Badge badge = new()
        {
            Width = badgeSize,
            Height = badgeSize,
            Margin = new Padding(0, 2, 10, 0),
            Fill = color,
            Symbol = symbol,
            Lock = locked is not null,
            Soft = locked is not null,
        };
        table.Controls.Add(badge, 0, 0);

        TableLayoutPanel middle = new()
        {
            ColumnCount = 1,
            AutoSize = true,
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            Margin = new Padding(0),
        };
        middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Label titleLabel = Ui.Text(title, FontStyle.Bold, 1f);
        // The title shows its full text rather than being cut short with an ellipsis.
        titleLabel.AutoEllipsis = false;
        Label detailLabel = Ui.Text(detail, FontStyle.Regular, 0.9f, SystemColors.GrayText);
        Ui.WrapIn(detailLabel, middle);
        middle.Controls.Add(titleLabel, 0, 0);
        middle.Controls.Add(detailLabel, 0, 1);
        table.Controls.Add(middle, 1, 0);

        // Locked wins over selected, so a locked row never shows the check even when selected is
        // true; an unselected open row still gets an empty label so column 2 always holds a
        // control.
        Control tag = locked is not null
            ? LockedUi.Tag()
            : selected ? new Label { Text = "✓", AutoSize = true, ForeColor = color,
                  Font = Ui.Make(Font, 1.2f, FontStyle.Bold), Margin = new Padding(8, 2, 4, 0) }
                : new Label { Text = "", AutoSize = true };
        table.Controls.Add(tag, 2, 0);

        Controls.Add(table);
        // Only a selected, unlocked row is tinted: alpha 30 of the row colour for the fill and
        // alpha 90 for the border.
        if (selected && locked is null)
        {
            FillColor = Color.FromArgb(30, color);
            BorderColor = Color.FromArgb(90, color);
        }

        // A locked row becomes a focusable push button whose click, Enter and Space all open the
        // locked-feature dialog.
        if (locked is not null)
        {
            Cursor = Cursors.Hand;
            TabStop = true;     // a pro row is an actionable control like the tag, so a keyboard user reaches it
            SetStyle(ControlStyles.Selectable, true);
            AccessibleRole = AccessibleRole.PushButton;
            AccessibleName = title;
            AccessibleDescription = Wording.LockedTooltip(Locked.Catalog.Product, locked);
            Ui.ClickThrough(this, (_, _) => Open(), Cursors.Hand);
            KeyDown += (_, e) =>
            {
                if (e.KeyCode is Keys.Enter or Keys.Space) { Open(); e.Handled = true; }
            };
        }
        else
        {
            // Without onPick the row stays unfocusable and only exposes its title and detail to
            // accessibility tools.
            AccessibleName = title;
            AccessibleDescription = detail;
            if (onPick is not null)
            {
                Cursor = Cursors.Hand;
                TabStop = true;
                SetStyle(ControlStyles.Selectable, true);
                // RadioButton suits rows that sit in a group where picking one replaces the
                // others.
                AccessibleRole = AccessibleRole.RadioButton;
                Ui.ClickThrough(this, (_, _) => onPick(), Cursors.Hand);
                KeyDown += (_, e) =>
                {
                    if (e.KeyCode is Keys.Enter or Keys.Space) { onPick(); e.Handled = true; }
                };
            }
        }
    }

    /// <summary>
    /// Passes the owning form and the locked entry's Id; the null test means a call on an ordinary
    /// row does nothing.
    /// </summary>
    private void Open() { if (_locked is not null) ValnovikDialogs.ShowLocked(FindForm(), Locked.Catalog, _locked.Id); }
    // Enter on a row is the row's own, so a dialog's accept button doesn't take it first.
    protected override bool IsInputKey(Keys keyData) => keyData == Keys.Enter || base.IsInputKey(keyData);
    /// <summary>
    /// The focus rectangle is drawn only for locked rows; focused picking rows get no rectangle.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_locked is not null && Focused)
            ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
    }
    /// <summary>
    /// Repainting on each focus change draws or erases the focus rectangle.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
}

/// <summary>
/// A small number tile: a big number with its label under it.
/// </summary>
sealed class StatTile : Card
{
    /// <summary>
    /// Kept as a field so Set can change the number after construction.
    /// </summary>
    private readonly Label _value;
    public StatTile(string title)
    {
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(10, 6, 10, 6);
        Margin = new Padding(0, 0, 8, 0);
        // A faint neutral grey at alpha 24, independent of any row colour.
        FillColor = Color.FromArgb(24, 128, 128, 128);
        _value = Ui.Text("0", FontStyle.Bold, 1.25f);
        Label label = Ui.Text(title, FontStyle.Regular, 0.9f, SystemColors.GrayText);
        FlowLayoutPanel inner = new()
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.Transparent,
        };
        inner.Controls.Add(_value);
        inner.Controls.Add(label);
        Controls.Add(inner);
        AccessibleName = title;
    }

    /// <summary>
    /// With warn false the value returns to the tile's own ForeColor, so a later call undoes an
    /// earlier warning.
    /// </summary>
    public void Set(string value, bool warn)
    {
        _value.Text = value;
        _value.ForeColor = warn ? Ui.Warn : ForeColor;
    }
}

/// <summary>
/// The mirror levels shown as selectable rows wherever backup rules are chosen.
/// </summary>
static class PolicyRows
{
    /// <summary>
    /// Any value other than the two named arms, AddOnly included, gives "Add and update only".
    /// </summary>
    public static string Title(MirrorPolicy m) => m switch
    {
        MirrorPolicy.FollowDeletes => "Also follow deletes and renames",
        MirrorPolicy.Identical => "Identical copy",
        _ => "Add and update only",
    };

    /// <summary>The full level picker: heading plus the three levels, the current one selected.</summary>
    public static void AddTo(TableLayoutPanel stack, Color color, MirrorPolicy current, Action<MirrorPolicy> pick)
    {
        // Each row is selected when its level equals current, and its callback hands its own level
        // to pick; the picker itself stores nothing.
        Ui.Add(stack, Ui.Text("How closely should the backup follow?", FontStyle.Bold, 1.1f), new Padding(0, 4, 0, 4));
        Ui.Add(stack, new FeatureRow("+", Title(MirrorPolicy.AddOnly),
            "New and changed files are copied. Nothing is ever removed.", color, null,
            current == MirrorPolicy.AddOnly, () => pick(MirrorPolicy.AddOnly)));
        Ui.Add(stack, new FeatureRow("↻", Title(MirrorPolicy.FollowDeletes),
            "When you delete or rename a file you backed up, its old copy goes to the Recycle Bin. Files only ever in the backup are left alone.",
            color, null, current == MirrorPolicy.FollowDeletes, () => pick(MirrorPolicy.FollowDeletes)));
        Ui.Add(stack, new FeatureRow("=", Title(MirrorPolicy.Identical),
            "The backup always matches your folder: anything else in it goes to the Recycle Bin (recoverable).",
            color, null, current == MirrorPolicy.Identical, () => pick(MirrorPolicy.Identical)));
    }
}

/// <summary>
/// Direction editor: the three directions as rows, and the level below: the
/// three mirror levels for the two one-way directions, a note for Both ways.
/// </summary>
sealed class DirectionForm : Form
{
    private readonly BackupModel _model;
    private readonly Guid _pairId;
    private readonly Color _color;
    /// <summary>
    /// Holds all dialog content; Build empties and refills it on every change.
    /// </summary>
    private readonly ScrollPanel _scroll = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// ToBackup and any other value fall to the last arm, "Your folder → backup".
    /// </summary>
    public static string Title(SyncDirection d) => d switch
    {
        SyncDirection.ToOriginal => "Backup → your folder",
        SyncDirection.Both => "Both ways (newest wins)",
        _ => "Your folder → backup",
    };
    public DirectionForm(BackupModel model, Guid pairId, Color color)
    {
        _model = model;
        _pairId = pairId;
        _color = color;
        Text = "Sync direction";
        // Sizes below come from Ui.Em on the message-box font set next, rather than from form
        // auto-scaling.
        AutoScaleMode = AutoScaleMode.None;
        Font = SystemFonts.MessageBoxFont ?? Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Ui.Em(this, 38), Ui.Em(this, 34));
        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(Ui.Em(this, 1), Ui.Em(this, 0.6), Ui.Em(this, 1), Ui.Em(this, 0.8)),
        };
        Button close = new()
        {
            Text = "Close",
            AutoSize = true,
            MinimumSize = new Size(Ui.Em(this, 6), Ui.Em(this, 1.9)),
            DialogResult = DialogResult.Cancel,
        };
        close.UseVisualStyleBackColor = true;
        buttons.Controls.Add(close);
        // Docking runs in reverse order of adding, so the bottom button strip claims its edge
        // first and the scroll panel fills what is left.
        Controls.Add(_scroll);
        Controls.Add(buttons);
        CancelButton = close;
        // Close is both the Enter and the Escape button, except that Enter on a row picks it.
        // Either key dismisses the dialog with Cancel, since every pick has already been saved
        // when it was clicked.
        AcceptButton = close;
        Build();
    }

    private void Build()
    {
        // The children are copied to a list first because disposing a control removes it from the
        // collection being walked.
        foreach (Control old in _scroll.Controls.Cast<Control>().ToList()) old.Dispose();
        FolderPair? pair = _model.Pair(_pairId);
        // If the pair no longer exists in the model, the dialog closes instead of showing stale
        // rows.
        if (pair is null) { Close(); return; }
        TableLayoutPanel stack = Ui.VStack(new Padding(Ui.Em(this, 1), Ui.Em(this, 0.8), Ui.Em(this, 1), Ui.Em(this, 0.5)));
        Ui.Add(stack, Ui.Text("Sync direction", FontStyle.Bold, 1.2f), new Padding(0, 0, 0, 6));
        foreach ((SyncDirection dir, string symbol, string detail) in new[]
        {
            (SyncDirection.ToBackup, "→", "Copy new and changed files from your folder to the backup."),
            (SyncDirection.ToOriginal, "←", "Copy new and changed files from the backup back to your folder."),
            (SyncDirection.Both, "⇄", "Copy in both directions; the newer version of a file wins."),
        })
        {
            // Each callback captures its own dir; a click saves the direction, then rebuilds so
            // the check mark and the level section below follow it.
            Ui.Add(stack, new FeatureRow(symbol, Title(dir), detail, _color, null,
                pair.Direction == dir, () => { _model.SetDirection(_pairId, dir); Build(); }));
        }

        // A 1-pixel-high label with a 3D border serves as a horizontal divider.
        Ui.Add(stack, new Label
        {
            AutoSize = false,
            Height = 1,
            BorderStyle = BorderStyle.Fixed3D,
            Margin = new Padding(0, 8, 0, 8),
        }, null);
        // The mirror levels apply only to the one-way directions; Both ways shows an explanatory
        // note in their place.
        if (pair.Direction != SyncDirection.Both)
        {
            PolicyRows.AddTo(stack, _color, pair.Policy,
                m => { _model.SetPolicy(_pairId, m); Build(); });
        }
        else
        {
            Label note = Ui.Text("Both ways never removes anything: a file deleted on one side is copied back from the other.",
                FontStyle.Regular, 0.95f, SystemColors.GrayText);
            Ui.WrapIn(note, stack);
            Ui.Add(stack, note, new Padding(0, 0, 0, 6));
        }
        // This protection note is added for every direction, below whichever section was shown.
        Label protect = Ui.Text("A newer file is never replaced with an older one, and anything removed goes to the Recycle Bin, never deleted.",
            FontStyle.Regular, 0.95f, SystemColors.GrayText);
        Ui.WrapIn(protect, stack);
        Ui.Add(stack, protect, new Padding(0, 8, 0, 0));
        // The stack is attached only once it is complete.
        _scroll.Controls.Add(stack);
    }
}
