/*
 * Picks the outbound node for the PROXY group from timed measurements. Latency is sampled across
 * every PROBE member, throughput is measured for the lowest-latency few, and the result is pushed
 * back through ProbeUtil.ApiPut. Selection runs on a timer or on demand, and a single _busy flag
 * keeps only one background round active at a time. A separate health timer re-runs selection when
 * the current node stops answering. Manual picks set a ten-minute lock that pauses both automatic
 * paths, and _lastSelectUtc lets the health check defer to a recent selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace NorteVo
{
    // 周期测速：
    //   1) 对 PROBE 组每个成员做延迟测试；
    //   2) 按延迟升序取前 6 个节点做吞吐探测，在最快速度 85% 以内的节点中选延迟最低者；
    //   3) 当前节点够快则保持（备选快 50% 以上才换），切换前先验证能否访问 Instagram。
    internal sealed class SpeedSelector
    {
        /// <summary>
        /// Only used to tell ProbeUtil where to load its API settings from.
        /// </summary>
        private readonly string _coreDir;
        /// <summary>
        /// Both timers are held in fields so they stay referenced until Stop disposes them.
        /// </summary>
        private Timer _timer, _health;
        /// <summary>
        /// 0 when idle, 1 while a SelectFastest thread is running; changed only through
        /// Interlocked.
        /// </summary>
        private int _busy;
        /// <summary>
        /// Consecutive failed health delay checks. It is reset on any success, after a switch, and
        /// when a re-selection is triggered.
        /// </summary>
        private int _healthFails;
        public string LastSummary { get; private set; }
        public bool Enabled { get; set; }

        public int ManualLockLeftSeconds
        {
            get
            {
                // Truncates toward zero, and is 0 once the lock has expired or was never set,
                // since _manualUntil then lies in the past.
                double left = (_manualUntil - DateTime.UtcNow).TotalSeconds;
                return left > 0 ? (int)left : 0;
            }
        }

        // 保持策略：上一轮选过 N 秒内不离开；备选快 50% 以上才换
        private DateTime _lastSelectUtc = DateTime.MinValue;
        private DateTime _manualUntil = DateTime.MinValue;

        public SpeedSelector(bool enabled)
        {
            Enabled = enabled;
            LastSummary = "尚未测速";
            // Holds the folder the API info is loaded from, under the machine-wide application
            // data folder.
            _coreDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorteVo", "payload");
            // This is a process-wide setting, so it affects every HttpWebRequest in the
            // application, not just the probes.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ProbeUtil.LoadApiInfo(_coreDir);
        }

        public void Start(int firstDelayMs, int intervalMs)
        {
            // Each tick goes through the non-forced RunOnce, so a tick that arrives while a round
            // is still running is dropped rather than queued.
            _timer = new Timer(delegate { RunOnce(); }, null, firstDelayMs, intervalMs);
        }

        // 健康巡检：非手动模式下，如果当前上车节点 3 次连测无响应就重选。
        // 用延迟而非吞吐。
        public void StartHealth(int intervalMs)
        {
            _health = new Timer(delegate { HealthTick(); }, null, intervalMs, intervalMs);
        }

        private void HealthTick()
        {
            if (!Enabled) return;
            if (ManualLockLeftSeconds > 0) return;
            // CompareExchange with equal arguments is an atomic read of _busy, leaving the flag
            // untouched.
            if (Interlocked.CompareExchange(ref _busy, 0, 0) == 1) return;
            // Also true for the first 180 s after a round that kept the current node, because that
            // path stamps _lastSelectUtc too.
            if ((DateTime.UtcNow - _lastSelectUtc).TotalSeconds < 180) return; // 刚选过，信任它的选择
            try
            {
                string now = ProbeUtil.NowOf("PROXY");
                if (string.IsNullOrEmpty(now) || now == "DIRECT" || now == "REJECT" || now == "-") return;
                List<string> probe = ProbeUtil.Members("PROBE");
                // Only nodes that SelectFastest could measure are watched; a PROXY pointing
                // outside PROBE is left alone.
                if (!probe.Contains(now)) return;

                long d = ProbeUtil.Delay(now, 6000);
                if (d > 0)
                {
                    _healthFails = 0;
                    return;
                }
                _healthFails++;
                ClientStore.Log("health: " + now + " 探测失败 " + _healthFails + "/3");
                if (_healthFails < 3) return;
                // Even after three failures, a switch is blocked within five minutes of the last
                // selection. _healthFails is not reset on this path.
                if ((DateTime.UtcNow - _lastSelectUtc).TotalMinutes < 5) return;
                ClientStore.Log("health: " + now + " 连续 3 次无响应，重选");
                LastSummary = now + " 已掉线，正在重选…";
                _healthFails = 0;
                RunOnce();
            }
            catch (Exception ex)
            {
                ClientStore.Log("health-check failed: " + ex.Message);
            }
        }

        public void Stop()
        {
            // Stops future ticks only; a selection thread already started keeps running to
            // completion.
            if (_timer != null) { _timer.Dispose(); _timer = null; }
            if (_health != null) { _health.Dispose(); _health = null; }
        }

        // 后台跑一轮；重入时忽略
        public void RunOnce()
        {
            RunOnce(false);
        }

        public void RunOnce(bool force)
        {
            if (!Enabled) return;
            // A forced run ignores the manual lock, while Enabled is still honoured.
            if (!force && ManualLockLeftSeconds > 0)
            {
                LastSummary = "手动固定中（还剩 " + ManualLockLeftSeconds + " 秒），自动优选暂停";
                ClientStore.Log("speed-select: " + LastSummary);
                return;
            }
            // Exchange returns the previous value, so only the caller that flips 0 to 1 proceeds.
            // The finally on the worker thread is what sets the flag back to 0.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            new Thread(delegate()
            {
                try { SelectFastest(); }
                catch (Exception ex) { ClientStore.Log("speed-select failed: " + ex.Message); }
                finally { Interlocked.Exchange(ref _busy, 0); }
            }) { IsBackground = true }.Start();
        }

        // 手动改某节点：立即切换，并进入 10 分钟手动锁定（期间自动优选/健康巡检暂停）
        public bool ApplyManual(string node)
        {
            if (string.IsNullOrEmpty(node)) return false;
            // The node name is embedded in a hand-built JSON body, hence the escaping.
            try { ProbeUtil.ApiPut("/proxies/PROXY", "{\"name\":\"" + Escape(node) + "\"}", 4000); }
            catch (Exception ex) { ClientStore.Log("manual switch failed: " + ex.Message); return false; }
            _manualUntil = DateTime.UtcNow.AddMinutes(10);
            _healthFails = 0;
            LastSummary = "手动固定 " + node + "（10 分钟内不自动切换）";
            ClientStore.Log("manual switch: " + LastSummary);
            return true;
        }

        // 让 PROXY 退回跟随 SMART 自动优选，并解除手动锁定
        public bool RestoreAuto()
        {
            try { ProbeUtil.ApiPut("/proxies/PROXY", "{\"name\":\"SMART\"}", 4000); }
            catch (Exception ex) { ClientStore.Log("restore auto failed: " + ex.Message); return false; }
            _manualUntil = DateTime.MinValue;
            _healthFails = 0;
            LastSummary = "已切回自动优选（SMART）";
            ClientStore.Log("restore auto: " + LastSummary);
            return true;
        }

        private static string Escape(string s)
        {
            // Backslashes are doubled first so the backslashes added for quotes are not doubled
            // again.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        // 等链路空闲再测速：有下载流量时推迟，避免测速与用户流量抢带宽。
        private bool WaitIdle(int maxWaitMs)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(maxWaitMs);
            while (DateTime.UtcNow < deadline)
            {
                // Two totals taken 1.2 s apart. The difference is the number of KiB moved in that
                // window, not a per-second figure.
                long b1 = ProbeUtil.DownloadTotal();
                Thread.Sleep(1200);
                long b2 = ProbeUtil.DownloadTotal();
                if (b1 < 0 || b2 < 0) return true; // 接口读不到按空闲看待
                long kbs = (b2 - b1) / 1024;
                // For example, 300000 bytes in the window gives 292 and counts as busy, while
                // anything under 245760 bytes counts as idle.
                if (kbs < 240) return true; // 空闲阈值
                ClientStore.Log("speed-select: 链路繁忙（" + kbs + " KB/s），推迟测速");
                // One busy cycle takes about 19.2 s. With the 90 s budget that allows roughly five
                // samples, and the deadline is only checked at the top of the loop.
                Thread.Sleep(18000);
            }
            return false;
        }

        private void SelectFastest()
        {
            List<string> probe = ProbeUtil.Members("PROBE");
            // With no PROBE members, nothing can be measured; PROXY is not touched.
            if (probe.Count == 0) { LastSummary = "没有可测节点"; return; }
            List<string> proxy = ProbeUtil.Members("PROXY");
            if (!WaitIdle(90000)) { LastSummary = "链路忙，本轮跳过测速"; ClientStore.Log("speed-select: " + LastSummary); return; }

            // 第一步：有界并发采全组延迟，按延迟升序取前几个节点做吞吐探测
            Dictionary<string, long> delays = new Dictionary<string, long>();
            // At most four delay probes run at once. left counts the nodes still unfinished, so
            // done fires only after the last one completes.
            int running = 0;
            int left = probe.Count;
            ManualResetEvent done = new ManualResetEvent(false);
            foreach (string n in probe)
            {
                while (running >= 4) { Thread.Sleep(40); }
                Interlocked.Increment(ref running);
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        long d = ProbeUtil.Delay(n, 3000);
                        // A failed first probe gets one retry with a longer timeout, so a slow
                        // node can take about 8 s.
                        if (d <= 0) { Thread.Sleep(150); d = ProbeUtil.Delay(n, 5000); }
                        lock (delays) delays[n] = d;
                    }
                    // 全部节点测完才放行等待；在飞数归零时后面的节点可能还没排上
                    finally { Interlocked.Decrement(ref running); if (Interlocked.Decrement(ref left) == 0) done.Set(); }
                });
            }
            // The 45 s wait can time out with nodes still pending; those are simply missing from
            // delays. Late workers may still write, hence the lock on every read.
            done.WaitOne(45000);
            List<KeyValuePair<string, long>> ok = new List<KeyValuePair<string, long>>();
            lock (delays) { foreach (KeyValuePair<string, long> kv in delays) if (kv.Value > 0) ok.Add(kv); }
            if (ok.Count == 0) { LastSummary = "全部节点延迟失败"; ClientStore.Log("speed-select: " + LastSummary); return; }
            // Ascending delay, so the first entries are the candidates for the costlier throughput
            // probe.
            ok.Sort(delegate(KeyValuePair<string, long> a, KeyValuePair<string, long> b) { return a.Value.CompareTo(b.Value); });
            string current = ProbeUtil.NowOf("PROXY");
            int top = Math.Min(6, ok.Count);
            List<KeyValuePair<string, double>> res = new List<KeyValuePair<string, double>>();
            StringBuilder line = new StringBuilder();
            for (int i = 0; i < top; i++)
            {
                string nm = ok[i].Key;
                // Throughput probes run one after another, not in parallel.
                double kbps = ProbeUtil.Probe(nm);
                res.Add(new KeyValuePair<string, double>(nm, kbps));
                ClientStore.Log(string.Format("probe {0}: {1:0} KB/s（{2} ms）", nm, kbps, ok[i].Value));
            }
            // Descending speed from here on. The loops below rely on this order so that their
            // first match is the fastest.
            res.Sort(delegate(KeyValuePair<string, double> a, KeyValuePair<string, double> b) { return b.Value.CompareTo(a.Value); });
            foreach (KeyValuePair<string, double> rr in res) line.Append(rr.Key).Append(' ').Append(rr.Value > 0 ? rr.Value.ToString("0") + "KB/s" : "失败").Append(" | ");

            double curKbs = -1;
            // Stays -1 when the current node was not among the probed top six.
            foreach (KeyValuePair<string, double> rr in res) if (rr.Key == current) { curKbs = rr.Value; break; }
            double maxKbps = -1;
            foreach (KeyValuePair<string, double> rr in res) if (rr.Value > maxKbps) maxKbps = rr.Value;

            // 速度带内优选：在最快速度 85% 以内的节点中取延迟最低者
            string best = null;
            double bestKbps = -1;
            long bestDelay = long.MaxValue;
            foreach (KeyValuePair<string, double> rr in res)
            {
                if (rr.Value <= 0) continue;
                // For example, with a maximum of 2000 KB/s the floor is 1700. A node at 1800 KB/s
                // with 80 ms beats one at 2000 KB/s with 120 ms.
                if (rr.Value < maxKbps * 0.85) continue;
                if (!proxy.Contains(rr.Key)) continue;
                long dly;
                lock (delays) { if (!delays.TryGetValue(rr.Key, out dly)) dly = long.MaxValue; }
                // Strict comparison: on equal delay the earlier, faster node wins.
                if (dly >= bestDelay) continue;
                bestDelay = dly; best = rr.Key; bestKbps = rr.Value;
            }
            // 带内没有可用成员 → 退化取速度最快的可用成员
            if (best == null)
            {
                foreach (KeyValuePair<string, double> rr in res)
                    if (rr.Value > 0 && proxy.Contains(rr.Key)) { best = rr.Key; bestKbps = rr.Value; break; }
            }
            if (best == null)
            {
                LastSummary = "全部节点测速失败";
                ClientStore.Log("speed-select: " + LastSummary);
                return;
            }

            bool autoMode = !string.IsNullOrEmpty(current) && current != "-" && current != "DIRECT" && current != "REJECT";
            // 保持门槛 1.5：备选不比当前快 50% 以上就不换
            bool keepCurrent = current == best || (autoMode && curKbs > 0 && bestKbps <= curKbs * 1.5);
            if (keepCurrent)
            {
                LastSummary = "保持 " + current + "（" + (curKbs > 0 ? curKbs.ToString("0") : "?") + " KB/s）｜" + line.ToString().TrimEnd(' ', '|');
                ClientStore.Log("speed-select: " + LastSummary);
                _lastSelectUtc = DateTime.UtcNow;
                return;
            }

            // 切换前验证：从最快的至多 3 个候选中挑能访问 Instagram 的
            string sel = null;
            double selKbps = bestKbps;
            int checkedCount = 0;
            // Because res is sorted descending, reaching a non-positive speed means no later entry
            // is usable either.
            foreach (KeyValuePair<string, double> rr in res)
            {
                if (rr.Value <= 0 || checkedCount >= 3) break;
                if (proxy.Contains(rr.Key))
                {
                    checkedCount++;
                    // PROBE is pointed at the candidate before the reachability check. A failed
                    // switch skips the candidate, since the check would test another node.
                    try { ProbeUtil.ApiPut("/proxies/PROBE", "{\"name\":\"" + Escape(rr.Key) + "\"}"); } catch { continue; }
                    // Short pause after switching PROBE before the reachability check.
                    Thread.Sleep(150);
                    bool okIg = ProbeUtil.Reachable("https://www.instagram.com", 8000);
                    ClientStore.Log("instagram-check " + rr.Key + ": " + (okIg ? "ok" : "fail"));
                    if (okIg) { sel = rr.Key; selKbps = rr.Value; break; }
                }
            }
            if (sel == null)
            {
                // If no candidate passed the check, the choice falls back to the fastest usable
                // PROXY member without verification.
                foreach (KeyValuePair<string, double> rr in res)
                    if (rr.Value > 0 && proxy.Contains(rr.Key)) { sel = rr.Key; selKbps = rr.Value; break; }
            }
            if (sel == null) { LastSummary = "没有可切换节点"; ClientStore.Log("speed-select: " + LastSummary); return; }
            // Possible when the current node was not the band winner but was the first candidate
            // to pass the check.
            if (sel == current)
                LastSummary = "保持 " + sel + "（" + selKbps.ToString("0") + " KB/s）｜" + line.ToString().TrimEnd(' ', '|');
            else
            {
                try
                {
                    ProbeUtil.ApiPut("/proxies/PROXY", "{\"name\":\"" + Escape(sel) + "\"}");
                    LastSummary = "优选 " + sel + "（" + selKbps.ToString("0") + " KB/s）｜" + line.ToString().TrimEnd(' ', '|');
                }
                catch (Exception ex)
                {
                    LastSummary = "切换失败：" + ex.Message;
                }
            }
            // Stamped even when the switch failed, so the health check will still wait before
            // triggering another round.
            _lastSelectUtc = DateTime.UtcNow;
            ClientStore.Log("speed-select: " + LastSummary);
        }
    }
}
