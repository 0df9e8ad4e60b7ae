/*
 * Drives the real program end to end under Mono, with HOME pointed at a fresh temp folder. The
 * constructor copies the built program into that folder's Downloads. Start launches children with
 * that HOME, and Install runs the downloaded copy, then polls Mono's registry file until the
 * sign-in command appears. Tests then check processes, the log, registry values.xml files and
 * settings.json. Dispose kills every process whose command line mentions the temp home before
 * deleting it. InstallRuleTests separately pins SignInStartup's parsing rules with inline cases.
 */
using System.Diagnostics;
using System.Net;
using Microsoft.Win32;
using Valnovik.Common;

namespace KBackupBasic.Tests;

// A downloaded KBackup.exe run through Mono by a user of its own: a temp HOME holds the install,
// the settings, the log and Mono's registry.
[Collection("Dialogs display")]
public sealed class InstallTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own home.
    /// </summary>
    private readonly string _home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "kb-home-" + Guid.NewGuid().ToString("N"))).FullName;
    private string Installed => Path.Combine(_home, ".local/share/Programs/KBackup/KBackup.exe");
    private string Log => Path.Combine(_home, ".local/share/VALNOVIK/KBackup/KBackup.log");
    /// <summary>
    /// Mono keeps each registry key as a values.xml file under this folder path, so reading the
    /// file shows what was written to the key.
    /// </summary>
    private string Key(string name) => Path.Combine(_home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion", name, "values.xml");

    public InstallTests()
    {
        Directory.CreateDirectory(Path.Combine(_home, "OneDrive"));
        // Every file beside the assembly that defines SignInStartup is copied, so the downloaded
        // exe has its dependencies. CreateDirectory returns the existing folder on later passes.
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(typeof(SignInStartup).Assembly.Location)!))
            File.Copy(file, Path.Combine(Directory.CreateDirectory(Path.Combine(_home, "Downloads")).FullName, Path.GetFileName(file)));
    }

    // The installed copy is a tray app that keeps running: whatever still runs from this home is ended.
    public void Dispose()
    {
        // A process can exit between listing and Kill. The two caught exception types cover that,
        // so Dispose can still delete the folder.
        foreach (var p in Running(_home))
            try { p.Kill(); p.WaitForExit(5_000); }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        Directory.Delete(_home, true);
    }

    /// <summary>
    /// Reads Linux /proc command lines. A process that vanishes mid-scan throws IOException and is
    /// skipped. The NUL separators between arguments don't stop a substring match on a path.
    /// </summary>
    private static List<Process> Running(string path) => Process.GetProcesses().Where(p =>
    {
        try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(path); }
        catch (IOException) { return false; }
    }).ToList();

    private Process Start(string file, string arguments)
    {
        // UseShellExecute must be false for EnvironmentVariables to apply to the child.
        var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = _home;
        start.EnvironmentVariables["OneDrive"] = Path.Combine(_home, "OneDrive");
        // With the XDG variables removed, the program falls back to folders under HOME, where Log
        // and the settings path expect its files.
        foreach (var name in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME" }) start.EnvironmentVariables.Remove(name);
        return Process.Start(start)!;
    }

    private void Mono(string exe, string arguments = "")
    {
        // A hung or failing launch fails the test: the child has 15 s to exit, and its exit code
        // must be 0.
        using var p = Start(SelfInstall.Runtime!, $"\"{exe}\" {arguments}");
        Assert.True(p.WaitForExit(15_000), $"{exe} {arguments} didn't return");
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>
    /// values.xml stores values with XML escapes, so decoding lets a plain command string match. A
    /// missing file reads as "" so WaitFor keeps polling.
    /// </summary>
    private static string Read(string file) => File.Exists(file) ? WebUtility.HtmlDecode(File.ReadAllText(file)) : "";

    private static void WaitFor(string file, string text)
    {
        // Polls every 100 ms and fails after 15 s.
        for (var clock = Stopwatch.StartNew(); !Read(file).Contains(text); Thread.Sleep(100))
            Assert.True(clock.ElapsedMilliseconds < 15_000, $"“{text}” never reached {file}");
    }

    // The first launch, from the download; the installed copy's first run writes the sign-in entry.
    private void Install()
    {
        Mono(Path.Combine(_home, "Downloads", "KBackup.exe"));
        // The downloaded copy exits before the installed copy has written its entry, so the test
        // waits for the Run key rather than checking it at once.
        WaitFor(Key("run"), SignInStartup.Command(Installed));
    }

    [DialogsDisplayFact]
    public void FirstLaunchInstallsAndTheInstalledCopyRuns()
    {
        Install();
        // Exactly one process must run from the install path.
        Assert.Single(Running(Installed));
        // The launched copy handed over instead of running itself.
        Assert.Single(Read(Log).Split('\n'), l => l.EndsWith("KBackup 1.4.1 started"));
        Assert.Contains(SelfInstall.CommandLine(Installed, "--uninstall"), Read(Key("uninstall/valnovik.kbackup")));
        Assert.Contains("\"HasCompletedFirstRun\": true", Read(Path.Combine(_home, ".config/VALNOVIK/KBackup/settings.json")));
    }

    [DialogsDisplayFact]
    public void SignInLaunchStartsInTheTray()
    {
        Install();
        Running(Installed).ForEach(p => p.Kill());
        // Runs the stored sign-in command through the shell, single-quoted, so the exact text in
        // the Run key is what gets tested.
        using var shell = Start("/bin/sh", $"-c '{SignInStartup.Command(Installed)}'");
        WaitFor(Log, "KBackup 1.4.1 started at sign-in");
    }

    // The tray tip names the newest run's headline, and NotifyIcon throws past 63 characters.
    [DialogsDisplayFact]
    public void StartsWithALongHeadlineInHistory()
    {
        // The saved run has copies and errors, so its headline is long. The file goes into the
        // log's folder, where the program reads its history.
        new SettingsStore<List<SyncRun>>(Path.Combine(Path.GetDirectoryName(Log)!, "history.json"))
            .Save([new SyncRun(DateTime.UtcNow, SyncTrigger.Manual) { Finished = DateTime.UtcNow, FilesCopied = 2, BytesCopied = 14, Errors = ["a", "b"] }]);
        using var app = Start(SelfInstall.Runtime!, $"\"{Path.Combine(_home, "Downloads", "KBackup.exe")}\" --login");
        WaitFor(Log, "KBackup 1.4.1 started at sign-in");
        // The app must still be alive two seconds after start, and must have logged no unexpected
        // problem.
        Thread.Sleep(2_000);
        Assert.False(app.HasExited);
        Assert.DoesNotContain("Unexpected problem", Read(Log));
    }

    [DialogsDisplayFact]
    public void UninstallRemovesTheInstallThenTheSignInEntry()
    {
        Install();
        // Uninstall must exit 0 and remove the install folder, the uninstall key file, and the
        // sign-in value.
        Mono(Installed, "--uninstall");
        Assert.False(Directory.Exists(Path.GetDirectoryName(Installed)));
        Assert.False(File.Exists(Key("uninstall/valnovik.kbackup")));
        Assert.DoesNotContain("VALNOVIK.KBackup", Read(Key("run")));
    }

    // Settings' switch acts on this test run's own user, so the entry that user had is put back.
    [DialogsDisplayFact]
    public void StartAtSignInSwitchWritesAndRemovesTheEntry()
    {
        const string name = "VALNOVIK.KBackup", cv = @"Software\Microsoft\Windows\CurrentVersion\";
        string[] keys = [cv + "Run", cv + @"Explorer\StartupApproved\Run"];
        // Values from the real current user's Run and StartupApproved\Run keys; null where the key
        // or value is absent.
        var saved = keys.Select(k => { using var key = Registry.CurrentUser.OpenSubKey(k); return key?.GetValue(name); }).ToArray();
        using var platform = new ModelPlatform();
        var model = new BackupModel(platform, SynchronizationContext.Current);
        try
        {
            using var form = new MainForm(model, null!);
            var box = DialogsTests.All(form).OfType<CheckBox>().Single(c => c.Text.StartsWith("Start KBackup when you sign in"));
            // Unticking first makes the later tick a real change that writes the entry, whatever
            // the box started at.
            box.Checked = false;
            box.Checked = true;
            Assert.True(SignInStartup.PointsTo(LoginItem.CurrentCommand(), Application.ExecutablePath));
            box.Checked = false;
            Assert.Null(LoginItem.CurrentCommand());
        }
        finally
        {
            model.Stop();
            for (int i = 0; i < keys.Length; i++)
                using (var key = saved[i] is null ? Registry.CurrentUser.OpenSubKey(keys[i], true) : Registry.CurrentUser.CreateSubKey(keys[i]))
                    if (saved[i] is { } value) key.SetValue(name, value); else key?.DeleteValue(name, false);
        }
    }
}

/// <summary>
/// Pure rule checks for SignInStartup with no process or registry.
/// </summary>
public class InstallRuleTests
{
    /// <summary>
    /// Per these cases, --login matches in any case and any position, but only with its dashes.
    /// </summary>
    [Theory]
    [InlineData("--login", true)]
    [InlineData("--LOGIN", true)]
    [InlineData("--uninstall --login", true)]
    [InlineData("", false)]
    [InlineData("login", false)]
    [InlineData("--uninstall", false)]
    public void LoginLaunchIsTheSignInSwitch(string args, bool expected) =>
        Assert.Equal(expected, SignInStartup.IsLoginLaunch(args.Split([' '], StringSplitOptions.RemoveEmptyEntries)));

    /// <summary>
    /// Per these cases, paths match case-insensitively after .. is resolved, with or without quotes
    /// and behind a mono launcher. A different folder, an extra suffix, a split quoted path, blank
    /// and null do not match.
    /// </summary>
    [Theory]
    [InlineData("\"/opt/KBackup/KBackup.exe\" --login", true)]
    [InlineData("/opt/KBackup/KBackup.exe --login", true)]
    [InlineData("\"/OPT/kbackup/KBACKUP.EXE\"", true)]
    [InlineData("\"/opt/Other/../KBackup/KBackup.exe\" --login", true)]
    [InlineData("\"/usr/bin/mono-sgen\" \"/opt/KBackup/KBackup.exe\" --login", true)]
    [InlineData("/usr/bin/mono /opt/KBackup/KBackup.exe --login", true)]
    [InlineData("\"/usr/bin/mono-sgen\" \"/opt/Other/KBackup.exe\" --login", false)]
    [InlineData("\"/opt/KBackup/KBackup.exe.old\" --login", false)]
    [InlineData("\"/opt/KBackup\" /KBackup.exe", false)]
    [InlineData("  ", false)]
    [InlineData(null, false)]
    public void EntryPointsAtTheProgramItStarts(string? command, bool expected) =>
        Assert.Equal(expected, SignInStartup.PointsTo(command, "/opt/KBackup/KBackup.exe"));

    [Fact]
    public void CommandIsASignInLaunchOfTheProgram()
    {
        // The path holds a space, so Command must quote it for PointsTo to read it back.
        var command = SignInStartup.Command("/opt/My Apps/KBackup.exe");
        Assert.True(SignInStartup.PointsTo(command, "/opt/My Apps/KBackup.exe"));
        Assert.EndsWith(" --login", command);
    }

    /// <summary>
    /// Only the first byte decides: 0x02 and 0x06 count as approved, 0x03 and 0x07 don't, and an
    /// empty value counts as approved.
    /// </summary>
    [Theory]
    [InlineData(new byte[0], true)]
    [InlineData(new byte[] { 0x02, 0, 0, 0 }, true)]
    [InlineData(new byte[] { 0x06 }, true)]
    [InlineData(new byte[] { 0x03, 0, 0, 0 }, false)]
    [InlineData(new byte[] { 0x07 }, false)]
    public void UserSwitchIsReadFromTheFirstByte(byte[] value, bool expected) =>
        Assert.Equal(expected, SignInStartup.IsApproved(value));
}
