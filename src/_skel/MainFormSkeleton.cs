// SKELETON: replaced by the main window (issue 5). Delete once MainForm exists.
namespace KBackupBasic;

internal sealed class MainForm : Form
{
    public MainForm(BackupModel model, IWindowHost host) => throw new NotImplementedException();
    public void ShowTab(MainTab tab) => throw new NotImplementedException();
}
