using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

/// <summary>
/// In-app updates: Britetix checks for a newer version, downloads it, and
/// copies the changed files over the install while it keeps running. Only the
/// program folder (js/, css/, tools/, assets/, version.json, Britetix.exe)
/// changes - songs and settings live elsewhere and are never touched.
/// </summary>
static class Updater {
    static readonly string Site = Environment.GetEnvironmentVariable("BRITETIX_UPDATES") ?? "https://updates.example/";
    static readonly string ManifestUrl = Site + "download/version.json";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    // Public key for update signatures.
    const string UpdateKey = "0IgtSe/axiwlLx6R3s/NiSBNUKauv6RU/UZqNsrGv9eZdHpPnbKE3Fblv0t7cQetHYy3kyg1Gl1d50DEo5jbyARJ/uvzwhrjTbLFBTNmadwjg0dCMJeHfCiGfGrPtDZqNJOqgQGMPUAGUiISo55YF0kkbw731+bt4BoJ3WBncJ3AhDXun3kedzjaJXPHxRwDUiYtzGfDP7Tb9uQvUM/sQ4ae0O3fva+NSNRARsQxASlzePFitQGDRSLnO/nDEvsoRvrFLfG4s91WKFzwUgK0OYmeCnR3a4/NINnSploLodZ19HccveVIV0sHvqGrUcL0xJTHuHgjaqOIsRtaiDTMNV1GhVM9eCIEwyaywETEODg3Iw5nDfyBnNMzk/aJQqDcXUN7iS5WiKZNZRvA159+gz7s7ABYJ2RuObGbvBcuNs6jaLzW2GVf8h93DkrjXLpJFmmipdLdjQS+dptNVyHLsDKPzz9V5UOWEiT465Er6xYsmBEdQVpUjS8zzlSovhn7";
    static readonly HttpClient Http = MakeClient();

    static HttpClient MakeClient() {
        // The |= adds TLS 1.2 and keeps the protocols already enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Britetix/" + Current());
        return client;
    }

    static string UpdatesDir { get { return Path.Combine(Program.DataDir, "updates"); } }

    /// The version.json manifest, wherever it lives (null if unreadable).
    static Dictionary<string, object> ReadVersionFile(string dir) {
        try {
            return Json.Deserialize<Dictionary<string, object>>(
                File.ReadAllText(Path.Combine(dir, "version.json")));
        } catch { return null; }
    }

    /// The version in Program.AppDir/version.json.
    public static string Current() {
        var m = ReadVersionFile(Program.AppDir);
        object v;
        // With no readable version this falls back to "0.0.0", so any valid signed version counts
        // as newer.
        return m != null && m.TryGetValue("version", out v) && v is string ? (string)v : "0.0.0";
    }

    /// True if version "a" is newer than "b".
    static bool Newer(string a, string b) {
        Version va, vb;
        // Parts compare as numbers, so "1.10" is newer than "1.9". A string that doesn't parse is
        // never newer.
        return Version.TryParse(a, out va) && Version.TryParse(b, out vb) && va > vb;
    }

    // --- talking to the page ---

    static CoreWebView2 core;
    static Form form;

    // Sends a message to the page, which shows it in the update banner.
    static void Post(object o) {
        // Failures are swallowed, including a call made before Attach has set core.
        try { core.PostWebMessageAsJson(Json.Serialize(o)); } catch { }
    }

    /// Connects the app. Called from Program once the webview is ready.
    public static void Attach(CoreWebView2 c, Form f) {
        core = c;
        form = f;
        Plugins.Attach(c, f);
        Splitter.Attach(c, f);
        // Only the app's own page may use the updater, not any page it links to.
        c.WebMessageReceived += (s, e) => {
            string raw;
            try { raw = e.WebMessageAsJson; } catch { return; }
            // Messages from any page other than the app's own are dropped before they are parsed.
            if (!Pack.IsAppUrl(e.Source ?? "")) return;
            OnMessage(raw);
        };
        // That is 21,600,000 ms, six hours. The Windows Forms timer ticks on the UI thread.
        var timer = new Timer { Interval = 6 * 60 * 60 * 1000 };
        timer.Tick += async delegate { await Check(false); };
        timer.Start();
    }

