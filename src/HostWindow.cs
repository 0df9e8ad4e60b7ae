namespace KBackupBasic;

/// <summary>
/// The tiny hidden form the tray timers need: a System.Windows.Forms.Timer only ticks on
/// its owner's thread, and this is it. It also listens for device changes.
/// </summary>
internal sealed class HostWindow : Form
{
    private const int WM_DEVICECHANGE = 0x0219;

    public HostWindow()
    {
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        // Zero opacity and a 1×1 size keep the handle-owning form unseen.
        Opacity = 0;
        Size = new Size(1, 1);
    }

    public event Action? DevicesChanged;

    /// <summary>
    /// The form stays hidden whatever Show or Visible asks for.
    /// </summary>
    protected override void SetVisibleCore(bool value) => base.SetVisibleCore(false);

    protected override void WndProc(ref Message m)
    {
        // Every WM_DEVICECHANGE is forwarded, whatever its kind, and default handling still runs
        // afterwards.
        if (m.Msg == WM_DEVICECHANGE) DevicesChanged?.Invoke();
        base.WndProc(ref m);
    }
}
