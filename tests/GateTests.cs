/*
 * Checks which screen the program shows at start, from the installed pack, the stored pack keys
 * and what a licence server answers: broken, update, revoked, activate or the app itself, and how
 * licence commands from the page are answered. The second class tests the licence store on disk:
 * how many pack keys it keeps, how it treats another licence key or another machine, and what it
 * stores from a fetch. App.Refuse and App.Serve give a server to talk to, and tests with neither
 * have none answering.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class GateTests : AppTest
{
    [Fact]
    public void Gate_PackThatDoesNotOpenWithStoredKey_ShowsBroken()
    {
        // The pack is built with HexKey but the stored key is 64 f characters, so it can't be
        // opened and the broken screen names a key mismatch.
        App.MakePack("1.0.0", App.HexKey, new Dictionary<string, string> { { "index.html", "x" } });
        License.SavePack(App.LicenceKey, "1.0.0", new string('f', 64));
        App.Show();
        string doc = App.Wait("document ");
        Assert.Contains("\"mode\":\"broken\"", doc);
        Assert.Contains("don’t match this version", doc);
    }

    [Fact]
    public void Gate_NoPackKeyOffline_ShowsUpdateWithConnectionText()
    {
        // The pack is 1.1.0 but the only stored key is for 1.0.0, and with no server answering the
        // missing key can't be fetched, so the update screen asks to check the connection.
        App.PackHeader("1.1.0");
        License.SavePack(App.LicenceKey, "1.0.0", App.HexKey);
        App.Show();
        string doc = App.Wait("document ");
        Assert.Contains("\"mode\":\"update\"", doc);
        Assert.Contains("Check your internet connection", doc);
    }

    [Fact]
    public void Gate_RevokedKey_ShowsRevokedAndClearsKey()
    {
        App.PackHeader("1.1.0");
        License.SavePack(App.LicenceKey, "1.0.0", App.HexKey);
        // The server answers revoked, and the stored licence key is cleared as well as the revoked
        // screen shown, which the check after the server is disposed confirms.
        using (var server = App.Refuse("{\"revoked\": true, \"error\": \"That key was refunded.\"}"))
        {
            App.Show();
            string doc = App.Wait("document ");
            Assert.Contains("\"mode\":\"revoked\"", doc);
            Assert.Contains("That key was refunded.", doc);
        }
        Assert.Null(License.Key());
    }

    [Fact]
    public void Gate_StoredPackKey_OpensAppFromPackAndAnswersItsPages()
    {
        App.OpenApp("1.4.0");
        App.Page(new { type = "license", cmd = "status" });
        string status = App.Wait("\"state\":\"status\"");
        Assert.Contains("-ABCDE\"", status);
        Assert.Contains("\"version\":\"1.4.0\"", status);
        // a document that is neither the app nor a showing screen is not answered
        App.Page("navigate about:blank");
        App.Wait("navigate about:blank");
        App.Page(new { type = "license", cmd = "status" });
        // After the page moved to about:blank, messages carry that source, so the program doesn't
        // answer and App.Next gives null after 1.5 seconds.
        Assert.Null(App.Next("\"state\":\"status\"", 1500));
    }

    [Fact]
    public void Commands_OnActivateScreen()
    {
        App.PackHeader("1.2.3");
        App.Show();
        App.Wait("\"mode\":\"activate\"");
        // A key of only a space counts as no key, so nothing is tried and no reply is sent.
        App.Page(new { type = "license", cmd = "activate", key = " " });
        App.Page(new { type = "license", cmd = "deactivate" });
        App.Page(new { type = "license", cmd = "status" });
        // the first reply is the status: the empty activate and the deactivate without a key said nothing
        string reply = App.Wait("message ");
        Assert.Contains("\"state\":\"status\",\"key\":null,\"version\":\"1.2.3\"", reply);
        // With no server on the licence port the activation fails with a connection error; retry
        // then draws the activate screen again.
        App.Page(new { type = "license", cmd = "activate", key = "BTX-NOT-REACHED" });
        Assert.Contains("Couldn’t reach product-home.example", App.Wait("\"state\":\"error\""));
        App.Page(new { type = "license", cmd = "retry" });
        Assert.Contains("\"mode\":\"activate\"", App.Wait("document "));
    }

    [Fact]
    public void Activate_StandInServer_RefusalReachesScreen()
    {
        App.PackHeader("1.2.3");
        // An empty site folder is enough, since the server answers every POST under /api/ with 403
        // and the refusing message, which must reach the screen without storing any key.
        string site = Directory.CreateDirectory(Path.Combine(Program.DataDir, "site")).FullName;
        var server = App.Serve(site, App.LicensePort);
        try
        {
            App.Show();
            App.Wait("\"mode\":\"activate\"");
            App.Page(new { type = "license", cmd = "activate", key = "BTX-AAAAA-BBBBB" });
            Assert.Contains("refuses every request", App.Wait("\"state\":\"error\""));
        }
        finally { server.Kill(); }
        Assert.Null(License.Key());
    }
}

public class LicenseStoreTests : AppTest
{
    [Fact]
    public void SavePack_KeepsThreeNewest_AndAnotherKeyStartsFresh()
    {
        // Pack keys rank by version number, 2.0 over 1.10 over 1.9 over 1.2, so 1.2 is the one
        // dropped; ranked as text, 1.10 would fall below 1.2 and be dropped instead.
        foreach (var v in new[] { "2.0", "1.2", "1.10", "1.9" }) License.SavePack("K1", v, "key" + v);
        Assert.Null(License.PackKey("1.2"));
        Assert.Equal(new[] { "key2.0", "key1.10", "key1.9" }, new[] { "2.0", "1.10", "1.9" }.Select(License.PackKey));
        // Saving under another licence key starts a new store, so the pack keys of K1 are gone.
        License.SavePack("K2", "3.0", "key3.0");
        Assert.Equal("K2", License.Key());
        Assert.Null(License.PackKey("2.0"));
    }

    [Fact]
    public void Store_SealedForAnotherMachineId_ReadsAsNone()
    {
        // The file is sealed with current-user ProtectedData and an entropy built from
        // License.Machine(), but the machine named inside is another, so Load treats it as no
        // licence.
        byte[] json = Encoding.UTF8.GetBytes("{\"key\":\"K1\",\"machine\":\"another-pc\"}");
        File.WriteAllBytes(Path.Combine(Program.DataDir, "license.dat"), ProtectedData.Protect(json,
            Encoding.UTF8.GetBytes("Britetix license v1 " + License.Machine()), DataProtectionScope.CurrentUser));
        Assert.Null(License.Load());
    }

    [Fact]
    public async Task FetchPack_StoresOnlyHexPack()
    {
        License.SavePack("K1", "1.0", App.HexKey);
        using (App.Refuse("{\"pack\": \"not-a-pack-key\", \"error\": \"No.\"}"))
        {
            // The answer's pack is not hex, so nothing is stored for 1.1 while the server's error
            // still comes back to the caller.
            var r = await License.FetchPack("1.1");
            Assert.Equal("No.", License.Str(r, "error"));
        }
        Assert.Null(License.PackKey("1.1"));
    }
}