    // Messages from the page: { type:"update", cmd:"check"|"started"|"download"|"restart"|"hello" }
    static async void OnMessage(string raw) {
        Dictionary<string, object> m;
        try { m = Json.Deserialize<Dictionary<string, object>>(raw); } catch { return; }
        object type, cmd;
        if (m == null || !m.TryGetValue("type", out type) || "update" != type as string
            || !m.TryGetValue("cmd", out cmd)) return;
        switch (cmd as string) {
            case "check": await Check(true); break;
            case "started": TrialPassed(); break;
            case "download": await Download(); break;
            case "restart": Install(); break;
            case "hello":
                Hello();
                // Check again soon, so updates that became available after
                // the last check are picked up.
                await Task.Delay(4000);
                await Check(false);
                break;
        }
    }

    /// Runs each time the page opens: says which version is running, and if
    /// the version changed since last time, which one (and its notes), so the
    /// page can show or announce it. Also tidies up the previous update.
    static void Hello() {
        var cur = Current();
        var seen = Path.Combine(Program.DataDir, "version-seen.txt");
        string before = null, result = null;
        try { before = File.ReadAllText(seen).Trim(); } catch { }
        // result.txt is left by the update that just ran, so the page shows
        // it, once.
        try {
            var f = Path.Combine(UpdatesDir, "result.txt");
            if (File.Exists(f)) { result = File.ReadAllText(f).Trim(); File.Delete(f); }
        } catch { }
        try { File.WriteAllText(seen, cur); } catch { }
        var m = ReadVersionFile(Program.AppDir);
        object notes = null;
        if (m != null) m.TryGetValue("notes", out notes);
        Post(new { type = "update", state = "hello", current = cur, notes,
            updatedFrom = before != null && before != cur ? before : null,
            result });
        CleanUp();
        RemoveOldFiles();
        AppInstall.UpdateListedVersion(cur);
    }

    /// Removes extracted updates and downloads that are no longer needed.
    static void CleanUp() {
        // Nothing is removed while a download or install runs, or while a prepared update waits in
        // updates/.
        if (busy || staged != null || !Directory.Exists(UpdatesDir)) return;
        foreach (var dir in Directory.GetDirectories(UpdatesDir))
            try { Directory.Delete(dir, true); } catch { }
        foreach (var z in Directory.GetFiles(UpdatesDir, "*.zip"))
            try { File.Delete(z); } catch { }
    }

    // --- checking and downloading ---

    static bool busy = false;           // an update is downloading or installing

    // What's currently offered on the website (null if nothing newer).
    static Dictionary<string, object> latest;
    // A finished update, extracted under updates/ and waiting for "Update and
    // restart" (created once it has been checked that the files all match it).
    static string staged, stagedVersion;
    static List<string> changed;        // the files it needs to copy
    static bool needsRestart;           // whether an .exe or .dll changed

    // True if this folder is the source being developed (the build scripts are
    // here) rather than an installed copy.
    static bool IsSourceFolder() {
        return File.Exists(Path.Combine(Program.AppDir, "tools", "app", "Britetix.cs"));
    }

