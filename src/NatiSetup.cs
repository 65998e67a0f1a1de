/*
 * A per-user installer and uninstaller in one executable: `Install` copies embedded resources into
 * `Dir`, creates Desktop and Start Menu shortcuts, and registers an uninstall entry under HKCU.
 * `Remove` undoes those steps. Command-line flags pick the mode, and `--validation-root=`
 * redirects every path into a sandbox folder and skips the registry. Uninstalling goes through a
 * copy of the executable in the temp folder, so the installed files are not in use while they are
 * deleted. `Main` either runs the chosen action headless, reporting through the exit code, or
 * shows a small dialog with one button.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

internal class NatiSetup
{
    /// <summary>
    /// Install directory; `Main` replaces it when a validation root or uninstall target is given,
    /// so every later path built from it follows.
    /// </summary>
    private static string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "NATI");
    /// <summary>
    /// When set, the Desktop, Start Menu and install paths all live under this folder, and
    /// `Install` and `Remove` leave the registry alone.
    /// </summary>
    private static string TestRoot = null;
    private static bool Silent = false;
    private static string UninstallTarget = null;
    private const string Key = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\NATIClosedBeta";
    /// <summary>
    /// The Desktop and Start Menu locations are computed on each read, so a `TestRoot` assigned
    /// later in `Main` still takes effect.
    /// </summary>
    private static string Desktop { get { return TestRoot == null ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : Path.Combine(TestRoot, "Desktop"); } }
    private static string Menu { get { return TestRoot == null ? Environment.GetFolderPath(Environment.SpecialFolder.Programs) : Path.Combine(TestRoot, "Start Menu"); } }

    [STAThread]
    private static void Main(string[] args)
    {
        // The first pass settles `Silent` and the sandbox before the uninstall target is read; 18
        // is the length of "--validation-root=".
        foreach (string arg in args)
        {
            if (arg == "--silent") Silent = true;
            else if (arg.StartsWith("--validation-root="))
            {
                TestRoot = Path.GetFullPath(arg.Substring(18));
                Dir = Path.Combine(TestRoot, "Programs", "NATI");
            }
        }
        foreach (string arg in args)
        {
            // 19 is the length of "--uninstall-target=". A relative value is resolved against the
            // current directory.
            if (arg.StartsWith("--uninstall-target=")) UninstallTarget = Path.GetFullPath(arg.Substring(19));
        }
        bool uninstall = Array.IndexOf(args, "--uninstall") >= 0 || UninstallTarget != null;
        // A plain `--uninstall` does not delete anything itself. It copies the running executable
        // to a uniquely named temp file and starts that copy with the directory of the running
        // executable as the target, then exits.
        if (uninstall && UninstallTarget == null)
        {
            string original = Assembly.GetExecutingAssembly().Location;
            string broker = Path.Combine(Path.GetTempPath(), "NATI-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(original, broker);
            Process.Start(new ProcessStartInfo(broker, "--uninstall-target=\"" + Path.GetDirectoryName(original) + "\"" + (Silent ? " --silent" : "")) { UseShellExecute = true });
            return;
        }
        // In the relaunched copy, `Dir` becomes the target folder. The 1.2 second pause gives the
        // launching process time to exit before its files are removed.
        if (UninstallTarget != null)
        {
            Dir = UninstallTarget;
            System.Threading.Thread.Sleep(1200);
        }
        // A sandboxed install writes its root into validation-root.txt, so uninstalling restores
        // `TestRoot` and looks for shortcuts in the same sandbox.
        if (uninstall && File.Exists(Path.Combine(Dir, "validation-root.txt"))) TestRoot = File.ReadAllText(Path.Combine(Dir, "validation-root.txt"));
        if (Silent)
        {
            // Any exception becomes exit code 1 without a message. Success sets 0.
            try { if (uninstall) Remove(); else Install(); Environment.ExitCode = 0; }
            catch { Environment.ExitCode = 1; }
            return;
        }
        Application.EnableVisualStyles();
        Form f = new Form { Text = uninstall ? "Desinstalar NATI" : "NATI Closed Beta — BRABENIX", ClientSize = new Size(520,240), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, StartPosition=FormStartPosition.CenterScreen };
        try
        {
            // A missing or unreadable icon resource leaves the default window icon.
            f.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("NATI_LOGO.ico"));
        }
        catch { }
        Label t = new Label { Text = uninstall ? "Desinstalar NATI" : "Instalar NATI Closed Beta", Left=28,Top=25,Width=455,Height=34,Font=new Font("Segoe UI",19,FontStyle.Bold)};
        Label info = new Label { Text = uninstall ? "Somente a aplicação e seus atalhos serão removidos.\nSeus dados e credenciais serão preservados." : "A NATI será instalada para este usuário do Windows.\nAtalhos serão criados no Desktop e no Menu Iniciar.\nCada tester autoriza suas próprias contas no First Run.",Left=30,Top=78,Width=450,Height=75,Font=new Font("Segoe UI",10)};
        Button b = new Button { Text = uninstall ? "Desinstalar" : "Instalar", Left=337,Top=176,Width=145,Height=36};
        bool completed = false;
        // The same button first runs the action, then turns into "Concluir" and closes the form on
        // the next click. On failure it is re-enabled with an error message so the user can retry.
        b.Click += delegate { 
            if (completed)
            {
                f.Close();
                return;
            }
            b.Enabled = false; 
            try { 
                if (uninstall) Remove(); else Install(); 
                info.Text = uninstall ? "NATI desinstalada. Seus dados foram preservados." : "Instalação concluída. Abra a NATI pelo ícone do Desktop."; 
                b.Text = "Concluir"; b.Enabled = true; completed = true;
            } catch { 
                info.Text = "Não foi possível concluir. Verifique se a NATI está fechada e tente novamente."; b.Enabled = true; 
            } 
        };
        f.Controls.Add(t); f.Controls.Add(info); f.Controls.Add(b); Application.Run(f);
    }

    /// <summary>
    /// Copies one embedded resource to disk. `File.Create` overwrites an existing file. A missing
    /// resource throws `IOException`, which aborts `Install` part-way.
    /// </summary>
    private static void Resource(string name, string path)
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (s == null) throw new IOException("Package missing");
            using (FileStream o = File.Create(path)) s.CopyTo(o);
        }
    }

    /// <summary>
    /// Creates the WScript.Shell COM object late-bound, trying `Type.GetType` first and then the
    /// ProgID, and returns it as `dynamic`.
    /// </summary>
    private static dynamic Shell() { return Activator.CreateInstance(Type.GetType("WScript.Shell") ?? Type.GetTypeFromProgID("WScript.Shell")); }
    /// <summary>
    /// The parent folder is created first because the Start Menu subfolder may not exist. The icon
    /// is taken from index 0 of the installed .ico.
    /// </summary>
    private static void Shortcut(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        dynamic sc = Shell().CreateShortcut(path);
        sc.TargetPath = Path.Combine(Dir, "NATI.exe");
        sc.WorkingDirectory = Dir;
        sc.IconLocation = Path.Combine(Dir, "NATI_LOGO.ico") + ",0";
        sc.Description = "NATI Closed Beta — BRABENIX";
        sc.Save();
    }

    /// <summary>
    /// Steps run in order and stop at the first exception, so an interrupted install can leave some
    /// files without shortcuts or a registry entry.
    /// </summary>
    private static void Install()
    {
        Directory.CreateDirectory(Dir);
        Resource("NATI.exe", Path.Combine(Dir, "NATI.exe"));
        Resource("NATI_LOGO.ico", Path.Combine(Dir, "NATI_LOGO.ico"));
        Resource("NATI_UNINSTALL.exe", Path.Combine(Dir, "Uninstall.exe"));
        Resource("NATI_VOICE.exe", Path.Combine(Dir, "NATI_VOICE.exe"));
        Resource("NATI_OFFICIAL_VOICE.json", Path.Combine(Dir, "NATI_OFFICIAL_VOICE.json"));
        Resource("kokoro-v1.0.int8.onnx", Path.Combine(Dir, "kokoro-v1.0.int8.onnx"));
        Resource("voices-v1.0.bin", Path.Combine(Dir, "voices-v1.0.bin"));
        if (TestRoot != null) File.WriteAllText(Path.Combine(Dir, "validation-root.txt"), TestRoot);
        Shortcut(Path.Combine(Desktop, "NATI.lnk"));
        Shortcut(Path.Combine(Menu, "NATI", "NATI.lnk"));
        // The Add/Remove Programs entry's `UninstallString` runs the installed Uninstall.exe with
        // `--uninstall`, which goes through the temp-copy path in `Main`.
        if (TestRoot == null)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key))
            {
                k.SetValue("DisplayName", "NATI Closed Beta");
                k.SetValue("DisplayVersion", "1.0.3");
                k.SetValue("Publisher", "BRABENIX");
                k.SetValue("InstallLocation", Dir);
                k.SetValue("DisplayIcon", Path.Combine(Dir, "NATI_LOGO.ico"));
                k.SetValue("UninstallString", "\"" + Path.Combine(Dir, "Uninstall.exe") + "\" --uninstall");
                k.SetValue("NoModify", 1);
                k.SetValue("NoRepair", 1);
            }
        }
    }

    /// <summary>
    /// Deletes a shortcut only when its target, compared case-insensitively, is this install's
    /// NATI.exe. A same-named shortcut pointing elsewhere stays.
    /// </summary>
    private static void DeleteOwnShortcut(string path)
    {
        if (!File.Exists(path)) return;
        dynamic sc = Shell().CreateShortcut(path);
        if (string.Equals(Path.GetFullPath((string)sc.TargetPath), Path.Combine(Dir, "NATI.exe"), StringComparison.OrdinalIgnoreCase)) File.Delete(path);
    }

    private static void Remove()
    {
        // Refuses to run when NATI.exe is absent. In the dialog this shows the failure message.
        if (!File.Exists(Path.Combine(Dir, "NATI.exe"))) throw new IOException("NATI installation not found");
        DeleteOwnShortcut(Path.Combine(Desktop, "NATI.lnk"));
        DeleteOwnShortcut(Path.Combine(Menu, "NATI", "NATI.lnk"));
        string folder = Path.Combine(Menu, "NATI");
        // The Start Menu subfolder is removed only if nothing else is left in it.
        if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0) Directory.Delete(folder);
        // Only files the installer writes are deleted. Anything else in `Dir` is kept.
        foreach (string name in new[] { "NATI.exe", "NATI_LOGO.ico", "validation-root.txt", "Uninstall.exe", "NATI_VOICE.exe", "NATI_OFFICIAL_VOICE.json", "kokoro-v1.0.int8.onnx", "voices-v1.0.bin" })
        {
            string p = Path.Combine(Dir, name);
            if (File.Exists(p)) File.Delete(p);
        }
        if (TestRoot == null)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key))
            {
                // The key is deleted only when its `InstallLocation` matches this `Dir`, so
                // removing a second copy does not unregister the first. The key is closed before
                // `DeleteSubKeyTree` runs.
                if (k != null && string.Equals((string)k.GetValue("InstallLocation"), Dir, StringComparison.OrdinalIgnoreCase)) { k.Close(); Registry.CurrentUser.DeleteSubKeyTree(Key, false); }
            }
        }
        // `Dir` itself is removed only when it is empty, so any leftover files keep the folder.
        if (Directory.GetFileSystemEntries(Dir).Length == 0) Directory.Delete(Dir);
    }
}
