using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace NorteVo
{
    // 主窗口：授权状态、连接开关、节点选择
    internal sealed class MainForm : Form
    {
        private readonly LicenseClient _license = new LicenseClient();
        private readonly ProxyManager _proxy = new ProxyManager();
        private SpeedSelector _selector;
        private bool _connected;
        private bool _revoked; // 心跳判定失效：重新激活成功前按未激活处理
        private readonly Label _state = new Label();
        private readonly TextBox _code = new TextBox();
        private readonly Button _connect = new Button();
        private readonly CheckBox _autoStart = new CheckBox();
        private readonly CheckBox _autoSelect = new CheckBox();
        private readonly ComboBox _nodes = new ComboBox();
        private readonly Label _summary = new Label();
        private readonly System.Windows.Forms.Timer _uiTimer = new System.Windows.Forms.Timer();
        private System.Threading.Timer _heartbeat;

        public MainForm()
        {
            Text = "NorteVo";
            ClientSize = new Size(460, 290);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            Place(new Label { Text = "授权状态：" }, 12, 14, 80);
            Place(_state, 92, 14, 356);
            Place(new Label { Text = "机器码：" }, 12, 44, 80);
            Place(new TextBox { Text = _license.MachineCode, ReadOnly = true }, 92, 40, 200);
            Place(new Label { Text = "激活码：" }, 12, 74, 80);
            Place(_code, 92, 70, 200);
            Place(MakeButton("激活", OnActivate), 300, 68, 70);
            Place(MakeButton("续费", OnRenew), 378, 68, 70);

            _connect.Click += delegate { if (_connected) Disconnect(); else Connect(); };
            Place(_connect, 12, 104, 100);
            _autoStart.Text = "开机自启";
            _autoStart.Checked = AutoStart.IsEnabled;
            _autoStart.CheckedChanged += delegate { AutoStart.Set(_autoStart.Checked); };
            Place(_autoStart, 130, 106, 100);
            _autoSelect.Text = "自动优选";
            _autoSelect.Checked = AutoSelect.IsEnabled;
            _autoSelect.CheckedChanged += delegate
            {
                AutoSelect.Set(_autoSelect.Checked);
                if (_selector != null) _selector.Enabled = _autoSelect.Checked;
            };
            Place(_autoSelect, 240, 106, 100);

            Place(new Label { Text = "节点：" }, 12, 144, 80);
            _nodes.DropDownStyle = ComboBoxStyle.DropDownList;
            Place(_nodes, 92, 140, 160);
            Place(MakeButton("切换", delegate { if (Ready() && !_selector.ApplyManual(Convert.ToString(_nodes.SelectedItem))) Say("切换失败。"); }), 260, 138, 70);
            Place(MakeButton("恢复自动", delegate { if (Ready() && !_selector.RestoreAuto()) Say("恢复自动失败。"); }), 338, 138, 110);
            Place(MakeButton("立即测速", delegate { if (Ready()) _selector.RunOnce(true); }), 12, 174, 100);
            Place(_summary, 12, 210, 436);
            _summary.Height = 70;

            _uiTimer.Interval = 1000;
            _uiTimer.Tick += delegate
            {
                if (_selector == null) return;
                int left = _selector.ManualLockLeftSeconds;
                _summary.Text = _selector.LastSummary + (left > 0 ? "\n手动锁定剩余 " + left + " 秒" : "");
            };
            RefreshState();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _uiTimer.Start();
            // 开机自启时也走这里：有有效授权就直接连接
            if (_license.HasValidLicense()) Connect();
            _heartbeat = new System.Threading.Timer(delegate { HeartbeatTick(); }, null, 0, 3600 * 1000);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_heartbeat != null) _heartbeat.Dispose();
            _uiTimer.Stop();
            Disconnect();
            base.OnFormClosing(e);
        }

        private void HeartbeatTick()
        {
            try
            {
                bool ok = _license.Heartbeat();
                BeginInvoke((MethodInvoker)delegate
                {
                    if (!ok) { _revoked = true; Disconnect(); }
                    RefreshState();
                });
            }
            catch (Exception ex) { ClientStore.Log("heartbeat failed: " + ex.Message); }
        }

        private void OnActivate(object sender, EventArgs e)
        {
            try { _license.Activate(_code.Text); }
            catch (Exception ex) { Say(ex.Message); return; }
            _revoked = false;
            RefreshState();
            if (!_connected) Connect();
        }

        private void OnRenew(object sender, EventArgs e)
        {
            try { Process.Start(RenewalLink.Get()); }
            catch (Exception ex) { Say(ex.Message); }
        }

        private void Connect()
        {
            if (_revoked || !_license.HasValidLicense()) { Say("请先激活。"); return; }
            _connect.Enabled = false;
            new Thread(delegate()
            {
                try
                {
                    _proxy.Start();
                    // SpeedSelector 读取释出的 config.yaml，须在 Start 之后创建
                    if (_selector == null) _selector = new SpeedSelector(AutoSelect.IsEnabled);
                    _selector.Start(30000, 30 * 60 * 1000);
                    _selector.StartHealth(60000);
                    List<string> nodes = ProbeUtil.Members("PROXY");
                    BeginInvoke((MethodInvoker)delegate { _connected = true; _nodes.DataSource = nodes; RefreshState(); });
                }
                catch (Exception ex)
                {
                    ClientStore.Log("connect failed: " + ex.Message);
                    BeginInvoke((MethodInvoker)delegate { RefreshState(); Say(ex.Message); });
                }
            }) { IsBackground = true }.Start();
        }

        private void Disconnect()
        {
            if (!_connected) return;
            _connected = false;
            _selector.Stop();
            _proxy.Stop();
            _nodes.DataSource = null;
            RefreshState();
        }

        private void RefreshState()
        {
            if (_revoked) _state.Text = "未激活";
            else if (_license.IsExpired) _state.Text = "已过期";
            else if (_license.HasValidLicense()) _state.Text = "剩余 " + _license.DaysLeft + " 天（到期 " + _license.ExpiresAt.ToLocalTime().ToString("yyyy-MM-dd") + "）";
            else _state.Text = "未激活";
            _connect.Text = _connected ? "断开" : "连接";
            _connect.Enabled = true;
        }

        private bool Ready()
        {
            if (!_connected) Say("请先连接。");
            return _connected;
        }

        private void Say(string text)
        {
            MessageBox.Show(this, text, Text);
        }

        private static Button MakeButton(string text, EventHandler click)
        {
            var b = new Button { Text = text };
            b.Click += click;
            return b;
        }

        private void Place(Control c, int x, int y, int width)
        {
            c.SetBounds(x, y, width, c.Height);
            Controls.Add(c);
        }
    }
}
