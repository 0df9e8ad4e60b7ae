namespace KBackupBasic;

/// <summary>
/// A scrolling <see cref="Panel"/> that can take focus, and takes it when the mouse enters,
/// so the mouse wheel scrolls it.
/// </summary>
internal sealed class ScrollPanel : Panel
{
    public ScrollPanel()
    {
        AutoScroll = true;
        // A plain Panel can't take focus; Selectable lets Focus succeed, while TabStop false keeps
        // it out of the tab order.
        SetStyle(ControlStyles.Selectable, true);
        TabStop = false;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        Ui.TakeWheelFocus(this);
    }

}
