using System;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorteVo.Tests
{
    public class JobTests
    {
        internal static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorteVo");

        // 先把程序目录里的同名文件挪开，测完删掉测试写的文件再放回
        internal static void Aside(string name, Action body)
        {
            string path = Path.Combine(Dir, name), bak = path + ".test-bak";
            Directory.CreateDirectory(Dir);
            if (File.Exists(path)) File.Move(path, bak);
            try { body(); }
            finally
            {
                File.Delete(path);
                if (File.Exists(bak)) File.Move(bak, path);
            }
        }

        internal static bool Until(Func<bool> done, int timeoutMs)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!done() && DateTime.UtcNow < end) Thread.Sleep(100);
            return done();
        }

        [Fact]
        public void ActivateRefusesAnEmptyCode()
        {
            var ex = Assert.Throws<Exception>(delegate { new LicenseClient().Activate(""); });
            Assert.Equal("请输入激活码。", ex.Message);
        }

        [Fact]
        public void LicenceCheckRefusesNoStateAnExpiredStateAndARolledBackClock()
        {
            Aside("client.dat", delegate
            {
                Assert.False(new LicenseClient().HasValidLicense());
                Assert.False(new LicenseClient().Heartbeat());

                ClientStore.Save(new LicenseState { Token = "t", ExpiresAt = DateTime.UtcNow.AddHours(-1).ToString("o") });
                var expired = new LicenseClient();
                Assert.True(expired.IsExpired);
                Assert.False(expired.HasValidLicense());

                ClientStore.Save(new LicenseState { Token = "t", ExpiresAt = DateTime.UtcNow.AddDays(30).ToString("o"), LastSeenUtc = DateTime.UtcNow.AddHours(49).ToString("o") });
                var rolledBack = new LicenseClient();
                Assert.False(rolledBack.IsExpired);
                Assert.False(rolledBack.HasValidLicense());
            });
        }

        [Fact]
        public void RenewalLinkPrefersRenewTxtAndFallsBackToTheDefault()
        {
            Aside("renew.txt", delegate
            {
                File.WriteAllText(Path.Combine(Dir, "renew.txt"), "https://renew.example/pay\r\n");
                Assert.Equal("https://renew.example/pay", RenewalLink.Get());
                File.WriteAllText(Path.Combine(Dir, "renew.txt"), "renew.example/pay");
                Assert.Equal("https://vendor.example/nortevo/", RenewalLink.Get());
            });
        }

        [Fact]
        public void AutoStartAndAutoSelectKeepTheirSetting()
        {
            bool was = AutoStart.IsEnabled;
            try
            {
                AutoStart.Set(true);
                Assert.True(AutoStart.IsEnabled);
                AutoStart.Set(false);
                Assert.False(AutoStart.IsEnabled);
            }
            finally { AutoStart.Set(was); }

            Aside("auto-select.txt", delegate
            {
                Assert.True(AutoSelect.IsEnabled);
                AutoSelect.Set(false);
                Assert.False(AutoSelect.IsEnabled);
                AutoSelect.Set(true);
                Assert.True(AutoSelect.IsEnabled);
            });
        }

        [Fact]
        public void SpeedRoundWithoutAControllerFindsNoNodes()
        {
            var selector = new SpeedSelector(true);
            selector.RunOnce(true);
            Assert.True(Until(delegate { return selector.LastSummary != "尚未测速"; }, 15000));
            Assert.Equal("没有可测节点", selector.LastSummary);
        }
    }
}
