using System.Diagnostics;
using Valnovik.Common;

namespace KBackupBasic.Tests;

/// <summary>
/// A stand-in launcher built beside a copy of KBackup.exe: Program.Main's own steps up to the
/// single-instance claim, with a line in a file where the tray would start. It is named as the
/// test assembly so it sees the program's internals.
/// </summary>
public sealed class InstallHarness : IDisposable
{
    private const string Source = """
        using System; using System.IO; using System.Linq; using System.Reflection; using System.Windows.Forms; using Valnovik.Common;
        namespace KBackupBasic {
        static class Harness {
            static int Main(string[] args) {
                bool login = SignInStartup.IsLoginLaunch(args);
                if (login) SelfInstall.SetAppUserModelId(Identity.Product);
                else if (!SelfInstall.Run(Identity.Product, args)) {
                    if (args.Contains("--uninstall"))
                        typeof(LoginItem).Assembly.GetType("KBackupBasic.Program")
                            .GetMethod("RemoveSignInEntryIfUninstalled", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                    return 0;
                }
                if (args.Contains("--set")) LoginItem.Set(true);
                if (args.Contains("--unset")) LoginItem.Set(false);
                var home = Environment.GetEnvironmentVariable("HOME");
                File.WriteAllText(Path.Combine(home, "command"), LoginItem.CurrentCommand() ?? "");
                File.AppendAllText(Path.Combine(home, "ran"), Application.ExecutablePath + " " + string.Join(" ", args) + "\n");
                return 0;
            }
        }}
        """;

    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "kb-install-" + Guid.NewGuid().ToString("N"));
    public string Exe => Path.Combine(Dir, "KBackupBasic.Tests.exe");

    public InstallHarness()
    {
        Directory.CreateDirectory(Dir);
        File.Copy(typeof(SignInStartup).Assembly.Location, Path.Combine(Dir, "KBackup.exe"));
        File.WriteAllText(Path.Combine(Dir, "Harness.cs"), Source);
        using var mcs = Process.Start(new ProcessStartInfo("mcs",
            $"-nologo -out:\"{Exe}\" -r:\"{Path.Combine(Dir, "KBackup.exe")}\" -r:System.Windows.Forms.dll \"{Path.Combine(Dir, "Harness.cs")}\"")
            { UseShellExecute = false })!;
        mcs.WaitForExit();
        File.Delete(Path.Combine(Dir, "Harness.cs"));
        Assert.True(File.Exists(Exe), "the launcher didn't build");
    }

    public void Dispose() => Directory.Delete(Dir, true);
}

public sealed class InstallTests(InstallHarness harness) : IClassFixture<InstallHarness>, IDisposable
{
    // Each test is a user of its own: a home folder that holds the install and Mono's registry.
    private readonly string _home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "kb-home-" + Guid.NewGuid().ToString("N"))).FullName;
    private string InstallDir => Path.Combine(_home, ".local", "share", "Programs", "KBackup");
    private string Installed => Path.Combine(InstallDir, "KBackupBasic.Tests.exe");
    private string Registration => Path.Combine(_home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/valnovik.kbackup/values.xml");
    private string RunList => Path.Combine(_home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");

    public void Dispose() => Directory.Delete(_home, true);

    private int Launch(string file, string arguments)
    {
        var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = _home;
        foreach (var name in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "DISPLAY" }) start.EnvironmentVariables.Remove(name);
        using var p = Process.Start(start)!;
        Assert.True(p.WaitForExit(30_000));
        return p.ExitCode;
    }

    private int Mono(string exe, string arguments = "") => Launch(SelfInstall.Runtime!, $"\"{exe}\" {arguments}");

    // The installed copy is started by the launched one, so its line is waited for.
    private string[] RanLine(string expected)
    {
        var ran = Path.Combine(_home, "ran");
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < 20_000)
        {
            var line = File.Exists(ran) ? File.ReadAllLines(ran).FirstOrDefault(l => l.StartsWith(expected)) : null;
            if (line != null) return File.ReadAllLines(ran);
            Thread.Sleep(100);
        }
        throw new Xunit.Sdk.XunitException($"no run of {expected}");
    }

    [Fact]
    public void FirstLaunchInstallsAndStartsTheInstalledCopy()
    {
        Assert.Equal(0, Mono(harness.Exe));
        var ran = RanLine(Installed + " ");
        Assert.Single(ran);   // the launched copy handed over instead of running
        Assert.True(File.Exists(Path.Combine(InstallDir, "KBackup.exe")));
        var registration = File.ReadAllText(Registration);
        Assert.Contains("1.4.1", registration);
        Assert.Contains($"&quot;{Installed}&quot; --uninstall", registration);
    }

    [Fact]
    public void SignInLaunchGoesStraightToTheTray()
    {
        Mono(harness.Exe, "--set");
        RanLine(Installed + " --set");
        var command = File.ReadAllText(Path.Combine(_home, "command"));
        Assert.Equal(0, Launch("/bin/sh", $"-c '{command}'"));
        RanLine(Installed + " --login");
    }

    [Fact]
    public void StartAtSignInSwitchWritesAndRemovesTheEntry()
    {
        Mono(harness.Exe, "--set");
        RanLine(Installed + " --set");
        Assert.True(SignInStartup.PointsTo(File.ReadAllText(Path.Combine(_home, "command")), Installed));
        Mono(Installed, "--unset");
        Assert.Equal("", File.ReadAllText(Path.Combine(_home, "command")));
        Assert.DoesNotContain("VALNOVIK.KBackup", File.ReadAllText(RunList));
    }

    [Fact]
    public void UninstallRemovesTheInstallThenTheSignInEntry()
    {
        Mono(harness.Exe, "--set");
        RanLine(Installed + " --set");
        Assert.Equal(0, Mono(Installed, "--uninstall"));
        Assert.False(Directory.Exists(InstallDir));
        Assert.False(File.Exists(Registration));
        Assert.DoesNotContain("VALNOVIK.KBackup", File.ReadAllText(RunList));
    }

}

public class InstallRuleTests
{
    [Theory]
    [InlineData("--login", true)]
    [InlineData("--LOGIN", true)]
    [InlineData("--uninstall --login", true)]
    [InlineData("", false)]
    [InlineData("login", false)]
    [InlineData("--uninstall", false)]
    public void LoginLaunchIsTheSignInSwitch(string args, bool expected) =>
        Assert.Equal(expected, SignInStartup.IsLoginLaunch(args.Split([' '], StringSplitOptions.RemoveEmptyEntries)));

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
        var command = SignInStartup.Command("/opt/My Apps/KBackup.exe");
        Assert.True(SignInStartup.PointsTo(command, "/opt/My Apps/KBackup.exe"));
        Assert.EndsWith(" --login", command);
    }

    [Theory]
    [InlineData(new byte[0], true)]
    [InlineData(new byte[] { 0x02, 0, 0, 0 }, true)]
    [InlineData(new byte[] { 0x06 }, true)]
    [InlineData(new byte[] { 0x03, 0, 0, 0 }, false)]
    [InlineData(new byte[] { 0x07 }, false)]
    public void UserSwitchIsReadFromTheFirstByte(byte[] value, bool expected) =>
        Assert.Equal(expected, SignInStartup.IsApproved(value));
}
