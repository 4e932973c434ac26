using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

// The ONNX voice separator, with no Python.
//
// Running the model on a whole song at once is far too much for it, so the song is cut into
// 7.8-second windows that overlap by a quarter and rejoined with a tent-shaped weight; each sample
// is divided by the summed weight, so the rejoin adds up to 1 everywhere.
//
// Extra passes (channels swapped, input sign flipped, grid shifted) can be asked for; their results
// are averaged.
static class SplitMain {
    public const int SR = 44100;       // everything in this model is 44100 Hz stereo
    public const int SEG = 343980;     // one model input: 44100 * 7.8
    public const int VOCALS = 3;       // which of the four output stems is the singing
    public const int Stride = 257985;  // overlap-add hop: three quarters of a window
    // How many threads onnxruntime gets for intra-op work. 0 leaves it at the runtime's default.
    public static int Threads = 0;

    static int Main(string[] args) {
        string model = null, inPath = null, outVocals = null, outMusic = null;
        string passesArg = null;
        bool hq = false;
        int parent = 0;
        int threads = 0;
        for (int i = 0; i < args.Length; i++) {
            // v is null when a flag comes last. TryParse then fails and leaves 0, and a missing
            // path leads to the usage line.
            string a = args[i], v = i + 1 < args.Length ? args[i + 1] : null;
            if (a == "--model") { model = v; i++; }
            else if (a == "--in") { inPath = v; i++; }
            else if (a == "--vocals") { outVocals = v; i++; }
            else if (a == "--music") { outMusic = v; i++; }
            else if (a == "--parent") { int.TryParse(v, out parent); i++; }
            else if (a == "--threads") { int.TryParse(v, out threads); i++; }
            else if (a == "--passes") { passesArg = v; i++; }
            else if (a == "--hq") hq = true;
        }
        // Just loads the runtime, so a caller can tell a file that exists apart from one that
        // actually works.
        if (args.Length == 1 && args[0] == "--check")
            return Check();
        if (model == null || inPath == null || outVocals == null || outMusic == null) {
            Console.WriteLine("usage: GalneRel --model <onnx> --in <wav> --vocals <wav> " +
                              "--music <wav> [--hq] [--parent <pid>] [--threads <n>]");
            return 2;
        }
        // Model's constructor reads Threads, so it must be set before Separate runs.
        Threads = threads;
        // Ends this process when the parent process exits.
        if (parent > 0) WatchParent(parent);
        // Below normal rather than idle: idle only gets CPU that nothing else wants; below normal
        // still yields to foreground work.
        try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; }
        catch { /* best effort */ }
        try {
            var sw = Stopwatch.StartNew();
            Separate(model, inPath, outVocals, outMusic, hq, passesArg);
            // DONE is printed only after both stems are written.
            Say("DONE " + sw.Elapsed.TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture));
            return 0;
        } catch (Exception ex) {
            // Report the underlying error rather than its wrapper.
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            // Say what actually happened: running out of memory comes from the length of the recording.
            string m = ex is OutOfMemoryException ? "Not enough memory for a recording this long. Split a shorter clip."
                     : ex.Message;
            // Newlines are flattened so the error stays a single protocol line.
            Say("ERROR " + m.Replace('\r', ' ').Replace('\n', ' '));
            // The protocol: a stem is only valid if DONE came back. Never leave a truncated file
            // behind that a caller might take for a result.
            try { File.Delete(outVocals); } catch { }
            try { File.Delete(outMusic); } catch { }
            return 1;
        }
    }

    // Fails with the type and message of what the runtime rejected, rather than crashing later.
    static int Check() {
        try {
            // Touching the session-options type is what loads the native runtime.
            using (var so = new SessionOptions()) { so.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL; }
            Console.WriteLine("GalneRel ok: ONNX Runtime " + OrtEnv.Instance().GetVersionString());
            return 0;
        } catch (Exception ex) {
            Console.WriteLine("GalneRel broken: " + ex.GetType().Name + ": " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Serializes whole lines so concurrent callers don't interleave on the pipe.
    /// </summary>
    static readonly object sayLock = new object();
    public static void Say(string line) {
        // stdout is a pipe that the parent is already reading; flush every line so progress is live
        lock (sayLock) { Console.Out.WriteLine(line); Console.Out.Flush(); }
    }

    // Ends the process at once, without an orderly shutdown.
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern IntPtr GetCurrentProcess();
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern bool TerminateProcess(IntPtr process, uint exitCode);
    static void Quit(uint code) {
        Console.Out.Flush();
        try { TerminateProcess(GetCurrentProcess(), code); } catch { }
        // Reached only if TerminateProcess returned or isn't there (Mono).
        Environment.Exit((int)code);      // fallback if TerminateProcess failed
    }
    // If the parent dies without getting to stop us, a background thread waiting on it ends this
    // process too.
    static void WatchParent(int pid) {
        Process p;
        try { p = Process.GetProcessById(pid); }
        catch { Quit(3); return; }     // already gone
        var thread = new System.Threading.Thread(() => {
            // Mono can't wait on a process it didn't start, so there the lookup is repeated until
            // it fails.
            try { while (!p.WaitForExit(1000)) { System.Threading.Thread.Sleep(1000); Process.GetProcessById(pid); } } catch { }
            Quit(3);                          // 3 = parent gone
        }) { IsBackground = true };
        thread.Start();
    }

    static void Separate(string modelPath, string inPath, string outVocals, string outMusic,
                         bool hq, string passesArg) {
        int origRate;
        float[][] wav = Wav.Read(inPath, out origRate);
        // len is at the source rate. total (below) is at 44100, and the two differ when
        // resampling.
        int len = wav[0].Length;                                // at the source's own rate and length
        int ch = wav.Length;
        if (len == 0) throw new Exception("The clip is empty.");
        float[] L = wav[0], R = ch > 1 ? wav[1] : wav[0];
        if (origRate != SR) {                                   // the model only reads 44100
            L = Resampler.Convert(L, origRate, SR);
            // A mono source is resampled once and both channels share the same array.
            R = ch > 1 ? Resampler.Convert(R, origRate, SR) : L;
        }

        // Each pass is a set of letters: s = channels swapped, n = input sign flipped,
        // h/q/t = window grid shifted by a half, a quarter or three quarters of a hop.
        // The passes' results are averaged.
        var passes = new List<string>();
        if (passesArg != null) passes.AddRange(passesArg.Split(',').Where(x => x.Length > 0));
        else { passes.Add("0"); if (hq) passes.Add("n"); }      // 0 = plain pass, n = sign flip
        using (var model = new Model(modelPath)) {
            int total = L.Length;
            float[] accL = new float[total], accR = new float[total];
            // If a pass has several of h, q and t, the first in that order wins. The offsets are
            // 128992, 64496 and 193488 samples.
            var chunksPerPass = passes.Select(p => Chunks(total, p.Contains("h") ? Stride / 2
                                                                : p.Contains("q") ? Stride / 4
                                                                : p.Contains("t") ? Stride * 3 / 4 : 0)).ToList();
            // Progress counts windows across all passes, so it reaches 100 only after the last
            // pass.
            int totalSteps = chunksPerPass.Sum(c => c.Count), step = 0;
            Say("PROGRESS 0");
            for (int v = 0; v < passes.Count; v++) {
                bool swap = passes[v].Contains("s");
                bool flip = passes[v].Contains("n");
                var sumL = new float[total]; var sumR = new float[total]; var weight = new double[total];
                foreach (int start in chunksPerPass[v]) {
                    // A swap pass feeds R as left. RunChunk swaps the outputs back, so sumL and
                    // sumR stay in the song's left/right order.
                    model.RunChunk(swap ? R : L, swap ? L : R, start, swap, flip, sumL, sumR, weight);
                    step++;
                    Say("PROGRESS " + (100.0 * step / totalSteps).ToString("0.0", CultureInfo.InvariantCulture));
                }
                // Normalize by the summed overlap weight and average over the passes.
                for (int i = 0; i < total; i++) {
                    double w = weight[i];
                    // w is never zero here, because the windows cover every sample and the tent is
                    // positive everywhere.
                    accL[i] += (float)(sumL[i] / w / passes.Count);
                    accR[i] += (float)(sumR[i] / w / passes.Count);
                }
            }
            if (origRate != SR) {
                // Both channels are cut to the source's length; the resampled lengths otherwise
                // differ by a sample or two.
                accL = Fit(Resampler.Convert(accL, SR, origRate), len);
                accR = Fit(Resampler.Convert(accR, SR, origRate), len);
            }
            // accL and accR hold the vocal estimate's left and right channels. A mono source gets
            // their mean. The music is the source minus the vocals, so the two stems add up to the
            // input exactly.
            float[][] outV = new float[ch][], outM = new float[ch][];
            for (int c = 0; c < ch; c++) {
                var vocal = new float[len]; var music = new float[len];
                var original = wav[c];
                for (int i = 0; i < len; i++) {
                    float sv = ch == 1 ? 0.5f * (accL[i] + accR[i])
                                       : (c == 0 ? accL[i] : accR[i]);
                    vocal[i] = sv;
                    music[i] = original[i] - sv;
                }
                outV[c] = vocal; outM[c] = music;
            }
            Wav.WriteFloat(outVocals, outV, origRate);
            Wav.WriteFloat(outMusic, outM, origRate);
        }
    }

    static float[] Fit(float[] a, int n) {
        if (a.Length == n) return a;
        var r = new float[n];
        System.Array.Copy(a, r, Math.Min(n, a.Length));
        return r;
    }

    // Windows along the song at the stride. start is where a window's first sample goes into the
    // song; negative starts run off the front, and the last one stops at the end, so together they
    // cover every sample. `offset` shifts the whole grid (used by the h/q/t passes).
    static List<int> Chunks(int total, int offset) {
        var list = new List<int>();
        int start = -offset;
        while (true) {
            int s = start;
            // The last window is pulled back to end exactly at the song's end, but only when the
            // song is at least one window long. A shorter song gets a single window that runs off
            // the end. Example with total 600000 and offset 0: starts 0, then 257985, which is
            // clamped to 256020.
            if (s + SEG > total && total >= SEG) s = total - SEG;
            // A clamped start that lands on or before the previous start would repeat a window, so
            // the grid stops there instead.
            if (list.Count > 0 && s <= list[list.Count - 1]) break;
            list.Add(s);
            if (s + SEG >= total) break;
            start += Stride;
        }
        return list;
    }
}

// The separation model through ONNX Runtime on the CPU: one 7.8-second stereo window in, four
// stereo stems out, of which the vocal stem is used.
sealed class Model : IDisposable {
    InferenceSession session;
    string inName, outName;
    System.Runtime.InteropServices.GCHandle pinIn, pinOut;
    /// <summary>
    /// The layout is [left SEG samples][right SEG samples].
    /// </summary>
    readonly float[] inBuf = new float[2 * SEG];        // reused every pass
    /// <summary>
    /// Four stems by two channels by SEG, laid out [stem, channel, time].
    /// </summary>
    readonly float[] outBuf = new float[4 * 2 * SEG];
    readonly float[] weight = new float[SEG];           // the overlap tent, precomputed once

    public Model(string modelPath) {
        // The tent rises from near zero at a window's edges to 1 in its middle.
        const int rampLen = SEG / 2;
        // The tent never reaches zero: the first sample gets 1/171990 and the last 1/171990,
        // rising to exactly 1 at 171989 and 171990. So every sample a window covers gets a nonzero
        // weight, which the division in Separate depends on.
        for (int i = 0; i < SEG; i++)
            weight[i] = (float)(i < rampLen ? i + 1 : SEG - i) / rampLen;

        if (!File.Exists(modelPath))
            throw new Exception("The voice model isn't downloaded yet.");

        using (var so = new SessionOptions()) {
            so.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
            if (SplitMain.Threads > 0) so.IntraOpNumThreads = SplitMain.Threads;
            session = new InferenceSession(modelPath, so);
        }
        inName = session.InputMetadata.Keys.First();
        outName = session.OutputMetadata.Keys.First();
        var md = session.InputMetadata[inName].Dimensions;
        // The exported input is [batch, 2 channels, time].
        if (md.Length != 3 || md[1] != 2 || (md[2] > 0 && md[2] != SEG))
            throw new Exception("The voice model file isn't the expected one.");
        // Runs on CPU only.
        SplitMain.Say("DEVICE cpu " + (SplitMain.Threads > 0 ? SplitMain.Threads
                                         : Environment.ProcessorCount)
                       + (SplitMain.Threads > 0 ? " threads" : " logical cores"));
    }

    // One input window through the model. The vocal stem's left and right channels are added into
    // accL and accR with the tent weight, and the weight into accW. With `negate` the input's sign
    // is flipped and flipped back on the output; with `swapBack` the two output channels are
    // swapped back. Where the window runs off the song the input is zero.
    public void RunChunk(float[] L, float[] R, int start, bool swapBack, bool negate,
                         float[] accL, float[] accR, double[] accW) {
        int total = L.Length;
        // The clear is needed because the buffer is reused: without it, the zero-padded parts of
        // an edge window would keep samples from the previous window.
        System.Array.Clear(inBuf, 0, inBuf.Length);
        // Only the part of the window inside the song is copied. Example: start -128992 copies
        // song samples 0..214987 to window positions 128992 onward.
        int intoIn = Math.Max(0, start), intoOut = Math.Min(total, start + SEG);
        if (intoOut > intoIn) {
            System.Array.Copy(L, intoIn, inBuf, intoIn - start, intoOut - intoIn);
            System.Array.Copy(R, intoIn, inBuf, SEG + intoIn - start, intoOut - intoIn);
        }
        if (negate) for (int i = 0; i < inBuf.Length; i++) inBuf[i] = -inBuf[i];
        Run();
        float sign = negate ? -1f : 1f;
        // Only positions inside the song are accumulated; padded positions are dropped, so they
        // add no weight.
        for (int i = intoIn; i < intoOut; i++) {
            int s = i - start;                              // 0 .. SEG-1
            float w = weight[s];
            // output is [stem, channel, time] flattened; the vocal stem starts at VOCALS * 2 * SEG
            float vocalL = sign * outBuf[VocalsOffset + s];
            float vocalR = sign * outBuf[VocalsOffset + SEG + s];
            if (swapBack) {
                float t = vocalL; vocalL = vocalR; vocalR = t;
            }
            accL[i] += vocalL * w; accR[i] += vocalR * w; accW[i] += w;
        }
    }

    /// <summary>
    /// That is 2063880: the vocal stem's left channel starts there and its right channel SEG later.
    /// </summary>
    const int VocalsOffset = SplitMain.VOCALS * 2 * SEG;

    // The buffers are pinned once and handed to the runtime without copying.
    void Run() {
        // Pinned on first use and held until Dispose. The arrays are readonly, so the addresses
        // stay valid across runs.
        if (!pinIn.IsAllocated) {
            pinIn = System.Runtime.InteropServices.GCHandle.Alloc(inBuf, System.Runtime.InteropServices.GCHandleType.Pinned);
            pinOut = System.Runtime.InteropServices.GCHandle.Alloc(outBuf, System.Runtime.InteropServices.GCHandleType.Pinned);
        }
        using (var inT = OrtValue.CreateTensorValueWithData(OrtMemoryInfo.DefaultInstance,
                   TensorElementType.Float, new long[] { 1, 2, SEG }, pinIn.AddrOfPinnedObject(),
                   (long)inBuf.Length * 4))
        using (var outT = OrtValue.CreateTensorValueWithData(OrtMemoryInfo.DefaultInstance,
                   TensorElementType.Float, new long[] { 1, 4, 2, SEG }, pinOut.AddrOfPinnedObject(),
                   (long)outBuf.Length * 4))
        using (var run = new RunOptions()) {
            // The output goes straight into outBuf through the preallocated tensor, with nothing
            // returned to copy.
            session.Run(run, new[] { inName }, new[] { inT }, new[] { outName }, new[] { outT });
        }
    }

    /// <summary>
    /// Safe to call twice: each release is guarded.
    /// </summary>
    public void Dispose() {
        if (session != null) session.Dispose();
        session = null;
        if (pinIn.IsAllocated) pinIn.Free();
        if (pinOut.IsAllocated) pinOut.Free();
    }

    const int SEG = SplitMain.SEG;
}

// Windowed-sinc resampling (Kaiser window, beta 12), used to take the song's rate to the model's
// 44100 Hz and the stems back.
static class Resampler {
    // Output i reads input position i * fromRate / toRate, and each block of outputs is computed
    // in parallel; every thread writes its own samples.
    public static float[] Convert(float[] x, int fromRate, int toRate) {
        if (fromRate == toRate) return (float[])x.Clone();
        int g = Gcd(fromRate, toRate);
        // Example 48000 to 44100: gcd 300, so up 147 and down 160.
        int up = toRate / g, down = fromRate / g;
        // The cutoff is 0.955 of the lower Nyquist rate, in cycles per input sample. Example 48000
        // to 44100: 0.4387, giving width 72.9 and 148 taps.
        double rolloff = 0.5 * Math.Min(fromRate, toRate) * 0.955 / fromRate;
        double width = 64 / (2.0 * rolloff);
        int taps = (int)Math.Ceiling(width) * 2 + 2;
        long outLen = (long)Math.Ceiling((double)x.Length * up / down);
        var y = new float[outLen];

        // Only `up` distinct fractional positions exist (output i's is (i * down) % up over up);
        // precomputing their sinc windows leaves the per-sample work as the sum. Past 4096 of them
        // the table is capped at 4096 phases and each sample uses the nearest one below.
        int phases = up <= 4096 ? up : 4096;
        double[][] table = new double[phases][];
        int[] firstTap = new int[phases];
        double i0Beta = BesselI0(12.0);
        for (int p = 0; p < phases; p++) {
            double frac = (double)p / phases;                    // fractional input position of this phase
            // The taps start at the first integer offset more than width below the phase's
            // position, so they span the kernel's support on both sides.
            int fStart = (int)Math.Floor(frac - width) + 1;      // first tap's index minus position
            var w = new double[taps];
            for (int k = 0; k < taps; k++) {
                double d = (fStart + k - frac);
                double u = d / width;
                // A Kaiser-windowed sinc that is zero outside ±width. The 2*rolloff factor gives
                // the filter unity gain at DC.
                w[k] = Math.Abs(u) >= 1 ? 0
                     : 2 * rolloff * Sinc(2 * rolloff * d) * BesselI0(12.0 * Math.Sqrt(1 - u * u)) / i0Beta;
            }
            table[p] = w; firstTap[p] = fStart;
        }
        int n = x.Length;
        // The output is split into 65536-sample blocks, rounded up so the last partial block is
        // included.
        System.Threading.Tasks.Parallel.For(0, (int)((outLen + 65535) / 65536), blk => {
            long end = Math.Min(outLen, (long)(blk + 1) * 65536);
            for (long i = (long)blk * 65536; i < end; i++) {
                // Input position i*down/up is split into an integer sample lo and a phase t%up.
                // This is done in long because i*down overflows int for long outputs.
                long t = i * down;
                long lo = t / up;
                // When the table is capped, the exact phase (0..up-1) is scaled down to 0..4095
                // and rounded down.
                int p = phases == up ? (int)(t % up) : (int)(t % up * phases / up);
                double[] w = table[p]; long first = lo + firstTap[p];
                double sum = 0;
                // The fast path applies when every tap falls inside the input; otherwise samples
                // past either edge count as zero.
                if (first >= 0 && first + taps <= n) {
                    for (int k = 0; k < taps; k++) sum += w[k] * x[first + k];
                } else {
                    for (int k = 0; k < taps; k++) { long j = first + k; if (j >= 0 && j < n) sum += w[k] * x[j]; }
                }
                y[i] = (float)sum;
            }
        });
        return y;
    }

    static double Sinc(double x) {
        // The sinc limit at zero is taken directly to avoid dividing 0 by 0.
        if (Math.Abs(x) < 1e-12) return 1;
        double px = Math.PI * x;
        return Math.Sin(px) / px;
    }
    static double BesselI0(double x) {
        double sum = 1, term = 1, q = x * x / 4;
        // The power series for I0 is the sum of (x²/4)^k/(k!)². It stops once a term falls below
        // 1e-17 of the sum.
        for (int k = 1; k < 200; k++) { term *= q / ((double)k * k); sum += term; if (term < sum * 1e-17) break; }
        return sum;
    }
    static int Gcd(int a, int b) { while (b != 0) { int t = a % b; a = b; b = t; } return a; }
}

// 16/24/32-bit integer and 32/64-bit float WAV in. Output is always 32-bit float at the source's
// own rate.
static class Wav {
    public static float[][] Read(string path, out int rate) {
        using (var r = new BinaryReader(File.OpenRead(path))) {
            Func<string> id = () => System.Text.Encoding.ASCII.GetString(r.ReadBytes(4));
            if (id() != "RIFF") throw new Exception("The audio isn't a WAV file.");
            r.ReadUInt32();
            if (id() != "WAVE") throw new Exception("The audio isn't a WAV file.");
            int fmt = 0, ch = 0, bits = 0; rate = 0;
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length) {
                string cid = id();
                long size = r.ReadUInt32();
                // RIFF chunks are padded to an even length, so an odd size skips one extra byte.
                long next = r.BaseStream.Position + size + (size & 1);
                if (cid == "fmt ") {
                    fmt = r.ReadUInt16(); ch = r.ReadUInt16();
                    rate = (int)r.ReadUInt32(); r.ReadUInt32(); r.ReadUInt16();
                    bits = r.ReadUInt16();
                    // For the extensible format, this skips cbSize, valid bits and channel mask;
                    // the first two bytes of the subformat give the real format code.
                    if (fmt == 0xFFFE && size >= 40) { r.ReadUInt16(); r.ReadUInt16(); r.ReadUInt32(); fmt = r.ReadUInt16(); }
                } else if (cid == "data") {
                    // This also rejects a data chunk that comes before any fmt chunk, since ch and
                    // rate are still 0.
                    if (ch < 1 || rate < 1000 || rate > 768000)
                        throw new Exception("The WAV's format is missing.");
                    // A size of 0xFFFFFFFF, or one running past the file's end, is read as "the
                    // rest of the file".
                    if (size == 0xFFFFFFFF || r.BaseStream.Position + size > r.BaseStream.Length)
                        size = r.BaseStream.Length - r.BaseStream.Position;
                    int inBytes = bits / 8;
                    bool floatFmt = fmt == 3 && (bits == 32 || bits == 64);
                    if (!floatFmt && !(fmt == 1 && (bits == 16 || bits == 24 || bits == 32)))
                        throw new Exception("This WAV format isn't supported (" + fmt + "/" + bits + " bit).");
                    long frames = size / (inBytes * ch);
                    // The cap of 2^30-1 frames keeps each channel array within int indexing.
                    if (frames > 1073741823) throw new Exception("The clip is too long.");
                    int outCh = Math.Min(2, ch);                          // first two channels; rest ignored
                    var chans = new float[outCh][];
                    for (int c = 0; c < outCh; c++) chans[c] = new float[frames];
                    // read a few thousand frames at a time rather than the whole file in one allocation
                    var raw = new byte[inBytes * ch * 4096];      // one buffer, reused for every read
                    long at = 0;
                    while (at < frames) {
                        int want = (int)Math.Min(4096, frames - at), got = 0, bytes = want * inBytes * ch;
                        while (got < bytes) { int k = r.Read(raw, got, bytes - got); if (k <= 0) break; got += k; }
                        int have = got / (inBytes * ch);
                        for (int f = 0; f < have; f++) for (int c = 0; c < outCh; c++) {
                            int v = (f * ch + c) * inBytes;
                            float s = floatFmt ? (bits == 32 ? BitConverter.ToSingle(raw, v) : (float)BitConverter.ToDouble(raw, v))
                                : bits == 16 ? BitConverter.ToInt16(raw, v) / 32768f
                                : bits == 24 ? (float)(((raw[v] << 8) | (raw[v+1] << 16) | (raw[v+2] << 24)) >> 8) / 8388608f
                                : (float)(BitConverter.ToInt32(raw, v) / 2147483648.0);
                            chans[c][at + f] = s;
                        }
                        at += have;
                        if (have < want) break;                            // truncated file
                    }
                    // a header that overstated the length: hand back what was really there
                    if (at < frames) for (int c = 0; c < outCh; c++) Array.Resize(ref chans[c], (int)at);
                    return chans;
                }
                // This stops if a declared chunk runs past the end of the file.
                if (next > r.BaseStream.Length) break;
                r.BaseStream.Position = next;
            }
            throw new Exception("The WAV has no audio in it.");
        }
    }

    // 32-bit float WAV, interleaved, written in blocks of rows straight from the float buffers.
    public static void WriteFloat(string path, float[][] ch, int rate) {
        int n = ch.Length;
        long len = (long)ch[0].Length * n;
        string part = path + ".part";              // write beside, then swap: a failure mid-write leaves no half file at path
        using (var bw = new BinaryWriter(new FileStream(part, FileMode.Create, FileAccess.Write,
                                                         FileShare.None, 1 << 20))) {
            // The RIFF size is the 36 header bytes after this field plus the data bytes.
            bw.Write("RIFF".ToCharArray()); bw.Write((uint)(36 + len * 4));
            bw.Write("WAVE".ToCharArray()); bw.Write("fmt ".ToCharArray()); bw.Write(16u);
            bw.Write((ushort)3); bw.Write((ushort)n); bw.Write((uint)rate);
            // These are the byte rate and block align for 4-byte float samples.
            bw.Write((uint)(rate * n * 4)); bw.Write((ushort)(n * 4)); bw.Write((ushort)32);
            bw.Write("data".ToCharArray()); bw.Write((uint)(len * 4));
            int frames = ch[0].Length;
            var block = new byte[4096 * n * 4];               // reused for every block of rows
            for (int i = 0; i < frames; i += 4096) {
                int rows = Math.Min(4096, frames - i);
                for (int j = 0; j < rows; j++) for (int c = 0; c < n; c++)
                    Buffer.BlockCopy(ch[c], (i + j) * 4, block, (j * n + c) * 4, 4);
                bw.Write(block, 0, rows * n * 4);
            }
        }
        // File.Move fails when the target exists, so the old file is removed first.
        if (File.Exists(path)) File.Delete(path);
        File.Move(part, path);
    }
}
