/*
 * A notice card laid out as a two-column table, with the text stretching in the first column and a
 * flat dismiss button auto-sized at the right. Set shows the card only while it has non-empty
 * text. The button only raises Closed and doesn't hide the card itself, so a subscriber hides it
 * by calling Set with empty text.
 */
namespace KBackupBasic;

/// <summary>
/// A dismissable notice line; hidden while it has no text.
/// </summary>
internal sealed class Banner : Card
{
    private readonly Label _text;
    private readonly Button _close;

    public Banner()
    {
        _text = new Label { AutoSize = true, Margin = new Padding(0) };
        _close = new Button { Text = "✕", AutoSize = true, FlatStyle = FlatStyle.Flat,
                              TabStop = true, Margin = new Padding(8, 0, 0, 0),
                              AccessibleName = "Dismiss" };
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Visible = false;
        Margin = new Padding(0, 0, 0, 6);
        Padding = new Padding(10, 6, 10, 6);
        // Alpha 34 gives a faint tint for the fill and alpha 120 a stronger edge, both from the
        // same blue.
        FillColor = Color.FromArgb(34, Ui.Blue);
        BorderColor = Color.FromArgb(120, Ui.Blue);

        var host = new TableLayoutPanel
        {
            ColumnCount = 2, RowCount = 1, AutoSize = true,
            Dock = DockStyle.Fill, BackColor = Color.Transparent,
        };
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        host.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _text.Anchor = AnchorStyles.Left;
        _close.FlatAppearance.BorderSize = 0;
        _close.Anchor = AnchorStyles.Right;
        _close.Click += (_, _) => Closed?.Invoke();
        host.Controls.Add(_text, 0, 0);
        host.Controls.Add(_close, 1, 0);
        Controls.Add(host);
    }

    public event Action? Closed;

    public void Set(string text)
    {
        bool show = !string.IsNullOrEmpty(text);
        // Null or empty text hides the card but leaves the old label text in place; the label and
        // visibility are only written when they change.
        if (show && _text.Text != text) _text.Text = text;
        if (Visible != show) Visible = show;
    }
}
