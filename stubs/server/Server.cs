// Stand-in for the three servers that the scanner sends to: the Discord webhook, the server's API
// and its portal. One local server on 127.0.0.1 does their work as the scanner expects it, and keeps
// each request's body in a folder, one file a request (NNNN-discord.txt, NNNN-api.json,
// NNNN-portal.json), for a tester to read.
//   POST /discord               multipart form with payload_json (JSON) and files[n]: 204, or 400
//                               when payload_json is missing or is not JSON
//   POST /api/report            the JSON report, with X-Api-Key: 200, or 401 on a wrong key
//   GET  /api/scanner/report    X-Scanner-Key and X-Case-Code: 200 for a known code, else 401 or
//                               404 with {"error": "..."}; POST also keeps the report and answers
//                               {"caseCode": "..."}
// Start: mono Server.exe --port 5080 --dir received --api-key KEY --scanner-key KEY --codes A,B
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public class FakeServer
{
    readonly HttpListener listener = new HttpListener();
    readonly string dir, apiKey, scannerKey;
    readonly HashSet<string> codes;
    int count;

    public FakeServer(int port, string dir, string apiKey, string scannerKey, IEnumerable<string> codes)
    {
        this.dir = dir; this.apiKey = apiKey; this.scannerKey = scannerKey;
        this.codes = new HashSet<string>(codes, StringComparer.OrdinalIgnoreCase);
        Directory.CreateDirectory(dir);
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    public static void Main(string[] args)
    {
        var a = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2) a[args[i].TrimStart('-')] = args[i + 1];
        string Arg(string k, string d) => a.TryGetValue(k, out var v) ? v : d;
        var s = new FakeServer(int.Parse(Arg("port", "5080")), Arg("dir", "received"), Arg("api-key", ""),
            Arg("scanner-key", ""), Arg("codes", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        s.Start();
        Console.WriteLine("In ascolto su http://127.0.0.1:" + Arg("port", "5080") + "/, richieste in " + Path.GetFullPath(Arg("dir", "received")));
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch { return; }
                try { Handle(c); } catch (Exception e) { Reply(c, 500, "{\"error\": " + Json(e.Message) + "}"); }
            }
        }) { IsBackground = true }.Start();
    }

    public void Stop() => listener.Close();

    void Handle(HttpListenerContext c)
    {
        var req = c.Request;
        byte[] body;
        using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }
        string path = req.Url.AbsolutePath.TrimEnd('/');
        if (path == "/discord" && req.HttpMethod == "POST")
        {
            Keep("discord.txt", body);
            var m = Regex.Match(req.ContentType ?? "", "boundary=\"?([^\";]+)\"?");
            string payload = m.Success ? Part(Encoding.UTF8.GetString(body), m.Groups[1].Value, "payload_json") : null;
            if (payload == null) { Reply(c, 400, "{\"message\": \"payload_json mancante\"}"); return; }
            try { new JavaScriptSerializer().DeserializeObject(payload); }
            catch { Reply(c, 400, "{\"message\": \"payload_json non è JSON valido\"}"); return; }
            Reply(c, 204, null);
        }
        else if (path == "/api/report" && req.HttpMethod == "POST")
        {
            if (req.Headers["X-Api-Key"] != apiKey) { Reply(c, 401, "{\"error\": \"Chiave API non valida\"}"); return; }
            Keep("api.json", body);
            Reply(c, 200, "{\"ok\": true}");
        }
        else if (path == "/api/scanner/report" && (req.HttpMethod == "GET" || req.HttpMethod == "POST"))
        {
            string code = req.Headers["X-Case-Code"] ?? "";
            if (req.Headers["X-Scanner-Key"] != scannerKey) { Reply(c, 401, "{\"error\": \"Chiave dello scanner non valida\"}"); return; }
            if (!codes.Contains(code)) { Reply(c, 404, "{\"error\": \"Codice caso non valido o scaduto\"}"); return; }
            if (req.HttpMethod == "GET") { Reply(c, 200, "{\"ok\": true}"); return; }
            Keep("portal.json", body);
            Reply(c, 200, "{\"caseCode\": " + Json(code) + "}");
        }
        else Reply(c, 404, "{\"error\": \"Non trovato\"}");
    }

    // The text of the form field name in a multipart body, null when it is missing.
    static string Part(string body, string boundary, string name)
    {
        foreach (var part in body.Split(new[] { "--" + boundary }, StringSplitOptions.None))
        {
            int head = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (head < 0 || !Regex.IsMatch(part.Substring(0, head), "name=\"?" + Regex.Escape(name) + "\"?(;|\r|$)")) continue;
            string v = part.Substring(head + 4);
            return v.EndsWith("\r\n") ? v.Substring(0, v.Length - 2) : v;
        }
        return null;
    }

    void Keep(string kind, byte[] body) =>
        File.WriteAllBytes(Path.Combine(dir, Interlocked.Increment(ref count).ToString("D4") + "-" + kind), body);

    static string Json(string s) => new JavaScriptSerializer().Serialize(s);

    static void Reply(HttpListenerContext c, int status, string json)
    {
        c.Response.StatusCode = status;
        if (json != null)
        {
            var b = Encoding.UTF8.GetBytes(json);
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.OutputStream.Write(b, 0, b.Length);
        }
        c.Response.Close();
    }
}
