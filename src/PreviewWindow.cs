/*
 * Shows the model's sync preview in a list window and keeps it current: it draws LastPreview on
 * opening, redraws on every PreviewReady, and unsubscribes on close. Buttons sync, optionally
 * allowing large removals, then close, or request a fresh preview.
 */
#nullable disable warnings

using System.Drawing;
using System.Windows.Forms;

namespace KBackupBasic
{
    // Sync preview — what the next sync will copy, make over, remove and leave
    // alone.

    internal sealed class PreviewWindow : ListWindow
    {
        public PreviewWindow(BackupModel model, Color tone) : base("Preview changes", "")
        {
            ClientSize = new Size(900, 760);
            MinimumSize = new Size(900, 0);   // width resizable; height still takes its data
            List.Columns.Add("What the next sync would do", 860);
            List.ForeColor = tone;

            void showView(SyncRun run)
            {
                List.BeginUpdate();
                List.Items.Clear();
                // A null run, meaning no preview yet, leaves the list empty.
                foreach (var line in run?.PreviewLines ?? []) List.Items.Add(line);
                List.EndUpdate();
                Note.Text = run is null ? "No preview yet."
                    : string.Join("\n", new[] { run.Headline }.Concat(run.Notes).Concat(run.Errors));
            }
            // The event can arrive after the form is disposed, so the redraw is skipped then.
            Action<SyncRun> ready = run => { if (!IsDisposed) showView(run); };
            model.PreviewReady += ready;
            // Unsubscribing on close stops the model from keeping the closed window alive.
            FormClosed += (_, _) => model.PreviewReady -= ready;

            showView(model.LastPreview);

            AddButton("Close", Close);
            AddButton("Sync and allow removals", () => { model.Sync(allowLargeRemovals: true); Close(); });
            AddButton("Sync", () => { model.Sync(); Close(); }, accent: true);
            // Nothing is redrawn here; the list changes only when PreviewReady is raised.
            AddButton("Check again", () => model.Preview());
        }
    }
}
