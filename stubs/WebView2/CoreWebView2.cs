// Stand-in for Microsoft.Web.WebView2.Core, the Edge WebView2 runtime's browser, which this
// machine lacks (Windows builds use the real package). It draws no pages: the user plays the
// page's part on standard input (see WebView2.cs), and each thing the program does to the page is
// printed as one line on standard output. Only the members that Britetix calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors,
        ClipboardRead, MultipleAutomaticDownloads, FileReadWrite, Autoplay, LocalFonts, MidiSystemExclusiveMessages, WindowManagement }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebResourceContext { All }
    [Flags] public enum CoreWebView2WebResourceRequestSourceKinds { None = 0, Document = 1, SharedWorker = 2, ServiceWorker = 4, All = -1 }
    public enum CoreWebView2SharedBufferAccess { ReadOnly, ReadWrite }

    public class CoreWebView2EnvironmentOptions {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false) { }
    }

    public class CoreWebView2Environment {
        /// <summary>
        /// All three arguments are ignored and no runtime is looked for, so this never fails, while
        /// the real CreateAsync starts the runtime with the given folders and options and throws
        /// when no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) {
            return Task.FromResult(new CoreWebView2Environment());
        }
        /// <summary>
        /// ReasonPhrase is dropped here, while the real response keeps it in its ReasonPhrase
        /// property.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers) {
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, Headers = Headers };
        }
        public CoreWebView2SharedBuffer CreateSharedBuffer(ulong Size) { return new CoreWebView2SharedBuffer { Data = new byte[Size] }; }
    }

    public class CoreWebView2WebResourceResponse {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        internal string Headers;
    }

    /// Memory that the program and the page share; here a plain array.
    public class CoreWebView2SharedBuffer : IDisposable {
        internal byte[] Data;
        public Stream OpenStream() {
            if (Data == null) throw new ObjectDisposedException("CoreWebView2SharedBuffer");
            return new MemoryStream(Data);
        }
        public void Dispose() { Data = null; }
    }

    public class CoreWebView2Deferral {
        internal bool Completed;
        internal Action Done;
        public void Complete() { Completed = true; if (Done != null) Done(); }
    }

    public class CoreWebView2WindowFeatures {
        public bool HasPosition { get; internal set; }
        public bool HasSize { get; internal set; }
        public uint Left { get; internal set; }
        public uint Top { get; internal set; }
        public uint Width { get; internal set; }
        public uint Height { get; internal set; }
    }

    /// <summary>
    /// Every setting here starts false and changing one does nothing, whereas in WebView2 most of
    /// these, such as dev tools, default context menus, browser accelerator keys and the status
    /// bar, start true and take effect on the page.
    /// </summary>
    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        internal CoreWebView2Deferral Deferral;
        public string Uri { get; internal set; }
        public CoreWebView2WindowFeatures WindowFeatures { get; internal set; }
        public CoreWebView2 NewWindow { get; set; }
        public bool Handled { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(); }
    }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2 {
        internal readonly Control View;
        readonly List<Regex> filters = new List<Regex>();
        CoreWebView2SharedBuffer posted;
        string source = "about:blank";
        internal CoreWebView2(Control view) { View = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; } = "";
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal static void Say(string line) { Console.WriteLine(line); }

        /// <summary>
        /// The resource context and source kinds are ignored here, so a filter matches every kind
        /// of request, while WebView2 limits a filter to the context and sources it was given.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext,
            CoreWebView2WebResourceRequestSourceKinds requestSourceKinds) {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));
        }

        // A navigation that no handler cancels loads the URL, from the program when a filter takes it.
        bool Start(string uri) {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, e);
            if (e.Cancel) { Say("cancelled " + (uri.StartsWith("data:") ? "data:text/html" : uri)); return false; }
            source = uri;
            return true;
        }

        /// <summary>
        /// WebView2 raises these events after Navigate returns and sends every request the page
        /// makes through the filters; here they fire before it returns and only the navigated
        /// address itself is checked against the filters.
        /// </summary>
        public void Navigate(string uri) {
            if (!Start(uri)) return;
            Say("navigate " + uri);
            if (!filters.Any(f => f.IsMatch(uri))) return;
            var r = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            if (WebResourceRequested != null) WebResourceRequested(this, r);
            if (r.Response == null) return;
            string type = Regex.Match(r.Response.Headers ?? "", "(?im)^Content-Type: *([^\r\n]*)").Groups[1].Value;
            Say("resource " + r.Response.StatusCode + " " + (type == "" ? "-" : type) + " " + r.Response.Content.Length);
        }

        public void NavigateToString(string htmlContent) {
            if (Start("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent))))
                Say("document " + htmlContent.Replace("\r", "").Replace("\n", " "));
        }

        public void PostWebMessageAsJson(string webMessageAsJson) { Say("message " + webMessageAsJson); }

        public void PostSharedBufferToScript(CoreWebView2SharedBuffer sharedBuffer, CoreWebView2SharedBufferAccess access, string additionalDataAsJson) {
            posted = sharedBuffer;
            Say("buffer " + access + " " + sharedBuffer.Data.Length + " " + additionalDataAsJson);
        }

        // One line that the user typed for the page.
        internal void Play(string line) {
            string[] a = line.Split(' ');
            string arg = line.Length > a[0].Length ? line.Substring(a[0].Length + 1) : "";
            if (line.StartsWith("{")) {
                if (WebMessageReceived != null)
                    WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = line });
            } else if (a[0] == "navigate") Navigate(arg);
            else if (a[0] == "open") Open(a);
            else if (a[0] == "close") { if (WindowCloseRequested != null) WindowCloseRequested(this, null); }
            else if (a[0] == "title") { DocumentTitle = arg; if (DocumentTitleChanged != null) DocumentTitleChanged(this, null); }
            else if (a[0] == "permission") {
                var e = new CoreWebView2PermissionRequestedEventArgs { PermissionKind = (CoreWebView2PermissionKind)Enum.Parse(typeof(CoreWebView2PermissionKind), arg) };
                if (PermissionRequested != null) PermissionRequested(this, e);
                Say("permission " + arg + " " + e.State + (e.SavesInProfile ? " saved" : ""));
            } else if (a[0] == "fill") {
                byte[] b = File.ReadAllBytes(arg);
                using (Stream s = posted.OpenStream()) s.Write(b, 0, (int)Math.Min(b.Length, s.Length));
            } else if (a[0] == "save") {
                using (Stream s = posted.OpenStream()) using (FileStream f = File.Create(arg)) s.CopyTo(f);
            } else Say("unknown page line: " + line);
        }

        // window.open(url, "", "width=W,height=H,left=X,top=Y")
        void Open(string[] a) {
            string uri = a.Length > 1 ? a[1] : "";
            var f = new CoreWebView2WindowFeatures();
            if (a.Length > 3) { f.HasSize = true; f.Width = uint.Parse(a[2]); f.Height = uint.Parse(a[3]); }
            if (a.Length > 5) { f.HasPosition = true; f.Left = uint.Parse(a[4]); f.Top = uint.Parse(a[5]); }
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri, WindowFeatures = f };
            Action done = () => {
                // When no handler sets NewWindow or Handled, WebView2 opens its own popup window,
                // but here only the word default is printed.
                Say("window " + uri + " " + (e.NewWindow != null ? "opened" : e.Handled ? "handled" : "default"));
                if (e.NewWindow != null && uri != "") e.NewWindow.Navigate(uri);
            };
            if (NewWindowRequested != null) NewWindowRequested(this, e);
            if (e.Deferral == null || e.Deferral.Completed) done(); else e.Deferral.Done = done;
        }
    }
}
