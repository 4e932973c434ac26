using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;

// How an installed copy of Volanian appears in Settings > Apps, and how it is removed again.
// Windows reads the entry straight out of the per-user "Uninstall" key in HKCU.

internal static class AppInstall
{
    public const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Volanian";

    // True only when this exact copy is the one the registry records -- the bit that keeps a
    // portable copy somewhere else from ever touching the installed one.
    private static bool IsInstalledCopy()
    {
        string loc;
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key))
            loc = k == null ? null : k.GetValue("InstallLocation") as string;
        // Trailing backslash trimmed and case ignored, so "C:\X\" and "c:\x" both match. A missing
        // key or value gives false.
        return loc != null && string.Equals(loc.TrimEnd('\\'), Program.AppDir, StringComparison.OrdinalIgnoreCase);
    }

    // Settings > Apps shows DisplayVersion as a column and a detail line; only the installed
    // copy writes it.
    public static void UpdateListedVersion(string version)
    {
        try
        {
            if (!IsInstalledCopy()) return;     // a portable copy doesn't own the Uninstall key
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key, true))
                if (k != null) k.SetValue("DisplayVersion", version);
        }
        catch {}    // no registry access -- a best-effort record, not a step that matters
    }

    public static void Uninstall()
    {
        // A copy that is open can't be removed, so ask the mutex the running copy holds.
        Mutex inUse;
        if (Mutex.TryOpenExisting("Volanian.SingleInstance", out inUse))
        {
            // Only the mutex's existence matters, so the handle is released at once.
            inUse.Dispose();
            MessageBox.Show("Volanian is open. Close it first, then uninstall again.", "Uninstall Volanian", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // rmdir uses this path rather than AppDir; the check below guarantees both are the same
        // folder.
        string ourDir = Path.Combine(lad, "Programs", "Volanian");
        // Only the recorded copy, sitting in the default install folder with its .exe present and
        // without the source tree beside it, counts as the installed one.
        if (!IsInstalledCopy()
            || !string.Equals(Path.GetFullPath(Program.AppDir).TrimEnd('\\'), ourDir, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(Path.Combine(Program.AppDir, "Volanian.exe"))
            || File.Exists(Path.Combine(Program.AppDir, "tools", "app", "Volanian.cs")))
        {
            MessageBox.Show("This copy of Volanian isn't the installed one, so there's nothing to uninstall here.\n\nTo remove a portable copy, just delete its folder.", "Uninstall Volanian", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        string ourData = Path.Combine(lad, "Volanian");

        if (MessageBox.Show("Remove Volanian from this PC?\n\nYour projects and sounds are kept, so they're there if you install it again.", "Uninstall Volanian", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // No is the default button, so pressing Enter keeps the data.
        bool wipeData = MessageBox.Show("Also delete your projects, sounds and settings?\n\nThis can't be undone. Choose No to keep them.", "Uninstall Volanian", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

        // Shortcuts first: the Start Menu one and the Desktop one.
        string[] shortcutDirs = new string[2];
        shortcutDirs[0] = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        shortcutDirs[1] = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        foreach (string dir in shortcutDirs)
        {
            string shortcut = Path.Combine(dir, "Volanian.lnk");
            // A missing or locked shortcut doesn't stop the rest of the uninstall.
            try { if (File.Exists(shortcut)) File.Delete(shortcut); } catch {}
        }

        // Then the Settings > Apps entry.
        try { Registry.CurrentUser.DeleteSubKeyTree(Key, false); } catch {}

        // The folder can't go while this process still runs from it, so a hidden shell removes it
        // after a short wait, trying again a couple of times in case files are still held.
        string rmdir = "rmdir /s /q \"" + ourDir + "\"";
        // Each "ping -n N" pauses about N-1 seconds, so rmdir runs after about 2s, again about 3s
        // later, then about 7s after that. "&" runs every step even when an earlier rmdir fails.
        string cmd = "ping 127.0.0.1 -n 3 > nul & " + rmdir + " & ping 127.0.0.1 -n 4 > nul & " + rmdir + " & ping 127.0.0.1 -n 8 > nul & " + rmdir;
        // Data goes last, after every program-folder attempt; it is only reached when the user
        // chose Yes.
        if (wipeData) cmd = cmd + " & rmdir /s /q \"" + ourData + "\"";
        try
        {
            // The shell starts in the temp folder because a shell whose current directory is the
            // program folder would itself keep rmdir from removing it.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c " + cmd) { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
        }
        catch {}
    }
}
