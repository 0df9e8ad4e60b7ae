using System.Diagnostics;

namespace KBackupBasic;

internal static class Ui
{
    // The two pair colours, alternating by pair number, and the status colours.
    public static readonly Color Blue = Color.FromArgb(30, 136, 229), Teal = Color.FromArgb(38, 166, 154);
    public static readonly Color Good = Color.FromArgb(46, 158, 79), Warn = Color.FromArgb(224, 138, 0), Bad = Color.FromArgb(211, 47, 47);

    /// <summary>
    /// Pair numbers start at 1: 1, 3, 5 get Blue and 2, 4, 6 Teal. Zero or a negative number means
    /// no pair and gets the grey text colour.
    /// </summary>
    public static Color PairColor(int number) => number <= 0 ? SystemColors.GrayText : (number - 1) % 2 == 0 ? Blue : Teal;

    /// <summary>Lines scaled to the control's own font (no hard-coded pixel sizes).</summary>
    public static int Em(Control c, double lines) => (int)Math.Round(lines * c.Font.Height);

    /// <summary>
    /// Blend two colours: a strength of 0 gives <paramref name="back"/>, 1 gives
    /// <paramref name="fore"/>.
    /// </summary>
    public static Color Tint(Color back, Color fore, double strength)
    {
        // Linear blend per channel, rounded. Blending white (255) toward Blue's red (30) at 0.25
        // gives 255 − 56.25 ≈ 199. Alpha is dropped, so the result is always opaque.
        int Mix(int b, int f) => (int)Math.Round(b + (f - b) * strength);
        return Color.FromArgb(Mix(back.R, fore.R), Mix(back.G, fore.G), Mix(back.B, fore.B));
    }

    /// <summary>
    /// A new font from <paramref name="basis"/>, keeping its family and unit, scaled and
    /// optionally restyled. The caller owns the result.
    /// </summary>
    public static Font Make(Font basis, float scale, FontStyle style = FontStyle.Regular)
        => new(basis.FontFamily, basis.Size * scale, style, basis.Unit);

    /// <summary>
    /// Keep <paramref name="label"/> inside <paramref name="parent"/>'s client width as it is
    /// resized. <see cref="Label.AutoSize"/> sizes it to one line, so long text runs past the
    /// panel edge. Capping <c>MaximumSize</c> makes AutoSize wrap instead; <c>reserve</c> holds
    /// back that much width so a word that lands on the boundary wraps rather than being clipped.
    /// </summary>
    public static void WrapIn(Label label, Control parent, int reserve = 0)
    {
        label.AutoSize = true;
        // The handler stays subscribed for the parent's lifetime, so call this once per label or
        // widths get recomputed several times per resize.
        parent.SizeChanged += (_, _) => Apply();
        Apply();
        void Apply()
        {
            var width = parent.ClientSize.Width - parent.Padding.Horizontal
                      - label.Margin.Horizontal - reserve;
            // Below 41 pixels the old maximum is kept, so a parent collapsed mid-layout doesn't
            // squeeze the label into a sliver of one-character lines.
            if (width > 40) label.MaximumSize = new Size(width, 0);
        }
    }

    /// <summary>A single-column stack, docked to the top, that grows a row for each control added.</summary>
    public static TableLayoutPanel VStack(Padding? padding = null)
        => new()
        {
            ColumnCount = 1,
            RowCount = 0,
            GrowStyle = TableLayoutPanelGrowStyle.AddRows,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Padding = padding ?? Padding.Empty,
            // One column that spans the panel: a row's width is the column's width, so
            // the rows can't overshoot and put a horizontal scrollbar on the page.
            ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f) },
        };

    /// <summary>Add a row; docks it to fill its cell and applies the given margin, if any.</summary>
    public static T Add<T>(this TableLayoutPanel stack, T control, Padding? margin = null) where T : Control
    {
        control.Dock = DockStyle.Fill;
        if (margin != null) control.Margin = margin.Value;
        stack.Controls.Add(control);
        return control;
    }

    /// <summary>A plain auto-sized label, optionally restyled, scaled and coloured.</summary>
    public static Label Text(string text, FontStyle style = FontStyle.Regular, float scale = 1f, Color? color = null)
    {
        var l = new Label { Text = text, AutoSize = true, Margin = new Padding(0), UseMnemonic = false };
        if (style != FontStyle.Regular || scale != 1f)
            l.Font = Make(l.Font, scale, style);
        if (color != null) l.ForeColor = color.Value;
        return l;
    }

    /// <summary>
    /// Give <paramref name="control"/> keyboard focus so the mouse wheel scrolls it, unless its
    /// form isn't the active one, it already holds focus, or a text box or combo box is focused.
    /// </summary>
    public static void TakeWheelFocus(Control control)
    {
        var form = control.FindForm();
        // Only steal focus inside the active form, so hovering over an inactive window never pulls
        // it forward or moves focus away.
        if (form == null || Form.ActiveForm != form || control.ContainsFocus) return;
        var focused = form.ActiveControl;
        // A focused text or combo box keeps focus so passing the mouse over a panel doesn't
        // interrupt typing or an open list.
        if (focused is TextBoxBase or ComboBox) return;
        control.Focus();
    }

    /// <summary>
    /// Wire <paramref name="onClick"/> (and, if given, <paramref name="cursor"/>) to
    /// <paramref name="root"/> and every control beneath it, so a click anywhere on it counts.
    /// </summary>
    public static void ClickThrough(Control root, EventHandler onClick, Cursor? cursor = null)
    {
        root.Click += onClick;
        if (cursor != null) root.Cursor = cursor;
        // Recursion covers children present now; controls added later don't get the handler or
        // cursor.
        foreach (Control child in root.Controls) ClickThrough(child, onClick, cursor);
    }

    /// <summary>
    /// Open File Explorer with <paramref name="path"/> selected; a path that no longer exists
    /// opens its parent folder instead, or beeps when that is gone too.
    /// </summary>
    public static void RevealInExplorer(IWin32Window? owner, string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            if (File.Exists(path) || Directory.Exists(path))
            {
                // ArgumentList quotes the path as its own argument, so spaces in it need no manual
                // quoting; "/select," must stay the argument just before it.
                var info = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
                info.ArgumentList.Add("/select,");
                info.ArgumentList.Add(path);
                // Only the Process handle is disposed; Explorer keeps running.
                Process.Start(info)?.Dispose();
            }
            else if (Path.GetDirectoryName(path) is { } folder && Directory.Exists(folder))
            {
                var info = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
                info.ArgumentList.Add(folder);
                Process.Start(info)?.Dispose();
            }
            else System.Media.SystemSounds.Beep.Play();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        { Valnovik.Common.ValnovikDialogs.Note(owner, "KBackup", "Couldn't open File Explorer", ex.Message, TaskDialogIcon.Warning); }
    }
}
