// STAND-IN for the web services Vallalin calls, as one small server on 127.0.0.1 only
// (stubs/run starts it in the background and points the program at it through environment
// variables; the defaults stay the real addresses). It is not those services: it does their work
// on this machine's files.
//   /vt/api/v3/         VirusTotal v3: GET files/{sha256}, POST files (multipart), GET analyses/{id}.
//                       Keys are those listed in <data>/vt-keys.txt (401 otherwise); more than 4
//                       requests a minute from one key get 429. An uploaded file is analysed by a
//                       few named engines: the EICAR test string is malicious, anything else clean.
//   /update/            the update server: version.json and the files of <data>/update/; in
//                       version.json, {base} stands for this server's /update/ address.
//   /github/            GitHub's releases/latest of Sandboxie-Plus, built from <data>/sandboxie/:
//                       the installer by its name (Sandboxie-Plus-<arch>-v<version>.exe) and a
//                       computed sha256-checksums.txt; files under /github/download/.
// Usage: WebStandIn.exe <port> <data folder>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Start binds one HttpListener to the loopback prefix and hands each request to the thread pool,
/// so handlers run at the same time. The per-key call times and the analysis times are the only
/// shared state, and each sits under its own lock. Serve routes by path prefix and answers any
/// exception with a 500 carrying its message. Upload stores the report that a later GET
/// files/{sha256} returns and notes when its analysis id was made, which the analyses handler
/// compares with the clock.
/// </summary>
public static class WebStandIn
{
    const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    static readonly string[] Engines = { "Kaspersky", "ESET-NOD32", "DrWeb", "Microsoft", "BitDefender", "Avast" };
    static string data;
    static string prefix;
    static readonly Dictionary<string, List<DateTime>> calls = new Dictionary<string, List<DateTime>>();
    static readonly Dictionary<string, DateTime> analyses = new Dictionary<string, DateTime>();

