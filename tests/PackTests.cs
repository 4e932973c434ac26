using System.Collections.Generic;
using System.IO;
using Xunit;

public class PackTests : AppTest
{
    [Fact]
    public void Open_RefusesWrongKeyAndChangedByte()
    {
        App.MakePack("1.0.0", App.HexKey, new Dictionary<string, string> { { "index.html", "x" } });
        Assert.Equal("1.0.0", Pack.Version());
        Assert.True(Pack.Verify(Pack.File, App.HexKey));
        // A key of 64 ones is well formed but wrong, so both Open and Verify refuse it.
        Assert.False(Pack.Open(new string('1', 64)));
        Assert.False(Pack.Verify(Pack.File, new string('1', 64)));
        byte[] b = File.ReadAllBytes(Pack.File);
        // Flipping one bit of the middle byte is enough for Verify and Open to refuse the pack.
        b[b.Length / 2] ^= 1;
        File.WriteAllBytes(Pack.File, b);
        Assert.False(Pack.Verify(Pack.File, App.HexKey));
        Assert.False(Pack.Open(App.HexKey));
    }

    [Fact]
    public void Serve_TypesRootAndMissing()
    {
        App.OpenApp();
        App.Page("navigate " + App.AppUrl("js/app.js"));
        // The last figure is the content length: app.js is 5 bytes served as JavaScript.
        Assert.EndsWith("text/javascript; charset=utf-8 5", App.Wait("resource "));
        App.Page("navigate " + new System.Uri(App.Dir + "/").AbsoluteUri);
        // The folder's own address with a trailing slash is answered as a 23-byte HTML document.
        Assert.EndsWith("200 text/html; charset=utf-8 23", App.Wait("resource "));
        App.Page("navigate " + App.AppUrl("css/none.css"));
        Assert.StartsWith("resource 404", App.Wait("resource "));
        // Files outside the app folder, including a path that climbs out with .., are not app
        // URLs.
        Assert.False(Pack.IsAppUrl("file:///etc/passwd"));
        Assert.False(Pack.IsAppUrl(new System.Uri(App.Dir + "/../x.html").AbsoluteUri));
    }

    [Fact]
    public void HelperToken_ServedFromDiskOnlyWhenWellFormed()
    {
        App.OpenApp();
        string token = Path.Combine(Directory.CreateDirectory(Path.Combine(App.Dir, "tools")).FullName, "helper-token.js");
        // A file holding just the one token assignment is served; after a second statement is
        // appended the same address gets 404.
        File.WriteAllText(token, "window.VOLANIAN_HELPER_TOKEN = \"abcdefghijklmnop1234\";\n");
        App.Page("navigate " + App.AppUrl("tools/helper-token.js"));
        Assert.StartsWith("resource 200 text/javascript", App.Wait("resource "));
        File.AppendAllText(token, "alert(1);\n");
        App.Page("navigate " + App.AppUrl("tools/helper-token.js"));
        Assert.StartsWith("resource 404", App.Wait("resource "));
    }
}