    /// True if the release carries a valid signature made with the key above.
    static bool Signed(Dictionary<string, object> m) {
        try {
            object v, h, s, sg;
            if (m == null || !m.TryGetValue("version", out v) || !m.TryGetValue("sha256", out h)
                || !m.TryGetValue("size", out s) || !m.TryGetValue("sig", out sg)) return false;
            var ver = v as string;
            var hash = h as string;
            var sig = sg as string;
            if (ver == null || hash == null || sig == null || s == null) return false;
            // The signed text is four lines: a fixed tag, the version, the hash in lower case and
            // the size in invariant digits. For example, version "1.2.3" with size 1048576 gives
            // "...\n1.2.3\n<hash>\n1048576". The manifest's hash may be in either case, but the
            // size must print exactly as it was signed.
            var message = System.Text.Encoding.UTF8.GetBytes(
                "britetix-update\n" + ver + "\n" + hash.ToLowerInvariant() + "\n"
                + Convert.ToInt64(s).ToString(System.Globalization.CultureInfo.InvariantCulture));
            using (RSA key = new RSACng()) {
                key.ImportParameters(new RSAParameters {
                    Modulus = Convert.FromBase64String(UpdateKey), Exponent = new byte[] { 1, 0, 1 } });
                return key.VerifyData(message, Convert.FromBase64String(sig),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        } catch { return false; }
    }

    static async Task Check(bool manual) {
        // Don't change (or re-report) things while a download or install is
        // in progress - the banner should keep showing what's happening.
        if (busy) return;
        try {
            // The ticks query string makes every request a new URL, so a cached copy of the
            // manifest is never returned.
            var json = await Http.GetStringAsync(ManifestUrl + "?t=" + DateTime.UtcNow.Ticks);
            latest = Json.Deserialize<Dictionary<string, object>>(json);
            var v = latest["version"] as string;
            // Only a newer version has to be signed. A manifest that isn't newer is never offered,
            // and Download checks both Newer and Signed again before using it.
            if (Newer(v, Current()) && !Signed(latest)) {
                latest = null;
                if (manual) Post(new { type = "update", state = "error",
                    message = "The update on updates.example isn’t signed by Britetix, so it wasn’t offered. Please let us know (help@updates.example)." });
            } else if (Newer(v, Current())) {
                // After a check, the banner should show what state things are
                // actually in: still working on an update that was already
                // prepared (e.g. if it was downloading again meanwhile),
                // offering it, or prepared and waiting to be restarted.
                if (staged != null && stagedVersion == v)
                    Post(new { type = "update", state = "ready", version = v, restart = needsRestart });
                else
                    Post(new { type = "update", state = "available", version = v,
                        notes = latest["notes"], size = latest["size"] });
            } else if (manual) {
                Post(new { type = "update", state = "current", version = Current() });
            }
        } catch (Exception e) {
            if (manual) Post(new { type = "update", state = "error", message = "Couldn’t reach updates.example (" + e.Message + ")" });
        }
    }

    static async Task Download() {
        if (busy || latest == null) return;
        busy = true;
        try {
            object ov, ou, oh, os;
            latest.TryGetValue("version", out ov); latest.TryGetValue("url", out ou);
            latest.TryGetValue("sha256", out oh); latest.TryGetValue("size", out os);
            var v = ov as string; var url = ou as string;
            var sha = (oh as string ?? "").ToLowerInvariant();
            if (v == null) throw new Exception("the update info is incomplete");
            if (!Signed(latest)) throw new Exception("the update isn’t signed by Britetix, so it wasn’t installed");
            // Two to four numeric parts of up to four digits each, e.g. "1.10.3". This matters
            // because v becomes part of the zip name and the extraction folder, so it can't hold
            // separators or "..".
            if (!System.Text.RegularExpressions.Regex.IsMatch(v, @"^\d{1,4}(\.\d{1,4}){1,3}$") || !Newer(v, Current()))
                throw new Exception("the update info isn’t valid");
            if (IsSourceFolder())
                throw new Exception("this is the source folder, so it isn’t updated (build a new one instead)");
            if (url == null || !url.StartsWith(Site, StringComparison.OrdinalIgnoreCase))
                throw new Exception("the update link isn’t from updates.example");

            Directory.CreateDirectory(UpdatesDir);
            var zipPath = Path.Combine(UpdatesDir, "Britetix-" + v + ".zip");
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
                resp.EnsureSuccessStatusCode();
                // Content-Length comes first, then the manifest size. With neither, total is 0 and
                // the progress stays at 0.
                var total = resp.Content.Headers.ContentLength ?? Convert.ToInt64(os ?? 0L);
                long got = 0; int lastPct = -1;
                using (var stream = await resp.Content.ReadAsStreamAsync())
                using (var file = File.Create(zipPath)) {
                    var buffer = new byte[64 * 1024]; int n;
                    while ((n = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                        await file.WriteAsync(buffer, 0, n);
                        got += n;
                        // For example, 3 MB of 12 MB gives 25. A message is posted only when the
                        // percentage changes, so there are at most about 101 of them.
                        int pct = total > 0 ? (int)(got * 100 / total) : 0;
                        if (pct != lastPct) { lastPct = pct; Post(new { type = "update", state = "downloading", pct }); }
                    }
                }
            }
            Post(new { type = "update", state = "verifying" });

            // Check it before copying anything into the program folder.
            string hash;
            using (var sha256 = SHA256.Create())
            using (var fz = File.OpenRead(zipPath)) {
                hash = BitConverter.ToString(sha256.ComputeHash(fz)).Replace("-", "").ToLowerInvariant();
            }
            // A missing hash becomes "" and fails the length check, so an update without a hash is
            // never staged.
            if (sha.Length != 64 || hash != sha) { File.Delete(zipPath); throw new Exception("the download was damaged, so it wasn’t installed"); }

            // Extract it to its own folder (not over the program files) and
            // check that it's the update itself, so a damaged or unexpected
            // download can't be applied later.
            var dir = Path.Combine(UpdatesDir, v);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            var fileList = new List<string>();
            bool anyBinary = false;
            using (var zip = ZipFile.OpenRead(zipPath)) {
                // Names are normalized to '/' before keying. Two entries that differ only by slash
                // direction throw here, and the whole download fails.
                var byName = zip.Entries.ToDictionary(e => e.FullName.Replace('\\', '/'), e => e);
                // The files might be at the top of the zip, or inside a single folder.
                var root = byName.Keys.FirstOrDefault(k => k.EndsWith("/index.html") && k.Count(ch => ch == '/') == 1);
                string prefix = root == null ? "" : root.Substring(0, root.Length - "index.html".Length);
                ZipArchiveEntry verEntry;
                if (!byName.ContainsKey(prefix + "index.html") || !byName.TryGetValue(prefix + "version.json", out verEntry)
                    || !byName.ContainsKey(prefix + "Britetix.exe"))
                    throw new Exception("the update is incomplete");
                using (var vs = new StreamReader(verEntry.Open()))
                    if (v != (Json.Deserialize<Dictionary<string, object>>(vs.ReadToEnd())["version"] as string))
                        throw new Exception("the update is the wrong version");
                foreach (var pair in byName) {
                    if (pair.Key.EndsWith("/")) continue;
                    if (!pair.Key.StartsWith(prefix)) continue;
                    var rel = pair.Key.Substring(prefix.Length).Replace('/', '\\');
                    // This rejects any ".." in the path, including names like "a..b". Inside then
                    // checks that the result stays in both the staging folder and the program
                    // folder.
                    if (rel.Contains("..")) continue;
                    if (!Inside(dir, rel) || !Inside(Program.AppDir, rel)) continue;
                    // Files identical to the installed ones are never extracted, so the staged
                    // folder and fileList hold only the changed files.
                    if (SameAsInstalled(pair.Value, Path.Combine(Program.AppDir, rel))) continue;
                    var target = Path.Combine(dir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    pair.Value.ExtractToFile(target, true);
                    fileList.Add(rel);
                    var ext = Path.GetExtension(rel).ToLowerInvariant();
                    if (ext == ".exe" || ext == ".dll") anyBinary = true;
                }
            }
            // On an earlier failure the zip stays behind, and CleanUp deletes it later.
            File.Delete(zipPath);
            // The signed manifest doesn't cover the pack, so check it against
            // the key the license confirms for the new version.
            if (!Pack.FromDisk) {
                var check = await License.FetchPack(v);
                if (License.PackKey(v) == null)
                    throw new Exception(License.Revoked(check) ? "your license no longer works"
                        : License.Str(check, "error") != null ? License.Str(check, "error")
                        : "couldn’t confirm your license for the new version. Check your internet connection");
                // When the pack didn't change, the installed pack must still verify against the
                // new version's key.
                var newPack = fileList.Contains("Britetix.pack")
                    ? Path.Combine(dir, "Britetix.pack") : Pack.File;
                if (!Pack.Verify(newPack, License.PackKey(v)))
                    throw new Exception("the update’s files don’t match its version, so it wasn’t installed");
            }
            // This is set only after every check has passed, so Install never sees a half-checked
            // update.
            staged = dir; stagedVersion = v; changed = fileList; needsRestart = anyBinary;
            Post(new { type = "update", state = "ready", version = v, restart = needsRestart });
        } catch (Exception e) {
            Post(new { type = "update", state = "error", message = "Update failed: " + e.Message });
        } finally {
            busy = false;
        }
    }

    // True if rel is a relative path that stays inside baseDir.
    static bool Inside(string baseDir, string rel) {
        try {
            // A ':' would name a drive or a stream, so it is refused.
            if (rel.Length == 0 || Path.IsPathRooted(rel) || rel.Contains(":")) return false;
            // The trailing backslash stops a folder like "App2" from matching the base "App".
            var baseFull = Path.GetFullPath(baseDir).TrimEnd('\\') + "\\";
            return Path.GetFullPath(Path.Combine(baseFull, rel)).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        } catch { return false; }
    }

    // Whether an entry already matches the installed copy (size first).
    static bool SameAsInstalled(ZipArchiveEntry e, string path) {
        // Comparing lengths first skips hashing most changed files. The entry's Length is its
        // uncompressed size.
        if (!File.Exists(path) || new FileInfo(path).Length != e.Length) return false;
        using (var sha = SHA256.Create()) {
            byte[] a, b;
            using (var s1 = e.Open()) a = sha.ComputeHash(s1);
            using (var s2 = File.OpenRead(path)) b = sha.ComputeHash(s2);
            return a.SequenceEqual(b);
        }
    }

    // --- installing ---

    /// Applies a prepared update: writes it into the program folder while it
    /// keeps running, then restarts if an exe or dll changed.
    static async void Install() {
        if (staged == null || busy) return;
        busy = true;
        var done = new List<string>();      // destinations already written
        var backedUp = new HashSet<string>();
        // version.json goes last, so Current() keeps reporting the old version until every other
        // file is in place.
        var order = changed.OrderBy(InstallOrder).ToList();
        // Undo walks done: it deletes each written file and restores the .old copy only where one
        // was made. Files that are new in this update are just removed.
        Action undo = () => {
            foreach (var t in done) {
                try {
                    if (File.Exists(t)) File.Delete(t);
                    if (backedUp.Contains(t)) File.Move(t + ".old", t);
                } catch { }
            }
            foreach (var rel in order) try {
                File.Delete(Path.Combine(Program.AppDir, rel) + ".new");
            } catch { }
        };
        bool replacedBinary = false;
        try {
            // Record what this will change and which exe/dll is replaced first,
            // and set up the trial start, BEFORE any file is replaced: a crash
            // or power cut between "exe replaced" and "marker written" would
            // otherwise leave a new exe that never starts, with the recovery
            // nowhere in place yet.
            File.WriteAllLines(Path.Combine(UpdatesDir, "old.txt"),
                order.Select(rel => Path.Combine(Program.AppDir, rel)).Where(File.Exists).Select(p => p + ".old"));
            // The count starts at 0, and CheckTrial raises it on each start.
            File.WriteAllLines(TrialFile, new[] { stagedVersion, "0" });
            // A new build under a name of its own, then rename it into place
            // (on the same volume, which makes that swap atomic). Copying over
            // a running file left half-written splices whenever something read
            // it mid-update.
            foreach (var rel in order) {
                var target = Path.Combine(Program.AppDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(Path.Combine(staged, rel), target + ".new", true);
                if (File.Exists(target)) {
                    // File.Move fails if the destination exists, so a .old left by an earlier
                    // update is removed first.
                    if (File.Exists(target + ".old")) File.Delete(target + ".old");
                    File.Move(target, target + ".old");
                    backedUp.Add(target);
                }
                // This is added before the final rename, so undo also covers a file whose original
                // was already moved to .old.
                done.Add(target);
                File.Move(target + ".new", target);
                var ext = Path.GetExtension(rel).ToLowerInvariant();
                if (ext == ".exe" || ext == ".dll") replacedBinary = true;
            }
            // Kept in its own register, so it can be removed once the new
            // version has started fine (and so the recovery knows what it can touch).
            File.WriteAllLines(Path.Combine(UpdatesDir, "old.txt"),
                backedUp.Select(p => p + ".old"));
            if (needsRestart) {
                // Let the page show that it's being replaced.
                await Task.Delay(1500);
                // An exe or dll can be locked for a moment by a WebView process
                // that's still closing; check the replaced files can be opened
                // before restarting into them.
                foreach (var t in done) using (File.OpenRead(t)) { }
            }
            // result.txt is written only when every file is in place. Hello shows it once and
            // deletes it.
            File.WriteAllText(Path.Combine(UpdatesDir, "result.txt"), "ok " + stagedVersion);
            // No "You're up to date" here: that notice is for checks the user
            // asked for, and this page confirms the new version by itself when
            // it opens.
        } catch (Exception e) {
            undo();
            try { File.Delete(TrialFile); File.Delete(Path.Combine(UpdatesDir, "old.txt")); } catch { }
            busy = false;
            Post(new { type = "update", state = "error",
                message = (replacedBinary
                    ? "The new Britetix.exe was blocked (your antivirus may have removed it), so your current version was kept. Get the update from updates.example instead."
                    : "Couldn’t install the update, so your current version was kept: " + e.Message) });
            return;
        }
        // Clearing staged lets CleanUp remove the extracted folder on the next Hello.
        staged = null; busy = false;
        if (!needsRestart) {                // only text and styles changed
            try { await Gate.Open(); }
            catch (Exception e) {
                Post(new { type = "update", state = "error", message = "Couldn’t open the update: " + e.Message });
            }
            return;
        }
        try {
            // Hide it while the new copy starts, but keep it in case that
            // fails (below).
            form.Hide();
            Process.Start(new ProcessStartInfo(Path.Combine(Program.AppDir, "Britetix.exe"), "--after-update") {
                UseShellExecute = false, WorkingDirectory = Program.AppDir });
        } catch (Exception e) {
            // The new copy couldn't start (blocked or missing). Each replaced
            // file was backed up as name.old, so those are put back.
            form.Show();
            undo();
            try { File.Delete(Path.Combine(UpdatesDir, "result.txt"));
                File.Delete(Path.Combine(UpdatesDir, "old.txt"));
                File.Delete(TrialFile); } catch { }
            Post(new { type = "update", state = "error",
                message = "The new Britetix couldn’t start (" + e.Message + "), so your current version was kept. Get the update from updates.example instead." });
            return;
        }
        // The form closes only after the new process started, so the old one stays available if
        // starting fails.
        form.Close();
    }

    // Other files first, then the pack, and version.json last.
    static int InstallOrder(string rel) {
        // OrderBy is stable, so files with the same rank keep the zip's order.
        if (rel.Equals("version.json", StringComparison.OrdinalIgnoreCase)) return 2;
        return rel.Equals("Britetix.pack", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
    }

    // ---- first trying out a new version ----
    // Install writes trial.txt (the version and a start count) just before the
    // new files take over. The page reports "started" once it runs; a version
    // that still hasn't after a few starts is rolled back to the .old copies.
    static string TrialFile { get { return Path.Combine(UpdatesDir, "trial.txt"); } }

    /// Called at startup, before the webview opens: rolls back a new version
    /// that never reported back. True if it did (and the app is reopening).
    public static bool CheckTrial() {
        try {
            if (!File.Exists(TrialFile)) return false;
            // The trial belongs to a license; with none there's nothing to
            // trial (and no way to report it).
            if (License.Key() == null) return false;
            var state = File.ReadAllLines(TrialFile);
            int attempts = 0;
            // A missing or unreadable count counts as 0. Starting from the 0 Install writes,
            // starts 1 and 2 are recorded and the third start without "started" rolls back.
            if (state.Length > 1) int.TryParse(state[1], out attempts);
            attempts++;
            // Allow a few starts before giving up: a version that hasn't been
            // heard from yet may only be slow to start, and a copy on a
            // network folder can fail to start once or twice for no real reason.
            if (attempts < 3) {
                File.WriteAllLines(TrialFile, new[] { state.Length > 0 ? state[0] : "", attempts.ToString() });
                return false;
            }
            return RollBack(state.Length > 0 ? state[0] : "the new version");
        } catch { return false; }
    }

    static bool RollBack(string version) {
        var oldFile = Path.Combine(UpdatesDir, "old.txt");
        var appBase = Path.GetFullPath(Program.AppDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var keep = new List<string>();
        bool exe = false;
        if (File.Exists(oldFile)) foreach (var p in File.ReadAllLines(oldFile)) {
            try {
                // Only existing .old files inside the program folder are restored. Other lines in
                // old.txt are ignored.
                if (!p.EndsWith(".old", StringComparison.OrdinalIgnoreCase)
                    || !Path.GetFullPath(p).StartsWith(appBase, StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(p)) continue;
                var target = p.Substring(0, p.Length - 4);      // back to name
                if (File.Exists(target)) {
                    // Set the new copy aside as .bad (a running exe or dll can
                    // be renamed, though not deleted), then put the old one back.
                    if (File.Exists(target + ".bad")) File.Delete(target + ".bad");
                    File.Move(target, target + ".bad");
                    keep.Add(target + ".bad");
                }
                File.Move(p, target);
                var ext = Path.GetExtension(target).ToLowerInvariant();
                if (ext == ".exe" || ext == ".dll") exe = true;
            } catch { }
        }
        // After this, old.txt lists the .bad copies, so RemoveOldFiles can delete them once
        // nothing holds them. The restored .old files no longer exist.
        try { File.WriteAllLines(oldFile, keep); } catch { }
        try { File.Delete(TrialFile); } catch { }
        MessageBox.Show("The update to Britetix " + version + " didn't start properly, " +
            "so Britetix went back to the version you had before. Your projects are fine.",
            "Britetix", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // When only page files went back, startup continues in this process with the restored
        // files.
        if (!exe) return false;     // only the page went back; nothing to relaunch
        try {
            Process.Start(new ProcessStartInfo(Path.Combine(Program.AppDir, "Britetix.exe"), "--after-update") {
                UseShellExecute = false, WorkingDirectory = Program.AppDir });
        } catch { }
        // This returns true even if starting the new process failed, since the rollback itself
        // already happened.
        return true;
    }

    /// The new version has been tried and works: drop the trial and the
    /// backups (now unused), so the next update makes new ones.
    static void TrialPassed() {
        try {
            if (!File.Exists(TrialFile)) return;
            File.Delete(TrialFile);
            RemoveOldFiles();
        } catch { }
    }

    /// Removes what updates left behind: the .old and .bad copies, and the
    /// loose page folders once the pages come from the pack. Only once the
    /// new version has started working, since until then the recovery needs them.
    public static void RemoveOldFiles() {
        // While a trial is pending, the .old copies are the only way back, so nothing is removed.
        if (File.Exists(TrialFile)) return;
        // GetFiles searches only the top of the program folder here. Nested .old and .bad files
        // are handled through old.txt below.
        foreach (var mask in new[] { "*.old", "*.bad" })
            try { foreach (var p in Directory.GetFiles(Program.AppDir, mask))
                try { File.Delete(p); } catch { } } catch { }
        // What updates recorded in old.txt, anywhere inside the app folder;
        // whatever can't be deleted yet stays listed.
        try {
            var oldFile = Path.Combine(UpdatesDir, "old.txt");
            if (File.Exists(oldFile)) {
                var appBase = Path.GetFullPath(Program.AppDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var keep = new List<string>();
                foreach (var p in File.ReadAllLines(oldFile))
                    try {
                        if ((p.EndsWith(".old", StringComparison.OrdinalIgnoreCase)
                             || p.EndsWith(".bad", StringComparison.OrdinalIgnoreCase))
                            && Path.GetFullPath(p).StartsWith(appBase, StringComparison.OrdinalIgnoreCase))
                            File.Delete(p);
                    } catch { keep.Add(p); }
                // Lines whose delete threw stay listed for the next try. An empty list removes the
                // file.
                if (keep.Count > 0) File.WriteAllLines(oldFile, keep);
                else File.Delete(oldFile);
            }
        } catch { }
        // The loose js, css and assets folders, once there's a pack and this
        // isn't the source folder.
        Func<string, bool> there = rel => File.Exists(Path.Combine(Program.AppDir, rel));
        if (File.Exists(Pack.File) && !there("tools\\app\\Britetix.cs")
            && there("js\\app.js") && there("js\\engine.js") && there("js\\pianoroll.js")
            && there("css\\style.css") && there("version.json"))
            foreach (var f in new[] { "js", "css", "assets" })
                try { var dir = Path.Combine(Program.AppDir, f);
                    if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
    }
}
