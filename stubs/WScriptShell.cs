// Stand-in for Windows' WScript.Shell (COM), which Mono lacks: Program.Shortcut binds to this
// Type, which hands out the real WScript.Shell on Windows and elsewhere a shell whose shortcuts
// are plain "Name=value" lines.
namespace TorveLia.Setup;

internal static class Type
{
    public static System.Type? GetTypeFromProgID(string progID) =>
        Environment.OSVersion.Platform == PlatformID.Win32NT ? System.Type.GetTypeFromProgID(progID) : typeof(WScriptShell);
}

internal class WScriptShell
{
    public WScriptShellShortcut CreateShortcut(string path) => new(path);
}

internal class WScriptShellShortcut(string path)
{
    public string TargetPath { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public string Description { get; set; } = "";
    public string IconLocation { get; set; } = "";

    public void Save() => File.WriteAllLines(path,
        [$"TargetPath={TargetPath}", $"WorkingDirectory={WorkingDirectory}", $"Description={Description}", $"IconLocation={IconLocation}"]);
}
