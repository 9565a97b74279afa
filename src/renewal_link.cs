using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace NorteVo
{
    // 续费链接的来源，按优先级：
    //   1) %ProgramData%\NorteVo\renew.txt 里的一行 URL；
    //   2) 授权服务器配置接口返回的 renew_url；
    //   3) 下面的默认值。
    internal static class RenewalLink
    {
        private const string DefaultUrl = "https://vendor.example/nortevo/";

        public static string Get()
        {
            // 1) 本地 URL 文件
            try
            {
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorteVo", "renew.txt");
                if (File.Exists(p))
                {
                    string s = File.ReadAllText(p, System.Text.Encoding.UTF8).Trim();
                    // The whole trimmed file content is used, not just its first line.
                    if (IsHttp(s)) return s;
                }
            }
            catch { }

            // 2) 授权服务器下发的续费链接
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://license.vendor.example/api/config");
                // A 2.5-second limit bounds the delay before the default is used when the server
                // is unreachable.
                req.Method = "GET"; req.Timeout = 2500; req.ReadWriteTimeout = 2500;
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(res.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    var dict = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                    object u;
                    if (dict != null && dict.TryGetValue("renew_url", out u))
                    {
                        string s = Convert.ToString(u);
                        if (IsHttp(s)) return s;
                    }
                }
            }
            catch { }

            return DefaultUrl;
        }

        private static bool IsHttp(string value)
        {
            return !string.IsNullOrEmpty(value) && (value.StartsWith("https://") || value.StartsWith("http://"));
        }
    }

    /// <summary>
    /// Carries the HTTP status from Post, or 0 when no response arrived; Heartbeat branches on 401
    /// and 403.
    /// </summary>
    internal sealed class LicenseApiException : Exception
    {
        public readonly int Status;

        public LicenseApiException(int status, string message)
            : base(message)
        {
            Status = status;
        }
    }
}
