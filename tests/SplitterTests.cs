/*
 * Sends the page's split commands and checks the program's replies: the model download with resume
 * and cancel, the begin, run, cancel and release steps of one split, and an engine that can't load
 * its model. Audio goes in and out through shared buffers: begin makes the program post a
 * ReadWrite buffer that the page fills, and the result comes back as a ReadOnly buffer with the
 * result message attached. Only one split may run at a time, keyed by the id each command carries.
 */
using System.IO;
using Xunit;

// Page messages of type "split" from the app page, as the program joins them.
public class SplitterTests : AppTest
{
    /// <summary>
    /// The unfinished download sits next to the model file under the .part name.
    /// </summary>
    string Part { get { return Audio.ModelFile + ".part"; } }

    /// begin, then the page fills the input buffer with the clip
    static void Begin(int id, byte[] wav)
    {
        string clip = Path.Combine(Program.DataDir, "clip.wav");
        File.WriteAllBytes(clip, wav);
        // The program must answer with a ReadWrite buffer of exactly the clip's byte count before
        // fill copies the file into it.
        App.Page(new { type = "split", cmd = "begin", id, bytes = wav.Length });
        App.Wait("buffer ReadWrite " + wav.Length);
        App.Page("fill " + clip);
    }

    [Fact]
    public void Download_ResumesWithRange_DamagedFileDeleted_CancelAndStatus()
    {
        string site = Directory.CreateDirectory(Path.Combine(Program.DataDir, "site")).FullName;
        // The served model has the right size but is not the real model, so the finished download
        // fails its fingerprint check.
        using (var f = File.Create(Path.Combine(site, "model.onnx"))) f.SetLength(Splitter.ModelSize);
        Directory.CreateDirectory(Path.GetDirectoryName(Part));
        // The partial file holds all but the last 1 MiB (1048576 bytes), so the download should
        // resume with a Range request from byte had.
        long had = Splitter.ModelSize - (1 << 20);
        using (var f = File.Create(Part)) f.SetLength(had);
        var server = App.Serve(site, App.SitePort);
        try
        {
            App.OpenApp();
            App.Page(new { type = "split", cmd = "download" });
            string progress = App.Wait("\"state\":\"progress\"");
            // The got figure is taken from the progress JSON; being above had shows progress
            // counts from the bytes already there.
            Assert.True(long.Parse(progress.Split(new[] { "\"got\":" }, 0)[1].Split(',')[0]) > had);
            Assert.Contains("fingerprint didn’t match", App.Wait("\"state\":\"error\"", 60000));
            Assert.False(File.Exists(Part));
            // The server logs a single ranged request from had to the end, answered with 206.
            Assert.Equal("GET /model.onnx 206 bytes=" + had + "-", server.StandardOutput.ReadLine());

            App.Page(new { type = "split", cmd = "download" });
            App.Wait("\"state\":\"progress\"");
            App.Page(new { type = "split", cmd = "cancelDownload" });
            App.Wait("\"state\":\"cancelled\"");
            App.Page(new { type = "split", cmd = "status" });
            string status = App.Wait("\"cmd\":\"status\"");
            // After a cancel the partial file stays (FileInfo.Length would throw otherwise) and
            // its length is reported as partial, with no download or split running.
            Assert.Contains("\"engine\":true,\"model\":false,\"size\":" + Splitter.ModelSize + ",\"partial\":" + new FileInfo(Part).Length + ",\"downloading\":false,\"busy\":false", status);
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void Begin_WithoutModel_AndWhileBusy_ThenCancel()
    {
        App.OpenApp();
        App.Page(new { type = "split", cmd = "begin", id = 1, bytes = 1000 });
        Assert.Contains("The voice model isn’t downloaded yet.", App.Wait("\"cmd\":\"error\""));
        // PlaceModel(true) puts a loadable model in place, so the next begin gets its 1000-byte
        // buffer.
        Audio.PlaceModel(true);
        App.Page(new { type = "split", cmd = "begin", id = 2, bytes = 1000 });
        Assert.StartsWith("buffer ReadWrite 1000 ", App.Wait("buffer "));
        // Split 2 is still open, so a begin for id 3 is refused.
        App.Page(new { type = "split", cmd = "begin", id = 3, bytes = 1000 });
        Assert.Contains("Another split is still running", App.Wait("\"cmd\":\"error\""));
        App.Page(new { type = "split", cmd = "cancel", id = 2 });
        App.Wait("{\"id\":2,\"type\":\"split\",\"cmd\":\"cancelled\"}");
    }

    [Fact]
    public void WholeSplit_ResultIsTheVocalStem_ThenRelease()
    {
        float[] x;
        byte[] wav = Audio.Wav(44100, 2, 16, 100000, out x);
        string output = Path.Combine(Program.DataDir, "voice.wav");
        Audio.PlaceModel(true);
        App.OpenApp();
        Begin(7, wav);
        // A run reports the device first, then progress, and finally posts the result buffer with
        // the result message for id 7 on the cpu.
        App.Page(new { type = "split", cmd = "run", id = 7, hq = false, seconds = 2.3 });
        App.Wait("\"cmd\":\"device\"");
        App.Wait("\"cmd\":\"progress\"");
        Assert.Contains("{\"type\":\"split\",\"cmd\":\"result\",\"id\":7,\"device\":\"cpu ", App.Wait("buffer ReadOnly", 60000));
        App.Page("save " + output);
        App.Page(new { type = "split", cmd = "release", id = 7 });
        App.Page("save " + output + "2");
        App.Wait("error ");                                       // the released buffer is gone
        float[] v = Audio.Read(output, out int ch, out int rate);
        Assert.Equal(x.Length, v.Length);
        Audio.Near(0.4f * x[54321], v[54321]);
    }

    [Fact]
    public void RunningSplit_Cancelled()
    {
        float[] x;
        // Sixty seconds of stereo audio keeps the run busy long enough for the cancel to arrive,
        // and no result buffer may follow it within five seconds.
        byte[] wav = Audio.Wav(44100, 2, 16, 44100 * 60, out x);
        Audio.PlaceModel(true);
        App.OpenApp();
        Begin(8, wav);
        App.Page(new { type = "split", cmd = "run", id = 8, seconds = 60 });
        App.Page(new { type = "split", cmd = "cancel", id = 8 });
        App.Wait("{\"id\":8,\"type\":\"split\",\"cmd\":\"cancelled\"}");
        Assert.Null(App.Next("buffer ReadOnly", 5000));
    }

    [Fact]
    public void EngineCannotLoadModel_MarkerDropped()
    {
        float[] x;
        byte[] wav = Audio.Wav(44100, 1, 16, 1000, out x);
        // PlaceModel(false) puts a model the engine can't load; the error must reach the page and
        // no .ok marker may be left beside the model.
        Audio.PlaceModel(false);
        App.OpenApp();
        Begin(9, wav);
        App.Page(new { type = "split", cmd = "run", id = 9, seconds = 1 });
        Assert.Contains("couldn’t be loaded", App.Wait("\"cmd\":\"error\"", 60000));
        Assert.False(File.Exists(Audio.ModelFile + ".ok"));
    }
}
