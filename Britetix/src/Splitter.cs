/*
 * Lets the review page fetch a voice-separation model and split a clip through an external engine
 * process. Page messages pass through the WebMessageReceived filter into OnMessage, and replies go
 * out through Say tagged "split". A split needs a fixed order: "begin" allocates a shared input
 * buffer and posts it to the page, "run" copies that buffer to a WAV file and starts the engine,
 * engine output lines update the job, and Exited posts the voice result or an error. Static fields
 * (the WebView, the single current job, the download token and the last result buffer) are shared
 * by every path. Finish and Stop are the teardown points for jobs, timers, processes, buffers and
 * temp folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

/// <summary>
/// Britetix's voice splitter, running inside the review window.
///
/// The model (htdemucs_ft_vocals, the published ONNX export) is downloaded once, resuming a partial
/// download, and is checked against its size and a SHA-256 fingerprint before it is trusted. Splits run
/// in a separate engine process. The page hands the clip over in a WebView2 shared buffer, which is
/// written to a temporary file for the engine; the separated voice goes back to the page in another
/// shared buffer. A timer stops a run that takes too long or stops reporting.
/// </summary>
internal static class Splitter {

    /// <summary>
    /// The length limit is raised to int.MaxValue so the serializer's default limit cannot reject a
    /// large message.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    /// <summary>
    /// State of the one split in progress. Ended is set by Finish so that callbacks arriving late
    /// can tell the job is over.
    /// </summary>
    sealed class Job {
        public double Id;
        public string Dir;
        public long Bytes;
        public CoreWebView2SharedBuffer In;
        public Process P;
        public bool Ended;
        public string Device;
        public string Error;
        public double Seconds;
        public double Pct;
        /// <summary>
        /// Started is when Begin created the job. LastSign is refreshed on every engine output line
        /// and again when the engine starts, and the watchdog compares both against the current
        /// time.
        /// </summary>
        public DateTime Started, LastSign;
        /// <summary>
        /// Seconds after Started that the job may run. Begin sets 120, and Run raises it once the
        /// engine is launched.
        /// </summary>
        public double Limit;
        public System.Windows.Forms.Timer Watch;
    }

    static string ModelName { get { return "htdemucs_ft_vocals.onnx"; } }
    static string ModelsDir { get { return Path.Combine(Program.DataDir, "models"); } }
    static string ModelFile { get { return Path.Combine(ModelsDir, ModelName); } }
    /// <summary>
    /// The download is written here and renamed to ModelFile only after its size and fingerprint
    /// are checked.
    /// </summary>
    static string PartFile { get { return ModelFile + ".part"; } }
    /// <summary>
    /// Holds "hash length ticks" as written by MarkOk; ModelReady compares it text for text.
    /// </summary>
    static string OkFile { get { return ModelFile + ".ok"; } }
    static string TempRoot { get { return Path.Combine(Program.DataDir, "split-temp"); } }

    static string Exe { get { return Path.Combine(Program.AppDir, "BritetixSplit.exe"); } }

    static CoreWebView2 core;
    static Form form;
    static CancellationTokenSource downloading;
    /// <summary>
    /// At most one split exists at a time; null means idle, and Begin refuses to start while it is
    /// set.
    /// </summary>
    static Job job;
    /// <summary>
    /// Result buffer kept alive until the page releases it with the matching id, the next Begin, or
    /// Stop.
    /// </summary>
    static CoreWebView2SharedBuffer lastOut;
    static double lastOutId;

    /// <summary>
    /// Expected byte count, used for resume arithmetic, the free-space check and the ready check.
    /// </summary>
    public const long ModelSize = 316446953;
    const string ModelSha256 = "8c5d5e2da1f27050240bb80236673307ee3b40d4b064066d9350f4d64bfd544d";
    /// <summary>
    /// The environment variable only changes where the file comes from; the size and fingerprint
    /// checks still apply to whatever it serves.
    /// </summary>
    static readonly string ModelUrl = Environment.GetEnvironmentVariable("BRITETIX_MODEL_URL") ?? DefaultModelUrl;
    const string DefaultModelUrl = "https://huggingface.co/StemSplitio/htdemucs-ft-vocals-onnx/resolve/2ef0d757d3e226d0da85fb8c71514f464fcabdd0/htdemucs_ft_vocals.onnx";
    const long MaxInput = 1677721600;
    /// <summary>
    /// Multiplies the per-second time budget in Run when a high-quality run is asked for.
    /// </summary>
    const int SplitPassesHq = 2;

    // ------------------------------------------------------------- messages to the page

    static void Post(object o) {
        // Any failure to post, such as a WebView that is gone, is swallowed, so the message is
        // simply lost.
        try { core.PostWebMessageAsJson(Json.Serialize(o)); } catch { }
    }

    /// <summary>
    /// Writes type and cmd into the caller's dictionary, so the page can route every reply by those
    /// two keys.
    /// </summary>
    static void Say(string cmd, Dictionary<string, object> d) {
        d["type"] = "split";
        d["cmd"] = cmd;
        Post(d);
    }

    /// <summary>
    /// Yields null when the key is missing or the value is not a string.
    /// </summary>
    static string Str(Dictionary<string, object> m, string k) {
        object v; return m.TryGetValue(k, out v) ? v as string : null;
    }

    /// <summary>
    /// A missing key, a null value or a value that cannot be converted all give 0; e.g. "12" gives
    /// 12, while "abc" throws inside Convert and gives 0.
    /// </summary>
    static double Num(Dictionary<string, object> m, string k) {
        try { object v; return m.TryGetValue(k, out v) && v != null ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : 0; } catch { return 0; }
    }

    // ------------------------------------------------------------------- attach

    public static void Attach(CoreWebView2 c, Form f) {
        core = c;
        form = f;
        // Job folders live under TempRoot, so any left from before are removed here before new
        // jobs create theirs.
        try { if (Directory.Exists(TempRoot)) Directory.Delete(TempRoot, true); } catch { }

        // Messages from a source other than the app, unparsable JSON, or a type other than "split"
        // are dropped without a reply. An exception in OnMessage becomes an error message carrying
        // the request's id.
        c.WebMessageReceived += (s, e) => {
            if (!Pack.IsAppUrl(e.Source ?? "")) return;
            Dictionary<string, object> m;
            try { m = Json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); } catch { return; }
            if (m == null || Str(m, "type") != "split") return;
            try { OnMessage(m); }
            catch (Exception ex) { Say("error", new Dictionary<string, object> { { "id", Num(m, "id") }, { "message", "Something went wrong: " + ex.Message } }); }
        };

        // A navigation ends any separation still in flight and drops the last result.
        c.NavigationStarting += (s, e) => { Stop(); };
    }

    static void OnMessage(Dictionary<string, object> m) {
        // The id is echoed in the replies so the page can match them; a missing id reads as 0.
        double id = Num(m, "id");
        switch (Str(m, "cmd")) {
            case "status": {
                long part = 0;
                try { if (File.Exists(PartFile)) part = new FileInfo(PartFile).Length; } catch { }
                Say("status", new Dictionary<string, object> {
                    { "engine", EngineThere() },
                    { "model", ModelReady() },
                    { "size", ModelSize },
                    { "partial", part },
                    { "downloading", downloading != null },
                    { "busy", job != null },
                });
                break;
            }
            case "download": Download(); break;
            // Only signals the token; Download's catch block sends the "cancelled" reply.
            case "cancelDownload": if (downloading != null) downloading.Cancel(); break;
            case "begin": Begin(id, (long)Num(m, "bytes")); break;
            // hq counts only when sent as a JSON boolean true; the string "true" or the number 1
            // gives false.
            case "run": Run(id, m.ContainsKey("hq") && m["hq"] is bool && (bool)m["hq"], Num(m, "seconds")); break;
            case "cancel":
                // A cancel for any other id is ignored, so a stale cancel cannot stop a newer
                // split.
                if (job != null && job.Id == id) {
                    Stop();
                    Say("cancelled", new Dictionary<string, object> { { "id", id } });
                }
                break;
            case "release":
                // The page has taken its own copy of the result and is letting the buffer go.
                if (job == null && lastOut != null && lastOutId == id) {
                    try { lastOut.Dispose(); } catch { }
                    lastOut = null;
                }
                break;
        }
    }

    // ------------------------------------------------------------------ engine

    static bool EngineThere() {
        // Only checks that the engine executable and both runtime libraries exist in the app
        // folder; the engine is not started here.
        return File.Exists(Exe) && File.Exists(Path.Combine(Program.AppDir, "onnxruntime.dll"))
            && File.Exists(Path.Combine(Program.AppDir, "Microsoft.ML.OnnxRuntime.dll"));
    }

    static string Sha256Of(string path) {
        using (SHA256 h = SHA256.Create())
        using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20)) {
            // Lowercase hex without dashes, so the text compares directly with ModelSha256.
            return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// The marker is only trusted when the size still matches, so a file that is replaced outside the
    /// app's knowledge is checked again.
    /// </summary>
    static bool ModelReady() {
        // The marker must match MarkOk's format exactly. A model whose last-write time changed
        // fails too, and so does any exception while reading.
        try {
            if (!File.Exists(ModelFile) || !File.Exists(OkFile)) return false;
            FileInfo fi = new FileInfo(ModelFile);
            return fi.Length == ModelSize && File.ReadAllText(OkFile).Trim()
                == ModelSha256 + " " + fi.Length + " " + fi.LastWriteTimeUtc.Ticks;
        } catch { return false; }
    }

    /// <summary>
    /// Called only after the hash matched. Recording length and last-write ticks lets ModelReady
    /// spot a changed file without hashing it again.
    /// </summary>
    static void MarkOk() {
        FileInfo fi = new FileInfo(ModelFile);
        File.WriteAllText(OkFile, ModelSha256 + " " + fi.Length + " " + fi.LastWriteTimeUtc.Ticks);
    }

    // ---------------------------------------------------------------- download

    static async void Download() {
        // A second request while one is running is ignored without a reply. As an async void
        // method, all its failures must be caught inside.
        if (downloading != null) return;
        CancellationTokenSource cts = new CancellationTokenSource();
        downloading = cts;
        // Wraps each state ("verifying", "progress", "done", "cancelled", "error") in a "download"
        // message.
        Action<string, Dictionary<string, object>> tell = delegate (string state, Dictionary<string, object> d) {
            d = d ?? new Dictionary<string, object>();
            d["state"] = state;
            Say("download", d);
        };

        try {
            Directory.CreateDirectory(ModelsDir);

            // Something already there? Verify it rather than trusting the name.
            if (File.Exists(ModelFile) && new FileInfo(ModelFile).Length == ModelSize) {
                tell("verifying", null);
                if (await Task.Run(delegate { return Sha256Of(ModelFile); }) == ModelSha256) {
                    MarkOk();
                    tell("done", null);
                    return;
                }
                // A full-size file with the wrong hash is removed and fetched again.
                File.Delete(ModelFile);
            }

            long resume = 0;
            try { if (File.Exists(PartFile)) resume = new FileInfo(PartFile).Length; } catch { }
            // A partial file already at full size or larger cannot be resumed, so the download
            // restarts from zero.
            if (resume >= ModelSize) { File.Delete(PartFile); resume = 0; }

            DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(ModelsDir)));
            // Needs room for the remaining bytes plus 100 MiB. E.g. with 100,000,000 bytes already
            // saved: 216,446,953 + 104,857,600 = 321,304,553 bytes free.
            if (drive.AvailableFreeSpace < ModelSize - resume + 100L * 1024 * 1024)
                throw new IOException("There isn’t enough free space on " + drive.Name.TrimEnd('\\')
                    + " (the voice model needs about " + (ModelSize / 1000000) + " MB). Free some space and try again.");

            // Adds TLS 1.2 to the process-wide protocol set, which also affects other requests
            // made through ServicePointManager.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = true })
            using (HttpClient http = new HttpClient(handler)) {
                // There is no overall timeout because the body is large. Stalls are caught by the
                // 45-second waits around the header and each read instead.
                http.Timeout = Timeout.InfiniteTimeSpan;
                http.DefaultRequestHeaders.UserAgent.ParseAdd("Britetix/" + Updater.Current());

                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, ModelUrl);
                // Asks for the bytes from the resume offset to the end.
                if (resume > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(resume, null);

                Task<HttpResponseMessage> send = http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                // The wait for headers is capped at 45 seconds. On expiry the request is abandoned
                // and reported as a timeout, which counts as a network failure.
                if (await Task.WhenAny(send, Task.Delay(45000)) != send) {
                    http.CancelPendingRequests();
                    throw new TimeoutException();
                }

                using (HttpResponseMessage resp = await send) {
                    // If the server ignores Range and answers 200, counting restarts at zero, and
                    // the part file is opened with Create rather than Append.
                    if (resume > 0 && resp.StatusCode != HttpStatusCode.PartialContent) resume = 0;
                    if (!resp.IsSuccessStatusCode)
                        throw new HttpRequestException("the download server answered " + (int)resp.StatusCode);

                    // Without a Content-Length the total is taken as expected. E.g. resume
                    // 100,000,000 with a 206 of length 216,446,953 gives exactly ModelSize. A
                    // mismatching 200 starts over, and a mismatching 206 is rejected.
                    long total = resume + (resp.Content.Headers.ContentLength ?? (ModelSize - resume));
                    if (total != ModelSize) {   // the header said something we cannot map to the expected size
                        resume = 0;
                        total = ModelSize;
                        if (resp.StatusCode == HttpStatusCode.PartialContent)
                            throw new HttpRequestException("the download server sent the wrong part; try again");
                    }

                    using (Stream s = await resp.Content.ReadAsStreamAsync())
                    using (FileStream f = new FileStream(PartFile, resume > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16)) {
                        byte[] buf = new byte[1 << 16];
                        long got = resume;
                        DateTime lastTell = DateTime.MinValue;
                        for (;;) {
                            Task<int> read = s.ReadAsync(buf, 0, buf.Length);
                            // Each read gets 45 seconds. The delay is tied to the token, so a
                            // cancel wakes the wait at once and is reported as cancellation rather
                            // than a timeout.
                            if (await Task.WhenAny(read, Task.Delay(45000, cts.Token)) != read) {
                                if (cts.IsCancellationRequested) throw new OperationCanceledException();
                                throw new TimeoutException();
                            }
                            int n = await read;
                            // The end of the stream ends the loop; completeness is checked by
                            // length afterwards.
                            if (n <= 0) break;
                            await f.WriteAsync(buf, 0, n);
                            got += n;
                            if (cts.IsCancellationRequested) throw new OperationCanceledException();
                            // Progress goes out at most once every 200 ms.
                            if ((DateTime.UtcNow - lastTell).TotalMilliseconds > 200) {
                                lastTell = DateTime.UtcNow;
                                tell("progress", new Dictionary<string, object> { { "got", got }, { "total", total } });
                            }
                        }
                    }
                }
            }

            // A short body is raised as a timeout, so the user gets the retry message and the part
            // file is kept for resuming.
            if (new FileInfo(PartFile).Length != ModelSize) throw new TimeoutException();   // server cut us short

            tell("verifying", null);
            string got256 = await Task.Run(delegate { return Sha256Of(PartFile); });
            if (got256 != ModelSha256) {
                // A damaged part file is deleted so the next attempt starts from zero.
                File.Delete(PartFile);
                throw new InvalidDataException("The download was damaged (its fingerprint didn’t match), so it was deleted. Try again.");
            }

            if (File.Exists(ModelFile)) File.Delete(ModelFile);
            // The rename happens after verification, so a half-written download never takes the
            // model's name here.
            File.Move(PartFile, ModelFile);
            MarkOk();
            tell("done", null);
        } catch (Exception e) {
            // Cancellation is checked first because it can surface as several exception types.
            if (cts.IsCancellationRequested) tell("cancelled", null);
            else {
                // Network-style failures get a generic message that mentions resuming when a part
                // file exists; anything else, such as low disk space or a fingerprint mismatch,
                // shows its own message.
                bool transient = e is HttpRequestException || e is WebException || e is TimeoutException || e is TaskCanceledException;
                string msg = transient
                    ? "Couldn’t download the voice model. Check your internet connection and try again" + (File.Exists(PartFile) ? " (it carries on where it stopped)." : ".")
                    : e.Message;
                tell("error", new Dictionary<string, object> { { "message", msg } });
            }
        } finally {
            // Clearing the field lets status report idle and lets a new Download start.
            downloading = null;
            cts.Dispose();
        }
    }

    // ------------------------------------------------------------------ splits

    static void Begin(double id, long bytes) {
        // Each refusal is reported with the page's id, and no job is created.
        Action<string> fail = delegate (string msg) { Say("error", new Dictionary<string, object> { { "id", id }, { "message", msg } }); };

        if (job != null) { fail("Another split is still running. Wait for it or cancel it first."); return; }
        if (!EngineThere()) { fail("Britetix’s separation engine is missing. Reinstall Britetix from britetix.example."); return; }
        if (!ModelReady()) { fail("The voice model isn’t downloaded yet."); return; }
        // 44 bytes is the size of a plain PCM WAV header, so anything smaller cannot hold a clip.
        if (bytes < 44 || bytes > MaxInput) { fail("This clip is too long to split in one go (over an hour). Split a shorter part of it."); return; }
        // Starting a new split drops any result the page has not released.
        if (lastOut != null) { try { lastOut.Dispose(); } catch { } lastOut = null; }

        Job j = new Job { Id = id, Bytes = bytes, Started = DateTime.UtcNow, LastSign = DateTime.UtcNow };
        // Each job gets its own GUID-named folder, so files from different jobs cannot clash.
        j.Dir = Path.Combine(TempRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(j.Dir);
        try {
            // If allocation fails, the folder is removed before the job is stored, so no job is
            // left behind.
            j.In = Program.Env.CreateSharedBuffer((ulong)bytes);
        } catch (Exception e) {
            // No buffer could be had: clean up and tell the page.
            try { Directory.Delete(j.Dir, true); } catch { }
            fail("Not enough memory to split this clip (" + e.Message + ").");
            return;
        }
        job = j;
        // 120 seconds for the page to fill the buffer and send "run"; Run replaces this limit.
        j.Limit = 120;
        j.Watch = new System.Windows.Forms.Timer { Interval = 5000 };
        j.Watch.Tick += delegate {
            // A WinForms timer ticks on the UI thread; it stops itself once the job is ended or
            // replaced.
            if (job != j || j.Ended) { j.Watch.Stop(); return; }
            DateTime now = DateTime.UtcNow;
            // Exceeding the overall limit, or ten minutes without engine output, ends the job. The
            // message depends on whether the engine was ever started.
            if ((now - j.Started).TotalSeconds > j.Limit || (now - j.LastSign).TotalMinutes > 10) {
                Finish(j);
                Say("error", new Dictionary<string, object> { { "id", id },
                    { "message", j.P == null
                        ? "The sound never reached the separation engine. Try again."
                        : "The split took far too long and was stopped. Try again, or try a shorter clip." } });
            }
        };
        j.Watch.Start();
        // The page gets a writable buffer with cmd "input" and the id; it is expected to fill it
        // and answer "run".
        core.PostSharedBufferToScript(j.In, CoreWebView2SharedBufferAccess.ReadWrite,
            Json.Serialize(new Dictionary<string, object> { { "type", "split" }, { "cmd", "input" }, { "id", id } }));
    }

    static void Run(double id, bool hq, double seconds) {
        Job j = job;
        // Run is accepted once per job and only for the current id, so duplicate or stale requests
        // do nothing.
        if (j == null || j.Id != id || j.P != null) return;

        try {
            // The page has written the WAV already; it becomes a file for the engine to read, and the
            // shared buffer is let go.
            string wav = Path.Combine(j.Dir, "in.wav");
            using (Stream s = j.In.OpenStream())
            using (FileStream f = new FileStream(wav, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20)) {
                byte[] buf = new byte[1 << 20];
                // Copies exactly the byte count declared in "begin", stopping early if the stream
                // ends.
                long left = j.Bytes;
                while (left > 0) {
                    int n = s.Read(buf, 0, (int)Math.Min(buf.Length, left));
                    if (n <= 0) break;
                    f.Write(buf, 0, n);
                    left -= n;
                }
            }
            // The input buffer is freed before the engine starts, and nulling it keeps Finish from
            // disposing it again.
            j.In.Dispose();
            j.In = null;

            // Paths are quoted so folders with spaces survive, and the app's own process id is
            // passed with --parent.
            string args = "--model \"" + ModelFile + "\" --in \"" + wav + "\" --vocals \""
                + Path.Combine(j.Dir, "voice.wav") + "\" --music \"" + Path.Combine(j.Dir, "music.wav")
                + "\" --parent " + Process.GetCurrentProcess().Id
                + (hq ? " --hq" : "");

            ProcessStartInfo psi = new ProcessStartInfo(Exe, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = Program.AppDir;

            // Run is reached from WebMessageReceived on the UI thread. Process events fire on
            // other threads and are posted back through this context.
            SynchronizationContext ui = SynchronizationContext.Current;
            Process p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            p.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) {
                if (e.Data != null) Line(j, e.Data, ui);
            };
            // Standard error is read and discarded so its pipe cannot fill up and block the
            // engine.
            p.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e) { };
            p.Exited += delegate {
                ui.Post(delegate { Exited(j); }, null);
            };
            // P is set before starting, so Run rejects a second call and the watchdog's message
            // changes.
            j.P = p;
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            // The run may take ten minutes plus six seconds per second of sound for each pass.
            j.LastSign = DateTime.UtcNow;
            // Measured from Started, and non-positive seconds count as 1. E.g. 30 s already spent
            // on a 60 s clip in hq mode gives 30 + 600 + 60*6*2 = 1350.
            j.Limit = (DateTime.UtcNow - j.Started).TotalSeconds + 600 + Math.Max(1, seconds) * 6 * (hq ? SplitPassesHq : 1);
        } catch (Exception e) {
            Stop();
            Say("error", new Dictionary<string, object> { { "id", id }, { "message", "Couldn’t start the separation engine: " + e.Message } });
        }
    }

    /// <summary>
    /// Runs on the output-reading thread: job fields are set directly, while page messages are
    /// posted to the UI thread and dropped if the job has ended meanwhile.
    /// </summary>
    static void Line(Job j, string l, SynchronizationContext ui) {
        j.LastSign = DateTime.UtcNow;
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Recognised lines are "PROGRESS <number>", "DEVICE <kind> <name>", "ERROR <text>" and
        // "DONE <seconds>". Any line, recognised or not, refreshes LastSign.
        if (l.StartsWith("PROGRESS ")) {
            double v;
            if (double.TryParse(l.Substring(9), NumberStyles.Float, inv, out v)) {
                j.Pct = v;
                ui.Post(delegate {
                    if (job == j && !j.Ended)
                        Say("progress", new Dictionary<string, object> { { "id", j.Id }, { "pct", v } });
                }, null);
            }
        } else if (l.StartsWith("DEVICE ") && l.Length > 11) {
            // The name starts at index 11, after "DEVICE " and a three-letter kind plus space;
            // e.g. "DEVICE gpu X" gives gpu true and name "X".
            j.Device = l.Substring(7);
            ui.Post(delegate {
                if (job == j && !j.Ended)
                    Say("device", new Dictionary<string, object> { { "id", j.Id }, { "gpu", l.StartsWith("DEVICE gpu") }, { "name", l.Substring(11) } });
            }, null);
        } else if (l.StartsWith("ERROR ")) {
            // The last ERROR line wins; Exited shows it as the message.
            j.Error = l.Substring(6);
        } else if (l.StartsWith("DONE ")) {
            // A failed parse leaves Seconds at 0.
            double.TryParse(l.Substring(5), NumberStyles.Float, inv, out j.Seconds);
        }
    }

    static void Exited(Job j) {
        // The exit may arrive after Finish has killed the process or after the job was replaced;
        // it is ignored then.
        if (job != j || j.Ended) return;
        int code = -1;
        // The code stays -1 if the exit code cannot be read.
        try { j.P.WaitForExit(); code = j.P.ExitCode; } catch { }   // waits for the output to be read to the end

        string voice = Path.Combine(j.Dir, "voice.wav");
        // Success needs exit code 0 and a voice file; music.wav is not sent back.
        if (code == 0 && File.Exists(voice)) {
            CoreWebView2SharedBuffer outBuf = null;
            try {
                long n = new FileInfo(voice).Length;
                outBuf = Program.Env.CreateSharedBuffer((ulong)n);
                using (FileStream fs = new FileStream(voice, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                using (Stream os = outBuf.OpenStream())
                    fs.CopyTo(os, 1 << 20);

                // Finish runs before lastOut is stored, so the job is cleared and a later
                // "release" with this id can match.
                Finish(j);
                lastOut = outBuf;
                lastOutId = j.Id;
                core.PostSharedBufferToScript(outBuf, CoreWebView2SharedBufferAccess.ReadOnly,
                    Json.Serialize(new Dictionary<string, object> { { "type", "split" }, { "cmd", "result" }, { "id", j.Id }, { "device", j.Device }, { "seconds", j.Seconds } }));
                return;
            } catch (Exception e) {
                // On failure the buffer is freed unless it was already stored as lastOut, which
                // release or Stop will free.
                if (outBuf != null && outBuf != lastOut) outBuf.Dispose();
                j.Error = "Couldn’t hand the result back (" + e.Message + ").";
            }
        }

        // The engine's ERROR text comes first, then the message for code 3, then a generic message
        // with the code.
        string msg = j.Error ?? (code == 3
            ? "Britetix closed."
            : "The separation engine stopped unexpectedly (code " + code + ").");
        // These fragments in the engine's error mark a model-loading failure.
        if (j.Error != null && (j.Error.Contains("Load model") || j.Error.Contains("InvalidProtobuf")
                || j.Error.Contains("isn't the expected one"))) {
            // The engine couldn't use the model file. Dropping the marker makes the next download check
            // it again and fetch it fresh if it is damaged.
            try { if (File.Exists(OkFile)) File.Delete(OkFile); } catch { }
            msg = "The voice model couldn’t be loaded (it may be damaged). Try again: Britetix checks it and downloads it fresh if it is.";
        }
        Finish(j);
        Say("error", new Dictionary<string, object> { { "id", j.Id }, { "message", msg } });
    }

    static void Finish(Job j) {
        // Ended is set first so callbacks already queued see the job as over.
        j.Ended = true;
        if (j.Watch != null) { j.Watch.Stop(); j.Watch.Dispose(); }
        // Kills a still-running engine and waits up to five seconds for it to go.
        try { if (j.P != null && !j.P.HasExited) { j.P.Kill(); j.P.WaitForExit(5000); } } catch { }
        try { if (j.P != null) j.P.Dispose(); } catch { }
        try { if (j.In != null) j.In.Dispose(); } catch { }
        j.In = null;
        // Up to ten tries 100 ms apart. If the folder still will not go, it stays until Attach
        // clears TempRoot.
        for (int i = 0; i < 10; i++) {
            try { if (Directory.Exists(j.Dir)) Directory.Delete(j.Dir, true); }
            catch { Thread.Sleep(100); continue; }   // the engine may not have let go of its files yet
            break;
        }
        // Clears job only if it is still this one, so a newer job is left alone.
        if (job == j) job = null;
    }

    // ----------------------------------------------------------------- teardown

    public static void Stop() {
        // Ends any job, cancels any download and drops the last result; navigation calls it
        // through Attach.
        Job j = job;
        if (j != null) Finish(j);
        if (downloading != null) try { downloading.Cancel(); } catch { }
        if (lastOut != null) { try { lastOut.Dispose(); } catch { } lastOut = null; }
    }
}
