// Stand-in for waiting on a process that the setup did not start, which Mono can't do (its
// WaitForExit fails at once on such a process): Program's Process calls bind to this class,
// which hands everything but that wait on to System.Diagnostics.Process.
using System.Diagnostics;

namespace TorveLia.Setup;

internal static class Process
{
    public static OtherProcess GetProcessById(int processId) => new(System.Diagnostics.Process.GetProcessById(processId));
    public static System.Diagnostics.Process[] GetProcessesByName(string processName) => System.Diagnostics.Process.GetProcessesByName(processName);
    public static System.Diagnostics.Process? Start(ProcessStartInfo startInfo) => System.Diagnostics.Process.Start(startInfo);
}

internal class OtherProcess(System.Diagnostics.Process process)
{
    public bool WaitForExit(int milliseconds)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) return process.WaitForExit(milliseconds);
        var watch = Stopwatch.StartNew();
        while (!process.HasExited)
        {
            if (watch.ElapsedMilliseconds >= milliseconds) return false;
            Thread.Sleep(100);
        }
        return true;
    }
}
