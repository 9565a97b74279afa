/*
 * Keeps a device-bound activation in an encrypted local state file, renews it by heartbeat, and
 * runs local proxy cores that take over the per-user Windows proxy settings. LicenseClient loads
 * its state through ClientStore when it is constructed and posts JSON to the license server. After
 * each successful activation or heartbeat it replaces that state and saves it again, and
 * MachineCodeUtil supplies the hardware id sent with both calls. ProxyManager has PayloadInstaller
 * unpack the embedded files under ProgramData before it starts the cores, and it pairs
 * SetSystemProxy with RestoreSystemProxy through a JSON backup file. AutoStart and AutoSelect
 * store two on/off switches, one in the registry Run key and one in a small text file.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Web.Script.Serialization;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Security.Principal;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Net;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Management;

namespace NorteVo
{
    // 激活状态：激活码换来的 token（设备绑定）
    internal sealed class LicenseState
    {
        public string Token;      // 服务器签发、绑定到本机的激活凭证
        public string ExpiresAt;  // UTC,这是客户侧"信这个号多久"的依据
        /// <summary>
        /// Filled from the current machine code on every save, whatever the server returned.
        /// </summary>
        public string Hwid;
        /// <summary>
        /// Zero until a reply carries license.id; SaveFromResponse otherwise carries the previous
        /// value forward.
        /// </summary>
        public int LicenseId;
        public string Code;       // 原始激活码，静默重新激活用
        public string LastSeenUtc; // 上一次联网成功的时间(防回拨本机时钟)
    }

    /// <summary>
    /// One instance holds the in-memory state, and each successful server reply replaces _state
    /// with a new object and then writes that object to disk.
    /// </summary>
    internal sealed class LicenseClient
    {
        private const string ApiBase = "https://license.vendor.example";

        /// <summary>
        /// Computed once in the constructor, and MachineCodeUtil also caches it for the whole
        /// process.
        /// </summary>
        private readonly string _machineCode;
        /// <summary>
        /// Null when no state file exists or it cannot be read or decrypted, so each accessor below
        /// checks for null first.
        /// </summary>
        private LicenseState _state;

        public LicenseClient()
        {
            _machineCode = MachineCodeUtil.Get();
            _state = ClientStore.Load();
        }

        public string MachineCode { get { return _machineCode; } }

        /// <summary>
        /// Parses the server's expiry text as UTC, so an offset-free value such as
        /// 2030-01-01T00:00:00 is not shifted by the local time zone; missing or unparsable text
        /// gives DateTime.MinValue.
        /// </summary>
        public DateTime ExpiresAt
        {
            get
            {
                if (_state == null || String.IsNullOrEmpty(_state.ExpiresAt)) return DateTime.MinValue;
                DateTime t;
                return DateTime.TryParse(_state.ExpiresAt, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t) ? t : DateTime.MinValue;
            }
        }

        /// <summary>
        /// True only when a token exists and a parsed expiry has passed. With no token or an
        /// unknown expiry it is false, whereas HasValidLicense rejects both of those cases.
        /// </summary>
        public bool IsExpired { get { return _state != null && !String.IsNullOrEmpty(_state.Token) && ExpiresAt != DateTime.MinValue && ExpiresAt <= DateTime.UtcNow; } }
        /// <summary>
        /// Rounds partial days up: 1.2 days left gives 2, and an expiry half a day ago gives 0. The
        /// value -1 means the expiry is unknown, but an expiry between one and two days past also
        /// rounds to -1.
        /// </summary>
        public int DaysLeft { get { return ExpiresAt == DateTime.MinValue ? -1 : (int)Math.Ceiling((ExpiresAt - DateTime.UtcNow).TotalDays); } }

        /// <summary>
        /// A purely offline check: it needs a token, an expiry strictly in the future (an unknown
        /// expiry is MinValue and fails) and no detected clock rollback.
        /// </summary>
        public bool HasValidLicense()
        {
            if (_state == null || String.IsNullOrEmpty(_state.Token)) return false;
            if (ExpiresAt <= DateTime.UtcNow) return false;
            if (ClockRolledBack()) return false;
            return true;
        }

        // 上次联网成功至今，本机时间却回拨超过 48 小时 => 视为回拨时间窃取
        private bool ClockRolledBack()
        {
            // With no recorded successful contact, or an unreadable timestamp, there is nothing to
            // compare, so no rollback is assumed.
            if (_state == null || String.IsNullOrEmpty(_state.LastSeenUtc)) return false;
            DateTime last;
            if (!DateTime.TryParse(_state.LastSeenUtc, null, DateTimeStyles.RoundtripKind, out last)) return false;
            // Example: the last contact was at 12:00 and the clock now reads 49 hours earlier,
            // which is below the 48-hour allowance, so this returns true; a step back of 47 hours
            // still passes.
            return DateTime.UtcNow < last.ToUniversalTime().AddHours(-48);
        }

        // 用激活码换取设备绑定 token；成功后写进状态文件
        public void Activate(string code)
        {
            if (String.IsNullOrEmpty(code)) throw new Exception("请输入激活码。");
            // The server gets the code exactly as typed, along with the machine code and the
            // running assembly version; only the stored copy is trimmed.
            var body = new Dictionary<string, object> {
                { "code", code }, { "hwid", _machineCode },
                { "version", typeof(Program).Assembly.GetName().Version.ToString() }
            };
            // Post throws LicenseApiException for HTTP errors and unreachable servers, and
            // Activate lets it propagate to the caller unchanged.
            var r = Post("/api/activate", body);
            // A 2xx reply without ok=true becomes an exception carrying the server's message or
            // error text.
            if (!GetBool(r, "ok")) throw new Exception(GetError(r));
            SaveFromResponse(r, code.Trim());
        }

        // 续期 + 防回拨。返回 false = 该吊销/过期，需要重新激活
        public bool Heartbeat()
        {
            // Without any saved state there is neither a token to renew nor a code to reactivate
            // with.
            if (_state == null) return false;
            // A state that has no token but has a stored code goes straight to reactivation.
            if (String.IsNullOrEmpty(_state.Token)) return TrySilentReactivate();
            var body = new Dictionary<string, object> { { "token", _state.Token }, { "hwid", _machineCode } };
            try
            {
                var r = Post("/api/heartbeat", body);
                // A successful HTTP reply that is not ok is handled like a revoked token.
                if (!GetBool(r, "ok")) return TrySilentReactivate();
                SaveFromResponse(r, null); // 续期顺带刷新 LastSeenUtc
                return true;
            }
            catch (LicenseApiException ex)
            {
                // 401/403 = token 失效/吊销，值得拿存下来的码再试一次
                if (ex.Status == 401 || ex.Status == 403) return TrySilentReactivate();
                throw; // 限流/服务器错误/网络问题:交给调用方处理
            }
        }

        // token 失效时用存下来的原始激活码静默重做一次。
        // 没有码或重新激活失败就返回 false。
        private bool TrySilentReactivate()
        {
            string code = _state == null ? null : _state.Code;
            if (String.IsNullOrEmpty(code)) return false;
            // Activate saves a new token and stores the same code again. Any failure, network
            // errors included, is logged and returned as false instead of being thrown.
            try { Activate(code); ClientStore.Log("silent reactivate ok"); return true; }
            catch (Exception ex) { ClientStore.Log("silent reactivate failed: " + ex.Message); return false; }
        }

        /// <summary>
        /// Builds a fresh state instead of editing the old one. Token and expiry come from the
        /// reply, which must contain both keys or the indexer throws. The code is the given one or
        /// else the previous one.
        /// </summary>
        private void SaveFromResponse(Dictionary<string, object> data, string code)
        {
            var prev = _state;
            var st = new LicenseState();
            _state = st;
            st.Token = Convert.ToString(data["token"]);
            st.ExpiresAt = Convert.ToString(data["expires_at"]);
            st.Hwid = _machineCode;
            st.Code = code ?? (prev == null ? null : prev.Code);
            st.LicenseId = prev == null ? 0 : prev.LicenseId;
            // Round-trip UTC text taken from the local clock at save time, which ClockRolledBack
            // later compares against.
            st.LastSeenUtc = DateTime.UtcNow.ToString("o");
            object lic;
            // The license object is optional, and without it the previous LicenseId stays.
            if (data.TryGetValue("license", out lic))
            {
                var l = lic as Dictionary<string, object>;
                if (l != null && l.ContainsKey("id")) st.LicenseId = Convert.ToInt32(l["id"]);
            }
            ClientStore.Save(st);
        }

        /// <summary>
        /// A missing key means false; a present value goes through Convert.ToBoolean, so both a
        /// JSON true and the string "true" count.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> data, string key)
        {
            object v; return data.TryGetValue(key, out v) && Convert.ToBoolean(v);
        }

        /// <summary>
        /// Prefers message over error, and falls back to a generic failure text when neither key
        /// holds a non-null value.
        /// </summary>
        private static string GetError(Dictionary<string, object> data)
        {
            object v;
            if (data.TryGetValue("message", out v) && v != null) return Convert.ToString(v);
            if (data.TryGetValue("error", out v) && v != null) return Convert.ToString(v);
            return "激活失败。";
        }

        /// <summary>
        /// Sends the body as UTF-8 JSON and returns the reply parsed into a dictionary. The
        /// 15-second limits cover waiting for the response and each stream read or write.
        /// </summary>
        private static Dictionary<string, object> Post(string path, Dictionary<string, object> body)
        {
            var ser = new JavaScriptSerializer();
            byte[] bytes = Encoding.UTF8.GetBytes(ser.Serialize(body));
            var req = (HttpWebRequest)WebRequest.Create(ApiBase + path);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.ContentLength = bytes.Length;
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            req.UserAgent = "NorteVo/1.0";
            // The request stream is written before the try, so a WebException raised while opening
            // it is not turned into LicenseApiException.
            using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return ser.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
            }
            catch (WebException we)
            {
                // 非 2xx 状态码时 HttpWebRequest 会抛异常,错误详情藏在响应流里
                int status = 0;
                // Status stays 0 when no HTTP response arrived at all, so such failures never
                // match the 401/403 check in Heartbeat.
                if (we.Response is HttpWebResponse) status = (int)((HttpWebResponse)we.Response).StatusCode;
                string text = "";
                if (we.Response != null)
                    using (var sr = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                        text = sr.ReadToEnd();
                if (!String.IsNullOrEmpty(text))
                {
                    try
                    {
                        var er = ser.Deserialize<Dictionary<string, object>>(text);
                        // A JSON error body becomes LicenseApiException with the server's text,
                        // and the first catch rethrows it so the generic catch does not absorb it.
                        throw new LicenseApiException(status, GetError(er));
                    }
                    catch (LicenseApiException) { throw; }
                    catch (Exception) { /* 不是 JSON,走下面的网络错误 */ }
                }
                // Reached for an empty or non-JSON error body, or when there was no response at
                // all.
                throw new LicenseApiException(status, "连接激活服务器失败：" + we.Message);
            }
        }
    }

    // ---------- 本地状态（保存在 %ProgramData%\NorteVo） ----------

    internal static class ClientStore
    {
        /// <summary>
        /// The state file, the log and the switch files live in the machine-wide application data
        /// folder, shared by every user of the machine.
        /// </summary>
        private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorteVo");
        private static readonly string StateFile = Path.Combine(Dir, "client.dat");
        private static readonly string LogFile = Path.Combine(Dir, "client.log");

        /// <summary>
        /// Reverses Save: Base64 text, then DPAPI decryption with machine scope, then JSON. Any
        /// failure, such as a file copied from another machine, returns null, which LicenseClient
        /// treats as not activated.
        /// </summary>
        public static LicenseState Load()
        {
            try
            {
                if (!File.Exists(StateFile)) return null;
                byte[] enc = Convert.FromBase64String(File.ReadAllText(StateFile, Encoding.UTF8));
                byte[] raw = ProtectedData.Unprotect(enc, null, DataProtectionScope.LocalMachine);
                return new JavaScriptSerializer().Deserialize<LicenseState>(Encoding.UTF8.GetString(raw));
            }
            catch { return null; }
        }

        /// <summary>
        /// Overwrites the whole file and does not catch exceptions, so write or encryption errors
        /// reach the caller of Activate or Heartbeat.
        /// </summary>
        public static void Save(LicenseState state)
        {
            Directory.CreateDirectory(Dir);
            byte[] raw = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(state));
            byte[] enc = ProtectedData.Protect(raw, null, DataProtectionScope.LocalMachine);
            File.WriteAllText(StateFile, Convert.ToBase64String(enc), Encoding.UTF8);
        }

        public static void Log(string message)
        {
            // 主路径：%ProgramData%\NorteVo\client.log；写不了退 %TEMP%，保证诊断出口始终可用
            try
            {
                Directory.CreateDirectory(Dir);
                // Above 2 MiB the log is moved to a single .old file that replaces any older one,
                // so at most two generations are kept.
                if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 2 * 1024 * 1024)
                {
                    try
                    {
                        string bak = LogFile + ".old";
                        if (File.Exists(bak)) File.Delete(bak);
                        File.Move(LogFile, bak);
                    }
                    catch { /* 轮转失败:继续追加原文件 */ }
                }
                // Timestamps here use local time, unlike the UTC license timestamps.
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                try
                {
                    // The fallback file is appended to without any size rotation.
                    string tmp = Path.Combine(Path.GetTempPath(), "nortevo-client.log");
                    File.AppendAllText(tmp, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
        }
    }

    // ---------- 机器码 ----------

    internal static class MachineCodeUtil
    {
        /// <summary>
        /// Holds the formatted code, so the WMI queries and the hash run only once per process.
        /// </summary>
        private static string _cached;

        /// <summary>
        /// Joins the product UUID, the processor id and the Windows MachineGuid with '|' and hashes
        /// the result with SHA-256. A source that cannot be read adds an empty string, so a code is
        /// still produced, but it changes if that source later becomes readable.
        /// </summary>
        public static string Get()
        {
            if (!String.IsNullOrEmpty(_cached)) return _cached;
            string raw = Wmi("Win32_ComputerSystemProduct", "UUID")
                         + "|" + Wmi("Win32_Processor", "ProcessorId")
                         + "|" + Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", ""));
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                var sb = new StringBuilder();
                // Eight bytes give 16 hex characters, which the four 4-character slices below turn
                // into the XXXX-XXXX-XXXX-XXXX form.
                for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("X2"));
                string s = sb.ToString();
                _cached = s.Substring(0, 4) + "-" + s.Substring(4, 4) + "-" + s.Substring(8, 4) + "-" + s.Substring(12, 4);
            }
            return _cached;
        }

        /// <summary>
        /// Returns the first non-null value of the property across the query results, or an empty
        /// string when there is none or WMI fails.
        /// </summary>
        private static string Wmi(string cls, string prop)
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls))
                    foreach (ManagementObject o in s.Get())
                    {
                        object v = o[prop];
                        if (v != null) return Convert.ToString(v);
                    }
            }
            catch { }
            return "";
        }
    }

    // ---------- 首次运行：把 payload 解出来 ----------

    internal static class PayloadInstaller
    {
        private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorteVo", "payload");

        /// <summary>
        /// Unpacks nine embedded resources into fixed places under payload. The runtime and xray
        /// folders must exist before their files are written, and a missing resource throws and
        /// skips the extractions after it.
        /// </summary>
        public static void Ensure()
        {
            Directory.CreateDirectory(Dir);
            Directory.CreateDirectory(Path.Combine(Dir, "runtime"));
            Extract("NorteVo.payload.mihomo.exe", Path.Combine(Dir, "mihomo.exe"));
            Extract("NorteVo.payload.wintun.dll", Path.Combine(Dir, "wintun.dll"));
            Extract("NorteVo.payload.config.yaml", Path.Combine(Dir, "config.yaml"));
            Extract("NorteVo.payload.Country.mmdb", Path.Combine(Dir, "runtime", "Country.mmdb"));
            Extract("NorteVo.payload.geosite.dat", Path.Combine(Dir, "runtime", "geosite.dat"));
            // Xray 备用内核
            Directory.CreateDirectory(Path.Combine(Dir, "xray"));
            Extract("NorteVo.payload.xray.xray.exe", Path.Combine(Dir, "xray", "xray.exe"));
            Extract("NorteVo.payload.xray.config.json", Path.Combine(Dir, "xray", "config.json"));
            Extract("NorteVo.payload.xray.geoip.dat", Path.Combine(Dir, "xray", "geoip.dat"));
            Extract("NorteVo.payload.xray.geosite.dat", Path.Combine(Dir, "xray", "geosite.dat"));
        }

        private static void Extract(string name, string path)
        {
            using (Stream res = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (res == null) throw new Exception("缺少内置资源：" + name);
                // 已释出且大小一致就不用重写
                if (File.Exists(path) && new FileInfo(path).Length == res.Length) return;
                // File.Create truncates an existing file, so a size mismatch replaces the whole
                // file.
                using (FileStream f = File.Create(path)) res.CopyTo(f);
            }
        }
    }

    // ---------- 开机自启 ----------

    internal static class AutoStart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Enabled only when the per-user Run value equals the quoted path of the running
        /// executable, so an entry left by a copy at another path reads as disabled.
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, false))
                    return k != null && Convert.ToString(k.GetValue("NorteVo", "")) == "\"" + Application.ExecutablePath + "\"";
            }
        }

        /// <summary>
        /// Stores the path in quotes so the command still works when the folder name contains
        /// spaces. Disabling removes the value and ignores any error.
        /// </summary>
        public static void Set(bool enabled)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (enabled) k.SetValue("NorteVo", "\"" + Application.ExecutablePath + "\"", RegistryValueKind.String);
                else { try { k.DeleteValue("NorteVo", false); } catch { } }
            }
        }
    }

    // ---------- 自动选节点 ----------

    // 持久化开关（值在 %ProgramData%\NorteVo\auto-select.txt），默认开
    internal static class AutoSelect
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorteVo", "auto-select.txt");

        /// <summary>
        /// Only a file whose trimmed content is exactly 0 turns the switch off; a missing or
        /// unreadable file, or any other content, reads as on.
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                try
                {
                    if (!File.Exists(FilePath)) return true;     // 默认开
                    return File.ReadAllText(FilePath, Encoding.UTF8).Trim() != "0";
                }
                catch { return true; }
            }
        }

        /// <summary>
        /// Write failures are ignored, so the stored setting can remain unchanged without any error
        /// being reported.
        /// </summary>
        public static void Set(bool enabled)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, enabled ? "1" : "0", Encoding.UTF8);
            }
            catch { }
        }
    }

    // ---------- 代理核心进程 ----------

    internal sealed class ProxyManager
    {
        /// <summary>
        /// The same payload folder that PayloadInstaller fills.
        /// </summary>
        private readonly string _coreDir;
        /// <summary>
        /// Holds only a core this instance started itself; it stays null when an existing listener
        /// on 7890 was adopted.
        /// </summary>
        private Process _process;
        private Process _xrayProcess;

        public ProxyManager()
        {
            _coreDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorteVo", "payload");
        }

        public bool IsRunning { get { return (_process != null && !_process.HasExited) || PortOpen(7890); } }

        public void Start()
        {
            // Order matters: unpack, start the backup core, launch the main core, wait for port
            // 7890, and only then switch the system proxy, so a failed start leaves the proxy
            // settings untouched.
            if (IsRunning)
            {
                // 7890 已在监听但没有自己的进程句柄：接管现有实例，只设置系统代理
                if (_process == null || _process.HasExited)
                {
                    ClientStore.Log("proxy: 检测到 7890 已在监听，接管现有 mihomo");
                    SetSystemProxy();
                    return;
                }
                // The process this instance started is still alive, so there is nothing more to
                // do.
                return;
            }
            PayloadInstaller.Ensure();
            StartXray();   // 先启动备用内核
            string exe = Path.Combine(_coreDir, "mihomo.exe");
            string cfg = Path.Combine(_coreDir, "config.yaml");
            string cwd = Path.Combine(_coreDir, "runtime");
            if (!File.Exists(exe)) throw new Exception("缺少 payload\\mihomo.exe");
            if (!File.Exists(cfg)) throw new Exception("缺少 payload\\config.yaml");

            var psi = new ProcessStartInfo();
            psi.FileName = exe;
            // -d points the core at the runtime folder holding the extracted data files, and -f
            // points it at the config.
            psi.Arguments = "-d \"" + cwd + "\" -f \"" + cfg + "\"";
            psi.WorkingDirectory = _coreDir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            _process = Process.Start(psi);

            // Up to 15 seconds are allowed for the port to accept connections, and a throw here
            // happens before SetSystemProxy.
            if (!WaitPort(7890, 15000) || _process.HasExited)
                throw new Exception("mihomo 未能启动，端口 7890 可能被占用。");
            SetSystemProxy();
        }

        // 备用内核 Xray（端口 1080）：文件不全就跳过；端口已在监听就复用；
        // 启动后最多等 4 秒绑上端口，失败也不阻断主流程。
        private void StartXray()
        {
            string exe = Path.Combine(_coreDir, "xray", "xray.exe");
            string cfg = Path.Combine(_coreDir, "xray", "config.json");
            if (!File.Exists(exe) || !File.Exists(cfg)) return;
            if (WaitPort(1080, 600)) return; // 上次没退干净 / 外部复用
            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = exe;
                psi.Arguments = "-c \"" + cfg + "\"";
                psi.WorkingDirectory = Path.Combine(_coreDir, "xray");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                _xrayProcess = Process.Start(psi);
                // The result of this wait is ignored, and the main core starts either way.
                WaitPort(1080, 4000);
            }
            catch { }
        }

        /// <summary>
        /// Kills both cores with bounded waits, then restores the proxy settings even when no
        /// process was held, for example after adopting an existing listener.
        /// </summary>
        public void Stop()
        {
            try { if (_process != null && !_process.HasExited) { _process.Kill(); _process.WaitForExit(5000); } } catch { }
            _process = null;
            try { if (_xrayProcess != null && !_xrayProcess.HasExited) { _xrayProcess.Kill(); _xrayProcess.WaitForExit(3000); } } catch { }
            _xrayProcess = null;
            RestoreSystemProxy();
        }

        /// <summary>
        /// Makes one connect attempt with a 300 ms wait, and treats both a refusal and a timeout as
        /// closed.
        /// </summary>
        private static bool PortOpen(int port)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    IAsyncResult r = c.BeginConnect("127.0.0.1", port, null, null);
                    if (!r.AsyncWaitHandle.WaitOne(300)) return false;
                    c.EndConnect(r);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Retries connects of up to 500 ms each, with 300 ms pauses, until the deadline; a 600 ms
        /// limit leaves room for one or two attempts, depending on how quickly a refusal returns.
        /// </summary>
        private static bool WaitPort(int port, int timeoutMs)
        {
            int deadline = Environment.TickCount + timeoutMs;
            while (Environment.TickCount < deadline)
            {
                try
                {
                    using (var c = new TcpClient())
                    {
                        IAsyncResult r = c.BeginConnect("127.0.0.1", port, null, null);
                        if (r.AsyncWaitHandle.WaitOne(500)) { c.EndConnect(r); return true; }
                    }
                }
                catch { }
                Thread.Sleep(300);
            }
            return false;
        }

        /// <summary>
        /// Backs up the four Internet Settings values only when no backup exists, so repeated calls
        /// keep the settings from before the first switch. Restoring deletes the backup again.
        /// </summary>
        private static void SetSystemProxy()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorteVo");
            Directory.CreateDirectory(dir);
            string backup = Path.Combine(dir, "proxy-backup.json");
            if (!File.Exists(backup))
            {
                var prev = new Dictionary<string, object>();
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    if (k != null)
                    {
                        prev["ProxyEnable"] = k.GetValue("ProxyEnable", 0);
                        prev["ProxyServer"] = k.GetValue("ProxyServer", "");
                        prev["ProxyOverride"] = k.GetValue("ProxyOverride", "");
                        prev["AutoConfigURL"] = k.GetValue("AutoConfigURL", "");
                    }
                }
                File.WriteAllText(backup, new JavaScriptSerializer().Serialize(prev), Encoding.UTF8);
            }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                k.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                k.SetValue("ProxyServer", "127.0.0.1:7890", RegistryValueKind.String);
                // The bypass list covers localhost, 127.*, 10.*, every 172.16 to 172.31 block,
                // 192.168.*, and <local> for plain host names.
                k.SetValue("ProxyOverride", "localhost;127.*;10.*;172.16.*;172.17.*;172.18.*;172.19.*;172.20.*;172.21.*;172.22.*;172.23.*;172.24.*;172.25.*;172.26.*;172.27.*;172.28.*;172.29.*;172.30.*;172.31.*;192.168.*;<local>", RegistryValueKind.String);
                // Removing the PAC address leaves the manual proxy set above as the only proxy
                // configuration in this key.
                try { k.DeleteValue("AutoConfigURL", false); } catch { }
            }
            InternetRefresh();
        }

        private static void RestoreSystemProxy()
        {
            string backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorteVo", "proxy-backup.json");
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                if (File.Exists(backup))
                {
                    var prev = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(backup, Encoding.UTF8));
                    // Values read back from the JSON backup arrive as numbers and strings, so they
                    // are converted to the registry kinds again.
                    k.SetValue("ProxyEnable", Convert.ToInt32(prev["ProxyEnable"]), RegistryValueKind.DWord);
                    k.SetValue("ProxyServer", Convert.ToString(prev["ProxyServer"]), RegistryValueKind.String);
                    k.SetValue("ProxyOverride", Convert.ToString(prev["ProxyOverride"]), RegistryValueKind.String);
                    string auto = Convert.ToString(prev["AutoConfigURL"]);
                    if (!String.IsNullOrEmpty(auto)) k.SetValue("AutoConfigURL", auto, RegistryValueKind.String);
                    else { try { k.DeleteValue("AutoConfigURL", false); } catch { } }
                    // 已恢复就删掉备份，下次连接重新记录用户当时的设置
                    File.Delete(backup);
                }
                else
                {
                    // 没有备份：直接关掉系统代理
                    k.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                }
            }
            InternetRefresh();
        }
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Called after every write to Internet Settings in both directions, and the return values
        /// are ignored.
        /// </summary>
        private static void InternetRefresh()
        {
            InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0);
        }
    }
}
