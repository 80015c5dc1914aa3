using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;

namespace TorveLia.Setup;

/// <summary>
/// One-file installer for TorveLia.
///   Install:    double-click it (asks for permission once - like installing anything), or run it again inside the app to update.
///   Silent:     TorveLia-Setup.exe /S          (used by the in-app updater)
///   Uninstall:  "Uninstall TorveLia" in Windows, or TorveLia-Setup.exe /uninstall
/// Installs per computer under %ProgramFiles%\TorveLia with an uninstaller and proper shortcuts.
/// The program's own settings live in each user's AppData folder, so updates
/// and uninstalls never touch them.
/// </summary>
internal static class Program
{
    /// <summary>
    /// The uninstall key name must stay fixed, or updates would add a second entry instead of
    /// replacing the first.
    /// </summary>
    private const string AppName = "TorveLia";
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TorveLia";

    private static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), AppName);
    private static string ExePath => Path.Combine(InstallDir, "TorveLia.exe");
    private static string UninstallerPath => Path.Combine(InstallDir, "Uninstall TorveLia.exe");
    private static string StartMenuLnk => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "TorveLia.lnk");
    private static string DesktopLnk => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "TorveLia.lnk");
    private static string Version => (Assembly.GetExecutingAssembly().GetName().Version ?? new(0, 0, 0)).ToString(3);

    private static string LogPath => Path.Combine(Path.GetTempPath(), "TorveLia-setup.log");
    private static void Log(string m)
    {
        try { File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {m}\r\n"); } catch { }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        bool silent = args.Any(a => a.Equals("/S", StringComparison.OrdinalIgnoreCase));
        bool uninstall = args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase));
        int waitForPid = 0;
        int i = Array.FindIndex(args, a => a.Equals("/update", StringComparison.OrdinalIgnoreCase));
        // A missing or non-numeric value after /update leaves waitForPid at 0, so nothing is
        // waited for.
        if (i >= 0 && i + 1 < args.Length) int.TryParse(args[i + 1], out waitForPid);

        ApplicationConfiguration.Initialize();
        try
        {
            // Checked before the prompt, so "/uninstall /S" gives a silent uninstall.
            if (uninstall) return DoUninstall(silent);

            if (!silent)
            {
                // Only changes the wording; install and update run the same steps.
                bool upgrading = File.Exists(ExePath);
                var r = MessageBox.Show(
                    $"{(upgrading ? "Update" : "Install")} {AppName} {Version}?\n\nProgram: {InstallDir}\nShortcuts: Start menu and desktop (all users)\nYour settings and logs stay in each user's AppData folder.\n\nIt asks for permission once, then it is done.",
                    $"{AppName} setup", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (r != DialogResult.OK) return 0;
            }

            if (waitForPid > 0)
            {
                // Waits at most 60 seconds for the calling app to exit; a process that is already
                // gone is ignored.
                try { Process.GetProcessById(waitForPid).WaitForExit(60000); } catch { }
            }

            CloseRunning(silent);
            Install();
            if (!silent)
                MessageBox.Show($"{AppName} {Version} is installed.\n\nUse the desktop icon or the Start menu.", $"{AppName} setup",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Also runs after a silent update, so the app comes back by itself.
            LaunchAsUser(ExePath);
            return 0;
        }
        catch (Exception ex)
        {
            Log("FAILED: " + ex);
            if (!silent)
                MessageBox.Show($"Setup could not finish and the previous version was left as it was where possible.\n\n{ex.Message}\n\nDetails: {LogPath}",
                    $"{AppName} setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Exit code 1 means failure; cancelling and success both return 0.
            return 1;
        }
    }

    private static void CloseRunning(bool silent)
    {
        // A second pass catches copies that ignored the close or started meanwhile; the notice is
        // shown only on the first pass.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // A process whose path cannot be read is counted as ours and closed too.
            var running = Process.GetProcessesByName("TorveLia")
                .Where(p => { try { return string.Equals(p.MainModule?.FileName, ExePath, StringComparison.OrdinalIgnoreCase); } catch { return true; } })
                .ToList();
            if (running.Count == 0) return;
            if (!silent && attempt == 0)
                MessageBox.Show("TorveLia is open. Setup will close it now. Save anything you are working on first.", $"{AppName} setup",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            foreach (var p in running)
            {
                // Asks the window to close, then kills the process after 8 seconds.
                try { p.CloseMainWindow(); if (!p.WaitForExit(8000)) p.Kill(); } catch { }
            }
        }
    }

    private static void Install()
    {
        Directory.CreateDirectory(InstallDir);

        // the application lives inside this file as a resource (gzip). Write it, keep a copy of it as the uninstaller.
        var asm = Assembly.GetExecutingAssembly();
        using (var gz = asm.GetManifestResourceStream("app.exe.gz"))
        using (var raw = gz == null ? asm.GetManifestResourceStream("app.exe") : null)
        {
            if (gz == null && raw == null) throw new InvalidOperationException("This setup program does not contain the application.");
            // Unpacks to a side file so a failed unpack leaves the installed exe untouched.
            var target = ExePath + ".new";
            using (var fs = File.Create(target))
            {
                if (gz != null) using (var z = new GZipStream(gz, CompressionMode.Decompress)) z.CopyTo(fs);
                else raw!.CopyTo(fs);
            }
            // Anything under 1,000,000 bytes is treated as broken and removed before the current
            // exe is touched.
            if (new FileInfo(target).Length < 1_000_000) { try { File.Delete(target); } catch { } throw new InvalidOperationException("The application inside this setup program is damaged."); }

            // move the running copy out of the way first (then delete it), so the new one can take its place
            if (File.Exists(ExePath))
            {
                string old = ExePath + ".old";
                try { File.Delete(old); } catch { }
                // A running exe can be renamed but not overwritten; retries 20 times at 500 ms
                // (about 10 seconds), then the IOException stops the install.
                int tries = 0;
                while (true)
                {
                    try { File.Move(ExePath, old, overwrite: true); break; }
                    catch (IOException) when (tries++ < 20) { Thread.Sleep(500); }
                }
            }
            File.Move(target, ExePath, overwrite: true);
            // If the old copy is still locked it stays behind; the next install clears it first.
            try { File.Delete(ExePath + ".old"); } catch { }

            // The setup copies itself to become the uninstaller that the uninstall entry points
            // to.
            File.Copy(Environment.ProcessPath!, UninstallerPath, overwrite: true);

            Shortcut(StartMenuLnk);
            Shortcut(DesktopLnk);

            using var key = Registry.LocalMachine.CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", AppName);
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", "TorveLia Rentals");
            key.SetValue("InstallLocation", InstallDir);
            key.SetValue("DisplayIcon", ExePath);
            key.SetValue("UninstallString", $"\"{UninstallerPath}\" /uninstall");
            key.SetValue("QuietUninstallString", $"\"{UninstallerPath}\" /uninstall /S");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // Size is in kilobytes: 52,428,800 bytes gives 51,200.
            key.SetValue("EstimatedSize", (int)(new FileInfo(ExePath).Length / 1024), RegistryValueKind.DWord);
            Log($"Installed {Version} to {InstallDir}");
        }
    }

    private static void Shortcut(string lnk)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows Script Host is not available to make shortcuts.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic sc = shell.CreateShortcut(lnk);
        sc.TargetPath = ExePath;
        sc.WorkingDirectory = InstallDir;
        sc.Description = "TorveLia rental management";
        // ",0" selects the first icon inside the exe.
        sc.IconLocation = ExePath + ",0";
        sc.Save();
    }

    /// <summary>
    /// When the setup was started by double-clicking, it runs as the administrator (UAC).
    /// Start the program on the normal desktop, not in that admin session, so it behaves
    /// exactly as when launched from the shortcut. explorer.exe always starts at the normal level.
    /// </summary>
    private static void LaunchAsUser(string exe)
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{exe}\"") { UseShellExecute = false }); }
        catch (Exception ex) { Log("Launch failed: " + ex.Message); }
    }

    private static int DoUninstall(bool silent)
    {
        if (!silent && MessageBox.Show("Remove TorveLia from this computer?\n\nYour database is not touched. Settings and logs in each user's AppData folder are kept.",
                $"{AppName} setup", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return 0;

        CloseRunning(silent);
        // A failed delete is only logged, so the shortcuts and uninstall entry are still removed.
        try { File.Delete(ExePath); } catch (Exception ex) { Log("Delete exe: " + ex.Message); }
        foreach (var l in new[] { StartMenuLnk, DesktopLnk }) { try { File.Delete(l); } catch { } }
        try { Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); } catch { }

        // leave this file behind to delete itself (it cannot delete itself while it is running)
        if (string.Equals(Path.GetFullPath(Environment.ProcessPath!), Path.GetFullPath(UninstallerPath), StringComparison.OrdinalIgnoreCase))
        {
            // The ping waits about two seconds for this process to exit; rmdir without /s only
            // removes the folder if it is empty.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping 127.0.0.1 -n 3 >nul & del /f /q \"{UninstallerPath}\" & rmdir \"{InstallDir}\"")
                { CreateNoWindow = true, UseShellExecute = false });
        }
        // Started as another copy (TorveLia-Setup.exe /uninstall): the uninstaller is not running, so
        // it and the folder, if then empty, go now.
        else { try { File.Delete(UninstallerPath); Directory.Delete(InstallDir); } catch { } }
        Log("Uninstalled");
        if (!silent) MessageBox.Show($"{AppName} was removed.", $"{AppName} setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }
}
