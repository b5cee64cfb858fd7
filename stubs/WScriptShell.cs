/*
 * STAND-IN for the shell's COM object WScript.Shell, which Mono cannot create
 * (Type.GetTypeFromProgID throws there). NewsPlayoutSetup.csproj compiles it outside Windows only,
 * and SetupForm.Shortcut falls back to it by name. CreateShortcut returns a shortcut whose Save
 * writes a freedesktop desktop entry to the path given, starting TargetPath with Mono.
 */
using System.IO;

namespace NewsPlayoutSetup
{
    public class WScriptShell
    {
        public WshShortcut CreateShortcut(string path) { return new WshShortcut { FullName = path }; }
    }

    public class WshShortcut
    {
        public string FullName { get; set; }
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save()
        {
            // Windows always has the Start menu and desktop folders; here they may be missing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FullName)));
            File.WriteAllText(FullName, "[Desktop Entry]\nType=Application\nName=" + Path.GetFileNameWithoutExtension(FullName)
                + "\nComment=" + Description + "\nExec=mono \"" + TargetPath + "\"\nPath=" + WorkingDirectory
                + "\nIcon=" + IconLocation + "\n");
        }
    }
}
