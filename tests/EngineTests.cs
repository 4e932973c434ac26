/*
 * Runs the split executable as its own process, writing the input WAV into the data folder and
 * reading back the vocal and music WAVs it produces. A run's result is judged by its standard
 * output lines (DEVICE, PROGRESS, DONE, ERROR), its exit code and the samples of the outputs. The
 * model file given makes the vocal stem 0.4 times the input, so each sample check compares against
 * that share and the music stem holds the rest.
 */
using System.IO;
using System.Linq;
using Xunit;

// BritetixSplit.exe run as Splitter runs it: a process from the program's folder.
public class EngineTests : AppTest
{
    string Dir { get { return Program.DataDir; } }

    /// <summary>
    /// Standard output is read to its end before WaitForExit, since waiting first could hang once
    /// the child fills the pipe buffer.
    /// </summary>
    string Split(byte[] wav, string extra, out int exit)
    {
        File.WriteAllBytes(Path.Combine(Dir, "in.wav"), wav);
        var p = App.Run("BritetixSplit.exe", "--model \"" + Path.Combine(App.Dir, "stand-in-vocals.onnx") + "\" --in \"" + Path.Combine(Dir, "in.wav")
            + "\" --vocals \"" + Path.Combine(Dir, "v.wav") + "\" --music \"" + Path.Combine(Dir, "m.wav") + "\" " + extra);
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        exit = p.ExitCode;
        return output;
    }

    [Fact]
    public void StereoClip_VocalIsItsStemShare_AndStemsAddUpToInput()
    {
        float[] x;
        string output = Split(Audio.Wav(44100, 2, 16, 400000, out x), "", out int exit);
        Assert.Equal(0, exit);
        Assert.Contains("DEVICE cpu", output);
        Assert.Contains("PROGRESS 100.0", output);
        Assert.Contains("DONE ", output);
        float[] v = Audio.Read(Path.Combine(Dir, "v.wav"), out int ch, out int rate);
        float[] m = Audio.Read(Path.Combine(Dir, "m.wav"), out ch, out rate);
        Assert.Equal(x.Length, v.Length);
        // Every seventh sample is checked: a sample of 0.5 should come back as about 0.2 in the
        // vocal stem and 0.3 in the music stem, so the two add up to the input.
        for (int i = 0; i < x.Length; i += 7)
        {
            Audio.Near(0.4f * x[i], v[i]);
            Audio.Near(x[i], v[i] + m[i]);
        }
    }

    [Fact]
    public void Mono24BitAt48k_KeepsRateLengthAndChannels()
    {
        float[] x;
        Split(Audio.Wav(48000, 1, 24, 30000, out x), "", out int exit);
        Assert.Equal(0, exit);
        float[] v = Audio.Read(Path.Combine(Dir, "v.wav"), out int ch, out int rate);
        // Mono output must keep one channel, the 48000 rate and all 30000 samples, and is compared
        // with a tolerance of 0.01.
        Assert.Equal(new[] { 1, 48000, 30000 }, new[] { ch, rate, v.Length });
        Audio.Near(0.4f * x[15000], v[15000], 0.01);
    }

    [Fact]
    public void Hq_RunsTwoPasses_SameResult()
    {
        float[] x;
        string output = Split(Audio.Wav(44100, 2, 16, 400000, out x), "--hq", out int exit);
        Assert.Equal(0, exit);
        // With --hq there are two passes that each take half of the scale, so progress reads 0, 25
        // and 50 for the first and 75 and 100 for the second; Trim drops a carriage return left by
        // the split on newline.
        Assert.Equal(new[] { "PROGRESS 0", "PROGRESS 25.0", "PROGRESS 50.0", "PROGRESS 75.0", "PROGRESS 100.0" },
            output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("PROGRESS")).ToArray());
        float[] v = Audio.Read(Path.Combine(Dir, "v.wav"), out int ch, out int rate);
        Audio.Near(0.4f * x[123457], v[123457]);
    }

    [Fact]
    public void Errors_NotWavLeavesNoOutput_MissingPathPrintsUsage()
    {
        // A stale vocal file is written first, so the check after the failed run shows that old
        // output is removed, not merely left unwritten.
        File.WriteAllText(Path.Combine(Dir, "v.wav"), "stale");
        string output = Split(new byte[100], "", out int exit);
        Assert.Equal(1, exit);
        Assert.Contains("ERROR The audio isn't a WAV file.", output);
        Assert.False(File.Exists(Path.Combine(Dir, "v.wav")) || File.Exists(Path.Combine(Dir, "m.wav")));

        // Without --in the executable prints its usage and exits with 2, apart from the exit code
        // 1 used for bad audio.
        var p = App.Run("BritetixSplit.exe", "--model m.onnx --vocals v.wav --music m.wav");
        Assert.StartsWith("usage:", p.StandardOutput.ReadToEnd());
        p.WaitForExit();
        Assert.Equal(2, p.ExitCode);
    }
}
