/*
 * Runs the built NatiSetup executable under mono and checks on disk what a silent install creates
 * and what a silent uninstall removes. Each install gets its own temp root through
 * --validation-root, and the tests look for Programs/NATI, Desktop and Start Menu/NATI inside it.
 * Uninstall can only follow Install, because it launches the Uninstall.exe that the install copied
 * into the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class SetupTests
{
    /// <summary>
    /// Climbs four levels from the test output folder, then goes down into the setup project's
    /// build output.
    /// </summary>
    private static readonly string Setup = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/NatiSetup.exe"));
    private static readonly string[] Installed = { "NATI.exe", "NATI_LOGO.ico", "Uninstall.exe", "NATI_VOICE.exe", "NATI_OFFICIAL_VOICE.json", "kokoro-v1.0.int8.onnx", "voices-v1.0.bin", "validation-root.txt" };

    private static int Mono(params string[] args)
    {
        var start = new ProcessStartInfo("mono");
        // Adding each argument on its own needs no quoting, so paths with spaces such as "Start
        // Menu" pass intact.
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using (Process p = Process.Start(start))
        {
            Assert.True(p.WaitForExit(60000), "timed out");
            return p.ExitCode;
        }
    }

    private static string Install()
    {
        string root = Directory.CreateTempSubdirectory("nati-").FullName;
        // A nonzero exit code fails the test here, before any file checks run.
        Assert.Equal(0, Mono(Setup, "--silent", "--validation-root=" + root));
        return root;
    }

    // Uninstalls as Windows starts it; the temp copy it relaunches does the work, so this waits
    // for the last file that copy deletes.
    private static void Uninstall(string root)
    {
        string dir = Path.Combine(root, "Programs", "NATI");
        Assert.Equal(0, Mono(Path.Combine(dir, "Uninstall.exe"), "--uninstall", "--silent"));
        // Polls for at most 300 × 100 ms = 30 s and does not assert, so a slow uninstall shows up
        // later as failed file checks.
        for (int i = 0; i < 300 && File.Exists(Path.Combine(dir, "voices-v1.0.bin")); i++) Thread.Sleep(100);
    }

    [Fact]
    public void SilentInstallWritesFilesAndShortcuts()
    {
        string root = Install();
        foreach (string name in Installed) Assert.True(File.Exists(Path.Combine(root, "Programs", "NATI", name)), name);
        Assert.True(File.Exists(Path.Combine(root, "Desktop", "NATI.lnk")));
        Assert.True(File.Exists(Path.Combine(root, "Start Menu", "NATI", "NATI.lnk")));
    }

    [Fact]
    public void SilentUninstallRemovesOnlyWhatInstallWrote()
    {
        string root = Install();
        string dir = Path.Combine(root, "Programs", "NATI");
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "user data");
        Uninstall(root);
        foreach (string name in Installed) Assert.False(File.Exists(Path.Combine(dir, name)), name);
        Assert.False(File.Exists(Path.Combine(root, "Desktop", "NATI.lnk")));
        Assert.False(Directory.Exists(Path.Combine(root, "Start Menu", "NATI")));
        Assert.True(File.Exists(Path.Combine(dir, "notes.txt")));
    }

    [Fact]
    public void UninstallKeepsWhatIsNotItsOwn()
    {
        string empty = Directory.CreateTempSubdirectory("nati-").FullName;
        File.WriteAllText(Path.Combine(empty, "keep.txt"), "");
        // With nothing installed in the target, setup exits with 1 and leaves the folder's file in
        // place.
        Assert.Equal(1, Mono(Setup, "--silent", "--uninstall-target=" + empty));
        Assert.True(File.Exists(Path.Combine(empty, "keep.txt")));

        string root = Install(), other = Install();
        string desktop = Path.Combine(root, "Desktop", "NATI.lnk"), menu = Path.Combine(root, "Start Menu", "NATI");
        // This replaces this install's desktop shortcut with the one written by the second
        // install, so the uninstall must leave it alone.
        File.Copy(Path.Combine(other, "Desktop", "NATI.lnk"), desktop, true);
        File.WriteAllText(Path.Combine(menu, "mine.txt"), "");
        Uninstall(root);
        Assert.False(File.Exists(Path.Combine(root, "Programs", "NATI", "NATI.exe")));
        Assert.Equal(File.ReadAllText(Path.Combine(other, "Desktop", "NATI.lnk")), File.ReadAllText(desktop));
        Assert.False(File.Exists(Path.Combine(menu, "NATI.lnk")));
        Assert.True(File.Exists(Path.Combine(menu, "mine.txt")));
    }
}
