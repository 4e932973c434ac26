using System.Linq;
using System.Windows.Forms;
using Xunit;

public class BrowserTests : AppTest
{
    [Fact]
    public void Navigation_AppProceeds_WebAndOtherSchemesCancelled()
    {
        App.OpenApp();
        App.Page("navigate " + App.AppUrl("index.html"));
        App.Wait("navigate " + App.AppUrl("index.html"));
        App.Page("navigate https://example.com/");
        App.Wait("cancelled https://example.com/");
        App.Page("navigate ftp://example.com/x");
        App.Wait("cancelled ftp://example.com/x");
    }

    [Fact]
    public void NewWindows_AppInPopup_OthersNot_CloseOnlyPopups()
    {
        var main = App.OpenApp();
        App.Page("open mailto:help@example.com");
        // Handled with no NewWindow means the program took the request without opening anything,
        // which the empty PopupForm list below confirms for all three addresses.
        Assert.EndsWith("handled", App.Wait("window mailto:"));
        App.Page("open https://example.com/");
        Assert.EndsWith("handled", App.Wait("window https:"));
        App.Page("open ftp://example.com/");
        Assert.EndsWith("handled", App.Wait("window ftp:"));
        Assert.Empty(App.Do(() => Application.OpenForms.OfType<PopupForm>().ToList()));
        // The two numbers become the requested width 200 and height 100 in WindowFeatures; a URL
        // from the app is the only kind that gets a popup.
        App.Page("open " + App.AppUrl("index.html") + " 200 100");
        Assert.EndsWith("opened", App.Wait("window file:"));
        App.Wait("resource 200");
        var pop = App.Do(() => Application.OpenForms.OfType<PopupForm>().Single());
        // A requested 200 by 100 gives a 360 by 200 client area, so the test pins the program's
        // sizing rule rather than the raw figures.
        Assert.Equal(new System.Drawing.Size(360, 200), App.Do(() => pop.ClientSize));
        App.Page("close");
        App.Until(() => pop.IsDisposed);
        App.Page("close");
        // With the popup gone, close now comes from the main page; the permission reply that
        // follows is printed only after that close was read, so main still being open shows a
        // close from the main page is ignored.
        App.Page("permission Camera");
        App.Wait("permission Camera Deny");
        Assert.False(App.Do(() => main.IsDisposed));
    }

    [Fact]
    public void TitleFollowsPage_PermissionsAllowedOrDenied()
    {
        var main = App.OpenApp();
        App.Page("title My song");
        App.Page("title file:///x/index.html");
        App.Page("permission Microphone");
        // The microphone is allowed and kept in the profile, the camera denied and not kept; the
        // title check also shows a title that looks like a file address leaves the caption at the
        // earlier title.
        Assert.Equal("permission Microphone Allow saved", App.Wait("permission Microphone"));
        Assert.Equal("My song", App.Do(() => main.Text));
        App.Page("permission Camera");
        Assert.Equal("permission Camera Deny", App.Wait("permission Camera"));
    }
}
