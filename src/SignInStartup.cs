using Valnovik.Common;

namespace KBackupBasic;

/// <summary>
/// The command the sign-in entry runs, and the rules that read it back: a launch carrying the
/// sign-in switch starts in the tray, and an entry points at a copy when its program is that copy.
/// </summary>
internal static class SignInStartup
{
    private const string LoginSwitch = "--login";

    public static bool IsLoginLaunch(string[] args) =>
        args.Any(a => string.Equals(a, LoginSwitch, StringComparison.OrdinalIgnoreCase));

    public static string Command(string exe) => SelfInstall.CommandLine(exe, LoginSwitch);

    public static bool PointsTo(string? command, string path)
    {
        if (string.IsNullOrWhiteSpace(command)) return false;
        var rest = command!.Trim();
        var program = Next(ref rest);
        // A command written under Mono starts the runtime first; the program is what it runs.
        var name = Path.GetFileNameWithoutExtension(program);
        if (name.Equals("mono", StringComparison.OrdinalIgnoreCase) || name.StartsWith("mono-", StringComparison.OrdinalIgnoreCase))
            program = Next(ref rest);
        try { return string.Equals(Path.GetFullPath(program), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    /// <summary>
    /// Windows keeps the user's switch as a binary value whose first byte is even while the entry
    /// is enabled and odd once they turn it off; an empty value has no switch in it.
    /// </summary>
    public static bool IsApproved(byte[] value) => value.Length == 0 || (value[0] & 1) == 0;

    // The first part of a command line, quoted or not, taking it off the rest.
    private static string Next(ref string rest)
    {
        string part;
        if (rest.StartsWith("\""))
        {
            int close = rest.IndexOf('"', 1);
            part = close < 0 ? rest.Substring(1) : rest.Substring(1, close - 1);
            rest = close < 0 ? "" : rest.Substring(close + 1);
        }
        else
        {
            int space = rest.IndexOfAny([' ', '\t']);
            part = space < 0 ? rest : rest.Substring(0, space);
            rest = space < 0 ? "" : rest.Substring(space);
        }
        rest = rest.TrimStart();
        return part;
    }
}
