// Stand-in for Microsoft.Web.WebView2.WinForms, the Edge WebView2 runtime's control, which this
// machine lacks (Windows builds use the real package). The user plays the page of the newest view
// still open on standard input, one line each:
//   {...json...}            a web message from the current document
//   navigate URL            the page navigates
//   open URL [W H [X Y]]    window.open with those features
//   close                   window.close()
//   title TEXT              the page sets its title
//   permission KIND         the page asks for a permission (Microphone, Camera, ...)
//   fill PATH               writes a file into the shared buffer last posted to the page
//   save PATH               writes that buffer to a file
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        static readonly List<CoreWebView2> views = new List<CoreWebView2>();

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            if (CoreWebView2 != null) return Task.FromResult(0);
            CoreWebView2 = new CoreWebView2(this);
            lock (views) {
                views.Add(CoreWebView2);
                if (views.Count == 1) new Thread(Read) { IsBackground = true }.Start();
            }
            return Task.FromResult(0);
        }

        // Each line goes to the newest view still open, on its UI thread.
        static void Read() {
            string line;
            while ((line = Console.In.ReadLine()) != null) {
                CoreWebView2 v;
                lock (views) v = views.LastOrDefault(x => !x.View.IsDisposed);
                string l = line.Trim();
                if (v == null || l == "") continue;
                try {
                    v.View.BeginInvoke(new Action(() => {
                        try { v.Play(l); } catch (Exception e) { CoreWebView2.Say("error " + e.Message); }
                    }));
                } catch { }
            }
        }
    }
}
