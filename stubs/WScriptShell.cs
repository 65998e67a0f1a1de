// Stand-in for Windows Script Host's WScript.Shell COM object, which Mono cannot create. Only what
// NatiSetup calls: CreateShortcut and the shortcut's members. A shortcut is saved as plain text,
// one value a line; an existing file opens with the values saved in it.
using System.IO;

namespace WScript
{
    public class Shell
    {
        public Shortcut CreateShortcut(string path) { return new Shortcut(path); }
    }

    public class Shortcut
    {
        private readonly string path;
        public string TargetPath, WorkingDirectory, IconLocation, Description;

        public Shortcut(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string[] lines = File.ReadAllLines(path);
            TargetPath = lines[0]; WorkingDirectory = lines[1]; IconLocation = lines[2]; Description = lines[3];
        }

        public void Save() { File.WriteAllLines(path, new[] { TargetPath, WorkingDirectory, IconLocation, Description }); }
    }
}
