/*
 * Runs each test in the fresh temp folder that xUnit's new class instance per test gets, then
 * checks what the setup left there. Run starts mono on a setup exe with the given arguments and
 * hands back its exit code. The tests compare installed files byte for byte, read the stub
 * shortcut's lines, read the uninstall entry from Mono's file-based registry, and search the setup
 * log. Dispose kills processes still working in the folder, then deletes it.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Xunit;

namespace TorveLia.Setup.Tests;

/// <summary>
/// Runs the built setup with mono as a user does: each test in a new folder of its own, with
/// its own machine registry and temp folder, and stubs/ first on PATH.
/// </summary>
public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// AppContext.BaseDirectory is the test build output, three folders under tests/, so four steps
    /// up reach the folder holding src/, stubs/ and tests/.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private static readonly string BuiltSetup = Path.Combine(Root, "src/bin/Debug/net48/TorveLia-Setup.exe");
    private static readonly string StandIn = Path.Combine(Root, "stubs/TorveLia/bin/Debug/net48/TorveLia.exe");
    private readonly string work = Directory.CreateTempSubdirectory("torvelia-").FullName;

    private string Exe => Path.Combine(work, "TorveLia/TorveLia.exe");
    /// <summary>
    /// Mono keeps each registry key as a folder under MONO_REGISTRY_PATH, with its values in
    /// values.xml.
    /// </summary>
    private string EntryKey => Path.Combine(work, "registry/LocalMachine/software/microsoft/windows/currentversion/uninstall/torvelia");
    /// <summary>
    /// Reads the log only when used, so it throws if the setup wrote none.
    /// </summary>
    private string Log => File.ReadAllText(Path.Combine(work, "tmp/TorveLia-setup.log"));

    private int Run(string setup, params string[] args)
    {
        // Running in work resolves the setup's relative paths there, and Dispose later finds its
        // leftover processes by this working directory.
        var psi = new ProcessStartInfo("mono", [setup, .. args]) { WorkingDirectory = work };
        psi.Environment["MONO_REGISTRY_PATH"] = Path.Combine(work, "registry");
        psi.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(work, "tmp")).FullName;
        psi.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        using var p = Process.Start(psi)!;
        // A setup still running after two minutes fails the test, and ExitCode is only read once
        // the process has exited.
        Assert.True(p.WaitForExit(120_000));
        return p.ExitCode;
    }

    [Fact]
    public void SilentInstall_WritesAppUninstallerShortcutAndEntry()
    {
        Assert.Equal(0, Run(BuiltSetup, "/S"));

        Assert.Equal(File.ReadAllBytes(StandIn), File.ReadAllBytes(Exe));
        // The installed uninstaller is expected to be a byte copy of the setup itself.
        Assert.Equal(File.ReadAllBytes(BuiltSetup), File.ReadAllBytes(Path.Combine(work, "TorveLia/Uninstall TorveLia.exe")));
        Assert.Contains("TargetPath=TorveLia/TorveLia.exe", File.ReadAllLines(Path.Combine(work, "TorveLia.lnk")));
        var entry = XDocument.Load(Path.Combine(EntryKey, "values.xml")).Root!.Elements("value")
            .ToDictionary(v => (string)v.Attribute("name")!, v => v.Value);
        Assert.Equal("TorveLia", entry["DisplayName"]);
        Assert.Equal("1.0.0", entry["DisplayVersion"]);
        Assert.Equal("TorveLia", entry["InstallLocation"]);
        Assert.EndsWith("/uninstall", entry["UninstallString"]);
        Assert.EndsWith("/uninstall /S", entry["QuietUninstallString"]);
        // EstimatedSize is whole KiB from integer division: a 5,000-byte exe gives 4.
        Assert.Equal((new FileInfo(Exe).Length / 1024).ToString(), entry["EstimatedSize"]);
        Assert.Contains("Installed", Log);
        Assert.DoesNotContain("Launch failed", Log);
    }

    [Fact]
    public void Update_WaitsForTheCallerThenReplacesTheExe()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Exe)!);
        File.WriteAllText(Exe, "the version installed before");
        // Stands in for the running application that asks for the update; the setup gets its pid
        // and must outlast it.
        using var caller = Process.Start("sleep", "3");

        Assert.Equal(0, Run(BuiltSetup, "/S", "/update", caller.Id.ToString()));

        Assert.True(caller.HasExited);
        Assert.Equal(File.ReadAllBytes(StandIn), File.ReadAllBytes(Exe));
        Assert.False(File.Exists(Exe + ".new"));
        Assert.False(File.Exists(Exe + ".old"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)] // the setup itself with /uninstall, as the header allows
    public void Uninstall_RemovesEverythingWithTheUninstallerAndItsFolder(bool byInstalledUninstaller)
    {
        Assert.Equal(0, Run(BuiltSetup, "/S"));

        Assert.Equal(0, Run(byInstalledUninstaller ? Path.Combine(work, "TorveLia/Uninstall TorveLia.exe") : BuiltSetup, "/uninstall", "/S"));

        Assert.False(File.Exists(Exe));
        Assert.False(File.Exists(Path.Combine(work, "TorveLia.lnk")));
        Assert.False(Directory.Exists(EntryKey));
        // The installed uninstaller leaves cmd.exe to delete it and its folder about two seconds after it exits.
        for (int i = 0; i < 50 && Directory.Exists(Path.GetDirectoryName(Exe)); i++) Thread.Sleep(200);
        Assert.False(Directory.Exists(Path.GetDirectoryName(Exe)));
    }

    [Fact]
    public void DamagedApplication_FailsAndLeavesNoExe()
    {
        var small = Path.Combine(work, "small.exe");
        File.WriteAllText(small, "far under 1,000,000 bytes");
        // With node reuse and shared compilation off, no build servers outlive the build. AppExe
        // embeds the tiny file as the application.
        using (var build = Process.Start("dotnet", ["build", Path.Combine(Root, "src/TorveLia.Setup.csproj"), "-v", "q",
            "-nodeReuse:false", "-p:UseSharedCompilation=false", $"-p:AppExe={small}", "--artifacts-path", Path.Combine(work, "build")]))
        {
            build.WaitForExit();
            Assert.Equal(0, build.ExitCode);
        }

        // The setup is expected to reject the small application with exit code 1.
        Assert.Equal(1, Run(Path.Combine(work, "build/bin/TorveLia.Setup/debug/TorveLia-Setup.exe"), "/S"));

        Assert.False(File.Exists(Exe));
        Assert.False(File.Exists(Exe + ".new"));
        Assert.Contains("damaged", Log);
    }

    public void Dispose()
    {
        // Ends what the setup started here (the application, cmd.exe): the processes working in
        // this folder.
        foreach (var proc in Directory.GetDirectories("/proc"))
            try { if (new DirectoryInfo(proc + "/cwd").LinkTarget == work) Process.GetProcessById(int.Parse(Path.GetFileName(proc))).Kill(); } catch { }
        // Deleting comes after the kills so that no setup-started process still uses the folder.
        Directory.Delete(work, recursive: true);
    }
}
