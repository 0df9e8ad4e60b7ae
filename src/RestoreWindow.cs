/*
 * ListWindow is a base dialog with a details list, a note docked above it and a button row docked
 * below it. Subclasses fill the list and add buttons through AddButton. RestoreWindow fills the
 * list from model.Recycled, tagging each row with its RecycledItem. Its accent button passes the
 * ticked items to model.Restore and reports how many came back.
 */
using System.Windows.Forms;
using Valnovik.Common;

namespace KBackupBasic;

internal class ListWindow : Form
{
    protected readonly ListView List = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
    protected readonly FlowLayoutPanel Buttons = new() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(12, 8, 12, 10) };
    protected readonly Label Note = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 10, 12, 8), MaximumSize = new Size(760, 0) };

    protected ListWindow(string title, string note)
    {
        Text = title;
        Font = SystemFonts.MessageBoxFont ?? Font;
        StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; MinimizeBox = false;
        ClientSize = new Size(780, 480);
        Note.Text = note;
        // List is added first; WinForms docks later-added controls first, so List fills whatever
        // Note and Buttons leave.
        Controls.Add(List); Controls.Add(Note); Controls.Add(Buttons);
        ValnovikTheme.FollowInTitleBar(this);
    }

    protected Button AddButton(string text, Action click, bool accent = false)
    {
        var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(90, 30), Margin = new Padding(6, 0, 0, 0) };
        // Only plain buttons keep the visual-style back colour; accent buttons are styled by
        // ValnovikTheme instead.
        b.UseVisualStyleBackColor = !accent;
        if (accent) ValnovikTheme.StyleAccentButton(b);
        b.Click += (_, _) => click();
        // The row flows right to left, so the first button added sits rightmost: Close ends up
        // right of "Restore ticked".
        Buttons.Controls.Add(b);
        return b;
    }
}

/// <summary>Lists what a sync has moved to the Recycle Bin and puts it back.</summary>
internal sealed class RestoreWindow : ListWindow
{
    public RestoreWindow(BackupModel model) : base("Restore from the Recycle Bin", "Tick what to put back where it was. (Items removed inside OneDrive are in OneDrive's own recycle bin, on onedrive.com.)")
    {
        List.CheckBoxes = true;
        List.Columns.Add("Item", 520);
        List.Columns.Add("Moved", 200);
        var items = model.Recycled;
        List.BeginUpdate();
        foreach (var item in items)
            List.Items.Add(new ListViewItem([item.Path, Fmt.When(item.WhenUtc)]) { Tag = item });
        List.EndUpdate();
        AddButton("Close", Close);
        AddButton("Restore ticked", () =>
        {
            var picked = List.CheckedItems.Cast<ListViewItem>().Select(i => (RecycledItem)i.Tag!).ToList();
            // With nothing ticked the click does nothing and the window stays open.
            if (picked.Count == 0) return;
            int back = model.Restore(picked);
            // Restore returns how many came back; any count below the number ticked switches to
            // the text about items no longer in the bin.
            ValnovikDialogs.Note(this, "KBackup", $"Restored {Fmt.Count(back, "item")}", back == picked.Count ? "They're back where they were." : "Some weren't in the Recycle Bin any more (it may have been emptied).", TaskDialogIcon.Information);
            Close();
        }, accent: true);
        // An empty list replaces the instructions with this note; the buttons are still added.
        if (items.Count == 0) Note.Text = "Nothing a sync moved to the Recycle Bin is waiting to be restored.";
    }
}
