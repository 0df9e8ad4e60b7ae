/*
 * Shows the model's updated files newest first, each row tagged with its UpdatedItem so the
 * handlers can act on it. Double-clicking opens the file through the shell, then clears it from
 * the model and removes its row. Buttons reveal the selected file in Explorer or clear the model
 * and the list together.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace KBackupBasic;

// The "updates" inbox: every file KBackup copied in since you last cleared it, newest first. Double-click an item to open it and it's cleared from
// the list.

internal sealed class UpdatesWindow : ListWindow
{
    public UpdatesWindow(BackupModel model) : base("Updates", "Files KBackup copied in since you last looked. Double-click one to open it (it leaves the list).")
    {
        List.Columns.Add("File", 420);
        List.Columns.Add("Folder", 160);
        List.Columns.Add("When", 160);
        // BeginUpdate/EndUpdate batch the adds so the list repaints once instead of once per row.
        List.BeginUpdate();
        foreach (var u in model.Updates.OrderByDescending(u => u.WhenUtc))
            List.Items.Add(new ListViewItem(new[] { u.RelPath, u.PairName, Fmt.When(u.WhenUtc) }) { Tag = u });
        List.EndUpdate();

        List.DoubleClick += (_, _) =>
        {
            // Does nothing when no row is selected or the row's Tag isn't an UpdatedItem.
            if (List.SelectedItems.Count == 0 || List.SelectedItems[0].Tag is not UpdatedItem u) return;
            try { Process.Start(new ProcessStartInfo(u.Path) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
            model.ClearUpdate(u.Path);
            List.Items.Remove(List.SelectedItems[0]);
        };

        AddButton("Close", Close);
        AddButton("Show in File Explorer", () =>
        {
            if (List.SelectedItems.Count > 0 && List.SelectedItems[0].Tag is UpdatedItem u) Ui.RevealInExplorer(this, u.Path);
        });
        // Clears the model first and then the rows, so both stay in step.
        AddButton("Clear the list", () => { model.ClearUpdates(); List.Items.Clear(); });
    }
}
