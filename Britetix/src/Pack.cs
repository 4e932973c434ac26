using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

/// <summary>
/// Reads and serves the encrypted asset box Britetix.pack.
/// The pack is authenticated, decrypted and served from memory, so its assets are never
/// written to disk.
/// </summary>
static class Pack {
    public static bool FromDisk;   // assets are served from disk instead of the box
    static byte[] box;
    /// <summary>
    /// Maps a pack-relative path, compared case-insensitively, to an (offset into box, length)
    /// pair.
    /// </summary>
    static Dictionary<string, KeyValuePair<int, int>> index;

    public static string File { get { return System.IO.Path.Combine(Program.AppDir, "Britetix.pack"); } }
    public static bool IsOpen { get { return box != null || FromDisk; } }

    static readonly string Root = new Uri(Program.AppDir + "\\").AbsoluteUri;
    public static string AppUrl { get { return Root + "index.html"; } }
    public static bool IsAppUrl(string u) { return Rel(u) != null; }

    /// Pack-relative path ("sub/dir/name.ext") for anything under the install folder, "" for the
    /// root itself, null for URLs outside it.
    static string Rel(string u) {
        try {
            if (string.IsNullOrEmpty(u) || !u.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return null;
            string loc = System.IO.Path.GetFullPath(new Uri(u).LocalPath);
            // Ending root with exactly one separator lets "C:\App" and "C:\App\" behave the same,
            // and stops a sibling such as "C:\AppX\a" from passing the StartsWith test.
            string root = System.IO.Path.GetFullPath(Program.AppDir).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            // Adding a separator to loc makes a URL naming the folder itself equal root.
            if (string.Equals(loc + System.IO.Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase)) return "";
            return loc.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? loc.Substring(root.Length).Replace('\\', '/') : null;
        } catch { return null; }
    }

    public static string Version() {
        try {
            using (var fs = System.IO.File.OpenRead(File)) {
                var h = new byte[264];
                int n = fs.Read(h, 0, h.Length);
                // The header is an 8-byte magic, one length byte, then that many ASCII version
                // characters; 264 is 8 + 1 + 255, and h[8] > n - 9 rejects a length running past
                // the bytes read.
                if (n < 10 || Encoding.ASCII.GetString(h, 0, 8) != "VOLPACK1" || h[8] > n - 9) return null;
                return Encoding.ASCII.GetString(h, 9, h[8]);
            }
        } catch { return null; }
    }

    // domain-separated keys derived with HMAC-SHA256 over a label
    static byte[] Hmac(byte[] key, byte[] data, int len) {
        // Only the first len bytes of data are hashed, which lets Open tag the file without
        // copying off its trailing tag.
        using (var m = new HMACSHA256(key)) return m.ComputeHash(data, 0, len);
    }
    static byte[] Hmac(byte[] key, string s) { var b = Encoding.ASCII.GetBytes(s); return Hmac(key, b, b.Length); }

    public static bool Open(string hexKey) {
        try {
            // Convert.ToByte throws on a non-hex pair, and the catch turns that into false.
            if (hexKey == null || hexKey.Length != 64) return false;
            var key = new byte[32];
            for (int i = 0; i < 32; i++) key[i] = Convert.ToByte(hexKey.Substring(i * 2, 2), 16);
            var file = System.IO.File.ReadAllBytes(File);
            int body = file.Length - 32;
            // The body must hold the 9 header bytes, a 16-byte IV and at least 32 more bytes.
            if (body < 9 + 16 + 32) return false;
            // The MAC key is derived from the master key with the label "mac"; the tag covers
            // everything before the last 32 bytes, including header and version.
            var tag = Hmac(Hmac(key, "mac"), file, body);
            int diff = 0;
            // ORing every XOR instead of returning at the first mismatch keeps the comparison time
            // independent of where bytes differ.
            for (int i = 0; i < 32; i++) diff |= tag[i] ^ file[body + i];
            if (diff != 0) return false;                                   // wrong key or corrupt — reject
            // p skips magic, length byte and version; the IV starts at p and ciphertext runs from
            // p + 16 up to the tag.
            int p = 9 + file[8];
            var iv = new byte[16];
            Array.Copy(file, p, iv, 0, 16);
            byte[] raw;
            // A separate key, derived with the label "enc", is used for decryption.
            using (var aes = new AesCryptoServiceProvider { Key = Hmac(key, "enc"), IV = iv, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            using (var dec = aes.CreateDecryptor())
            using (var cs = new CryptoStream(new MemoryStream(file, p + 16, body - p - 16), dec, CryptoStreamMode.Read))
            using (var gz = new System.IO.Compression.GZipStream(cs, System.IO.Compression.CompressionMode.Decompress))
            using (var o = new MemoryStream()) { gz.CopyTo(o); raw = o.ToArray(); }
            // Decrypted layout: "VPK1", a 4-byte header length hl, hl bytes of UTF-8 JSON, then
            // the data region.
            if (Encoding.ASCII.GetString(raw, 0, 4) != "VPK1") return false;
            int hl = BitConverter.ToInt32(raw, 4);
            var header = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(raw, 8, hl));
            var idx = new Dictionary<string, KeyValuePair<int, int>>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Collections.IList e in (System.Collections.IList)header["files"]) {
                // Each entry is [name, offset, length] with offset relative to the data region;
                // with hl = 100 an offset of 0 becomes 108. A repeated name keeps the last entry.
                idx[(string)e[0]] = new KeyValuePair<int, int>(8 + hl + Convert.ToInt32(e[1]), Convert.ToInt32(e[2]));
            }
            // The fields change only after parsing succeeds, so a failed Open leaves the previous
            // state untouched.
            box = raw;
            index = idx;
            return true;
        } catch { return false; }
    }

    public static void Close() { box = null; index = null; }

    /// Integrity check without extraction.
    public static bool Verify(string path, string hexKey) {
        try {
            // Repeats Open's key parsing and tag check on any path, without decrypting.
            if (hexKey == null || hexKey.Length != 64) return false;
            var key = new byte[32];
            for (int i = 0; i < 32; i++) key[i] = Convert.ToByte(hexKey.Substring(i * 2, 2), 16);
            var file = System.IO.File.ReadAllBytes(path);
            int body = file.Length - 32;
            if (body < 9 + 16 + 32) return false;
            var tag = Hmac(Hmac(key, "mac"), file, body);
            int diff = 0;
            for (int i = 0; i < 32; i++) diff |= tag[i] ^ file[body + i];
            return diff == 0;
        } catch { return false; }
    }

    /// <summary>
    /// Extensions match case-insensitively; Bytes falls back to application/octet-stream for
    /// anything else.
    /// </summary>
    static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        {".html","text/html; charset=utf-8"},{".js","text/javascript; charset=utf-8"},{".css","text/css; charset=utf-8"},
        {".json","application/json"},{".png","image/png"},{".ico","image/x-icon"},{".svg","image/svg+xml"},
        {".webp","image/webp"},{".wav","audio/wav"},{".mp3","audio/mpeg"},{".woff2","font/woff2"},{".txt","text/plain; charset=utf-8"}
    };

