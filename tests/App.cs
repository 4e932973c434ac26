using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Plays the user and the page around the program's own MainForm: one UI thread for the whole run,
// page lines on the stand-in view's standard input, and its printed lines read back.
static class App
{
    public static readonly string Dir = Program.AppDir;
    public static readonly int LicensePort = FreePort(), SitePort = FreePort();
    public const string HexKey = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";
    public const string LicenceKey = "BTX-TEST1-TEST2-TEST3-ABCDE";
    static readonly BlockingCollection<string> page = new BlockingCollection<string>();
    static readonly List<string> lines = new List<string>();
    static int seen;
    static Control ui;

    static App()
    {
        Environment.SetEnvironmentVariable("BRITETIX_LICENSE_API", "http://127.0.0.1:" + LicensePort + "/api/");
        Environment.SetEnvironmentVariable("BRITETIX_UPDATES", "http://127.0.0.1:" + SitePort + "/");
        Environment.SetEnvironmentVariable("BRITETIX_MODEL_URL", "http://127.0.0.1:" + SitePort + "/model.onnx");
        Console.SetIn(new PageReader());
        Console.SetOut(new Printed());
        var ready = new ManualResetEventSlim();
        Control c = null;   // set on the UI thread, which can't touch App while this runs
        Exception failed = null;
        new Thread(() => {
            try { c = new Control(); c.CreateControl(); } catch (Exception e) { failed = e; }
            ready.Set();
            Application.Run();
        }) { IsBackground = true }.Start();
        ready.Wait();
        if (failed != null) throw failed;
        ui = c;
    }

    class PageReader : TextReader { public override string ReadLine() { return page.Take(); } }
    class Printed : TextWriter
    {
        readonly StringBuilder line = new StringBuilder();
        public override Encoding Encoding { get { return Encoding.UTF8; } }
        public override void Write(char c)
        {
            lock (lines)
            {
                if (c == '\n') { lines.Add(line.ToString()); line.Clear(); Monitor.PulseAll(lines); }
                else if (c != '\r') line.Append(c);
            }
        }
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static void Do(Action a) { ui.Invoke(a); }
    public static T Do<T>(Func<T> f) { return (T)ui.Invoke(f); }

