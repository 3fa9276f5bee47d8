// STAND-IN, not the game's web server (which can't be had here): a plain HttpListener on 127.0.0.1
// that answers the launcher's calls under the same paths, from a data folder:
//   GET <file>          any file under the data folder (launcher/news.json, launcher/addons_<sub>.ver ...), else 404
//   POST api_login.php  u, p checked against accounts.txt in the data folder (one "name:password" a line)
//   GET api_status.php  online, players = accounts signed in since it started
//   POST publish.php?key=K&sub=S  with the right key stores the uploaded zip as launcher/addons_S.zip and a new launcher/addons_S.ver
// Start: ServerStub.exe <data folder> <port>; the admin key it accepts is the environment variable STUB_ADMIN_KEY (none: publishing is refused).
using System;
using System.Collections.Generic;
using System.Net;

public class ServerStub
{
    readonly string data, adminKey;
    readonly HttpListener http = new HttpListener();
    readonly HashSet<string> signedIn = new HashSet<string>();

    public ServerStub(string dataDir, int port, string key) { data = System.IO.Path.GetFullPath(dataDir); adminKey = key; http.Prefixes.Add("http://127.0.0.1:" + port + "/"); }
    public void Start() { http.Start(); new System.Threading.Thread(Serve) { IsBackground = true }.Start(); }
    public void Stop() { try { http.Close(); } catch {} }

    static void Main(string[] args)
    {
        new ServerStub(args[0], int.Parse(args[1]), Environment.GetEnvironmentVariable("STUB_ADMIN_KEY")).Start();
        Console.WriteLine("Stand-in server for " + args[0] + " on http://127.0.0.1:" + args[1] + "/ (Ctrl+C stops it)");
        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
    }

    void Serve()
    {
        while (http.IsListening) {
            HttpListenerContext c;
            try { c = http.GetContext(); } catch { return; }
            try { Answer(c); } catch { try { c.Response.StatusCode = 500; } catch {} }
            try { c.Response.Close(); } catch {}
        }
    }

    void Answer(HttpListenerContext c)
    {
        string path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/');
        if (path == "api_login.php") {
            Dictionary<string,string> f = Form(System.Text.Encoding.UTF8.GetString(Body(c.Request)));
            string u, p, pw;
            bool ok = f.TryGetValue("u", out u) && f.TryGetValue("p", out p) && Accounts().TryGetValue(u, out pw) && pw == p;
            if (ok) signedIn.Add(u);
            Send(c, "{\"ok\":" + (ok ? "true" : "false") + "}");
        }
        else if (path == "api_status.php") Send(c, "{\"online\":true,\"players\":" + signedIn.Count + "}");
        else if (path == "publish.php") Send(c, "{\"ok\":" + (Publish(c.Request) ? "true" : "false") + "}");
        else {
            string file = System.IO.Path.Combine(data, path.Replace('/', System.IO.Path.DirectorySeparatorChar));
            if (System.IO.File.Exists(file)) Send(c, System.IO.File.ReadAllBytes(file)); else c.Response.StatusCode = 404;
        }
    }

    bool Publish(HttpListenerRequest r)
    {
        string sub = r.QueryString["sub"];
        if (string.IsNullOrEmpty(adminKey) || r.QueryString["key"] != adminKey || string.IsNullOrEmpty(sub)) return false;
        // multipart form data: the file is what stands between its part's blank line and the next boundary
        byte[] body = Body(r);
        string text = System.Text.Encoding.GetEncoding(28591).GetString(body), boundary = "\r\n--" + r.ContentType.Substring(r.ContentType.IndexOf("boundary=") + 9);
        int start = text.IndexOf("\r\n\r\n") + 4, end = start < 4 ? -1 : text.IndexOf(boundary, start);
        if (end < 0) return false;
        byte[] zip = new byte[end - start];
        Array.Copy(body, start, zip, 0, zip.Length);
        string dir = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(data, "launcher")).FullName;
        System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, "addons_" + sub + ".zip"), zip);
        System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "addons_" + sub + ".ver"), DateTime.UtcNow.Ticks.ToString());
        return true;
    }

    Dictionary<string,string> Accounts()
    {
        Dictionary<string,string> m = new Dictionary<string,string>();
        string file = System.IO.Path.Combine(data, "accounts.txt");
        if (System.IO.File.Exists(file))
            foreach (string ln in System.IO.File.ReadAllLines(file)) { int i = ln.IndexOf(':'); if (i > 0) m[ln.Substring(0, i)] = ln.Substring(i + 1); }
        return m;
    }
    static Dictionary<string,string> Form(string body)
    {
        Dictionary<string,string> f = new Dictionary<string,string>();
        foreach (string pair in body.Split('&')) { int i = pair.IndexOf('='); if (i > 0) f[WebUtility.UrlDecode(pair.Substring(0, i))] = WebUtility.UrlDecode(pair.Substring(i + 1)); }
        return f;
    }
    static byte[] Body(HttpListenerRequest r) { using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) { r.InputStream.CopyTo(ms); return ms.ToArray(); } }
    static void Send(HttpListenerContext c, string s) { Send(c, System.Text.Encoding.UTF8.GetBytes(s)); }
    static void Send(HttpListenerContext c, byte[] b) { c.Response.ContentLength64 = b.Length; c.Response.OutputStream.Write(b, 0, b.Length); }
}
