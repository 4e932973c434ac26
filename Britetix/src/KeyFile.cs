using System.IO;
using System.Linq;

// A licence key the user already has on this PC: the first non-empty line of license.txt beside
// the program. It only fills the activate screen's key field; the server still decides.
static class KeyFile
{
    public static string Find()
    {
        try
        {
            var f = Path.Combine(Program.AppDir, "license.txt");
            if (!File.Exists(f)) return null;
            return File.ReadAllLines(f).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
        }
        catch { return null; }
    }
}
