/*
 * Shows one status as a dot tinted Good or Warn, followed by a label, in a single non-wrapping
 * row. Set updates the colour, text, tooltip and accessible name together.
 */
namespace KBackupBasic;

/// <summary>
/// A small status chip: a coloured dot and a line of text, with a tooltip.
/// </summary>
internal sealed class Chip : FlowLayoutPanel
{
    private readonly Badge _dot = new Badge();

    private readonly Label _text = new Label
    {
        AutoSize = true,
        AutoEllipsis = false,
        Margin = new Padding(4, 0, 0, 0),
    };

    private readonly ToolTip _tip = new ToolTip();

    public Chip()
    {
        FlowDirection = FlowDirection.LeftToRight;
        WrapContents = false;
        AutoSize = true;
        Margin = new Padding(8, 0, 0, 0);

        // The dot is 0.6 em square and pushed down 0.35 em so it sits level with the text.
        int s = Ui.Em(this, 0.6);
        _dot.Width = s; _dot.Height = s;
        _dot.Margin = new Padding(0, Ui.Em(this, 0.35), 0, 0);

        Controls.Add(_dot);
        Controls.Add(_text);
    }

    public void Set(bool ok, string text, string tooltip)
    {
        _dot.Fill = ok ? Ui.Good : Ui.Warn;
        _dot.Invalidate();
        if (_text.Text != text) _text.Text = text;
        _tip.SetToolTip(_text, tooltip);
        AccessibleName = text;
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip is a component rather than a child control, so it is disposed here.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }
}
