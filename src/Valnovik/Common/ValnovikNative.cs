using System.Runtime.InteropServices;

namespace Valnovik.Common;

/// <summary>
/// The Windows calls the shared code makes. Under Mono, user32.dll and shell32.dll are the
/// stand-ins in stubs/native.
/// </summary>
public static class ValnovikNative
{
    [DllImport("user32.dll")]
    public static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(IntPtr window);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    internal static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}
