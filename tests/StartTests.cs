/*
 * Checks start-up: the program started on its own with no pack shows the broken screen and writes
 * its migration marker, the activate screen prefills a key found in license.txt, and the split
 * executable's --check reports its runtime.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

public class StartTests : AppTest
{
    [Fact]
    public void Start_WithoutPack_ShowsBrokenScreen()
    {
        // The program runs as its own process, with the test's data folder passed through the
        // environment variable.
        var p = App.Run("Britetix.exe", "", new Dictionary<string, string> { { "BRITETIX_DATA", Program.DataDir } });
        try
        {
            string line;
            // Output is skipped up to the first document line; if the process ends first, line is
            // null and the check fails.
            while ((line = p.StandardOutput.ReadLine()) != null && !line.StartsWith("document ")) { }
            Assert.Contains("\"mode\":\"broken\"", line);
            Assert.True(File.Exists(Path.Combine(Program.DataDir, "migrated.txt")));
        }
        finally { p.Kill(); }
    }

    [Fact]
    public void ActivateScreen_FillsKeyFromLicenseTxt()
    {
        App.PackHeader("1.2.3");
        // Blank lines and spaces are skipped, so the first key line is found trimmed as
        // BTX-FOUND-KEY and the line after it is ignored.
        File.WriteAllText(Path.Combine(App.Dir, "license.txt"), "\n  BTX-FOUND-KEY  \nsecond\n");
        App.Show();
        string doc = App.Wait("document ");
        Assert.Contains("\"mode\":\"activate\"", doc);
        Assert.Contains("\"found\":\"BTX-FOUND-KEY\"", doc);
    }

    [Fact]
    public void SplitCheck_NamesOnnxRuntime()
    {
        // --check exits with 0 and names ONNX Runtime as the engine it loaded.
        var p = App.Run("BritetixSplit.exe", "--check");
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        Assert.Contains("ok: ONNX Runtime", output);
    }
}
