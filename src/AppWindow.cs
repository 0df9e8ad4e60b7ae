/*
 * Declares the main window's tabs and the calls a window makes back to its host.
 */
#nullable disable warnings

namespace KBackupBasic
{
    public enum MainTab { Folders, Activity, Settings }

    internal interface IWindowHost
    {
        bool IsQuitting { get; }

        void Quit();

        void WindowHiddenToTray();
    }
}
