namespace KBackupBasic;

/// <summary>A small round mark, drawn rather than glyphed so it is crisp at any size.</summary>
internal sealed class Badge : Control
{
    public string Symbol { get; set; } = "";

    public Color Fill { get; set; } = Ui.Blue;

    public Badge()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
        TabStop = false;
    }

    /// <summary>Drawn muted: the mark's colour at reduced strength.</summary>
    public bool Faded { get; set; }

    /// <summary>Drawn as a padlock instead of the <see cref="Symbol"/>.</summary>
    public bool Lock { get; set; }

    /// <summary>Translucent fill with coloured text.</summary>
    public bool Soft { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // The circle is square in the smaller dimension and one pixel smaller so the antialiased
        // edge isn't clipped.
        int size = Math.Min(Width, Height) - 1;
        if (size < 4) return;
        var rect = new Rectangle(0, 0, size, size);
        // Soft wins over Faded: alpha 40 for Soft, 130 for Faded, the full Fill otherwise.
        using (var brush = new SolidBrush(Soft ? Color.FromArgb(40, Fill) : Faded ? Color.FromArgb(130, Fill) : Fill))
            g.FillEllipse(brush, rect);
        if (Lock)
        {
            int icon = (int)(size * 0.62);
            // The padlock image is at least 8 pixels even when 62% of the circle would be smaller.
            using var png = Valnovik.Common.LockedUi.LockImage(Soft ? Fill : Color.White, Math.Max(8, icon));
            g.DrawImage(png, (size - icon) / 2, (size - icon) / 2, icon, icon);
            return;
        }
        if (Symbol.Length == 0) return;
        // Two or more characters draw at 80% of the font size, a single one at 95%, never under 6
        // points.
        using var font = new Font(Font.FontFamily, Math.Max(6f, Font.Size * (Symbol.Length > 1 ? 0.8f : 0.95f)), FontStyle.Bold);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
        using var text = new SolidBrush(Soft ? Fill : Color.White);
        g.DrawString(Symbol, font, text, new RectangleF(0, 0, size + 1, size + 1), format);
    }
}

/// <summary>A panel drawn as a rounded card with a fill and an optional border, over its parent's background colour.</summary>
internal class Card : Panel
{
    public Color FillColor { get; set; } = Color.Transparent;

    public Color BorderColor { get; set; } = Color.Transparent;

    public float BorderWidth { get; set; } = 1f;

    public Card()
    {
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Padding = new Padding(8);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The parent's colour first, so the area outside the rounded corners matches the page.
        using (var page = new SolidBrush(Parent?.BackColor ?? BackColor))
            g.FillRectangle(page, ClientRectangle);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The corner radius follows the font's height.
        int radius = Math.Max(6, Font.Height / 2);
        // Inset by one pixel on each side and one more on the far edges so a border pen of width 1
        // stays inside the client area.
        var rect = new Rectangle(1, 1, Width - 3, Height - 3);
        // Too small for two corner arcs, the card draws only the background colour.
        if (rect.Width < radius * 2 || rect.Height < radius * 2) return;
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddArc(rect.X, rect.Y, radius * 2, radius * 2, 180, 90);
        path.AddArc(rect.Right - radius * 2, rect.Y, radius * 2, radius * 2, 270, 90);
        path.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
        path.AddArc(rect.X, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
        path.CloseFigure();
        using (var fill = new SolidBrush(FillColor)) g.FillPath(fill, path);
        // A fully transparent BorderColor (the default) means no border at all; BorderWidth is
        // then ignored.
        if (BorderColor.A == 0) return;
        using var border = new Pen(BorderColor, BorderWidth);
        g.DrawPath(border, path);
    }
}
