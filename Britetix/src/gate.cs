using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

/// <summary>
/// The license screen (UI + the two buttons on it).
///
/// The screen is the embedded Volanian.activate.html, filled with a state
/// object. It talks back through web messages; only the app's own pages, or
/// the screen while it is showing, are answered.
/// </summary>
static class Gate
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static CoreWebView2 core;
    static Form form;
    static bool busy;
    public static bool Showing;

    public static void Attach(CoreWebView2 c, Form f)
    {
        core = c;
        form = f;

        c.WebMessageReceived += (s, e) =>
        {
            string raw;
            // A message whose JSON can't be read is dropped.
            try { raw = e.WebMessageAsJson; } catch { return; }
            string src = e.Source ?? "";
            // The app's own pages answer; while a screen is showing, so does
            // the document it was loaded from (a data: URL or about:blank).
            if (!(Pack.IsAppUrl(src) || Showing && (
                    src.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase)
                    || src == "about:blank")))
                return;
            OnMessage(raw);
        };
    }

    static void Post(object o)
    {
        try { core.PostWebMessageAsJson(Json.Serialize(o)); }
        catch { /* window closing */ }
    }

    // The gate. Called once, before anything else is shown.
    public static async Task Open()
    {
        // On this path no version, key or pack check runs.
        if (Pack.FromDisk)            // The html comes off disk.
        {
            Showing = false;
            core.Navigate(Pack.AppUrl);
            return;
        }

        // Which Volanian is this, and does it match its payload?
        string ver = Pack.Version();
        if (ver == null)
        {
            ShowPage("broken", "Volanian’s files are missing or damaged. Download Volanian again from product-home.example.");
            return;
        }

        // No key yet: the activate screen, with any key KeyFile can find.
        string key = License.Key();
        if (key == null)
        {
            ShowPage("activate", null, KeyFile.Find());
            return;
        }

        string ok = License.PackKey(ver);
        if (ok == null)
        {
            var pk = await License.FetchPack(ver);
            if (License.Revoked(pk))
            {
                License.Clear();              // it's never coming back
                ShowPage("revoked", License.Str(pk, "error"));
                return;
            }
            // Read again after the fetch. If it is still null, the update page shows the offline
            // text when pk is null, or else the server's error.
            ok = License.PackKey(ver);
            if (ok == null)
            {
                ShowPage("update", pk == null
                    ? "Couldn’t reach product-home.example. Check your internet connection."
                    : License.Str(pk, "error"));
                return;
            }
        }

        string found = ok, verified = key;
        // Opening the pack runs off the UI thread.
        bool good = await Task.Run(() => Pack.Open(found));
        if (!good)
        {
            ShowPage("broken", "Volanian’s files don’t match this version. Download Volanian again from product-home.example.");
            return;
        }

        // Cleared before navigating, so once the app page loads, only app URLs are answered and
        // the data: and about:blank sources are not.
        Showing = false;              // this Navigate means "it worked"
        core.Navigate(Pack.AppUrl);
        Check(verified);
    }

    // ── screens ─────────────────────────────────────────────────────────────

    // `mode` says why this screen exists:
    //   activate  no key yet (or deactivated)
    //   broken    the install itself is damaged
    //   revoked   that key is no longer valid
    //   update    can't reach the server, nothing usable
    //
    // The state goes in as JSON, with "</" escaped so it can't end the script.
    // `found` is a key the KeyFile already named.
    static void ShowPage(string mode, string message, string found = null)
    {
        Showing = true;
        // Any opened pack is closed while a licence screen shows; Open or Activate reopens it.
        Pack.Close();
        // Close any popups still open.
        foreach (var f in Application.OpenForms.OfType<PopupForm>().ToList())
            try { f.Close(); } catch { }

        var state = new { mode, message, price = "$11.95", found };

        string html;
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Volanian.activate.html"))
        using (var reader = new StreamReader(stream))
            html = reader.ReadToEnd();
        html = html.Replace("__STATE__", Json.Serialize(state).Replace("</", "<\\/"));
        core.NavigateToString(html);
    }

    static void Check(string key)
    {
        Task.Run(async () =>
        {
            var r = await License.Post("check", new { key, machine = License.Machine() });
            if (License.Revoked(r))
            {
                // Check runs on the thread pool, so this hops back to the form's thread before
                // touching the WebView or the screen.
                form.BeginInvoke(new Action(async () =>
                {
                    License.Clear();
                    Post(new { type = "license", state = "revoked", message = License.Str(r, "error") });
                    // The running app gets the revoked notice first; six seconds later the revoked
                    // screen replaces it.
                    await Task.Delay(6000);
                    ShowPage("revoked", License.Str(r, "error"));
                }));
            }
        });
    }

    // ── the two buttons ─────────────────────────────────────────────────────

    // One message handler.
    static async void OnMessage(string raw)
    {
        // Nothing escapes this async void. Any failure in Handle comes back to the page as an
        // error message.
        try { await Handle(raw); }
        catch (Exception e) { Post(new { type = "license", state = "error", message = "Something went wrong: " + e.Message }); }
    }

    static async Task Handle(string raw)
    {
        Dictionary<string, object> m;
        // Malformed JSON, or a message whose type isn't "license", is ignored without a reply.
        try { m = Json.Deserialize<Dictionary<string, object>>(raw); } catch { return; }
        if (m == null || License.Str(m, "type") != "license") return;

        switch (License.Str(m, "cmd"))
        {
            case "retry":
                // Retry reruns the whole gate from the version check on.
                await Open(); break;

            case "status":
                string k = License.Key();
                Post(new { type = "license",
                    state = "status",
                    key = k == null ? null
                        : "VOL-•••••-•••••-•••••-" + k.Substring(k.Length - 5),
                    version = Pack.Version() });
                break;

            case "deactivate":
                await Deactivate(); break;

            case "activate":
                await Activate(License.Str(m, "key")); break;
        }
    }

    static async Task Activate(string key)
    {
        // A second activate while one is in flight is dropped silently; finally resets the flag
        // even when a step throws.
        if (busy || string.IsNullOrWhiteSpace(key)) return;
        busy = true;
        try
        {
            string ver = Pack.Version();
            var r = await License.Post("activate", new { key, machine = License.Machine(), version = ver });
            string pack = License.Str(r, "pack");

            // A null reply means the server wasn't reached; a reply without a pack is a refusal,
            // shown with the server's error when it gives one.
            if (r == null) { Post(new { type = "license", state = "error", message = "Couldn’t reach product-home.example. Check your internet connection and try again." }); return; }
            if (pack == null) { Post(new { type = "license", state = "error", message = License.Str(r, "error") ?? "That didn’t work. Try again." }); return; }

            bool good = await Task.Run(() => Pack.Open(pack));
            if (!good) { Post(new { type = "license", state = "error", message = "Volanian’s files don’t match this version. Download Volanian again from product-home.example." }); return; }
            // The server may return the key in its canonical form.
            License.SavePack(License.Str(r, "key") ?? key, ver, pack);

            Post(new { type = "license", state = "ok" });
            await Task.Delay(700);        // let them read it, then get out of the way
            Showing = false;
            core.Navigate(Pack.AppUrl);
        }
        finally { busy = false; }
    }

    static async Task Deactivate()
    {
        string key = License.Key();
        if (key == null) return;
        var r = await License.Post("deactivate", new { key, machine = License.Machine() });
        // Offline, or an error that isn't a revocation: the key stays.
        if (r == null || (License.Str(r, "error") != null && !License.Revoked(r)))
        {
            Post(new { type = "license", state = "error",
                message = r == null
                    ? "Connect to the internet to remove this PC from your license."
                    : License.Str(r, "error") });
            return;
        }
        // Reached on success and also on a revocation; either way the saved key goes.
        License.Clear();
        ShowPage("activate", "This PC was removed from your license. Enter a key to use Volanian here again.");
    }
}
