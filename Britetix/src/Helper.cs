/*
 * Runs a Python script from the app's tools folder in the background, using the newest per-user
 * pythonw.exe of version 3.9 or later. If the script or a suitable interpreter is missing, or
 * anything throws, it does nothing.
 */
using System;
using System.Diagnostics;
using System.IO;

// Starts the local helper script.
static class Helper
{
    public static void Start()
    {
        try
        {
            var server = Path.Combine(Program.AppDir, "tools", "britetix-helper.py");
            if (!File.Exists(server)) return;
            string pyw = null; int best = 0;
            // pythonw.exe (no console), newest version that is at least 3.9
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Python");
            if (Directory.Exists(root))
                foreach (var d in Directory.GetDirectories(root))
                {
                    var n = Path.GetFileName(d).Replace("Python", "").Replace("-32", "");
                    int ver; if (n.Length < 2 || !int.TryParse(n, out ver) || !File.Exists(Path.Combine(d, "pythonw.exe"))) continue;
                    // Folder "Python311" becomes "311", giving 3*100+11 = 311, and "Python39-32"
                    // gives 309, so minor versions compare as numbers. When two folders tie, the
                    // first one found is kept.
                    int v = int.Parse(n.Substring(0, 1)) * 100 + int.Parse(n.Substring(1));
                    if (v < 309) continue;
                    if (v > best) { best = v; pyw = Path.Combine(d, "pythonw.exe"); }
                }
            if (pyw == null) return;
            // The script path is quoted so a path with spaces stays one argument, and the process
            // is not waited on.
            Process.Start(new ProcessStartInfo(pyw, "\"" + server + "\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Program.AppDir });
        }
        catch { }
    }
}
