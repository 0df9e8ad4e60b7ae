#nullable disable warnings

using System.Drawing;
using System.Windows.Forms;
using Valnovik.Common.UI;

namespace KBackupBasic
{
    // Sync preview — what the next sync will copy, make over, remove and leave
    // alone.

    internal sealed class PreviewWindow : ListWindow
    {
        public PreviewWindow(BackupModel model, Color tone)
        {
            Text = Strings.PreviewTitle;
            ClientSize = new Size(900, 760);
            // A minimum height of zero leaves the height unconstrained.
            MinimumSize = new Size(900, 0);   // width resizable; height still takes its data

            // The reserved width counts both buttons so the status label stops short of the widest
            // set of actions.
            int actW = BottomActionW(new Button[] { NewButton(Strings.CheckWorking), NewButton(Strings.Cancel) });
            var status = new WatermarkLabel { Top = BottomActionTop(), Left = 16, Width = ClientSize.Width - actW - 28, Height = 56,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom, Image = Assets.Bubbles, Tint = tone };

            // Checking again rebuilds the same view, so the button keeps working after each
            // refresh.
            void showView(string s)
            {
                list.Left = 16; list.Text = s;
                status.Text = Strings.PreviousPreview;
                BuildActions(new Button[] { NewButton(Strings.CheckWorking, (_, _) => showView(model.Check())) });
            }

            ShowPlan(model, tone);
            // With no earlier preview the list opens empty rather than null.
            showView(model.LastPreview ?? string.Empty);

            // The two buttons differ only in the final Sync flag; each closes the window once the
            // sync has been started.
            var run = NewButton(Strings.SyncTitle, (_, _) => { model.Sync(null, SyncTrigger.Manual, false, true); Close(); });
            var runOther = NewButton(Strings.SyncTitle, (_, _) => { model.Sync(null, SyncTrigger.Manual, false, false); Close(); });
            Container.Controls.Add(status);
            Controls.Add(Container);
            Controls.Add(Actions);
        }
    }
}
