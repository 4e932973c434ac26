/*
 * Tests the updater through page messages and direct calls. The shared state is the shipped
 * version.json, files in the data folder's "updates" directory (result.txt, trial.txt, old.txt)
 * and the app's registry install key. Each test seeds that state, opens the app, sends an "update"
 * command and then waits on the reply text or on file changes.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class UpdaterTests : AppTest
{
    /// <summary>
    /// Creates the updates directory on every call, so tests can write its files before the app has
    /// started.
    /// </summary>
    static string Updates(string name) { return Path.Combine(Directory.CreateDirectory(Path.Combine(Program.DataDir, "updates")).FullName, name); }

    static object ListedVersion()
    {
        using (var k = Registry.CurrentUser.OpenSubKey(AppInstall.Key)) return k.GetValue("DisplayVersion");
    }

    [Fact]
    public void Hello_ReportsVersion_UpdatedFromAndResultOnce_ListedVersionOnlyWhenInstalled()
    {
        // Shipped version 1.2.0 with a last-seen 1.1.0 and a pending result, so the first hello
        // must report both updatedFrom and result.
        File.WriteAllText(Path.Combine(App.Dir, "version.json"), "{\"version\":\"1.2.0\",\"notes\":\"Faster.\"}");
        File.WriteAllText(Path.Combine(Program.DataDir, "version-seen.txt"), "1.1.0");
        File.WriteAllText(Updates("result.txt"), "ok 1.2.0");
        try
        {
            using (var k = Registry.CurrentUser.CreateSubKey(AppInstall.Key)) k.SetValue("InstallLocation", "/elsewhere");
            App.OpenApp();
            App.Page(new { type = "update", cmd = "hello" });
            Assert.EndsWith("{\"type\":\"update\",\"state\":\"hello\",\"current\":\"1.2.0\",\"notes\":\"Faster.\",\"updatedFrom\":\"1.1.0\",\"result\":\"ok 1.2.0\"}", App.Wait("\"state\":\"hello\""));
            // The hello consumes result.txt, so the result is reported only once.
            Assert.False(File.Exists(Updates("result.txt")));
            Assert.Null(App.Do(() => ListedVersion()));          // read once the hello has run

            // Once InstallLocation matches the app directory, the hello writes DisplayVersion. The
            // seen version is now current and the result is gone, so both fields come back null.
            using (var k = Registry.CurrentUser.CreateSubKey(AppInstall.Key)) k.SetValue("InstallLocation", Program.AppDir);
            App.Page(new { type = "update", cmd = "hello" });
            Assert.Contains("\"updatedFrom\":null,\"result\":null", App.Wait("\"state\":\"hello\""));
            Assert.Equal("1.2.0", App.Do(() => ListedVersion()));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(AppInstall.Key, false); }
    }

    [Fact]
    public void Check_Unreachable_Current_Unsigned()
    {
        File.WriteAllText(Path.Combine(App.Dir, "version.json"), "{\"version\":\"1.2.0\"}");
        App.OpenApp();
        App.Page(new { type = "update", cmd = "check" });
        // No server is running yet, so the check must report the update site as unreachable.
        Assert.Contains("Couldn’t reach updates.example", App.Wait("\"type\":\"update\""));

        string site = Directory.CreateDirectory(Path.Combine(Program.DataDir, "site", "download")).FullName;
        File.WriteAllText(Path.Combine(site, "version.json"), "{\"version\":\"1.2.0\"}");
        // Serves the parent of "download" so the version file is found under the download path.
        var server = App.Serve(Path.GetDirectoryName(site), App.SitePort);
        try
        {
            App.Page(new { type = "update", cmd = "check" });
            Assert.Contains("\"state\":\"current\",\"version\":\"1.2.0\"", App.Wait("\"type\":\"update\""));
            // A newer version whose signature is bogus must be rejected as unsigned rather than
            // offered.
            File.WriteAllText(Path.Combine(site, "version.json"),
                "{\"version\":\"1.3.0\",\"sha256\":\"" + new string('a', 64) + "\",\"size\":10,\"sig\":\"AAAA\",\"url\":\"http://127.0.0.1/x.zip\"}");
            App.Page(new { type = "update", cmd = "check" });
            Assert.Contains("isn’t signed by Britetix", App.Wait("\"type\":\"update\""));
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void CheckTrial_CountsStartsThenRollsBack()
    {
        Assert.False(Updater.CheckTrial());                       // no trial
        // The trial file holds the trial version on its first line and the start count on its
        // second.
        File.WriteAllLines(Updates("trial.txt"), new[] { "1.3.0", "0" });
        Assert.False(Updater.CheckTrial());                       // no licence key
        Assert.Equal("0", File.ReadAllLines(Updates("trial.txt"))[1]);

        // With a licence pack saved for the trial version, each call raises the count: two calls
        // take it from 0 to 2.
        License.SavePack(App.LicenceKey, "1.3.0", App.HexKey);
        string js = Path.Combine(App.Dir, "x.js");
        File.WriteAllText(js, "new");
        File.WriteAllText(js + ".old", "old");
        File.WriteAllLines(Updates("old.txt"), new[] { js + ".old" });
        Assert.False(Updater.CheckTrial());
        Assert.False(Updater.CheckTrial());
        Assert.Equal("2", File.ReadAllLines(Updates("trial.txt"))[1]);

        // The third start triggers a rollback that shows a modal message box, so it runs on a
        // task. The box is then found and closed from the UI thread.
        var third = Task.Run(() => App.Do(() => Updater.CheckTrial()));
        App.Until(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "MessageBoxForm"));
        App.Do(() => Application.OpenForms.Cast<Form>().First(f => f.GetType().Name == "MessageBoxForm").Close());
        Assert.False(third.Result);                               // only a page file went back
        Assert.Equal("old", File.ReadAllText(js));
        // Rollback restores the .old copy and keeps the rejected new content as .bad. old.txt then
        // lists the .bad file for later cleanup.
        Assert.Equal("new", File.ReadAllText(js + ".bad"));
        Assert.Equal(new[] { js + ".bad" }, File.ReadAllLines(Updates("old.txt")));
        Assert.False(File.Exists(Updates("trial.txt")));
    }

    [Fact]
    public void Started_RemovesTrialAndOldFiles()
    {
        // A .bad file listed in old.txt, together with trial.txt, must be deleted once the page
        // reports "started".
        string js = Path.Combine(App.Dir, "x.js.bad");
        File.WriteAllText(js, "new");
        File.WriteAllLines(Updates("old.txt"), new[] { js });
        File.WriteAllLines(Updates("trial.txt"), new[] { "1.0.0", "1" });
        App.OpenApp();
        App.Page(new { type = "update", cmd = "started" });
        App.Until(() => !File.Exists(Updates("trial.txt")) && !File.Exists(js) && !File.Exists(Updates("old.txt")));
    }
}