    public static void Serve(CoreWebView2 core) {
        if (FromDisk) return;   // WebView2 serves the files from disk itself
        core.AddWebResourceRequestedFilter("file:///*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (sender, e) => {
            try { e.Response = Respond(e.Request.Uri); }
            catch { e.Response = Status(500, "Error"); }
        };
    }

    /// <summary>
    /// Responses carry an empty body and no-store.
    /// </summary>
    static CoreWebView2WebResourceResponse Status(int code, string text) {
        return Program.Env.CreateWebResourceResponse(
            new MemoryStream(new byte[0]), code, text, "Cache-Control: no-store");
    }

    /// Serve from the pack box in memory, with Cache-Control no-store.
    static CoreWebView2WebResourceResponse Bytes(byte[] b, int off, int len, string path) {
        string ct;
        if (!Types.TryGetValue(Path.GetExtension(path), out ct))
            ct = "application/octet-stream";
        // The stream covers only the entry's slice of the array and is read-only.
        return Program.Env.CreateWebResourceResponse(
            new MemoryStream(b, off, len, false), 200, "OK",
            "Content-Type: " + ct + "\r\nCache-Control: no-store");
    }

    static CoreWebView2WebResourceResponse Respond(string url) {
        string rel = Rel(url);
        if (rel == null) return Status(404, "Not Found");
        // A request for the folder itself is answered with index.html.
        if (rel == "") rel = "index.html";               // root request → documented entry point
        // helper-token.js is read from the tools folder on disk (not the box) at request time.
        if (rel.Equals("tools/helper-token.js", StringComparison.OrdinalIgnoreCase)) {
            try {
                string src = System.IO.File.ReadAllText(Path.Combine(Program.AppDir, "tools", "helper-token.js"));
                // The file is served only if it is a single assignment of a 16 to 128 character
                // token of letters, digits, underscores or hyphens, optionally followed by a line
                // break; anything else, or a read error, ends in 404.
                if (System.Text.RegularExpressions.Regex.IsMatch(src, "^window\\.VOLANIAN_HELPER_TOKEN = \"[A-Za-z0-9_\\-]{16,128}\";\\r?\\n?$"))
                    { var tb = Encoding.UTF8.GetBytes(src); return Bytes(tb, 0, tb.Length, rel); }
            } catch { }
            return Status(404, "Not Found");
        }
        KeyValuePair<int, int> ent;
        // Testing box first avoids a lookup on the null index left by Close or a failed first
        // Open.
        if (box == null || !index.TryGetValue(rel, out ent)) return Status(404, "Not Found");
        return Bytes(box, ent.Key, ent.Value, rel);
    }
}
