using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

// Plugins join the view beside the updater and the splitter. This code doesn't say what a plugin
// is, which messages it takes or what it answers, so nothing is attached yet.
static class Plugins
{
    public static void Attach(CoreWebView2 c, Form f) { }
}
