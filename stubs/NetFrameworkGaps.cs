// Stand-ins for members of newer .NET that .NET Framework 4.8 and Mono lack, added as C# 14
// static extension members so that the setup's calls stay as they are.
using System.Reflection;
using System.Windows.Forms;

namespace System
{
    internal static class NetFrameworkGaps
    {
        extension(File)
        {
            public static void Move(string sourceFileName, string destFileName, bool overwrite)
            {
                if (overwrite && File.Exists(destFileName)) File.Delete(destFileName);
                File.Move(sourceFileName, destFileName);
            }
        }

        extension(Environment)
        {
            // Under Mono the process's main module is mono itself, so the entry assembly is the exe.
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
        }

        extension(Application)
        {
            // .NET Framework and Mono have no per-process DPI switch: nothing is set.
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }
    }
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode { PerMonitorV2 }
}
