using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

// License store + pack key client.
//
// The license key and the per-version pack keys (under a "packs" key) are held in a
// machine-bound, DPAPI-sealed store file; pack keys arrive from a /pack POST.
internal static class License {
    static readonly string Api = Environment.GetEnvironmentVariable("BRITETIX_LICENSE_API") ?? "https://license.example/api/";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static string StoreFile { get { return Path.Combine(Program.DataDir, "license.dat"); } }

    // stable per-machine + Windows login binding (machine SID/account)
    public static string Machine() {
        string id = "";
        try {
            // The 64-bit view makes a 32-bit process read the real key instead of the WOW6432Node
            // copy.
            using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey k = b.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                id = (k == null ? null : k.GetValue("MachineGuid") as string) ?? "";
        } catch {}
        // The hash also covers the user SID, so another Windows login on the same PC gets a
        // different id: 64 lowercase hex characters.
        string user = Environment.UserName;
        try { user = WindowsIdentity.GetCurrent().User.Value; } catch {}
        using (SHA256 h = SHA256.Create())
            return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes("britetix|" + id + "|" + user))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// The machine hash in the entropy means a store copied to another machine or login fails
    /// Unprotect and loads as null.
    /// </summary>
    static byte[] Entropy() { return Encoding.UTF8.GetBytes("Britetix license v1 " + Machine()); }

    // every license file carries the machine hash inside; a file for another machine
    // or one that cannot be unsealed reads as no license
    public static Dictionary<string, object> Load() {
        try {
            byte[] p = ProtectedData.Unprotect(File.ReadAllBytes(StoreFile), Entropy(), DataProtectionScope.CurrentUser);
            Dictionary<string, object> d = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(p));
            object mh;
            return d != null && d.TryGetValue("machine", out mh) && (mh as string) == Machine() ? d : null;
        } catch {
            return null;
        }
    }

    public static void Save(Dictionary<string, object> d) {
        d["machine"] = Machine();               // stored INSIDE the store itself too
        byte[] b = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(d)),
            Entropy(), DataProtectionScope.CurrentUser);
        // The store is written to .tmp and then swapped in, so an interrupted write leaves the
        // previous store whole. File.Replace needs an existing target, so the first save uses
        // Move.
        string tmp = StoreFile + ".tmp";
        File.WriteAllBytes(tmp, b);
        if (File.Exists(StoreFile)) File.Replace(tmp, StoreFile, null); else File.Move(tmp, StoreFile);
    }

    // POST to the licensing API : null on network failure
    public static async Task<Dictionary<string, object>> Post(string path, object body) {
        try {
            // The |= adds TLS 1.2 to the process-wide protocols without removing any.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (HttpClient http = new HttpClient()) {
                http.Timeout = TimeSpan.FromSeconds(20);
                HttpResponseMessage resp = await http.PostAsync(Api + path,
                    new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json"));
                string text = await resp.Content.ReadAsStringAsync();
                // An empty body becomes an empty map, and _status carries the HTTP code even for
                // error replies. Invalid JSON, a timeout or any other exception returns null.
                Dictionary<string, object> r = Json.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>();
                r["_status"] = (int)resp.StatusCode;
                return r;
            }
        } catch { return null; }
    }

    public static string Str(Dictionary<string, object> d, string k) {
        object v; return d != null && d.TryGetValue(k, out v) ? v as string : null;
    }
    public static bool Revoked(Dictionary<string, object> r) {
        // Only a real boolean true counts; a string "true" does not.
        object v; return r != null && r.TryGetValue("revoked", out v) && v is bool && (bool)v;
    }

    public static string Key() { return Str(Load(), "key"); }
    // pack key for a version, or null if that version isn't keyed
    public static string PackKey(string version) {
        Dictionary<string, object> d = Load();
        object pv;
        Dictionary<string, object> packs = d != null && d.TryGetValue("packs", out pv) ? pv as Dictionary<string, object> : null;
        return packs != null ? Str(packs, version) : null;
    }

    // Remember the pack key for a version; keep the three newest versions.
    public static void SavePack(string key, string version, string pack) {
        Dictionary<string, object> d = Load();
        // transient read failure would rebuild the store and drop other versions' keys
        for (int i = 0; d == null && i < 5 && File.Exists(StoreFile); i++) { Thread.Sleep(200); d = Load(); }
        // A different licence key starts a fresh store, dropping every saved pack key.
        if (d == null || Str(d, "key") != key)
            d = new Dictionary<string, object> { { "key", key }, { "since", DateTime.UtcNow.ToString("s") } };
        object pv;
        Dictionary<string, object> packs = d.TryGetValue("packs", out pv) && pv is Dictionary<string, object> ? (Dictionary<string, object>)pv : new Dictionary<string, object>();
        packs[version] = pack;
        // Versions that don't parse (e.g. "3") sort as 0.0 and go first. From 2.0, 1.10, 1.9 and
        // 1.2, the store keeps 2.0, 1.10 and 1.9. ToList copies the keys so removing entries
        // doesn't break the enumeration.
        foreach (string old in packs.Keys.OrderByDescending(v => { Version p; return Version.TryParse(v, out p) ? p : new Version(0, 0); }).Skip(3).ToList())
            packs.Remove(old);
        d["packs"] = packs;
        Save(d);
    }

    public static void Clear() {
        try { if (File.Exists(StoreFile)) File.Delete(StoreFile); } catch {}
    }

    // null = no license key stored; otherwise the server response (null on network failure)
    public static async Task<Dictionary<string, object>> FetchPack(string version) {
        string key = Key();
        // No network call without a stored key; the caller sees the same null as a network
        // failure.
        if (key == null) return null;
        Dictionary<string, object> r = await Post("pack",
            new { key = key, machine = Machine(), version = version });
        string pack = Str(r, "pack");
        // Only a 64-character lowercase hex pack is stored, but the server reply is returned
        // either way.
        if (pack != null && Regex.IsMatch(pack, "^[0-9a-f]{64}$"))
            SavePack(key, version, pack);
        return r;
    }
}
