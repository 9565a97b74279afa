using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace NorteVo
{
    // 内核控制接口（external-controller）与 PROBE 探测入口的客户端
    internal static class ProbeUtil
    {
        private const string DelayUrl = "http://www.gstatic.com/generate_204";
        private const string DownloadUrl = "http://speed.cloudflare.com/__down?bytes=5000000";
        private const int ProbeMs = 6000;

        private static string _api = "http://127.0.0.1:9090";
        private static string _secret = "";
        private static int _probePort;

        // 读 config.yaml 里的控制地址、密钥和 proxy 为 PROBE 的 listener 端口；缺的项保持默认
        public static void LoadApiInfo(string coreDir)
        {
            string path = Path.Combine(coreDir, "config.yaml");
            if (!File.Exists(path)) return;
            string section = "", port = null;
            bool probe = false;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (raw.Trim().Length == 0 || raw.TrimStart().StartsWith("#")) continue;
                if (!Char.IsWhiteSpace(raw[0]) && raw[0] != '-') section = Key(raw);
                string line = raw.Trim();
                if (line.StartsWith("- ")) { port = null; probe = false; line = line.Substring(2).Trim(); }
                if (section == "external-controller" && Key(line) == section) _api = "http://" + Value(line);
                else if (section == "secret" && Key(line) == section) _secret = Value(line);
                else if (section == "listeners" && Key(line) == "port") port = Value(line);
                else if (section == "listeners" && Key(line) == "proxy") probe = Value(line) == "PROBE";
                if (probe && port != null) _probePort = Int32.Parse(port);
            }
        }

        private static string Key(string line)
        {
            int i = line.IndexOf(':');
            return i < 0 ? line.Trim() : line.Substring(0, i).Trim();
        }

        private static string Value(string line)
        {
            int i = line.IndexOf(':');
            return i < 0 ? "" : line.Substring(i + 1).Trim().Trim('"', '\'');
        }

        public static string NowOf(string group)
        {
            try { return Convert.ToString(ApiGet("/proxies/" + Uri.EscapeDataString(group), 4000)["now"]); }
            catch { return "-"; }
        }

        public static List<string> Members(string group)
        {
            var list = new List<string>();
            try
            {
                var all = ApiGet("/proxies/" + Uri.EscapeDataString(group), 4000)["all"] as ArrayList;
                if (all != null) foreach (object o in all) list.Add(Convert.ToString(o));
            }
            catch { }
            return list;
        }

        public static long Delay(string node, int timeoutMs)
        {
            try
            {
                return Convert.ToInt64(ApiGet("/proxies/" + Uri.EscapeDataString(node) + "/delay?timeout=" + timeoutMs
                    + "&url=" + Uri.EscapeDataString(DelayUrl), timeoutMs + 2000)["delay"]);
            }
            catch { return -1; }
        }

        public static long DownloadTotal()
        {
            try { return Convert.ToInt64(ApiGet("/connections", 4000)["downloadTotal"]); }
            catch { return -1; }
        }

        public static void ApiPut(string path, string json)
        {
            ApiPut(path, json, 5000);
        }

        public static void ApiPut(string path, string json, int timeoutMs)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            HttpWebRequest req = ApiRequest(path, timeoutMs);
            req.Method = "PUT";
            req.ContentType = "application/json";
            req.ContentLength = bytes.Length;
            using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            using (req.GetResponse()) { }
        }

        // 把 PROBE 指到该节点，经探测入口下载测速文件；返回 KB/s，失败为 0
        public static double Probe(string node)
        {
            try
            {
                ApiPut("/proxies/PROBE", new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "name", node } }));
                HttpWebRequest req = ProbeRequest(DownloadUrl, ProbeMs);
                Stopwatch sw = Stopwatch.StartNew();
                long total = 0;
                byte[] buf = new byte[65536];
                using (WebResponse resp = req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                {
                    int n;
                    // 到时间或读完即止
                    while (sw.ElapsedMilliseconds < ProbeMs && (n = s.Read(buf, 0, buf.Length)) > 0) total += n;
                }
                return total / 1024.0 / Math.Max(sw.Elapsed.TotalSeconds, 0.001);
            }
            catch { return 0; }
        }

        // 经探测入口请求 url，收到任何 HTTP 响应即算可达
        public static bool Reachable(string url, int timeoutMs)
        {
            try
            {
                using (ProbeRequest(url, timeoutMs).GetResponse()) return true;
            }
            catch (WebException ex) { return ex.Response != null; }
            catch { return false; }
        }

        private static HttpWebRequest ProbeRequest(string url, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Proxy = new WebProxy("127.0.0.1", _probePort);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.KeepAlive = false;
            return req;
        }

        private static Dictionary<string, object> ApiGet(string path, int timeoutMs)
        {
            using (WebResponse resp = ApiRequest(path, timeoutMs).GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
        }

        private static HttpWebRequest ApiRequest(string path, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(_api + path);
            req.Proxy = null; // 系统代理指向内核自身，控制接口直连
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            if (!String.IsNullOrEmpty(_secret)) req.Headers["Authorization"] = "Bearer " + _secret;
            return req;
        }
    }
}
