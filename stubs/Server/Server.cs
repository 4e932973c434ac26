// Stand-in for Britetix's servers, which can't be reached here: the licence server, the update
// site and the model download. It serves the files of one folder (GET, with Range) and refuses
// every licence call (POST under /api/): it never grants a key or a pack.
//   mono bin/StandInServer.exe FOLDER PORT
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

static class StandInServer
{
    static void Main(string[] args)
    {
        string root = Path.GetFullPath(args[0]);
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
        http.Start();
        Console.WriteLine("serving " + root + " at http://127.0.0.1:" + args[1] + "/");
        while (true)
        {
            HttpListenerContext c = http.GetContext();
            try { Answer(c, root); } catch (Exception e) { Console.WriteLine("error " + e.Message); }
            try { c.Response.Close(); } catch { }
        }
    }

    static void Answer(HttpListenerContext c, string root)
    {
        HttpListenerRequest q = c.Request;
        HttpListenerResponse r = c.Response;
        string path = Uri.UnescapeDataString(q.Url.AbsolutePath);
        string range = q.Headers["Range"];
        if (q.HttpMethod == "POST" && path.StartsWith("/api/"))
        {
            Console.WriteLine("POST " + path + " 403");
            byte[] no = Encoding.UTF8.GetBytes("{\"error\": \"This licence server refuses every request.\"}");
            r.StatusCode = 403;
            r.ContentType = "application/json";
            r.OutputStream.Write(no, 0, no.Length);
            return;
        }
        string file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
        if (q.HttpMethod != "GET" || !file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file))
        {
            Console.WriteLine(q.HttpMethod + " " + path + " 404");
            r.StatusCode = 404;
            return;
        }
        using (FileStream f = File.OpenRead(file))
        {
            long from = 0, to = f.Length - 1;
            Match m = Regex.Match(range ?? "", @"^bytes=(\d+)-(\d*)$");
            if (m.Success)
            {
                from = long.Parse(m.Groups[1].Value);
                if (m.Groups[2].Value != "") to = Math.Min(to, long.Parse(m.Groups[2].Value));
                if (from > to)
                {
                    r.StatusCode = 416;
                    r.Headers["Content-Range"] = "bytes */" + f.Length;
                    Console.WriteLine("GET " + path + " 416");
                    return;
                }
                r.StatusCode = 206;
                r.Headers["Content-Range"] = "bytes " + from + "-" + to + "/" + f.Length;
            }
            Console.WriteLine("GET " + path + " " + r.StatusCode + (m.Success ? " " + range : ""));
            r.ContentLength64 = to - from + 1;
            f.Position = from;
            byte[] buf = new byte[1 << 16];
            for (long left = to - from + 1; left > 0;)
            {
                int n = f.Read(buf, 0, (int)Math.Min(buf.Length, left));
                if (n <= 0) break;
                r.OutputStream.Write(buf, 0, n);
                left -= n;
            }
        }
    }
}