    static int Main(string[] args)
    {
        Start(int.Parse(args[0]), args[1]);
        Console.WriteLine("Web stand-in on " + prefix);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>Starts serving in the background; returns the base address.</summary>
    public static string Start(int port, string dataDir)
    {
        data = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(Path.Combine(data, "vt"));
        prefix = "http://127.0.0.1:" + port + "/";
        HttpListener l = new HttpListener();
        l.Prefixes.Add(prefix);
        l.Start();
        new Thread(delegate()
        {
            while (true)
            {
                HttpListenerContext c = l.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Serve(c); });
            }
        }) { IsBackground = true }.Start();
        return prefix;
    }

    static void Serve(HttpListenerContext c)
    {
        try
        {
            string path = c.Request.Url.AbsolutePath;
            if (path.StartsWith("/vt/api/v3/")) Vt(c, path.Substring(11));
            else if (path == "/update/version.json") Version(c);
            else if (path.StartsWith("/update/")) File(c, Path.Combine(data, "update", Uri.UnescapeDataString(path.Substring(8))));
            else if (path == "/github/repos/sandboxie-plus/Sandboxie/releases/latest") Release(c);
            else if (path.StartsWith("/github/download/")) Download(c, Uri.UnescapeDataString(path.Substring(17)));
            else Send(c, 404, "{\"error\":\"not found\"}");
        }
        catch (Exception e) { try { Send(c, 500, e.Message); } catch { } }
    }

    static void Send(HttpListenerContext c, int code, string body)
    {
        byte[] b = Encoding.UTF8.GetBytes(body);
        c.Response.StatusCode = code;
        c.Response.ContentType = "application/json";
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.Close();
    }

    static void File(HttpListenerContext c, string file)
    {
        if (!System.IO.File.Exists(file)) { Send(c, 404, "{\"error\":\"not found\"}"); return; }
        byte[] b = System.IO.File.ReadAllBytes(file);
        c.Response.StatusCode = 200;
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.Close();
    }

    // version.json may name its files as {base}…, the address this server has now.
    static void Version(HttpListenerContext c)
    {
        string f = Path.Combine(data, "update", "version.json");
        if (!System.IO.File.Exists(f)) { Send(c, 404, "{\"error\":\"not found\"}"); return; }
        Send(c, 200, System.IO.File.ReadAllText(f).Replace("{base}", prefix + "update/"));
    }

    static string Json(object o) { return new JavaScriptSerializer().Serialize(o); }

    static string Sha256(byte[] b)
    {
        using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
    }

    // ---------------- VirusTotal ----------------

    static void Vt(HttpListenerContext c, string rest)
    {
        string key = c.Request.Headers["x-apikey"] ?? "";
        string keys = Path.Combine(data, "vt-keys.txt");
        bool known = key != "" && System.IO.File.Exists(keys) && Array.Exists(System.IO.File.ReadAllLines(keys), delegate(string k) { return k.Trim() == key; });
        if (!known) { Send(c, 401, Json(new { error = new { code = "WrongCredentialsError", message = "Wrong API key" } })); return; }
        lock (calls)
        {
            List<DateTime> l;
            if (!calls.TryGetValue(key, out l)) calls[key] = l = new List<DateTime>();
            l.RemoveAll(delegate(DateTime t) { return (DateTime.UtcNow - t).TotalSeconds >= 60; });
            if (l.Count >= 4) { Send(c, 429, Json(new { error = new { code = "QuotaExceededError", message = "Quota exceeded" } })); return; }
            l.Add(DateTime.UtcNow);
        }
        if (c.Request.HttpMethod == "GET" && rest.StartsWith("files/"))
        {
            string report = Path.Combine(data, "vt", rest.Substring(6).ToLowerInvariant() + ".json");
            // Only reports uploaded to this server or placed in <data>/vt are found, unlike
            // VirusTotal, which also knows files that others have submitted. Any id that is not 64
            // hex digits gives 404.
            if (!Regex.IsMatch(rest.Substring(6), "^[0-9a-fA-F]{64}$") || !System.IO.File.Exists(report)) { Send(c, 404, Json(new { error = new { code = "NotFoundError", message = "File not found" } })); return; }
            Send(c, 200, System.IO.File.ReadAllText(report));
        }
        else if (c.Request.HttpMethod == "POST" && rest == "files") Upload(c);
        else if (c.Request.HttpMethod == "GET" && rest.StartsWith("analyses/"))
        {
            DateTime at;
            string id = rest.Substring(9);
            lock (analyses) if (!analyses.TryGetValue(id, out at)) { Send(c, 404, Json(new { error = new { code = "NotFoundError" } })); return; }
            // The analysis is queued for the first two seconds, as VirusTotal keeps it waiting.
            string status = (DateTime.UtcNow - at).TotalSeconds < 2 ? "queued" : "completed";
            Send(c, 200, Json(new { data = new { id = id, type = "analysis", attributes = new { status = status } } }));
        }
        else Send(c, 404, Json(new { error = new { code = "NotFoundError" } }));
    }

    static void Upload(HttpListenerContext c)
    {
        byte[] body;
        using (MemoryStream ms = new MemoryStream()) { c.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
        string boundary = "--" + Regex.Match(c.Request.ContentType ?? "", "boundary=(.+)$").Groups[1].Value.Trim('"');
        string text = Encoding.GetEncoding(28591).GetString(body);
        int head = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        int end = text.IndexOf("\r\n" + boundary, head + 4, StringComparison.Ordinal);
        if (boundary == "--" || head < 0 || end < 0) { Send(c, 400, Json(new { error = new { code = "BadRequestError" } })); return; }
        string name = Regex.Match(text.Substring(0, head), "filename=\"([^\"]*)\"").Groups[1].Value;
        byte[] file = new byte[end - head - 4];
        Array.Copy(body, head + 4, file, 0, file.Length);
        string sha = Sha256(file);
        bool bad = Encoding.GetEncoding(28591).GetString(file).Contains(Eicar);
        Dictionary<string, object> results = new Dictionary<string, object>();
        foreach (string e in Engines)
            results[e] = new Dictionary<string, object> { { "category", bad ? "malicious" : "undetected" }, { "engine_name", e }, { "result", bad ? "EICAR-Test-File" : null } };
        var report = new
        {
            data = new
            {
                id = sha,
                type = "file",
                attributes = new Dictionary<string, object>
                {
                    { "last_analysis_date", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds },
                    { "type_description", Path.GetExtension(name).TrimStart('.').ToUpperInvariant() },
                    { "meaningful_name", Encoding.UTF8.GetString(Encoding.GetEncoding(28591).GetBytes(name)) },
                    { "popular_threat_classification", bad ? (object)new { suggested_threat_label = "eicar/test" } : null },
                    { "last_analysis_stats", new { malicious = bad ? Engines.Length : 0, suspicious = 0, undetected = bad ? 0 : Engines.Length, harmless = 0, timeout = 0 } },
                    { "last_analysis_results", results }
                }
            }
        };
        System.IO.File.WriteAllText(Path.Combine(data, "vt", sha + ".json"), Json(report));
        string id = Convert.ToBase64String(Encoding.ASCII.GetBytes(sha + ":" + DateTime.UtcNow.Ticks)).TrimEnd('=');
        lock (analyses) analyses[id] = DateTime.UtcNow;
        Send(c, 200, Json(new { data = new { type = "analysis", id = id } }));
    }

    // ---------------- GitHub ----------------

    static void Release(HttpListenerContext c)
    {
        string dir = Path.Combine(data, "sandboxie");
        string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir, "Sandboxie-Plus-*-v*.exe") : new string[0];
        if (files.Length == 0) { Send(c, 404, Json(new { message = "Not Found" })); return; }
        Array.Sort(files);
        string version = Regex.Match(Path.GetFileName(files[files.Length - 1]), @"-v([\d.]+)\.exe$").Groups[1].Value;
        List<object> assets = new List<object>();
        StringBuilder sums = new StringBuilder();
        foreach (string f in files)
        {
            if (Regex.Match(Path.GetFileName(f), @"-v([\d.]+)\.exe$").Groups[1].Value != version) continue;
            string n = Path.GetFileName(f);
            assets.Add(new { name = n, size = new FileInfo(f).Length, browser_download_url = prefix + "github/download/" + Uri.EscapeDataString(n) });
            sums.Append(Sha256(System.IO.File.ReadAllBytes(f))).Append("  ").Append(n).Append('\n');
        }
        System.IO.File.WriteAllText(Path.Combine(dir, "sha256-checksums.txt"), sums.ToString());
        assets.Add(new { name = "sha256-checksums.txt", size = sums.Length, browser_download_url = prefix + "github/download/sha256-checksums.txt" });
        // GitHub's reply carries many more fields; this one has only tag_name, prerelease and
        // assets.
        Send(c, 200, Json(new { tag_name = "v" + version, prerelease = false, assets = assets }));
    }

    static void Download(HttpListenerContext c, string name)
    {
        File(c, Path.Combine(data, "sandboxie", Path.GetFileName(name)));
    }
}
