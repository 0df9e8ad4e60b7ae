using System.ComponentModel;
using System.Diagnostics;

namespace Valnovik.Common;

public static class ValnovikApp
{
    /// <summary>What a Windows Forms program does before its first window: themed controls and
    /// GDI+ text only where a control asks for it.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>Opens the maker's pages in the default browser.</summary>
public static class Browser
{
    public const string SupportUrl = "https://valnovik.com/support";

    /// <summary>Opens the support page; where no browser can be started, says where it is.</summary>
    public static void OpenSupport(IWin32Window? owner)
    {
        try { Process.Start(new ProcessStartInfo(SupportUrl) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            ValnovikDialogs.Note(owner, Application.ProductName, "Couldn't open your browser",
                $"The support page is at {SupportUrl} (type it into any browser).", TaskDialogIcon.Information);
        }
    }
}
