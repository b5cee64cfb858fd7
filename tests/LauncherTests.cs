using System;
using System.IO;
using NewsPlayout;
using Xunit;

namespace NewsPlayout.Tests
{
    public class LauncherTests : TempInstall
    {
        [Fact]
        public void AppBaseFollowsCentralUrlAndSettingsSurviveRestart()
        {
            Assert.Equal("http://127.0.0.1:8899/", Launcher.AppBase);
            Launcher.SetSetting("central_url", "https://news.example/np//");
            Assert.Equal("https://news.example/np/", Launcher.AppBase);
            Launcher.SetSetting("backup_copy_dir", "/mnt/a=b");
            Launcher.SetSetting("central_url", "");
            Assert.Equal("http://127.0.0.1:8899/", Launcher.AppBase);
            // Another process reading the same install folder (a restart) sees the stored values.
            Assert.Contains("backup_copy_dir=/mnt/a=b", File.ReadAllLines(Path.Combine(root, "data", "settings.ini")));
            Assert.Equal("/mnt/a=b", Launcher.GetSetting("backup_copy_dir", ""));
            Assert.Equal("1", Launcher.GetSetting("keep_awake", "1"));
        }
    }
}
