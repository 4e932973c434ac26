/*
 * Starts the desktop app in order: single-instance guard, one-time data migration, helper script,
 * trial check, then a window hosting WebView2. The mutex is held for the life of the message loop,
 * so a second launch finds it taken and only brings the first window forward. MainForm restores
 * its last bounds from a text file in the data folder. It creates the WebView2 environment once
 * loaded, then hands the browser to Browser, Gate and Updater before opening Gate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class Program
{
    public static bool Dev;
    // App data folder.
    public static string DataDir =
        Environment.GetEnvironmentVariable("BRITETIX_DATA") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Britetix");
    public static string AppDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    public static CoreWebView2Environment Env;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    [STAThread]
    static void Main(string[] args)
    {
        Dev = args.Contains("--dev");
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { } // per-monitor v2
        bool created;
        // The mutex is created already owned, and disposing it when Main ends releases it after
        // the window closes.
        using (var mutex = new Mutex(true, "Britetix.SingleInstance", out created))
        {
            if (!created)
            {
                // bring the existing window forward instead of starting a second one
                var me = Process.GetCurrentProcess();
                foreach (var p in Process.GetProcessesByName(me.ProcessName))
                    if (p.Id != me.Id && p.MainWindowHandle != IntPtr.Zero) { SetForegroundWindow(p.MainWindowHandle); }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Directory.CreateDirectory(DataDir);
            // Migration fills the WebView2 profile before anything opens it, and the trial check
            // can end the program before any window appears.
            Migrate.FromEdge();
            Helper.Start();
            if (Updater.CheckTrial()) return;
            Application.Run(new MainForm());
        }
    }
}

class MainForm : Form
{
    readonly WebView2 web;
    readonly string boundsFile;
    public MainForm()
    {
        web = new WebView2();
        boundsFile = Path.Combine(Program.DataDir, "window.txt");
        Text = "Britetix";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        BackColor = Color.FromArgb(10, 10, 12);
        StartPosition = FormStartPosition.Manual;
        MinimumSize = new Size(960, 600);
        LoadWindowBounds();

        web.Dock = DockStyle.Fill;
        web.DefaultBackgroundColor = BackColor;
        Controls.Add(web);

        // Init runs once the form loads, and the async handler keeps the UI thread pumping while
        // WebView2 starts.
        Load += async (s, e) => await Init();
        FormClosing += (s, e) => SaveBounds();
    }

    async Task Init()
    {
        try
        {
            var opts = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
            // Profile data goes under DataDir\WebView2, the folder Migrate fills. A null browser
            // folder selects the installed runtime.
            Program.Env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DataDir, "WebView2"), opts);
            await web.EnsureCoreWebView2Async(Program.Env);
        }
        catch (Exception e)
        {
            MessageBox.Show("Britetix needs the Microsoft Edge WebView2 Runtime (it comes with Windows 11).\n\n" +
                            "Install it from: https://go.microsoft.com/fwlink/p/?LinkId=2124703\n\n" + e.Message,
                            "Britetix", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Closing the only form ends Application.Run and with it the program.
            Close();
            return;
        }
        // These run only after CoreWebView2 exists, and Gate.Open is awaited last.
        Browser.Setup(web.CoreWebView2, this);
        Gate.Attach(web.CoreWebView2, this);
        Updater.Attach(web.CoreWebView2, this);
        await Gate.Open();
    }

    /// <summary>
    /// The file format is X,Y,Width,Height with an optional ",max". Any read or parse failure falls
    /// back to a centred window of at most 1600x1000. For example, a 1920x1040 work area at 0,0
    /// gives 160,20,1600,1000.
    /// </summary>
    void LoadWindowBounds()
    {
        Rectangle r = new Rectangle(0, 0, 1600, 1000);
        bool max = false;
        try
        {
            var parts = File.ReadAllText(boundsFile).Split(',');
            r = new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
            max = parts.Length > 4 && parts[4] == "max";
        }
        catch
        {
            var wa = Screen.PrimaryScreen.WorkingArea;
            r = new Rectangle(wa.X + (wa.Width - Math.Min(1600, wa.Width)) / 2, wa.Y + (wa.Height - Math.Min(1000, wa.Height)) / 2,
                              Math.Min(1600, wa.Width), Math.Min(1000, wa.Height));
        }
        // If the rectangle overlaps no current screen's work area, it moves to the primary work
        // area's corner and keeps its size.
        if (!Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r)))
            r.Location = Screen.PrimaryScreen.WorkingArea.Location;
        Bounds = r;
        if (max) WindowState = FormWindowState.Maximized;
    }
    void SaveBounds()
    {
        // When the window is maximized or minimized, RestoreBounds holds the normal rectangle, so
        // the next start reopens at that size. The last field is empty unless the window is
        // maximized.
        var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        try { File.WriteAllText(boundsFile, string.Join(",", r.X, r.Y, r.Width, r.Height, WindowState == FormWindowState.Maximized ? "max" : "")); } catch { }
    }
}
