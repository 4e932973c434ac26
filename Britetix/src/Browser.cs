using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/* WebView2 hardening: deny-by-default for permissions except an explicit grant list,
   no cross-origin navigation inside the app (http(s) links go to the OS browser),
   no context menus, status bar, zoom or autofill, popups hosted in an in-app window. */
internal static class Browser {
    /// <summary>
    /// Async void event handler. Web links and mailto: go to the OS shell with Handled set and no
    /// NewWindow, so no in-app window opens for them.
    /// </summary>
    static async void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
        string uri = e.Uri ?? "";
        if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
            e.Handled = true;
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch {}
            return;
        }
        // mailto: is handed to the OS mail app
        if (uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) {
            e.Handled = true;
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch {}
            return;
        }
        // anything else that isn't app, blank, or mailto: silently swallow (no popup form, no error page)
        if (uri != "" && uri != "about:blank" && !Pack.IsAppUrl(uri)) { e.Handled = true; return; }
        CoreWebView2Deferral d = null;
        PopupForm child = null;
        try {
            // The deferral holds the request open across the await so NewWindow can be assigned
            // once the child webview exists; the finally always completes it, even on failure.
            d = e.GetDeferral();
            child = new PopupForm(e.WindowFeatures);
            child.Show();
            await child.Web.EnsureCoreWebView2Async(Program.Env);
            // Setup runs before NewWindow is assigned, so the popup's navigation and permission
            // rules are in place before its first navigation.
            Setup(child.Web.CoreWebView2, child);
            e.NewWindow = child.Web.CoreWebView2;
            e.Handled = true;
        } catch {
            // On failure the request is still marked handled so no default browser window appears,
            // and the half-built popup form is closed.
            try { e.Handled = true; } catch {}
            try { if (child != null) child.Close(); } catch {}
        } finally { if (d != null) d.Complete(); }
    }

    public static void Setup(CoreWebView2 core, Form form) {
        CoreWebView2Settings s = core.Settings;
        s.AreDevToolsEnabled = Program.Dev;
        s.AreDefaultContextMenusEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = Program.Dev;
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = false;
        s.IsPinchZoomEnabled = false;
        s.IsSwipeNavigationEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.AreHostObjectsAllowed = false;

        Pack.Serve(core);

        core.NavigationStarting += (object sender, CoreWebView2NavigationStartingEventArgs e) => {
            string uri = e.Uri ?? "";
            // same-origin endpoint only; nothing external ever loads
            if (Pack.IsAppUrl(uri) || uri == "about:blank" || (Gate.Showing && uri.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase)))
                return;
            // Cancel first so nothing external loads in the view; schemes other than http(s) are
            // dropped without being passed to the OS.
            e.Cancel = true;
            // http(s) opens in the OS browser; nothing else is handed to the OS
            if (uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) {
                try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch {}
            }
        };

        // deny everything except what we explicitly grant; granted ones are remembered
        core.PermissionRequested += (object sender, CoreWebView2PermissionRequestedEventArgs e) => {
            string k = e.PermissionKind.ToString();
            // Permission kinds are matched by their enum names; every other kind, such as camera
            // or geolocation, is denied.
            bool grant = k == "Microphone" || k == "ClipboardRead" || k == "MultipleAutomaticDownloads" || k == "WindowManagement" || k == "FileReadWrite";
            e.State = grant ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            // Saving grants in the profile keeps the page from asking again for the same
            // permission.
            if (grant) e.SavesInProfile = true;
        };

        core.NewWindowRequested += OnNewWindow;

        core.WindowCloseRequested += (object sender, object e) => {
            // Only popups close on window.close(); the main form ignores it.
            if (form is PopupForm) form.Close();
        };

        core.DocumentTitleChanged += (object sender, object e) => {
            string t = core.DocumentTitle;
            // Empty titles and titles starting with "file:" keep the previous window title.
            if (!string.IsNullOrEmpty(t) && !t.StartsWith("file:")) form.Text = t;
        };
    }
}

/* Popup window hosting a child webview wired from CoreWebView2NewWindowRequestedEventArgs
   (WindowFeatures may carry width/height/left/top). */
internal class PopupForm : Form {
    public readonly WebView2 Web = new WebView2();
    public PopupForm(CoreWebView2WindowFeatures f) {
        Text = "Britetix";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
        BackColor = Color.FromArgb(0x1C, 0x1C, 0x1E);
        StartPosition = FormStartPosition.Manual;
        // Without size hints the popup is 800x420 at the cursor; the 360x200 minimum also applies
        // to hinted sizes.
        int w = f != null && f.HasSize ? (int)f.Width : 800;
        int h = f != null && f.HasSize ? (int)f.Height : 420;
        Point p = f != null && f.HasPosition ? new Point((int)f.Left, (int)f.Top) : Cursor.Position;
        ClientSize = new Size(Math.Max(360, w), Math.Max(200, h));
        // Only the top-left corner is checked; if it lies on no screen, the window moves to the
        // corner of the cursor's screen.
        Location = p;
        // keep on-screen
        if (!Screen.AllScreens.Any(s => s.WorkingArea.Contains(Location)))
            Location = Screen.FromPoint(Cursor.Position).WorkingArea.Location;
        Web.Dock = DockStyle.Fill;
        Web.DefaultBackgroundColor = BackColor;
        Controls.Add(Web);
    }
}
