// 替身：代替 mihomo 代理内核。只读 -f 指定的 config.yaml 里本程序用到的键，提供：
//   mixed-port 与各 listener 端口上的 HTTP 代理（CONNECT 与绝对 URI），按 PROXY 或 listener 指定的组/节点转发；
//   socks5 节点走 SOCKS5 CONNECT，DIRECT 直连；url-test 组按最近一次测得的最低延迟选节点；
//   控制接口 external-controller：/proxies/{name}、/proxies/{name}/delay、/connections，校验 Bearer 密钥。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    // 节点或策略组
    internal sealed class Entry
    {
        public string Name, Type, Server, Url, Now;
        public int Port, Interval;
        public readonly List<string> All = new List<string>();
    }

    internal static class MihomoStub
    {
        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>();
        private static readonly Dictionary<string, string> Top = new Dictionary<string, string>();
        private static readonly Dictionary<string, List<Dictionary<string, string>>> Lists = new Dictionary<string, List<Dictionary<string, string>>>();
        private static string _secret = "";

        private static void Main(string[] args)
        {
            string cfg = "config.yaml";
            for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "-f") cfg = args[i + 1];
            Parse(File.ReadAllLines(cfg, Encoding.UTF8));
            if (Top.ContainsKey("secret")) _secret = Top["secret"];

            Entries["DIRECT"] = new Entry { Name = "DIRECT", Type = "Direct" };
            foreach (Dictionary<string, string> p in Section("proxies"))
                Entries[p["name"]] = new Entry { Name = p["name"], Type = "Socks5", Server = p["server"], Port = Int32.Parse(p["port"]) };
            foreach (Dictionary<string, string> g in Section("proxy-groups"))
            {
                var e = new Entry { Name = g["name"], Type = g["type"] == "url-test" ? "URLTest" : "Selector" };
                foreach (string m in g["proxies"].Trim('[', ']').Split(',')) e.All.Add(m.Trim());
                e.Now = e.All[0];
                if (g.ContainsKey("url")) e.Url = g["url"];
                e.Interval = g.ContainsKey("interval") ? Int32.Parse(g["interval"]) : 300;
                Entries[e.Name] = e;
            }

            if (Top.ContainsKey("mixed-port")) Listen(Int32.Parse(Top["mixed-port"]), "PROXY");
            foreach (Dictionary<string, string> l in Section("listeners")) Listen(Int32.Parse(l["port"]), l["proxy"]);

            var api = new HttpListener();
            api.Prefixes.Add("http://" + Top["external-controller"] + "/");
            api.Start();
            foreach (Entry e in Entries.Values)
            {
                if (e.Type != "URLTest") continue;
                Entry g = e;
                new Thread(delegate() { while (true) { UrlTest(g); Thread.Sleep(g.Interval * 1000); } }) { IsBackground = true }.Start();
            }
            while (true)
            {
                HttpListenerContext ctx = api.GetContext();
                new Thread(delegate() { Control(ctx); }) { IsBackground = true }.Start();
            }
        }

        // 只认本程序 config.yaml 用到的写法：顶层 key: value，以及由 "- key: value" 块组成的列表
        private static void Parse(string[] lines)
        {
            List<Dictionary<string, string>> list = null;
            Dictionary<string, string> item = null;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (!Char.IsWhiteSpace(raw[0]) && raw[0] != '-')
                {
                    int c = line.IndexOf(':');
                    string key = line.Substring(0, c).Trim(), value = line.Substring(c + 1).Trim().Trim('"', '\'');
                    if (value.Length > 0) { Top[key] = value; list = null; }
                    else Lists[key] = list = new List<Dictionary<string, string>>();
                    continue;
                }
                if (list == null) continue;
                if (line.StartsWith("- ")) { list.Add(item = new Dictionary<string, string>()); line = line.Substring(2).Trim(); }
                int i = line.IndexOf(':');
                if (item != null && i > 0) item[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim().Trim('"', '\'');
            }
        }

        private static List<Dictionary<string, string>> Section(string name)
        {
            return Lists.ContainsKey(name) ? Lists[name] : new List<Dictionary<string, string>>();
        }

        // 经 name（组按当前选择逐层解析到节点）连到 host:port
        private static NetworkStream Open(string name, string host, int port, int timeoutMs)
        {
            Entry e = Entries[name];
            for (int depth = 0; e.All.Count > 0 && depth < 8; depth++) e = Entries[e.Now];
            if (e.Type == "Direct") return Net.Dial(host, port, timeoutMs);
            NetworkStream s = Net.Dial(e.Server, e.Port, timeoutMs);
            try
            {
                s.Write(new byte[] { 5, 1, 0 }, 0, 3);
                if (Net.ReadN(s, 2)[1] != 0) throw new IOException("socks5 auth refused");
                byte[] h = Encoding.ASCII.GetBytes(host);
                var req = new MemoryStream();
                req.Write(new byte[] { 5, 1, 0, 3, (byte)h.Length }, 0, 5);
                req.Write(h, 0, h.Length);
                req.WriteByte((byte)(port >> 8));
                req.WriteByte((byte)port);
                s.Write(req.ToArray(), 0, (int)req.Length);
                byte[] r = Net.ReadN(s, 4);
                if (r[1] != 0) throw new IOException("socks5 connect failed: " + r[1]);
                Net.ReadN(s, (r[3] == 3 ? Net.ReadN(s, 1)[0] : r[3] == 4 ? 16 : 4) + 2);
                return s;
            }
            catch { s.Close(); throw; }
        }

        private static void Listen(int port, string route)
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            new Thread(delegate()
            {
                while (true)
                {
                    TcpClient c = l.AcceptTcpClient();
                    new Thread(delegate() { Serve(c, route); }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private static void Serve(TcpClient client, string route)
        {
            NetworkStream cs = client.GetStream();
            try
            {
                string head = ReadHead(cs);
                int eol = head.IndexOf("\r\n");
                string[] first = head.Substring(0, eol).Split(' ');
                NetworkStream up;
                try
                {
                    if (first[0] == "CONNECT")
                    {
                        int c = first[1].LastIndexOf(':');
                        up = Open(route, first[1].Substring(0, c), Int32.Parse(first[1].Substring(c + 1)), 10000);
                        Send(cs, "HTTP/1.1 200 Connection established\r\n\r\n");
                    }
                    else
                    {
                        // 绝对 URI 改写为源站形式；每个连接只转发一个请求
                        var u = new Uri(first[1]);
                        up = Open(route, u.Host, u.Port, 10000);
                        var sb = new StringBuilder(first[0] + " " + u.PathAndQuery + " " + first[2] + "\r\n");
                        foreach (string h in head.Substring(eol + 2).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                            if (!h.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase) && !h.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase))
                                sb.Append(h).Append("\r\n");
                        Send(up, sb.Append("Connection: close\r\n\r\n").ToString());
                    }
                }
                catch (Exception ex)
                {
                    Send(cs, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\nX-Error: " + ex.Message.Replace("\r", " ").Replace("\n", " ") + "\r\n\r\n");
                    return;
                }
                Net.Relay(cs, up);
            }
            catch { }
            finally { client.Close(); }
        }

        private static string ReadHead(Stream s)
        {
            var b = new List<byte>();
            while (b.Count < 4 || b[b.Count - 4] != '\r' || b[b.Count - 3] != '\n' || b[b.Count - 2] != '\r' || b[b.Count - 1] != '\n')
            {
                int x = s.ReadByte();
                if (x < 0) throw new IOException("connection closed");
                b.Add((byte)x);
            }
            return Encoding.ASCII.GetString(b.ToArray());
        }

        private static void Send(Stream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        // 经 name 对 url 发一次 HTTP GET，收到响应头为止的毫秒数
        private static long Delay(string name, string url, int timeoutMs)
        {
            var u = new Uri(url);
            Stopwatch sw = Stopwatch.StartNew();
            using (NetworkStream s = Open(name, u.Host, u.Port, timeoutMs))
            {
                Send(s, "GET " + u.PathAndQuery + " HTTP/1.1\r\nHost: " + u.Authority + "\r\nConnection: close\r\n\r\n");
                if (!ReadHead(s).StartsWith("HTTP/")) throw new IOException("bad response");
            }
            return (long)Math.Ceiling(sw.Elapsed.TotalMilliseconds);
        }

        private static void UrlTest(Entry g)
        {
            string best = null;
            long bestDelay = long.MaxValue;
            foreach (string m in g.All)
            {
                long d;
                try { d = Delay(m, g.Url, 5000); } catch { continue; }
                if (d < bestDelay) { bestDelay = d; best = m; }
            }
            if (best != null) g.Now = best;
        }

        private static void Control(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            int status = 200;
            object body;
            try
            {
                string path = req.RawUrl.Split('?')[0];
                string[] parts = path.Trim('/').Split('/');
                Entry e = null;
                if (parts.Length >= 2 && parts[0] == "proxies") Entries.TryGetValue(Uri.UnescapeDataString(parts[1]), out e);
                if (!String.IsNullOrEmpty(_secret) && req.Headers["Authorization"] != "Bearer " + _secret) { status = 401; body = Message("Unauthorized"); }
                else if (path == "/connections") body = new Dictionary<string, object> { { "downloadTotal", Interlocked.Read(ref Net.Down) }, { "uploadTotal", Interlocked.Read(ref Net.Up) } };
                else if (e == null || parts.Length > 3 || (parts.Length == 3 && parts[2] != "delay")) { status = 404; body = Message("resource not found"); }
                else if (parts.Length == 3)
                {
                    try { body = new Dictionary<string, object> { { "delay", Delay(e.Name, req.QueryString["url"], Int32.Parse(req.QueryString["timeout"])) } }; }
                    catch (Exception ex) { status = 504; body = Message("Timeout: " + ex.Message); }
                }
                else if (req.HttpMethod == "PUT")
                {
                    string json = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
                    string name = Convert.ToString(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json)["name"]);
                    if (e.Type == "Selector" && e.All.Contains(name)) { e.Now = name; status = 204; body = null; }
                    else { status = 400; body = Message("Selector update error: " + name); }
                }
                else
                {
                    var d = new Dictionary<string, object> { { "name", e.Name }, { "type", e.Type } };
                    if (e.All.Count > 0) { d["now"] = e.Now; d["all"] = e.All; }
                    body = d;
                }
            }
            catch (Exception ex) { status = 400; body = Message(ex.Message); }
            try
            {
                ctx.Response.StatusCode = status;
                if (body != null)
                {
                    byte[] b = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(b, 0, b.Length);
                }
                ctx.Response.Close();
            }
            catch { }
        }

        private static Dictionary<string, object> Message(string text)
        {
            return new Dictionary<string, object> { { "message", text } };
        }
    }
}