    /// A fresh data folder and a clean program folder, with nothing printed yet counted.
    public static void Fresh()
    {
        Do(() => { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); });
        foreach (var f in new[] { "Britetix.pack", "license.txt", "version.json", "x.js", "x.js.old", "x.js.bad" })
            File.Delete(Path.Combine(Dir, f));
        if (Directory.Exists(Path.Combine(Dir, "tools"))) Directory.Delete(Path.Combine(Dir, "tools"), true);
        Program.DataDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "britetix-" + Guid.NewGuid().ToString("N"))).FullName;
        lock (lines) seen = lines.Count;
    }

    public static MainForm Show() { return Do(() => { var f = new MainForm(); f.Show(); return f; }); }

    /// The app page, from a pack of the test's own with its key in the store as an activation leaves it.
    public static MainForm OpenApp(string version = "1.0.0")
    {
        MakePack(version, HexKey, new Dictionary<string, string> {
            { "index.html", "<title>Britetix</title>" }, { "js/app.js", "app()" } });
        License.SavePack(LicenceKey, version, HexKey);
        var form = Show();
        Wait("resource 200 text/html");
        return form;
    }

    public static void Page(string line) { page.Add(line); }
    public static void Page(object message) { page.Add(new JavaScriptSerializer().Serialize(message)); }

    /// The next printed line holding text, or null once ms have passed.
    public static string Next(string text, int ms = 20000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        lock (lines)
            while (true)
            {
                for (int i = seen; i < lines.Count; i++)
                    if (lines[i].Contains(text)) { seen = i + 1; return lines[i]; }
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !Monitor.Wait(lines, left)) return null;
            }
    }

    public static string Wait(string text, int ms = 20000)
    {
        string l = Next(text, ms);
        if (l == null) lock (lines) throw new Exception("no line with " + text + " in:\n" + string.Join("\n", lines.Skip(Math.Max(0, lines.Count - 15)).Select(x => x.Length > 300 ? x.Substring(0, 300) : x)));
        return l;
    }

    public static void Until(Func<bool> ok, int ms = 20000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!Do(ok))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            Thread.Sleep(50);
        }
    }

    public static string AppUrl(string rel) { return new Uri(Path.Combine(Dir, rel)).AbsoluteUri; }

    /// A pack as the program reads it: header, IV, AES-CBC over the gzipped box, HMAC tag.
    public static void MakePack(string version, string hexKey, Dictionary<string, string> files)
    {
        var data = new MemoryStream();
        var list = new List<object[]>();
        foreach (var f in files)
        {
            byte[] b = Encoding.UTF8.GetBytes(f.Value);
            list.Add(new object[] { f.Key, data.Length, b.Length });
            data.Write(b, 0, b.Length);
        }
        byte[] header = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { files = list }));
        var raw = new MemoryStream();
        using (var gz = new GZipStream(raw, CompressionMode.Compress, true))
        {
            gz.Write(Encoding.ASCII.GetBytes("VPK1"), 0, 4);
            gz.Write(BitConverter.GetBytes(header.Length), 0, 4);
            gz.Write(header, 0, header.Length);
            data.WriteTo(gz);
        }
        byte[] key = Enumerable.Range(0, 32).Select(i => Convert.ToByte(hexKey.Substring(i * 2, 2), 16)).ToArray();
        var file = new MemoryStream();
        file.Write(Encoding.ASCII.GetBytes("VOLPACK1"), 0, 8);
        file.WriteByte((byte)version.Length);
        file.Write(Encoding.ASCII.GetBytes(version), 0, version.Length);
        using (var aes = Aes.Create())
        {
            aes.Key = new HMACSHA256(key).ComputeHash(Encoding.ASCII.GetBytes("enc"));
            file.Write(aes.IV, 0, 16);
            byte[] box = aes.CreateEncryptor().TransformFinalBlock(raw.ToArray(), 0, (int)raw.Length);
            file.Write(box, 0, box.Length);
        }
        byte[] tag = new HMACSHA256(new HMACSHA256(key).ComputeHash(Encoding.ASCII.GetBytes("mac"))).ComputeHash(file.ToArray());
        file.Write(tag, 0, 32);
        File.WriteAllBytes(Pack.File, file.ToArray());
    }

    /// Just the pack's header, which is all Pack.Version reads.
    public static void PackHeader(string version)
    {
        File.WriteAllBytes(Pack.File, Encoding.ASCII.GetBytes("VOLPACK1" + (char)version.Length + version + new string(' ', 64)));
    }

    public static Process Run(string exe, string args, IDictionary<string, string> env = null)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, exe) + "\" " + args) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
        if (env != null) foreach (var e in env) psi.EnvironmentVariables[e.Key] = e.Value;
        return Process.Start(psi);
    }

    /// The stand-in server on a folder and port; the caller ends it.
    public static Process Serve(string folder, int port)
    {
        var p = Run("StandInServer.exe", "\"" + folder + "\" " + port);
        p.StandardOutput.ReadLine();
        return p;
    }

    /// A licence server of the test's own that answers every call with one refusal.
    public static HttpListener Refuse(string json)
    {
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + LicensePort + "/");
        http.Start();
        new Thread(() => {
            try
            {
                while (true)
                {
                    var c = http.GetContext();
                    byte[] b = Encoding.UTF8.GetBytes(json);
                    c.Response.StatusCode = 403;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
        return http;
    }
}

/// Each test starts from a fresh data folder and a clean program folder.
public abstract class AppTest : IDisposable
{
    protected AppTest() { App.Fresh(); }
    public virtual void Dispose() { App.Fresh(); }
}

/// Test clips and the voice model as a finished download leaves it.
static class Audio
{
    /// A PCM clip of two tones; values holds its samples as the engine reads them, interleaved.
    public static byte[] Wav(int rate, int channels, int bits, int frames, out float[] values)
    {
        int size = bits / 8;
        var data = new byte[frames * channels * size];
        values = new float[frames * channels];
        for (int i = 0; i < values.Length; i++)
        {
            int v = (int)(Math.Sin(i * (0.01 + i % channels * 0.003)) * (1 << (bits - 3)));
            values[i] = v / (float)(1 << (bits - 1));
            for (int b = 0; b < size; b++) data[i * size + b] = (byte)(v >> (8 * b));
        }
        var w = new MemoryStream();
        var o = new BinaryWriter(w);
        o.Write(Encoding.ASCII.GetBytes("RIFF")); o.Write(36 + data.Length); o.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        o.Write(16); o.Write((short)1); o.Write((short)channels); o.Write(rate); o.Write(rate * channels * size);
        o.Write((short)(channels * size)); o.Write((short)bits); o.Write(Encoding.ASCII.GetBytes("data")); o.Write(data.Length);
        o.Write(data);
        return w.ToArray();
    }

    /// The samples of a 32-bit float WAV as the engine writes it, and its channels and rate.
    public static float[] Read(string path, out int channels, out int rate)
    {
        byte[] b = File.ReadAllBytes(path);
        channels = BitConverter.ToInt16(b, 22);
        rate = BitConverter.ToInt32(b, 24);
        var f = new float[(b.Length - 44) / 4];
        Buffer.BlockCopy(b, 44, f, 0, f.Length * 4);
        return f;
    }

    public static void Near(double expected, double actual, double by = 1e-5)
    {
        Assert.True(Math.Abs(expected - actual) < by, actual + " isn't " + expected);
    }

    public const string ModelSha256 = "8c5d5e2da1f27050240bb80236673307ee3b40d4b064066d9350f4d64bfd544d";
    public static string ModelFile { get { return Path.Combine(Program.DataDir, "models", "htdemucs_ft_vocals.onnx"); } }

    /// The stand-in model padded to the real model's size with one unknown protobuf field (a
    /// sparse run of zeros), or when loadable is false, zeros alone; then the ".ok" marker.
    public static void PlaceModel(bool loadable)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ModelFile));
        using (var f = File.Create(ModelFile))
        {
            if (loadable)
            {
                byte[] m = File.ReadAllBytes(Path.Combine(App.Dir, "stand-in-vocals.onnx"));
                f.Write(m, 0, m.Length);
                long rest = Splitter.ModelSize - m.Length - 2 - 5;   // field 1000's tag, a 5-byte length
                f.Write(new byte[] { 0xC2, 0x3E }, 0, 2);
                for (int i = 0; i < 5; i++) f.WriteByte((byte)((rest >> (7 * i)) & 0x7F | (i < 4 ? 0x80 : 0)));
            }
            f.SetLength(Splitter.ModelSize);
        }
        var fi = new FileInfo(ModelFile);
        File.WriteAllText(ModelFile + ".ok", ModelSha256 + " " + fi.Length + " " + fi.LastWriteTimeUtc.Ticks);
    }
}
