/*
 * Custom-painted clickable arrow: a horizontal line across the middle, with a circle on it holding
 * an arrow glyph. The colour and on/off state are fixed at construction. On draws a solid 2 px
 * tinted line, a full-colour circle and a white arrow. Off draws a dashed 1 px faint grey line, a
 * pale circle with a grey ring and a grey arrow. Enter and Space raise Click as a mouse press
 * would.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace KBackupBasic;

/// <summary>
/// The arrow between your folder and OneDrive: solid and coloured when syncing is on,
/// dashed and grey when it is off. Acts as a button.
/// </summary>
internal sealed class Connector : Control
{
    private readonly Color _color;
    private readonly bool _on;

    public Connector(Color color, bool on)
    {
        _color = color;
        _on = on;
        // Double buffering with all painting in WM_PAINT avoids flicker, and ResizeRedraw repaints
        // the whole control on resize.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                 | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleName = "Sync direction: your folder to OneDrive";
        KeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.Enter or Keys.Space)
            {
                InvokeOnClick(this, EventArgs.Empty);
                e.Handled = true;
            }
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Fills with the parent's background first so the control blends in, falling back to its
        // own BackColor when it has no parent.
        using (var back = new SolidBrush(Parent?.BackColor ?? BackColor))
            g.FillRectangle(back, ClientRectangle);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        int mid = Height / 2;
        var line = new Pen(_on ? Color.FromArgb(190, _color) : Color.FromArgb(90, 128, 128, 128),
                           _on ? 2f : 1f);
        line.DashStyle = _on ? DashStyle.Solid : DashStyle.Dash;
        using (line)
            g.DrawLine(line, 0, mid, Width, mid);

        // Circle diameter is the smaller of width minus 6 and two font heights; e.g. width 40 with
        // a 15 px font gives min(34, 30) = 30, placed at x 5.
        int size = Math.Min(Width - 6, Font.Height * 2);
        var circle = new Rectangle((Width - size) / 2, mid - size / 2, size, size);
        using (var fill = new SolidBrush(_on ? _color : Color.FromArgb(40, 128, 128, 128)))
            g.FillEllipse(fill, circle);
        if (!_on)
        {
            using var ring = new Pen(Color.FromArgb(110, 128, 128, 128));
            g.DrawEllipse(ring, circle);
        }

        using var font = new Font(Font.FontFamily, Font.Size * 1.1f, FontStyle.Bold);
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
        };
        using var arrow = new SolidBrush(_on ? Color.White : Color.Gray);
        g.DrawString("→", font, arrow, circle, format);
        if (Focused)
            ControlPaint.DrawFocusRectangle(g, circle);
    }

    /// <summary>
    /// Focus changes repaint so the focus rectangle around the circle appears and disappears.
    /// </summary>
    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }
}
