/*
 * Copies IndexedDB folders from Edge's default profile into the app's WebView2 profile folder,
 * guarded by a marker file in the data folder. FromEdge decides whether to copy and writes the
 * marker, while CopyDir walks each folder recursively and counts the files copied. Program calls
 * this before the main form creates the WebView2 environment.
 */
using System;
using System.IO;

// On first run: copy the web app's IndexedDB data out of Microsoft Edge's
// default profile into the WebView2 profile. Runs once.
static class Migrate
{
    public static void FromEdge()
    {
        try
        {
            var done = Path.Combine(Program.DataDir, "migrated.txt");
            // The marker is written even when nothing was copied, so the attempt is made once. An
            // exception before the write leaves no marker, so the next start tries again.
            if (File.Exists(done)) return;

            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var from = Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "IndexedDB");
            var to = Path.Combine(Program.DataDir, "WebView2", "EBWebView", "Default", "IndexedDB");
            int copied = 0;
            // Copying is skipped when the target already holds a leveldb store, so data already in
            // the WebView2 profile is not overwritten.
            if (Directory.Exists(from) && !Directory.Exists(Path.Combine(to, "file__0.indexeddb.leveldb")))
            {
                foreach (var db in Directory.GetDirectories(from, "file__0.indexeddb.*"))
                    copied += CopyDir(db, Path.Combine(to, Path.GetFileName(db)));
            }
            File.WriteAllText(done, DateTime.Now.ToString("s") + " copied " + copied + " files from " + from);
        }
        catch { }
    }

    /// <summary>
    /// Returns the number of files copied from this folder and all of its subfolders.
    /// </summary>
    static int CopyDir(string from, string to)
    {
        int n = 0;
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from))
        {
            if (Path.GetFileName(f) == "LOCK") continue; // lock files are skipped
            // Sharing read, write and delete lets a file be read while another process holds it
            // open. A file that fails to copy is skipped and not counted.
            try { using (var i = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                      using (var o = File.Create(Path.Combine(to, Path.GetFileName(f)))) i.CopyTo(o);
                  n++; } catch { }
        }
        foreach (var d in Directory.GetDirectories(from))
            n += CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        return n;
    }
}
