namespace Valnovik.Common;

/// <summary>The maker's message boxes: a heading, a text, an icon and a row of buttons, shown
/// by one small form so they look the same on every system.</summary>
public static class ValnovikDialogs
{
    /// <summary>A message with an OK button; Esc or the close box also dismiss it.</summary>
    public static void Note(IWin32Window? owner, string caption, string heading, string text, TaskDialogIcon icon)
    {
        var page = new TaskDialogPage { Caption = caption, Heading = heading, Text = text, Icon = icon, AllowCancel = true };
        page.Buttons.Add(TaskDialogButton.OK);
        Show(owner, page);
    }

    /// <summary>Shows the page and returns the button clicked, or null when it was cancelled
    /// with Esc or the close box.</summary>
    public static TaskDialogButton? Show(IWin32Window? owner, TaskDialogPage page)
    {
        using var image = IconImage(page.Icon);
        return Run(owner, page, image);
    }

    /// <summary>Says what a locked feature does and that this edition doesn't include it. It
    /// only informs: there is nothing in it that unlocks the feature.</summary>
    public static void ShowLocked(IWin32Window? owner, LockedCatalog catalog, string featureId)
    {
        var feature = catalog.Features.FirstOrDefault(f => f.Id == featureId);
        var page = new TaskDialogPage
        {
            Caption = catalog.Product,
            Heading = feature?.Title ?? "Not in this edition",
            Text = (feature is null ? "" : feature.Description + "\n\n") +
                   $"This edition of {catalog.Product.Name} doesn't include it.",
            AllowCancel = true,
        };
        page.Buttons.Add(new TaskDialogButton("Close"));
        using var image = LockedUi.LockImage(ValnovikTheme.Accent, 32);
        Run(owner, page, image);
    }

    private static TaskDialogButton? Run(IWin32Window? owner, TaskDialogPage page, Image? image)
    {
        using var form = new DialogForm(page, image, owner is null);
        form.ShowDialog(owner);
        return form.Clicked;
    }

    private static Image? IconImage(TaskDialogIcon? icon)
    {
        if (icon == TaskDialogIcon.Information) return SystemIcons.Information.ToBitmap();
        if (icon == TaskDialogIcon.Warning) return SystemIcons.Warning.ToBitmap();
        return null;
    }
}

/// <summary>The form behind <see cref="ValnovikDialogs"/>: built in code, sized to its text.</summary>
internal sealed class DialogForm : Form
{
    private readonly bool _allowCancel;

    public TaskDialogButton? Clicked { get; private set; }

    public DialogForm(TaskDialogPage page, Image? image, bool ownerless)
    {
        _allowCancel = page.AllowCancel;
        Text = page.Caption ?? "";
        Font = SystemFonts.MessageBoxFont ?? Font;
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // A page that can't be cancelled has no close box, as with the system's task dialog.
        ControlBox = _allowCancel;
        // Without an owner (a report at start, a question from the tray) the dialog needs its own
        // taskbar button, or it can end up behind other windows with nothing to bring it back.
        ShowInTaskbar = ownerless;
        StartPosition = ownerless ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        if (ownerless) Icon = AppIcon.ForWindow();

        int em = Font.Height;
        var table = new TableLayoutPanel
        {
            ColumnCount = 2, RowCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top, Padding = new Padding(em, em, em, em / 2),
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        if (image is not null)
            table.Controls.Add(new PictureBox
            {
                Image = image, Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 2, em, 0),
            }, 0, 0);
        int textWidth = em * 26;
        var heading = new Label
        {
            Text = page.Heading ?? "", AutoSize = true, UseMnemonic = false, MaximumSize = new Size(textWidth, 0),
            Font = new Font(Font.FontFamily, Font.Size * 1.25f, FontStyle.Bold), ForeColor = ValnovikTheme.Accent,
            Margin = new Padding(0, 0, 0, em / 2),
        };
        var text = new Label
        {
            Text = page.Text ?? "", AutoSize = true, UseMnemonic = false, MaximumSize = new Size(textWidth, 0), Margin = new Padding(0),
        };
        table.Controls.Add(heading, 1, 0);
        table.Controls.Add(text, 1, 1);

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top, Padding = new Padding(em, em / 2, em, em * 2 / 3),
        };
        // A page without buttons still needs a way out; the task dialog shows OK then too.
        var pageButtons = page.Buttons.Count > 0 ? page.Buttons.ToList() : [TaskDialogButton.OK];
        // The row flows from the right, so the last button goes in first to keep the page's order.
        foreach (var pageButton in Enumerable.Reverse(pageButtons))
        {
            var b = new Button
            {
                Text = pageButton.Text, AutoSize = true, MinimumSize = new Size(em * 6, (int)(em * 1.9)),
                Margin = new Padding(em / 2, 0, 0, 0), UseVisualStyleBackColor = true,
            };
            b.Click += (_, _) => { Clicked = pageButton; DialogResult = DialogResult.OK; };
            buttons.Controls.Add(b);
            if (pageButton == (page.DefaultButton ?? pageButtons[0])) AcceptButton = b;
        }

        // Docked to the top in reverse: the button row is added first so it sits under the text.
        Controls.Add(buttons);
        Controls.Add(table);
        // Sized from the parts rather than with AutoSize, which Mono's forms don't honour.
        Size body = table.GetPreferredSize(Size.Empty), row = buttons.GetPreferredSize(Size.Empty);
        ClientSize = new Size(Math.Max(body.Width, row.Width), body.Height + row.Height);
        // The default button takes the focus once the form can give it, so Enter and Space answer it.
        Shown += (_, _) => (AcceptButton as Control)?.Focus();
        FormClosed += (_, _) => heading.Font.Dispose();
    }

    // Esc answers "cancel" (a null button) only when the page allows it; otherwise a button has
    // to be chosen.
    protected override bool ProcessDialogKey(Keys keyData)
    {
        if (keyData == Keys.Escape)
        {
            if (_allowCancel) Close();
            return true;
        }
        return base.ProcessDialogKey(keyData);
    }
}
